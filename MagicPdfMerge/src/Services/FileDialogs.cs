namespace MagicPdfMerge.Services;

/// <summary>
/// The seam between the screens and the system's pickers: each head picks in its own way; opening a
/// folder or a file goes to the system shell.
/// </summary>
public abstract class FileDialogs
{
    /// <summary>PDFs and pictures to add; empty when cancelled.</summary>
    public abstract Task<IReadOnlyList<string>> PickFilesAsync();

    /// <summary>A folder, or null when cancelled.</summary>
    public abstract Task<string?> PickFolderAsync();

    /// <summary>The text of a file the user picks, or null when cancelled.</summary>
    public abstract Task<string?> PickTextAsync(string title);

    /// <summary>Saves text where the user says; gives back the path, or null when cancelled.</summary>
    public abstract Task<string?> SaveTextAsync(string suggestedName, string text);

    /// <summary>Shows a folder; <paramref name="select"/> names the file the user is after.</summary>
    public void OpenFolder(string? folder, string? select = null) => Open(folder ?? Path.GetDirectoryName(select));

    public void OpenFile(string? path) => Open(path);

    private static void Open(string? path)
    {
        if (!string.IsNullOrEmpty(path)) AppLinks.Open(path);
    }
}
