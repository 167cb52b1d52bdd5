using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MagicPdfMerge.Licensing;

namespace MagicPdfMerge.Tests;

public class SigningKeysTests
{
    [Fact]
    public void PrivateKeyRoundTripsThroughEncryptedPemOnlyWithItsPassword()
    {
        using ECDsa key = SigningKeys.CreateNew();
        string pem = SigningKeys.ExportEncryptedPrivateKeyPem(key, "right");
        Assert.StartsWith("-----BEGIN ENCRYPTED PRIVATE KEY-----", pem);

        using ECDsa back = SigningKeys.ImportEncryptedPrivateKeyPem(pem, "right");
        byte[] data = [1, 2, 3];
        Assert.True(key.VerifyData(data, back.SignData(data, HashAlgorithmName.SHA256), HashAlgorithmName.SHA256));
        Assert.ThrowsAny<CryptographicException>(() => SigningKeys.ImportEncryptedPrivateKeyPem(pem, "wrong"));
    }

    [Fact]
    public void PublicKeyRoundTripsAndOtherCurvesAreRefused()
    {
        using ECDsa key = SigningKeys.CreateNew();
        using ECDsa pub = SigningKeys.ImportPublicKeyBase64(" " + SigningKeys.ExportPublicKeyBase64(key) + "\n");
        Assert.Equal(SigningKeys.Thumbprint(key), SigningKeys.Thumbprint(pub));

        using ECDsa p384 = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.Throws<CryptographicException>(() => SigningKeys.ImportPublicKeyBase64(Convert.ToBase64String(p384.ExportSubjectPublicKeyInfo())));
        string pem = PemEncoding.WriteString("ENCRYPTED PRIVATE KEY", p384.ExportEncryptedPkcs8PrivateKey("pw", SigningKeys.FileProtection));
        Assert.Throws<CryptographicException>(() => SigningKeys.ImportEncryptedPrivateKeyPem(pem, "pw"));
    }

    [Fact]
    public void ThumbprintIsFourGroupsOfUppercaseHex()
    {
        using ECDsa key = SigningKeys.CreateNew();
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", SigningKeys.Thumbprint(key));
    }
}

public class MachineFingerprintTests
{
    [Fact]
    public void ComposesThreeHashedPartsIgnoringCaseAndSlot()
    {
        string fp = MachineFingerprint.FromRawValues("guid-1", " Board ", "disk");
        Assert.Matches("^[0-9a-f]{32}\\.[0-9a-f]{32}\\.[0-9a-f]{32}$", fp);
        Assert.Equal(fp, MachineFingerprint.FromRawValues("GUID-1", "board", "DISK"));
        // The same raw value in different slots hashes differently.
        string[] same = MachineFingerprint.FromRawValues("x", "x", "x").Split('.');
        Assert.Equal(3, same.Distinct().Count());
        Assert.True(MachineFingerprint.IsWellFormed(fp));
    }

    [Theory]
    [InlineData("TOBEFILLEDBYOEM", true)]
    [InlineData("0000 0000", true)]
    [InlineData("", true)]
    [InlineData("ABC123", false)]
    public void PlaceholderValuesBecomeMissing(string raw, bool missing)
    {
        string middle = MachineFingerprint.FromRawValues("guid", raw, "disk").Split('.')[1];
        Assert.Equal(missing, middle == MachineFingerprint.Missing);
    }

    [Fact]
    public void OnePartMayDriftWhenTwoRealPartsStay()
    {
        string granted = MachineFingerprint.FromRawValues("guid", "board", "disk");
        Assert.True(MachineFingerprint.Matches(granted, MachineFingerprint.FromRawValues("guid", "board", "new disk")));
        Assert.False(MachineFingerprint.Matches(granted, MachineFingerprint.FromRawValues("guid", "new board", "new disk")));
        // A part missing on the current side cannot be one of the two that match.
        Assert.False(MachineFingerprint.Matches(granted, MachineFingerprint.FromRawValues("guid", "", "new disk")));
    }

    [Fact]
    public void TooFewRealPartsNeedAnExactMatch()
    {
        string one = MachineFingerprint.FromRawValues("guid", "", "");
        Assert.True(MachineFingerprint.Matches(one, one));
        Assert.False(MachineFingerprint.Matches(one, MachineFingerprint.FromRawValues("guid", "board", "")));
        string none = MachineFingerprint.FromRawValues("", "none", "0");
        Assert.Equal("-.-.-", none);
        Assert.False(MachineFingerprint.IsWellFormed(none));
        Assert.False(MachineFingerprint.Matches(none, none));
        Assert.False(MachineFingerprint.Matches(one.ToUpperInvariant(), one.ToUpperInvariant()));
    }
}

public class OfflineFilesTests
{
    [Fact]
    public void RequestAndResponseRoundTrip()
    {
        var request = new OfflineActivationRequest
        {
            Product = " MSR-PDF ", Key = "MSR-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", MachineFingerprint = "-.-.-",
            AppVersion = "1.0", ComputerName = "PC", CreatedAt = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
        };
        string text = OfflineFiles.Write(request);
        Assert.Contains("\n", text);
        Assert.Contains("\"format\": \"msr-activation-request\"", text);
        Assert.Equal(request with { Product = "msr-pdf" }, OfflineFiles.ReadRequest(text));

        var response = new OfflineActivationResponse { Certificate = "a.b.c", IssuedAt = request.CreatedAt };
        Assert.Equal(response, OfflineFiles.ReadResponse(OfflineFiles.Write(response)));
    }

