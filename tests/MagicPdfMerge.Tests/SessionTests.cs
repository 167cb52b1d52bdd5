/*
 * Drives JobSession directly through adding files and folders, passwords, ordering and selection,
 * profiles, page and part counts, and whole runs. Pdfs.Make writes real PDFs into the temp folder,
 * and the expected counts follow from the page numbers passed to it. Each test builds its own
 * session over a data folder under Root, so profiles persist to disk between sessions made on the
 * same root. Runs need an output folder before the checks stop blocking. LangTests covers the
 * string lookups, plural counts and formatting that the screens show.
 */
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

namespace MagicPdfMerge.Tests;

/// <summary>The session joined as the program joins it: a profile store, the licence service and the strings.</summary>
public class JobSessionTests : TempFolder
{
    /// <summary>
    /// The profile store and the licence service share one data folder, so a second session on the
    /// same root reads what the first one persisted; ScreenTests builds its session here as well.
    /// </summary>
    internal static JobSession NewSession(string root) =>
        new(new ProfileStore(Path.Combine(root, "data")), new LicenseService(Path.Combine(root, "data")), new Lang());

    [Fact]
    public async Task AFolderAddsItsPdfsOnceAndSelectsTheFirst()
    {
        Pdfs.Make(In("in", "b.pdf"), 2);
        Pdfs.Make(In("in", "a.PDF"), 1);
        File.WriteAllText(In("in", "notes.txt"), "x");
        JobSession session = NewSession(Root);

        await session.AddPathsAsync([In("in")]);
        // Adding a.PDF again leaves one entry. A non-PDF named directly is kept and marked
        // unreadable, while the folder scan skipped it and still matched the upper-case extension.
        await session.AddPathsAsync([In("in", "a.PDF"), In("in", "notes.txt")]);

        Assert.Equal(["a.PDF", "b.pdf", "notes.txt"], session.Files.Select(f => f.Name));
        Assert.Equal("a.PDF", session.Selected?.Name);
        Assert.Equal(FileStatus.Unreadable, session.Files[2].Status);
        Assert.Equal(["a.PDF", "b.pdf"], session.Usable.Select(f => f.Name));
    }

