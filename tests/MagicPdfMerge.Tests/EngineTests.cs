using ClosedXML.Excel;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Tests;

/// <summary>Jobs run as the program runs them: files through JobFile.FromPath, then the engine, not activated.</summary>
public class SplitTests : TempFolder
{
    private string Doc => Pdfs.Make(In("in", "doc.pdf"), 7, marked: [3, 6],
        bookmarks: [("One", 1, 0), ("One.a", 2, 1), ("Two", 4, 0)]);

    private JobSettings Split(SplitMode mode)
    {
        var settings = new JobSettings();
        settings.Split.Mode = mode;
        settings.Split.EveryN = 3;
        settings.Split.Parts = 3;
        settings.Split.Ranges = "2-3; 6";
        settings.Split.Text = " invoice ";
        settings.Split.Pattern = "{name}-{n}-{from}-{to}-{label}";
        settings.Output.Folder = In("out");
        return settings;
    }

    private static Task<JobRunResult> Run(JobSettings settings, params string[] paths) =>
        new SplitMergeEngine().RunAsync(paths.Select(p => JobFile.FromPath(p)).ToList(), settings, false);

    [Theory]
    [InlineData(SplitMode.EachPage, "1|2|3|4|5|6|7")]
    [InlineData(SplitMode.EveryN, "1,2,3|4,5,6|7")]
    [InlineData(SplitMode.EqualParts, "1,2,3|4,5|6,7")]
    [InlineData(SplitMode.Ranges, "2,3|6")]
    [InlineData(SplitMode.ExtractPages, "2,3,6")]
    [InlineData(SplitMode.Odd, "1,3,5,7")]
    [InlineData(SplitMode.Even, "2,4,6")]
    [InlineData(SplitMode.BySize, "1,2,3,4,5,6,7")]
    [InlineData(SplitMode.ByBookmark, "1|2,3,4|5,6,7")]
    [InlineData(SplitMode.ByText, "1,2|3,4,5|6,7")]
    public async Task EachModeWritesItsParts(SplitMode mode, string parts)
    {
        JobRunResult result = await Run(Split(mode), Doc);

        string[][] expected = parts.Split('|').Select(p => p.Split(',').Select(n => "doc" + n).ToArray()).ToArray();
        Assert.Equal(expected.Length, result.Saved);
        Assert.Equal(expected, result.Entries.Select(e => Pdfs.Origins(e.OutputFile)).ToArray());
        Assert.All(result.Entries, e => Assert.Equal(L.Verified(), e.Verified));
    }

    [Fact]
    public async Task PartsAreNamedByThePatternInAFolderPerFileAndKeepTheirBookmarks()
    {
        JobSettings settings = Split(SplitMode.ByBookmark);
        settings.Split.FolderPerFile = true;
        JobRunResult result = await Run(settings, Doc, Pdfs.Make(In("in", "b:c.pdf"), 2));

        Assert.Equal(
            [In("out", "doc", "doc-1-1-1-1.pdf"), In("out", "doc", "doc-2-2-4-One.pdf"), In("out", "doc", "doc-3-5-7-Two.pdf")],
            result.Entries.Take(3).Select(e => e.OutputFile));
        Assert.Equal([("One", 0, 0), ("One.a", 1, 1)], Pdfs.Outline(result.Entries[1].OutputFile));
        Assert.Equal([("Two", 0, 0)], Pdfs.Outline(result.Entries[2].OutputFile));
        // A file without bookmarks fails on its own, named in the log; the other's parts stand.
        Assert.Equal(L.EntryFailed(), result.Entries[3].Status);
        Assert.Equal("this file has no bookmarks to cut at", result.Entries[3].Note);
        Assert.Equal(3, result.Saved);
    }

    [Fact]
    public async Task BySizeCutsIntoRunsUnderTheLimit()
    {
        JobSettings settings = Split(SplitMode.BySize);
        settings.Split.MaxSizeMb = 0.1;
        JobRunResult result = await Run(settings, Pdfs.Make(In("in", "bulk.pdf"), 8, fillerLines: 150));

        Assert.True(result.Saved > 1);
        Assert.All(result.Entries, e => Assert.True(e.SizeBytes <= 0.1 * 1024 * 1024 || e.Pages == 1));
        string[] pages = result.Entries.SelectMany(e => Pdfs.Origins(e.OutputFile)).ToArray();
        Assert.Equal(Enumerable.Range(1, 8).Select(n => "bulk" + n), pages.Select(p => p[..5]));
    }