    [Fact]
    public void UnusableTextReadsAsNull()
    {
        string good = OfflineFiles.Write(new OfflineActivationResponse { Certificate = "x" });
        Assert.Null(OfflineFiles.ReadResponse("  \n"));
        Assert.Null(OfflineFiles.ReadResponse(good + new string(' ', OfflineFiles.MaxFileBytes)));
        Assert.Null(OfflineFiles.ReadResponse("{ not json"));
        Assert.Null(OfflineFiles.ReadResponse("null"));
        // A request is not a response, though both are well-formed envelopes.
        Assert.Null(OfflineFiles.ReadResponse(OfflineFiles.Write(new OfflineActivationRequest())));
        Assert.Null(OfflineFiles.ReadRequest(good));
    }
}

public class ActivationCertificateTests
{
    private const string KeyId = "k1";
    private static readonly string Fingerprint = MachineFingerprint.FromRawValues("guid", "board", "disk");

    private static readonly CertificateData Data = new()
    {
        Product = "msr-pdf-split-merge", MachineFingerprint = Fingerprint, KeyHint = "EEEEE", LicensedTo = "Ann",
        Edition = "Pro", UpdatesUntil = new DateOnly(2027, 1, 1),
    };

    /// <summary>Signs a certificate the way the vendor's side does, with a key this test makes.</summary>
    internal static string Sign(ECDsa key, string keyId, CertificateData data)
    {
        string payload = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(data, LicensingJsonContext.Default.CertificateData));
        byte[] signature = key.SignData(Encoding.ASCII.GetBytes(keyId + "." + payload), HashAlgorithmName.SHA256);
        return keyId + "." + payload + "." + Base64Url.Encode(signature);
    }

    private static CertificateCheck Check(string? certificate, out CertificateData? data, string product = " MSR-PDF-Split-Merge")
    {
        using ECDsa key = SigningKeys.ImportPublicKeyBase64(SigningKeys.ExportPublicKeyBase64(Signer));
        return ActivationCertificate.Verify(certificate, new Dictionary<string, ECDsa> { [KeyId] = key }, out data, Fingerprint, product);
    }

    private static readonly ECDsa Signer = SigningKeys.CreateNew();

    [Fact]
    public void ASignedCertificateForThisMachineVerifies()
    {
        Assert.Equal(CertificateCheck.Valid, Check(Sign(Signer, KeyId, Data), out var data));
        Assert.Equal(Data, data);
        Assert.True(ActivationCertificate.CoversRelease(data!, new DateOnly(2027, 1, 1)));
        Assert.False(ActivationCertificate.CoversRelease(data!, new DateOnly(2027, 1, 2)));
    }

    [Fact]
    public void EachFailureHasItsOwnOutcome()
    {
        string good = Sign(Signer, KeyId, Data);
        string[] parts = good.Split('.');
        using ECDsa other = SigningKeys.CreateNew();

        Assert.Equal(CertificateCheck.Malformed, Check(null, out _));
        Assert.Equal(CertificateCheck.Malformed, Check("a.b", out _));
        Assert.Equal(CertificateCheck.Malformed, Check(parts[0] + "." + parts[1] + ".A", out _));
        Assert.Equal(CertificateCheck.UnknownSigningKey, Check(Sign(Signer, "k2", Data), out _));
        Assert.Equal(CertificateCheck.BadSignature, Check(Sign(other, KeyId, Data), out _));
        Assert.Equal(CertificateCheck.BadSignature, Check(parts[0] + "." + Sign(Signer, KeyId, Data with { Edition = "Max" }).Split('.')[1] + "." + parts[2], out _));
        Assert.Equal(CertificateCheck.WrongProduct, Check(good, out _, "other-product"));
        Assert.Equal(CertificateCheck.WrongMachine, Check(Sign(Signer, KeyId, Data with { MachineFingerprint = MachineFingerprint.FromRawValues("a", "b", "c") }), out _));
        Assert.Equal(CertificateCheck.Expired, Check(Sign(Signer, KeyId, Data with { ValidUntil = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1) }), out var expired));
        Assert.Null(expired);
        Assert.Equal(CertificateCheck.Valid, Check(Sign(Signer, KeyId, Data with { ValidUntil = DateOnly.FromDateTime(DateTime.UtcNow) }), out _));
    }
}

public class LicenceKeyTests
{
    [Theory]
    [InlineData("msr-aaaaa-bbbbb-ccccc-ddddd-11111", "MSR-AAAAA-BBBBB-CCCCC-DDDDD-11111")]
    [InlineData(" MSR AAAAA BBBBB CCCCC DDDDD 11111 ", "MSR-AAAAA-BBBBB-CCCCC-DDDDD-11111")]
    [InlineData("MSRAAAAABBBBBCCCCCDDDDD11111", "MSR-AAAAA-BBBBB-CCCCC-DDDDD-11111")]
    [InlineData("MSR-AAAAA-BBBBB-CCCCC-DDDDD-1111", null)]
    [InlineData("XYZ-AAAAA-BBBBB-CCCCC-DDDDD-11111", null)]
    [InlineData("MSR-AAAAA-BBBBB-CCCCC-DDDDD-1111!", null)]
    [InlineData(null, null)]
    public void NormalizeGivesTheCanonicalFormOrNull(string? typed, string? expected)
    {
        Assert.Equal(expected, LicenceKey.Normalize(typed));
    }

    [Fact]
    public void HintIsTheLastGroup()
    {
        Assert.Equal("11111", LicenceKey.Hint("MSR-AAAAA-BBBBB-CCCCC-DDDDD-11111"));
    }
}
