using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>Activation state of the licence.</summary>
public interface ILicenseService
{
    bool IsActivated { get; }
    /// <summary>
    /// The event carries no arguments; listeners re-read IsActivated.
    /// </summary>
    event Action? Changed;
    /// <summary>Returns ok plus a reason when it fails, so the UI can say why.</summary>
    Task<(bool Ok, string Message)> ActivateAsync(string key);
}

public enum SortOrder { Added, Name, Modified, Manual }
