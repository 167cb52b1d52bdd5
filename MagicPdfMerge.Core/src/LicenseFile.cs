/*
 * Mutable holder for a stored license key, certificate, last check time and version.
 */
namespace MagicPdfMerge.Core;

public sealed class LicenseFile
{
    public string? Key { get; set; }
    public string? Certificate { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    public string? RegisteredVersion { get; set; }
}
