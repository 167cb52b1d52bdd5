namespace MagicPdfMerge.Licensing;

/// <summary>
/// The envelopes that travel between a user's offline machine and the vendor:
///
///  - <b>Request</b> — written by the app when activation needs to leave the machine: format
///    marker, version, product, key, fingerprint, app version, computer name, timestamp.
///  - <b>Response</b> — what comes back: a single opaque certificate plus its issue time.
///
/// Every envelope carries a format marker (the .Format field), so a stray file of the right
/// extension but unrelated content is refused before any field is trusted.
/// </summary>
public sealed record OfflineActivationRequest
{
    /// <summary>
    /// The readers compare Format to this exact string, so changing it makes existing files
    /// unreadable.
    /// </summary>
    public const string FormatName = "msr-activation-request";

    public string Format { get; init; } = FormatName;
    /// <summary>
    /// Only Format is checked on read; Version is carried but not enforced here.
    /// </summary>
    public int Version { get; init; } = 1;
    public string Product { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string MachineFingerprint { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string? ComputerName { get; init; }
    /// <summary>
    /// Left at default(DateTimeOffset) unless the writer sets it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }
}

public sealed record OfflineActivationResponse
{
    public const string FormatName = "msr-activation-response";

    public string Format { get; init; } = FormatName;
    public int Version { get; init; } = 1;
    public string Certificate { get; init; } = string.Empty;
    public DateTimeOffset IssuedAt { get; init; }
}
