using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MagicPdfMerge.Licensing;

/// <summary>What a signed activation certificate states.</summary>
public sealed record CertificateData
{
    public string Product { get; init; } = string.Empty;
    public string MachineFingerprint { get; init; } = string.Empty;
    /// <summary>The short part of the key (<see cref="LicenceKey.Hint"/>) the certificate was issued for.</summary>
    public string KeyHint { get; init; } = string.Empty;
    public string LicensedTo { get; init; } = string.Empty;
    public string Edition { get; init; } = string.Empty;
    /// <summary>The last release date this licence covers.</summary>
    public DateOnly UpdatesUntil { get; init; }
    /// <summary>The last day the certificate is valid; null when it does not end.</summary>
    public DateOnly? ValidUntil { get; init; }
}

/// <summary>
/// The certificate envelope: <c>keyId.payload.signature</c>, where payload is the base64url
/// <see cref="CertificateData"/> JSON and signature the base64url ES256 (P1363) signature over
/// <c>keyId.payload</c>.
/// </summary>
public static class ActivationCertificate
{
    public static CertificateCheck Verify(string? certificate, IReadOnlyDictionary<string, ECDsa> keys,
        out CertificateData? data, string fingerprint, string product)
    {
        data = null;
        string[] parts = (certificate ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3 || parts.Any(p => p.Length == 0))
        {
            return CertificateCheck.Malformed;
        }
        if (!keys.TryGetValue(parts[0], out ECDsa? key))
        {
            return CertificateCheck.UnknownSigningKey;
        }
        CertificateData? read;
        try
        {
            byte[] signature = Base64Url.Decode(parts[2]);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256))
            {
                return CertificateCheck.BadSignature;
            }
            read = JsonSerializer.Deserialize(Base64Url.Decode(parts[1]), LicensingJsonContext.Default.CertificateData);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return CertificateCheck.Malformed;
        }
        if (read is null)
        {
            return CertificateCheck.Malformed;
        }
        if (Products.Normalize(read.Product) != Products.Normalize(product))
        {
            return CertificateCheck.WrongProduct;
        }
        if (!MachineFingerprint.Matches(read.MachineFingerprint, fingerprint))
        {
            return CertificateCheck.WrongMachine;
        }
        if (read.ValidUntil is { } end && end < DateOnly.FromDateTime(DateTime.UtcNow))
        {
            return CertificateCheck.Expired;
        }
        data = read;
        return CertificateCheck.Valid;
    }

    /// <summary>Whether the licence's updates reach a build released on <paramref name="releaseDate"/>.</summary>
    public static bool CoversRelease(CertificateData data, DateOnly releaseDate) => data.UpdatesUntil >= releaseDate;
}

/// <summary>Licence keys: <c>MSR-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX</c>, letters and digits.</summary>
public static class LicenceKey
{
    private const string Prefix = "MSR";
    private const int Groups = 5;
    private const int GroupLength = 5;

    /// <summary>The canonical form of a typed key, or null when it cannot be one. Case, spaces and
    /// dashes as typed do not matter.</summary>
    public static string? Normalize(string? typed)
    {
        string compact = new string((typed ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (!compact.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        string body = compact[Prefix.Length..];
        if (body.Length != Groups * GroupLength || !body.All(char.IsAsciiLetterOrDigit))
        {
            return null;
        }
        return string.Join('-', new[] { Prefix }.Concat(body.Chunk(GroupLength).Select(g => new string(g))));
    }

    /// <summary>The last group of a key: all of it a user may be shown.</summary>
    public static string Hint(string key) => key.Length <= GroupLength ? key : key[^GroupLength..];
}

public static class Products
{
    /// <summary>Product ids compare trimmed and lower-case; null is the empty id.</summary>
    public static string Normalize(string? product) => (product ?? string.Empty).Trim().ToLowerInvariant();
}
