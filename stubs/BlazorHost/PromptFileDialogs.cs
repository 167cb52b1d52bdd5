// Stand-in host: the pickers, as a browser can offer them here: prompt() asks for paths on this machine.
using MagicPdfMerge.Services;
using Microsoft.JSInterop;

namespace BlazorHost;

/// <summary>One per circuit: asks the browser's prompt() for paths; Cancel or an empty answer cancels.</summary>
public sealed class PromptFileDialogs(IJSRuntime js) : FileDialogs
{
    private async Task<string?> AskAsync(string question, string answer = "")
    {
        string? text = await js.InvokeAsync<string?>("prompt", question, answer);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    public override async Task<IReadOnlyList<string>> PickFilesAsync() =>
        (await AskAsync("Paths of PDFs or pictures, separated by ';'"))?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

    public override Task<string?> PickFolderAsync() => AskAsync("Path of a folder");

    public override async Task<string?> PickTextAsync(string title) =>
        await AskAsync(title + ": path of the file") is { } path && File.Exists(path) ? await File.ReadAllTextAsync(path) : null;

    public override async Task<string?> SaveTextAsync(string suggestedName, string text)
    {
        string? path = await AskAsync("Save as (path)", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), suggestedName));
        if (path is null) return null;
        await File.WriteAllTextAsync(path, text);
        return path;
    }
}
