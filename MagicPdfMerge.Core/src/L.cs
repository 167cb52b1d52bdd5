namespace MagicPdfMerge.Core;

/// <summary>
/// Core's own texts, each a key that the program's strings may translate and its English text, and
/// the status and check values that the engine writes into the log and the screens match.
/// </summary>
public static class L
{
    public static readonly (string Key, string English) PreflightNeedsPassword = ("checks.password", "{0} is locked: enter its password, or it is left out.");
    public static readonly (string Key, string English) PreflightUnreadable = ("checks.unreadable", "{0} can't be used. {1}");
    public static readonly (string Key, string English) PreflightMixedType = ("checks.image", "{0} is a picture: it becomes a page of its own.");
    public static readonly (string Key, string English) PreflightSignatures = ("checks.signed", "{0} is digitally signed: the signature won't be valid in the new file.");
    public static readonly (string Key, string English) PreflightNoneUsable = ("checks.none", "There is no file that can be used.");
    public static readonly (string Key, string English) PreflightOneFile = ("checks.one", "Only one file can be merged: the result is a copy of it.");
    public static readonly (string Key, string English) PreflightNoOutputFolder = ("checks.nofolder", "Choose a folder for the new files.");
    public static readonly (string Key, string English) PreflightOutputFolder = ("checks.folder", "The new files go to {0}.");
    public static readonly (string Key, string English) PreflightNotActivated = ("checks.demo", "Not activated: every page of the new files gets a demo watermark.");

    public static (string Key, string English) PicksNothing() => ("checks.picksnothing", "The pages \"{1}\" pick nothing from {0}.");

    /// <summary>Log status of an output that was written.</summary>
    public static string EntryOk() => "written";
    public static string EntrySkipped() => "skipped";
    public static string EntryFailed() => "failed";

    /// <summary>Log check value of an output that read back with the expected page count.</summary>
    public static string Verified() => "verified";
    public static string CheckFailed() => "check failed";
}
