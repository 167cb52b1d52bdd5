namespace MagicPdfMerge.Licensing;

/// <summary>
/// Outcome of validating a licence certificate.
/// </summary>
public enum CertificateCheck
{
    /// <summary>
    /// Being first, Valid has value zero and is this enum's default.
    /// </summary>
    Valid,
    Malformed,
    UnknownSigningKey,
    BadSignature,
    WrongProduct,
    WrongMachine,
    Expired,
}
