/*
 * Holds fixed license constants and init-only settings: server address, named public keys, and a
 * recheck interval.
 */
namespace MagicPdfMerge.Core;

/// <summary>
/// The license system's configuration.
/// </summary>
public sealed class LicenseConfig
{
    public const string ProductId = "msr-pdf-split-merge";

    public static readonly DateOnly ReleaseDate = new DateOnly(2026, 11, 9);

    public Uri ServerUrl { get; init; } = new("https://license-server.example/");
    /// <summary>
    /// Starts empty, so there are no keys unless an initializer supplies them.
    /// </summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; init; }
      = new Dictionary<string, string>();
    public TimeSpan CheckEvery { get; init; } = TimeSpan.FromDays(30);
}
