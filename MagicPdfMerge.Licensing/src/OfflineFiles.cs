/*
 * Turns the offline activation request and response envelopes into indented JSON text and parses
 * them back, using the source-generated serializer metadata. Both readers share one guard that
 * returns null for blank or oversized text, malformed JSON, or an envelope whose Format marker
 * doesn't match its type. A parsed request also has its product normalized.
 */
using System.Text.Json;

namespace MagicPdfMerge.Licensing;

public static class OfflineFiles
{
    /// <summary>Hard cap on a file we'll read — a small JSON envelope never approaches this.</summary>
    public const int MaxFileBytes = 16 * 1024;

    public const string RequestExtension = ".msrreq";
    public const string ResponseExtension = ".msrlic";

    // Indented for human readability.
    public static string Write(OfflineActivationRequest r) =>
        JsonSerializer.Serialize(r, LicensingJsonIndentedContext.Default.OfflineActivationRequest);

    public static string Write(OfflineActivationResponse r) =>
        JsonSerializer.Serialize(r, LicensingJsonIndentedContext.Default.OfflineActivationResponse);

    public static OfflineActivationRequest? ReadRequest(string text)
    {
        // Round-trip the product through Products.Normalize so the request carries the canonical product name.
        OfflineActivationRequest? raw = TryRead(text, LicensingJsonContext.Default.OfflineActivationRequest,
            r => r.Format == OfflineActivationRequest.FormatName);
        // The with-expression copies the parsed request, keeping every other field and replacing
        // only Product.
        return raw is null ? null : raw with { Product = Products.Normalize(raw.Product) };
    }

    public static OfflineActivationResponse? ReadResponse(string text) =>
        TryRead(text, LicensingJsonContext.Default.OfflineActivationResponse,
            r => r.Format == OfflineActivationResponse.FormatName);

    private static T? TryRead<T>(string text, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, Func<T, bool> ok) where T : class
    {
        // The cap is checked against the string's character count, so oversized text is refused
        // before any parsing.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxFileBytes)
        {
            return null;
        }
        try
        {
            // A JSON null literal deserializes to null and fails the pattern, so it yields null
            // just like a wrong Format marker.
            return JsonSerializer.Deserialize<T>(text, type) is { } r && ok(r) ? r : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
