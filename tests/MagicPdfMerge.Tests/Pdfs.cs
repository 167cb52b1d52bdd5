using MagicPdfMerge.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace MagicPdfMerge.Tests;

/// <summary>Makes the PDFs the tests run on, and reads back what a run wrote.</summary>
internal static class Pdfs
{
    static Pdfs() => SystemFontResolver.EnsureInstalled();

    /// <summary>
    /// A PDF whose page i reads "&lt;file name&gt; &lt;i&gt;" (1-based), plus "Invoice No" on the
    /// marked pages, with the given bookmarks and, optionally, an open password.
    /// </summary>
    public static string Make(string path, int pages, string? password = null, int[]? marked = null,
        params (string Title, int Page, int Level)[] bookmarks) => Make(path, pages, 0, password, marked, bookmarks);

    /// <summary>The same, with <paramref name="fillerLines"/> lines of random hex below, to give the pages weight.</summary>
    public static string Make(string path, int pages, int fillerLines, string? password = null, int[]? marked = null,
        params (string Title, int Page, int Level)[] bookmarks)
    {
        using var document = new PdfDocument();
        string name = Path.GetFileNameWithoutExtension(path);
        for (int i = 0; i < pages; i++)
        {
            PdfPage page = document.AddPage();
            using XGraphics graphics = XGraphics.FromPdfPage(page);
            string text = $"{name} {i + 1}" + (marked?.Contains(i + 1) == true ? " Invoice No" : "");
            graphics.DrawString(text, new XFont("Arial", 20), XBrushes.Black, 50, 100);
            for (int line = 0; line < fillerLines; line++)
            {
                graphics.DrawString(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(200)), new XFont("Arial", 4), XBrushes.Gray, 20, 120 + line * 5);
            }
        }
        document.Info.Title = name + " title";
        document.Info.Author = "Ann";
        PdfOutlineReader.Write(document, bookmarks.Select(b => new Bookmark(b.Title, b.Page, b.Level)));
        if (password is not null)
        {
            document.SecuritySettings.UserPassword = password;
            document.SecuritySettings.OwnerPassword = password + "-owner";
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        document.Save(path);
        return path;
    }

    /// <summary>Each page's text without white space, read through PdfPig.</summary>
    public static string[] Texts(string path, string? password = null)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path, new UglyToad.PdfPig.ParsingOptions { Password = password ?? "" });
        return document.GetPages().Select(p => string.Concat(p.Text.Where(c => !char.IsWhiteSpace(c)))).ToArray();
    }

    /// <summary>The first token of each page ("alpha1"): which page of which file it is.</summary>
    public static string[] Origins(string path, string? password = null) =>
        Texts(path, password).Select(t => t.Split("InvoiceNo")[0].Split("Contoso")[0]).ToArray();

    public static List<(string Title, int Page, int Level)> Outline(string path, string? password = null)
    {
        using OpenResult opened = PdfOpener.Open(path, password is null ? null : [password], false);
        return PdfOutlineReader.Read(opened.Document!).Select(b => (b.Title, b.Page, b.Level)).ToList();
    }
}

/// <summary>A folder of its own for each test, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("msr-test-").FullName;

    protected string In(params string[] parts) => Path.Combine([Root, .. parts]);

    public virtual void Dispose() => Directory.Delete(Root, true);
}
