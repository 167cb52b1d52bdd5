namespace MagicPdfMerge.Licensing.Api;

/// <summary>Registration request: the machine's fingerprint + app/product versions + computer name + OS + culture, plus the user's identifying context.</summary>
public sealed record RegisterRequest(
    string MachineFingerprint, string AppVersion, string? Product = null, string? ComputerName = null,
    string? OsVersion = null, string? Language = null,
    string? Name = null, string? Email = null, string? Phone = null, string? Organisation = null);
