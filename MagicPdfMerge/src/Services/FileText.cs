using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>How a file, its size and a split mode read on screen.</summary>
public static class FileText
{
    /// <summary>The status tag of a file row: its CSS class and text.</summary>
    public static (string Class, string Text) Tag(Lang L, JobFile file) => file.Status switch
    {
        FileStatus.Ready => ("tag-ok", file.IsImage ? L["tag.image"] : L["tag.ready"]),
        FileStatus.NeedsPassword => ("tag-warn", L["tag.locked"]),
        FileStatus.Unsupported => ("tag-err", L["tag.unsupported"]),
        FileStatus.Unreadable => ("tag-err", L["tag.unreadable"]),
        FileStatus.Running => ("tag-warn", L["run.working"]),
        FileStatus.Done => ("tag-ok", L["tag.done"]),
        _ => ("tag-err", L["tag.failed"]),
    };

    /// <summary>The line under a file's name: its pages and size, or why it can't be used.</summary>
    public static string Summary(Lang L, JobFile file) => file.Status switch
    {
        FileStatus.NeedsPassword => L["report.needspassword"],
        FileStatus.Unsupported or FileStatus.Unreadable or FileStatus.Failed => file.Error ?? L["files.unreadable"],
        _ => (file.IsImage ? L["tag.image"] : L.Count("n.pages", file.PageCount)) + " · " + Size(L, file.SizeBytes),
    };

    /// <summary>How the file is protected.</summary>
    public static string Kind(Lang L, JobFile file)
    {
        string kind = L["protection." + file.Protection.Kind.ToString().ToLowerInvariant()];
        return file.Protection.Algorithm.Length > 0 ? $"{kind} ({file.Protection.Algorithm})" : kind;
    }

    public static string Size(Lang L, long bytes) =>
        bytes < 1024 * 1024
            ? L.F("size.kb", Math.Ceiling(bytes / 1024d).ToString("N0", L.Culture))
            : L.F("size.mb", (bytes / (1024d * 1024d)).ToString("N1", L.Culture));

    public static string SplitModeName(Lang L, SplitMode mode) => L["split." + mode.ToString().ToLowerInvariant()];
}
