/*
 * Renders the ModeStep, DoneScreen and FilesStep components in a bUnit context whose services are
 * a session built by JobSessionTests.NewSession, a Lang and a dialog stub. The tests then read the
 * sums and lists the components show. Each test fills the shared session first and renders
 * afterwards, so the screen starts with the files and settings already in place. The Fact helper
 * reads one labelled figure from a screen's fact list.
 */
using Bunit;
using MagicPdfMerge.Components.Shared;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MagicPdfMerge.Tests;

/// <summary>The screens' own sums and lists, rendered with the session as the program registers it.</summary>
public class ScreenTests : TempFolder
{
    /// <summary>
    /// Every dialog throws, so a screen that tried to open a picker during a test fails at once
    /// instead of waiting on a window.
    /// </summary>
    private sealed class NoDialogs : FileDialogs
    {
        public override Task<IReadOnlyList<string>> PickFilesAsync() => throw new NotSupportedException();
        public override Task<string?> PickFolderAsync() => throw new NotSupportedException();
        public override Task<string?> PickTextAsync(string title) => throw new NotSupportedException();
        public override Task<string?> SaveTextAsync(string suggestedName, string text) => throw new NotSupportedException();
    }

    private readonly BunitContext context = new();
    private readonly JobSession session;

    public ScreenTests()
    {
        session = JobSessionTests.NewSession(Root);
        context.Services.AddSingleton(session);
        context.Services.AddSingleton(new Lang());
        context.Services.AddSingleton<FileDialogs>(new NoDialogs());
        // Loose mode answers JavaScript calls that no test set up with default values instead of
        // throwing.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>
    /// Single throws when no fact row, or more than one, carries the term, so a renamed or doubled
    /// label fails the test instead of reading the wrong figure.
    /// </summary>
    private static string Fact(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> screen, string term) =>
        screen.FindAll("dl.facts > div").Single(d => d.QuerySelector("dt")!.TextContent == term).QuerySelector("dd")!.TextContent;

    [Fact]
    public async Task ModeStepCountsTheNewFiles()
    {
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 7), Pdfs.Make(In("b.pdf"), 2), Pdfs.Make(In("locked.pdf"), 1, password: "pw")]);
        session.Settings.Split.Mode = SplitMode.EveryN;
        session.Settings.Split.EveryN = 3;
        var screen = context.Render<ModeStep>();

        // With every 3 pages, a.pdf's 7 pages give 3 parts and b.pdf's 2 pages give 1, so 4 in
        // all; the locked file counts in neither the pages nor the usable files.
        Assert.Equal("4", Fact(screen, "New files"));
        Assert.Equal("9", Fact(screen, "Pages"));
        Assert.Equal("2 of 3", Fact(screen, "Files"));
        Assert.Equal(10, screen.FindAll("input[name=splitmode]").Count);

        // The tenth radio is ByText, whose part count stays unknown until the content is read.
        screen.FindAll("input[name=splitmode]")[9].Change(true);
        Assert.Equal(SplitMode.ByText, session.Settings.Split.Mode);
        Assert.Equal("Depends on the content", Fact(screen, "New files"));
    }

    [Fact]
    public async Task DoneScreenListsWhatWasSavedAndWhatWasNot()
    {
        // One character of text makes a file that cannot be read as a PDF, which gives the failed
        // table its single row.
        File.WriteAllText(In("broken.pdf"), "x");
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 2), In("broken.pdf")]);
        session.Settings.Output.Folder = In("out");
        await session.RunAsync();
        var screen = context.Render<DoneScreen>();

        var tables = screen.FindAll("table.result-table");
        Assert.Equal(2, tables.Count);
        Assert.Equal(2, tables[0].QuerySelectorAll("tbody tr").Length);
        Assert.All(tables[0].QuerySelectorAll("tbody tr"), row => Assert.Contains("Checked", row.TextContent));
        var failed = Assert.Single(tables[1].QuerySelectorAll("tbody tr"));
        // The cell texts join with no separator, so the file name runs straight into the message.
        Assert.Equal("broken.pdfThe file is damaged or isn't a PDF.", failed.TextContent);
        Assert.Equal("2 of 2", Fact(screen, "Checked"));
    }

    [Fact]
    public async Task FilesStepReportsOnTheSelectedFile()
    {
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 3, bookmarks: [("One", 0, 0), ("Two", 2, 0)]), Pdfs.Make(In("locked.pdf"), 1, password: "pw")]);
        var screen = context.Render<FilesStep>();

        Assert.Equal("2 files, 3 pages", screen.Find(".list-head span").TextContent);
        Assert.Equal("a.pdf", screen.Find(".report-name").TextContent);
        Assert.Equal("3", Fact(screen, "Pages"));
        Assert.Equal("2", Fact(screen, "Bookmarks"));
        Assert.Equal("None", Fact(screen, "Protection"));

        // Adding files selects the first one; clicking the second item switches the report to the
        // locked file.
        screen.FindAll("li.file")[1].Click();
        Assert.Equal("Password to open (128 bit AES)", Fact(screen, "Protection"));
        Assert.Equal("Locked: it needs its password to open.", screen.Find("aside .hint").TextContent);
    }

    public override void Dispose()
    {
        // The render context is disposed first, so its components are released before the base
        // class cleans up.
        context.Dispose();
        base.Dispose();
    }
}