    [Fact]
    public async Task DemoOutputIsWatermarkedAndTheLogIsWritten()
    {
        JobSettings settings = Split(SplitMode.EveryN);
        settings.Output.Log = LogFormat.Csv;
        JobRunResult result = await Run(settings, Doc);

        Assert.All(Pdfs.Texts(result.Entries[0].OutputFile), t => Assert.Contains("ContosoDocumentServicesInc.", t));
        Assert.Equal(In("out"), Path.GetDirectoryName(result.LogPath));
        Assert.Matches(@"split_log_\d{8}_\d{6}\.csv$", result.LogPath);
        string[] lines = File.ReadAllLines(result.LogPath!);
        Assert.Equal(4, lines.Length);
        Assert.Equal(["원본파일명", "산출파일명", "페이지수", "페이지범위", "크기(KB)", "상태", "검증", "비고"], lines[0].Split(','));
        Assert.Equal([In("in", "doc.pdf"), result.Entries[0].OutputFile, "3", "1-3"], lines[1].Split(',')[..4]);
        Assert.Equal([L.EntryOk(), L.Verified(), ""], lines[1].Split(',')[5..]);
    }

    [Fact]
    public async Task CancellingStopsTheRunAndPutsTheFileBack()
    {
        using var cancel = new CancellationTokenSource();
        var files = new List<JobFile> { JobFile.FromPath(Doc) };
        JobRunResult result = await new SplitMergeEngine().RunAsync(files, Split(SplitMode.EachPage), false,
            new CancelOnReport(cancel), cancel.Token);

        Assert.True(result.Cancelled);
        Assert.Empty(result.Entries);
        Assert.Null(result.LogPath);
        Assert.Equal(FileStatus.Ready, files[0].Status);
        Assert.False(Directory.EnumerateFiles(In("out"), "*", SearchOption.AllDirectories).Any());
    }

    private sealed class CancelOnReport(CancellationTokenSource cancel) : IProgress<JobProgress>
    {
        public void Report(JobProgress value) => cancel.Cancel();
    }
}

public class MergeTests : TempFolder
{
    private JobSettings Merge()
    {
        var settings = new JobSettings { Mode = JobMode.Merge };
        settings.Merge.FileName = "together ";
        settings.Output.Folder = In("out");
        return settings;
    }

    [Fact]
    public async Task MergesInOrderWithRangesAndNameBookmarks()
    {
        JobFile alpha = JobFile.FromPath(Pdfs.Make(In("alpha.pdf"), 3, bookmarks: [("Intro", 0, 0)]));
        alpha.Range = "3, 1";
        JobFile beta = JobFile.FromPath(Pdfs.Make(In("beta.pdf"), 2));
        JobSettings settings = Merge();
        settings.Output.Log = LogFormat.Excel;

        JobRunResult result = await new SplitMergeEngine().RunAsync([alpha, beta], settings, false);

        JobLogEntry entry = Assert.Single(result.Entries);
        Assert.Equal(In("out", "together.pdf"), entry.OutputFile);
        Assert.Equal("alpha.pdf, beta.pdf", entry.SourceFile);
        Assert.Equal(["alpha3", "alpha1", "beta1", "beta2"], Pdfs.Origins(entry.OutputFile));
        Assert.Equal([("alpha", 0, 0), ("Intro", 1, 1), ("beta", 2, 0)], Pdfs.Outline(entry.OutputFile));
        Assert.All([alpha, beta], f => Assert.Equal((FileStatus.Done, 1), (f.Status, f.OutputCount)));

        using var book = new XLWorkbook(result.LogPath!);
        IXLWorksheet sheet = book.Worksheet(1);
        Assert.Equal("상태", sheet.Cell(1, 6).GetString());
        Assert.Equal(entry.OutputFile, sheet.Cell(2, 2).GetString());
        Assert.Equal(L.EntryOk(), sheet.Cell(2, 6).GetString());
    }

    [Fact]
    public async Task AlternateTakesOnePageFromEachInTurn()
    {
        JobSettings settings = Merge();
        settings.Merge.Alternate = true;
        JobRunResult result = await new SplitMergeEngine().RunAsync(
            [JobFile.FromPath(Pdfs.Make(In("alpha.pdf"), 3, bookmarks: [("Intro", 0, 0)])), JobFile.FromPath(Pdfs.Make(In("beta.pdf"), 1))], settings, false);

        Assert.Equal(["alpha1", "beta1", "alpha2", "alpha3"], Pdfs.Origins(result.Entries[0].OutputFile));
        Assert.Empty(Pdfs.Outline(result.Entries[0].OutputFile));
    }

