/*
 * Status and Message default to empty strings when not set, while Certificate is nullable and
 * stays null unless supplied.
 */
namespace MagicPdfMerge.Licensing.Api;

public sealed record LicenceResponse
{
    public string Status { get; init; } = "";
    public string Message { get; init; } = "";

    public string? Certificate { get; init; }
}
