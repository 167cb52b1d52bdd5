using PdfSharp.Pdf;

namespace MagicPdfMerge.Core;

/// <summary>One bookmark of a flattened outline: its title, zero-based page index and depth (0 at the top).</summary>
public sealed class Bookmark(string title, int page, int level)
{
    public string Title { get; } = title;
    public int Page { get; set; } = page;
    public int Level { get; } = level;

    public Bookmark Clone() => new(Title, Page, Level);
}

/// <summary>Reads a document's outline as a flat list in reading order, and writes such a list back as a tree.</summary>
public static class PdfOutlineReader
{
    /// <summary>Bookmarks whose target is not a page of this document are left out; their children stay.</summary>
    public static List<Bookmark> Read(PdfDocument document)
    {
        var pages = new Dictionary<PdfPage, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < document.PageCount; i++)
        {
            pages.TryAdd(document.Pages[i], i);
        }
        var result = new List<Bookmark>();
        var pending = new Stack<(PdfOutline Outline, int Level)>();
        foreach (PdfOutline top in document.Outlines.Reverse())
        {
            pending.Push((top, 0));
        }
        while (pending.Count > 0)
        {
            var (outline, level) = pending.Pop();
            if (outline.DestinationPage is { } target && pages.TryGetValue(target, out int index))
            {
                result.Add(new Bookmark(outline.Title, index, level));
            }
            foreach (PdfOutline child in outline.Outlines.Reverse())
            {
                pending.Push((child, level + 1));
            }
        }
        return result;
    }

    /// <summary>Adds the bookmarks to the document's outline; each one nests under the last one above its level.</summary>
    public static void Write(PdfDocument document, IEnumerable<Bookmark> bookmarks)
    {
        var open = new List<PdfOutline>();
        foreach (Bookmark bookmark in bookmarks)
        {
            if (bookmark.Page < 0 || bookmark.Page >= document.PageCount)
            {
                continue;
            }
            int level = Math.Clamp(bookmark.Level, 0, open.Count);
            open.RemoveRange(level, open.Count - level);
            PdfOutlineCollection parent = level == 0 ? document.Outlines : open[^1].Outlines;
            open.Add(parent.Add(bookmark.Title, document.Pages[bookmark.Page]));
        }
    }
}
