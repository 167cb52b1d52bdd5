using System.Text;
using CommunityToolkit.Maui.Storage;

namespace MagicPdfMerge.Services;

/// <summary>The Windows head's pickers: MAUI's FilePicker and the toolkit's FolderPicker and FileSaver.</summary>
public sealed class MauiFileDialogs : FileDialogs
{
    public override async Task<IReadOnlyList<string>> PickFilesAsync()
    {
        var picked = await FilePicker.Default.PickMultipleAsync(new PickOptions());
        return picked?.Where(f => f is not null).Select(f => f!.FullPath).ToList() ?? [];
    }

    public override async Task<string?> PickFolderAsync()
    {
        var result = await FolderPicker.Default.PickAsync(CancellationToken.None);
        return result.IsSuccessful ? result.Folder.Path : null;
    }

    public override async Task<string?> PickTextAsync(string title)
    {
        var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = title });
        return picked is null ? null : await File.ReadAllTextAsync(picked.FullPath);
    }

    public override async Task<string?> SaveTextAsync(string suggestedName, string text)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        var result = await FileSaver.Default.SaveAsync(suggestedName, stream, CancellationToken.None);
        return result.IsSuccessful ? result.FilePath : null;
    }
}
