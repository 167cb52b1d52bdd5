/*
 * Same required fields as ActivateRequest, without the computer name; product stays optional.
 */
namespace MagicPdfMerge.Licensing.Api;

public sealed record CheckRequest(string Key, string MachineFingerprint, string AppVersion, string? Product = null);