    [Fact]
    public async Task OnePasswordOpensEveryLockedFileItFits()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("one.pdf"), 1, password: "pw"), Pdfs.Make(In("two.pdf"), 1, password: "pw"),
            Pdfs.Make(In("other.pdf"), 1, password: "else")]);
        Assert.Equal(3, session.LockedCount);

        // A wrong password leaves the file locked and returns the message; the right one also
        // unlocks two.pdf, but not other.pdf.
        Assert.Equal((false, "That password doesn't open this file."), await session.EnterPasswordAsync(session.Files[0].Id, "nope", true));
        Assert.Equal((true, null), await session.EnterPasswordAsync(session.Files[0].Id, "pw", true));
        Assert.Equal([FileStatus.Ready, FileStatus.Ready, FileStatus.NeedsPassword], session.Files.Select(f => f.Status));

        // A file added later tries the passwords typed so far.
        await session.AddPathsAsync([Pdfs.Make(In("three.pdf"), 1, password: "pw")]);
        Assert.Equal(FileStatus.Ready, session.Files[3].Status);
    }

    [Fact]
    public async Task SortMoveAndRemoveKeepTheSelection()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("c.pdf"), 1), Pdfs.Make(In("a.pdf"), 1), Pdfs.Make(In("b.pdf"), 1)]);
        session.Select(2);
        int changes = 0;
        session.Changed += () => changes++;

        // Starting from c, a, b with b selected, sorting by name moves the selection along with b
        // to its new index.
        session.SetSort(SortOrder.Name);
        Assert.Equal(["a.pdf", "b.pdf", "c.pdf"], session.Files.Select(f => f.Name));
        Assert.Equal("b.pdf", session.Selected?.Name);

        session.Move(2, 0);
        Assert.Equal(["c.pdf", "a.pdf", "b.pdf"], session.Files.Select(f => f.Name));
        Assert.Equal(SortOrder.Manual, session.Sort);
        // A target past the end leaves the order unchanged, as the next assertion shows after c is
        // removed.
        session.Move(0, 3);

        session.Remove(0);
        Assert.Equal(["a.pdf", "b.pdf"], session.Files.Select(f => f.Name));
        Assert.Equal(1, session.SelectedIndex);
        // Added order puts a before b, the order in which they were added.
        session.SetSort(SortOrder.Added);
        Assert.Equal(["a.pdf", "b.pdf"], session.Files.Select(f => f.Name));

        session.Select(-1);
        Assert.Null(session.Selected);
        session.Select(session.Files.Count);
        Assert.Null(session.Selected);
        // Six of the calls made since the handler was attached raise Changed, so a missing or
        // extra event changes this count.
        Assert.Equal(6, changes);
    }

    [Fact]
    public void SwitchingProfilesKeepsWhatWasPersistedButNoPassword()
    {
        JobSession session = NewSession(Root);
        session.SaveProfileAs("Weekly");
        session.Settings.Split.EveryN = 7;
        session.Settings.Security.OpenPassword = "secret";
        session.PersistCurrentProfile();

        session.SwitchProfile(ProfileStore.DefaultProfile);
        Assert.Equal(2, session.Settings.Split.EveryN);
        session.SwitchProfile("Weekly");
        // The open password comes back empty, while the split setting comes back as it was
        // persisted.
        Assert.Equal((7, ""), (session.Settings.Split.EveryN, session.Settings.Security.OpenPassword));
        // A fresh session on the same root lists both profiles, so they were written to disk, yet
        // the password never reaches settings.json.
        Assert.Equal([ProfileStore.DefaultProfile, "Weekly"], NewSession(Root).ProfileNames);
        Assert.DoesNotContain("secret", File.ReadAllText(In("data", "settings.json")));
    }

    [Fact]
    public async Task TheCountsFollowTheSettings()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 7)]);
        JobFile file = session.Files[0];

        session.Settings.Split.Mode = SplitMode.EveryN;
        session.Settings.Split.EveryN = 3;
        // Seven pages in threes give parts of 3, 3 and 1.
        Assert.Equal(3, session.PartsFor(file));
        session.Settings.Split.Mode = SplitMode.Ranges;
        // Page 9 lies past the end of the 7-page file, so only 1-2 makes a part.
        session.Settings.Split.Ranges = "1-2, 9";
        Assert.Equal(1, session.PartsFor(file));
        session.Settings.Split.Mode = SplitMode.ByText;
        Assert.Null(session.PartsFor(file));

        Assert.Equal(7, JobSession.MergePagesFor(file));
        file.Range = "2-3, 7";
        // Pages 2, 3 and 7 give 3; a range that lies wholly past the last page gives null instead
        // of zero.
        Assert.Equal(3, JobSession.MergePagesFor(file));
        file.Range = "8-9";
        Assert.Null(JobSession.MergePagesFor(file));
    }

    [Fact]
    public async Task ARunGoesThroughTheStepsToItsResult()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 3)]);
        // Without an output folder the session reports a blocking problem; SettingsChanged is
        // called after the folder is set so the blocking state is worked out again.
        Assert.True(session.HasBlockingProblems);
        session.Settings.Output.Folder = In("out");
        session.SettingsChanged();
        Assert.False(session.HasBlockingProblems);
        session.RunChecks();
        Assert.Contains(session.Checks!, c => c.Kind == CheckKind.Demo);

        await session.RunAsync();

        Assert.Equal(WizardStep.Done, session.Step);
        Assert.Equal(3, session.Result!.Saved);
        Assert.True(File.Exists(session.Result.LogPath));
        // BackToList drops the result but keeps the files; StartOver clears them and returns to
        // the first step.
        session.BackToList();
        Assert.Null(session.Result);
        Assert.Single(session.Files);
        session.StartOver();
        Assert.Equal((WizardStep.Files, 0), (session.Step, session.Files.Count));
    }

    [Fact]
    public async Task ACancelledRunEndsStopped()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 40)]);
        session.Settings.Output.Folder = In("out");
        // Cancelling on the first change seen while running stops the run early, and 40 pages
        // leave room for it to stop before every page is saved.
        session.Changed += () => { if (session.Step == WizardStep.Running) session.Cancel(); };

        await session.RunAsync();

        Assert.True(session.Result!.Cancelled);
        Assert.True(session.Result.Saved < 40);
        Assert.Equal(WizardStep.Done, session.Step);
    }

    [Fact]
    public async Task ARunThatCannotStartGoesBackToReviewWithTheReasonAndRunsAgain()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 2)]);
        // A file named taken sits where the output folder's parent must be, so the folder cannot
        // be created and the run cannot start.
        File.WriteAllText(In("taken"), "a file, not a folder");
        session.Settings.Output.Folder = In("taken", "out");

        await session.RunAsync();

        Assert.Equal((WizardStep.Review, null), (session.Step, session.Result));
        CheckItem reason = Assert.Single(session.Checks!, c => c.Level == CheckLevel.Problem);
        Assert.StartsWith("The run could not start: ", reason.Message);
        session.Settings.Output.Folder = In("out");
        // SettingsChanged replaces the failed-start problem with fresh checks, so a second run can
        // go ahead.
        session.SettingsChanged();
        Assert.DoesNotContain(session.Checks!, c => c.Level == CheckLevel.Problem);
        await session.RunAsync();
        Assert.Equal((WizardStep.Done, 2), (session.Step, session.Result!.Saved));
    }

    [Fact]
    public async Task RemovingAFileDropsTheChecksThatNamedIt()
    {
        JobSession session = NewSession(Root);
        await session.AddPathsAsync([Pdfs.Make(In("a.pdf"), 1), Pdfs.Make(In("locked.pdf"), 1, password: "pw")]);
        session.Settings.Output.Folder = In("out");
        session.RunChecks();
        int locked = session.Files[1].Id;
        Assert.Contains(session.Checks!, c => c.FileId == locked);

        session.Remove(1);

        // Removing the file also removes the checks tied to its Id, and nothing blocking is left
        // afterwards.
        Assert.DoesNotContain(session.Checks!, c => c.FileId == locked);
        Assert.False(session.HasBlockingProblems);
    }
}

/// <summary>
/// Checks Lang's key lookup, plural counts and number formatting, and Text.T against the same
/// strings.
/// </summary>
public class LangTests
{
    [Fact]
    public void KeysFallBackToThemselvesAndCountsHaveOneAndMany()
    {
        var lang = new Lang();
        Assert.Equal("Done", lang["common.done"]);
        Assert.Equal("no.such.key", lang["no.such.key"]);
        Assert.Equal("1 file", lang.Count("n.files", 1));
        // Counts use a thousands separator, and use the plural form for zero as well as for many.
        Assert.Equal("1,200 files", lang.Count("n.files", 1200));
        Assert.Equal("0 files", lang.Count("n.files", 0));
        Assert.Equal("3 of 4", lang.F("card.of", 3, 4));
    }

    [Fact]
    public void CoreTextsAreAnsweredOnlyWhereTheStringsHaveThem()
    {
        _ = new Lang();
        // A known key gives its text; an unknown key gives back the second argument.
        Assert.Equal("Done", Text.T("common.done", "English"));
        Assert.Equal("English", Text.T("checks.password", "English"));
    }
}
