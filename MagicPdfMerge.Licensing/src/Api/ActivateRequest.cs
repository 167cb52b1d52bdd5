/*
 * Value-equal record holding a key, machine fingerprint and app version, with optional computer
 * name and product.
 */
namespace MagicPdfMerge.Licensing.Api;

public sealed record ActivateRequest(string Key, string MachineFingerprint, string AppVersion, string? ComputerName = null, string? Product = null);
