using System.Linq;
using System.Security.Cryptography;

namespace MagicPdfMerge.Licensing;

/// <summary>
/// Licence signing-key management: creating a P-256 (ES256) key pair, exporting the private half
/// to a password-protected PEM and importing it again, and exporting / importing the public half
/// as base64 SubjectPublicKeyInfo.
/// </summary>
public static class SigningKeys
{
    /// <summary>The file protection used for the private half: PKCS#8, PBES2 with AES-256-CBC and a
    /// 600k-round PBKDF2-SHA256 KDF.
    /// </summary>
    public static readonly PbeParameters FileProtection = new(
        PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, iterationCount: 600_000);

    /// <summary>A fresh P-256 (ES256) key pair.</summary>
    public static ECDsa CreateNew() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static string ExportEncryptedPrivateKeyPem(ECDsa key, string password) =>
        PemEncoding.WriteString("ENCRYPTED PRIVATE KEY".AsSpan(),
            key.ExportEncryptedPkcs8PrivateKey(password.AsSpan(), FileProtection));

    public static ECDsa ImportEncryptedPrivateKeyPem(string pem, string password)
    {
        ECDsa ecdsa = ECDsa.Create();
        // The import accepts any curve, so the curve is checked before the key is returned.
        ecdsa.ImportFromEncryptedPem(pem.AsSpan(), password.AsSpan());
        EnsureP256(ecdsa);
        return ecdsa;
    }

    public static string ExportPublicKeyBase64(ECDsa key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public static ECDsa ImportPublicKeyBase64(string base64)
    {
        ECDsa ecdsa = ECDsa.Create();
        // Trim tolerates surrounding whitespace or newlines; malformed base64 throws
        // FormatException.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64.Trim()), out _);
        EnsureP256(ecdsa);
        return ecdsa;
    }

    /// <summary>
    /// A short, hyphen-grouped SHA-256 fingerprint of the public key's SubjectPublicKeyInfo, so the
    /// key in use is identifiable without revealing the underlying bytes. Format is 4 dash groups of
    /// 4 hex chars (16 hex chars from the first 8 bytes of the digest).
    /// </summary>
    public static string Thumbprint(ECDsa key)
    {
        byte[] digest = SHA256.HashData(key.ExportSubjectPublicKeyInfo());
        // Convert.ToHexString yields uppercase, e.g. "ABCD-EF01-2345-6789".
        string hex = Convert.ToHexString(digest, 0, 8); // 8 bytes = 16 hex chars = 4 dash groups
        return string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static void EnsureP256(ECDsa key)
    {
        ECParameters p = key.ExportParameters(false);
        // A key whose curve carries no OID fails this check too.
        if (p.Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            throw new CryptographicException("Licence signing keys must be P-256 (ES256).");
        }
    }
}

/// <summary>Unpadded base64url (RFC 4648 §5), the envelope encoding.</summary>
internal static class Base64Url
{
    /// <summary>
    /// Padding is dropped, so 2 input bytes encode to 3 chars instead of "xxx=".
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // A remainder of 2 or 3 is restored with "==" or "="; a remainder of 1 cannot come from
        // any byte count, so it throws.
        padded += (padded.Length % 4) switch { 2 => "==", 3 => "=", 1 => throw new FormatException("Invalid base64url length."), _ => string.Empty };
        return Convert.FromBase64String(padded);
    }
}
