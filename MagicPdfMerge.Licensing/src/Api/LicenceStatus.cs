namespace MagicPdfMerge.Licensing.Api;

/// <summary>
/// All values the licence-server may return in the `licence_status`
/// field of activate/deactivate/revoke responses. The CLI's activation
/// service maps these to its own domain enum.
/// </summary>
public static class LicenceStatus
{
    /// <summary>
    /// These must equal the server's licence_status values exactly; C# string equality is ordinal,
    /// so another casing counts as a different status.
    /// </summary>
    public const string Ok = "ok";
    public const string InvalidKey = "invalid_key";
    public const string NoFreeSeat = "no_free_seat";
    public const string Revoked = "revoked";
    public const string NotActivated = "not_activated";
    public const string MoveLimitReached = "move_limit_reached";
    public const string WrongProduct = "wrong_product";
    public const string BadRequest = "bad_request";
    public const string TooManyRequests = "too_many_requests";
}
