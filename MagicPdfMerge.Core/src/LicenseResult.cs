/*
 * Immutable record that pairs a success flag with a message.
 */
namespace MagicPdfMerge.Core;

public sealed record LicenseResult(bool Ok, string Message);
