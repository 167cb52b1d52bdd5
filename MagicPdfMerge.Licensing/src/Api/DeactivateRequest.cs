/*
 * Only the key and machine fingerprint are required; unlike the other requests, it carries no app
 * version.
 */
namespace MagicPdfMerge.Licensing.Api;

public sealed record DeactivateRequest(string Key, string MachineFingerprint, string? Product = null);