    [Fact]
    public async Task CutBySizeNamesEachPart()
    {
        JobSettings settings = Merge();
        settings.Merge.SplitBySize = true;
        settings.Merge.MaxSizeMb = 0.1;
        JobRunResult result = await new SplitMergeEngine().RunAsync(
            [JobFile.FromPath(Pdfs.Make(In("a.pdf"), 4, fillerLines: 150)), JobFile.FromPath(Pdfs.Make(In("b.pdf"), 4, fillerLines: 150))], settings, false);

        int count = result.Entries.Count;
        Assert.True(count > 1);
        Assert.Equal(Enumerable.Range(1, count).Select(n => In("out", $"together part {n} of {count}.pdf")), result.Entries.Select(e => e.OutputFile));
        Assert.Equal(8, result.Entries.Sum(e => e.Pages));
        Assert.Equal("1-" + result.Entries[0].Pages, result.Entries[0].PageRange);
    }

    [Fact]
    public async Task LockedFilesOpenWithTheirPasswordAndTheRestAreSkipped()
    {
        string locked = Pdfs.Make(In("locked.pdf"), 2, password: "pw");
        File.WriteAllText(In("broken.pdf"), "not a pdf");
        File.WriteAllText(In("sealed.pdf"), "%PDF-1.4\ntrailer << /Encrypt << /Filter /Adobe.PubSec /V 4 >> >>\n");
        JobFile opened = JobFile.FromPath(locked, ["wrong", "pw"]);
        JobFile still = JobFile.FromPath(locked);
        JobFile broken = JobFile.FromPath(In("broken.pdf"));
        JobFile sealedFile = JobFile.FromPath(In("sealed.pdf"));
        Assert.Equal((FileStatus.Ready, "pw", ProtectionKind.OpenPassword), (opened.Status, opened.Password, opened.Protection.Kind));
        Assert.Equal((FileStatus.NeedsPassword, ProtectionKind.OpenPassword), (still.Status, still.Protection.Kind));
        Assert.Equal((FileStatus.Unreadable, "The file is damaged or isn't a PDF."), (broken.Status, broken.Error));
        Assert.Equal((FileStatus.Unsupported, ProtectionKind.Other), (sealedFile.Status, sealedFile.Protection.Kind));

        JobFile plain = JobFile.FromPath(Pdfs.Make(In("plain.pdf"), 1));
        JobRunResult result = await new SplitMergeEngine().RunAsync([opened, still, broken, sealedFile, plain], Merge(), false);

        Assert.Equal(["locked1", "locked2", "plain1"], Pdfs.Origins(In("out", "together.pdf")));
        Assert.Equal([L.EntrySkipped(), L.EntrySkipped(), L.EntrySkipped(), L.EntryOk()], result.Entries.Select(e => e.Status));
        Assert.Equal(["Locked - no password", "The file is damaged or isn't a PDF.", sealedFile.Error], result.Entries.Take(3).Select(e => e.Note));
        Assert.Equal((1, 3), (result.Saved, result.NotSaved));
    }

    [Fact]
    public async Task ProtectsTheOutputWithPasswordsAndPermissions()
    {
        JobSettings settings = Merge();
        settings.Security.Mode = OutputProtection.Password;
        settings.Security.OpenPassword = settings.Security.ConfirmPassword = "open";
        settings.Security.OwnerPassword = "owner";
        settings.Security.PermitPrint = false;
        settings.Security.PermitEdit = false;
        JobRunResult result = await new SplitMergeEngine().RunAsync([JobFile.FromPath(Pdfs.Make(In("a.pdf"), 2))], settings, false);
        string output = result.Entries[0].OutputFile;

        Assert.Equal(L.Verified(), result.Entries[0].Verified);
        Assert.Equal(["a1", "a2"], Pdfs.Origins(output, "open"));
        Assert.ThrowsAny<Exception>(() => Pdfs.Texts(output));
        using (OpenResult byOwner = PdfOpener.Open(output, ["owner"]))
        {
            Assert.Equal((OpenOutcome.Ok, "owner"), (byOwner.Outcome, byOwner.PasswordUsed));
        }
        int p = PdfProtectionReader.Read(output)!.P;
        Assert.Equal((0, 16, 0, 256), (p & 4, p & 16, p & 8, p & 256));
    }

    [Theory]
    [InlineData(PropertiesMode.Keep, "a title", "Ann")]
    [InlineData(PropertiesMode.Clear, "", "")]
    [InlineData(PropertiesMode.Edit, "New", "Ann")]
    public async Task DocumentPropertiesAreKeptClearedOrEdited(PropertiesMode mode, string title, string author)
    {
        JobSettings settings = Merge();
        settings.Properties.Mode = mode;
        settings.Properties.Title = " New ";
        settings.Properties.Author = " ";
        JobRunResult result = await new SplitMergeEngine().RunAsync([JobFile.FromPath(Pdfs.Make(In("a.pdf"), 1))], settings, false);

        using OpenResult output = PdfOpener.Open(result.Entries[0].OutputFile, null, false);
        Assert.Equal((title, author), (output.Document!.Info.Title, output.Document.Info.Author));
    }
}
