using System.Net;
using MagicPdfMerge.Core;
using MagicPdfMerge.Licensing;
using PdfSharp.Pdf;

namespace MagicPdfMerge.Tests;

public class PreflightTests : TempFolder
{
    [Fact]
    public void LightsFollowTheFilesTheSettingsAndTheLicence()
    {
        JobFile ready = JobFile.FromPath(Pdfs.Make(In("ready.pdf"), 3));
        ready.Range = "9";
        JobFile locked = JobFile.FromPath(Pdfs.Make(In("locked.pdf"), 1, password: "pw"));
        File.WriteAllText(In("broken.pdf"), "x");
        JobFile broken = JobFile.FromPath(In("broken.pdf"));
        var settings = new JobSettings { Mode = JobMode.Merge };
        settings.Merge.FileName = "a/b";

        IReadOnlyList<CheckItem> checks = Preflight.Run([ready, locked, broken], settings, activated: false);

        Assert.Equal([
            (CheckLevel.Problem, CheckKind.Settings, (int?)null),
            (CheckLevel.Problem, CheckKind.Settings, ready.Id),
            (CheckLevel.NeedsLook, CheckKind.Password, locked.Id),
            (CheckLevel.Problem, CheckKind.Unreadable, broken.Id),
            (CheckLevel.NeedsLook, CheckKind.Count, null),
            (CheckLevel.Problem, CheckKind.OutputFolder, null),
            (CheckLevel.NeedsLook, CheckKind.Demo, null),
        ], checks.Select(c => (c.Level, c.Kind, c.FileId)));
        Assert.Equal("The pages \"9\" pick nothing from ready.pdf.", checks[1].Message);
        Assert.Equal("broken.pdf can't be used. The file is damaged or isn't a PDF.", checks[3].Message);
    }

    [Fact]
    public void ASplitWithNothingUsableIsRedAndAFolderIsGreen()
    {
        var settings = new JobSettings();
        settings.Output.Folder = In("out");
        IReadOnlyList<CheckItem> checks = Preflight.Run([], settings, activated: false);

        Assert.Equal([(CheckLevel.Problem, CheckKind.Count), (CheckLevel.Fine, CheckKind.OutputFolder), (CheckLevel.NeedsLook, CheckKind.Demo)],
            checks.Select(c => (c.Level, c.Kind)));
        Assert.Equal($"The new files go to {In("out")}.", checks[1].Message);
    }

    [Fact]
    public void TranslationsComeThroughTheResolverAndBadFormatsFallBack()
    {
        try
        {
            Text.Resolver = key => key == L.PreflightOutputFolder.Key ? "Nach {0}." : key == L.PreflightNoneUsable.Key ? "Nichts {9}" : "";
            Assert.Equal("Nach x.", Text.F(L.PreflightOutputFolder, "x"));
            Assert.Equal("There is no file that can be used.", Text.F(L.PreflightNoneUsable));
            Assert.Equal("Only one file can be merged: the result is a copy of it.", Text.T(L.PreflightOneFile));
        }
        finally
        {
            Text.Resolver = null;
        }
    }
}

public class SettingsRulesTests
{
    [Theory]
    [InlineData("1-3,7-8,12", 10, "0,1,2|6,7")]
    [InlineData("-2; 9-", 10, "0,1|8,9")]
    [InlineData("1-2 5", 10, "0,1,4")]
    [InlineData("8-12", 10, "7,8,9")]
    [InlineData("11-12", 10, "")]
    [InlineData("", 10, "")]
    [InlineData("5-3", 10, null)]
    [InlineData("0", 10, null)]
    [InlineData("-", 10, null)]
    [InlineData("a", 10, null)]
    public void PageRangesParseToZeroBasedRuns(string text, int pages, string? expected)
    {
        List<List<int>>? parsed = PageRanges.Parse(text, pages);
        Assert.Equal(expected, parsed is null ? null : string.Join("|", parsed.Select(r => string.Join(",", r))));
    }

    [Fact]
    public void ValidateChecksOnlyTheCurrentModeAndSecurity()
    {
        var settings = new JobSettings();
        settings.Split.Mode = SplitMode.Ranges;
        settings.Split.Ranges = "5-";
        Assert.Empty(settings.Validate());
        settings.Split.Ranges = "x";
        settings.Split.Pattern = "{name}{bad}";
        settings.Merge.FileName = "";
        Assert.Equal(2, settings.Validate().Count);

        settings.Mode = JobMode.Merge;
        Assert.Single(settings.Validate());
        settings.Merge.FileName = "ok";
        settings.Security.Mode = OutputProtection.Password;
        Assert.Single(settings.Validate());
        settings.Security.OwnerPassword = "owner";
        Assert.Empty(settings.Validate());
        settings.Security.OpenPassword = "open";
        Assert.Single(settings.Validate());
        settings.Security.ConfirmPassword = "open";
        Assert.Empty(settings.Validate());
    }

    [Fact]
    public void CloneIsDeepAndKeepsTheConfirmation()
    {
        var settings = new JobSettings();
        settings.Security.ConfirmPassword = "c";
        JobSettings copy = settings.Clone();
        copy.Split.Pattern = "other";
        Assert.Equal("c", copy.Security.ConfirmPassword);
        Assert.NotEqual("other", settings.Split.Pattern);
    }

    [Fact]
    public void NamesAreFilledSanitizedAndKeptUnique()
    {
        Assert.Equal("r-007-3-9-007", OutputNamer.Fill("{NAME}-{n}-{from}-{to}-{label}", "r", 7, 120, 3, 9, " "));
        Assert.Equal("Chapter", OutputNamer.Fill("{label}", "r", 1, 1, 1, 1, "Chapter"));
        Assert.True(OutputNamer.IsValidPattern("{name}_{n}"));
        Assert.False(OutputNamer.IsValidPattern("{name}_{page}"));
        Assert.False(OutputNamer.IsValidPattern(" "));
        Assert.Equal("a_b_c", OutputNamer.Sanitize("a/b:c.. ", "x"));
        Assert.Equal("x", OutputNamer.Sanitize("...", "x"));

        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "report.pdf"), "");
        var namer = new OutputNamer();
        Assert.Equal(Path.Combine(folder, "report_2.pdf"), namer.Unique(folder, "report"));
        Assert.Equal(Path.Combine(folder, "report_3.pdf"), namer.Unique(folder, "report"));
        Assert.Equal(Path.Combine(folder, new string('a', 150) + ".pdf"), namer.Unique(folder, new string('a', 200)));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CsvCellsAreQuotedAndFormulasDisarmed()
    {
        Assert.Equal("plain", JobLogWriter.Csv("plain"));
        Assert.Equal("\"a,b\"", JobLogWriter.Csv("a,b"));
        Assert.Equal("\"a\"\"b\"", JobLogWriter.Csv("a\"b"));
        Assert.Equal("\"'=a,b\"", JobLogWriter.Csv("=a,b"));
        Assert.Equal("'-1", JobLogWriter.Csv("-1"));
    }

    [Fact]
    public void PageListsAreDescribedAsRuns()
    {
        Assert.Equal("1-3, 6", SplitMergeEngine.Describe([0, 1, 2, 5]));
        Assert.Equal("3, 1", SplitMergeEngine.Describe([2, 0]));
        Assert.EndsWith(", …", SplitMergeEngine.Describe(Enumerable.Range(0, 30).Select(i => i * 2).ToList()));
    }
}

public class PdfPartsTests : TempFolder
{
    private static PdfDictionary Attach(PdfDocument document, string name, byte[] data)
    {
        var stream = new PdfDictionary(document);
        stream.CreateStream(data);
        document.Internals.AddObject(stream);
        var files = new PdfDictionary(document);
        files.Elements["/F"] = stream.Reference;
        var spec = new PdfDictionary(document);
        spec.Elements["/Type"] = new PdfName("/Filespec");
        spec.Elements["/F"] = new PdfString(name);
        spec.Elements["/EF"] = files;
        document.Internals.AddObject(spec);
        return spec;
    }

    [Fact]
    public void AttachmentsAreSavedUnderSafeUniqueNames()
    {
        using OpenResult opened = PdfOpener.Open(Pdfs.Make(In("a.pdf"), 1), null);
        PdfDocument document = opened.Document!;
        Attach(document, @"C:\docs\note.txt", [1, 2]);
        Attach(document, "note.txt", [3]);
        Attach(document, "", [4]);

        Assert.Equal(3, PdfAttachments.SaveAll(document, In("att")));
        Assert.Equal([1, 2], File.ReadAllBytes(In("att", "note.txt")));
        Assert.Equal([3], File.ReadAllBytes(In("att", "note_2.txt")));
        Assert.Equal([4], File.ReadAllBytes(In("att", "attachment.bin")));
        Assert.Equal(3, PdfFacts.Read(document).Attachments);
    }

    [Fact]
    public void FactsCountPagesAndBookmarksAndNameTheirDifferences()
    {
        using OpenResult opened = PdfOpener.Open(Pdfs.Make(In("a.pdf"), 3, bookmarks: [("One", 0, 0), ("One.a", 1, 1), ("Two", 2, 0)]), null, false);
        PdfFacts facts = PdfFacts.Read(opened.Document!);

        Assert.Equal(new PdfFacts(3, 3, 0, 0, 0), facts);
        Assert.Empty(facts.DifferencesFrom(facts with { Signatures = 1 }));
        Assert.Equal(["쪽수 4→3", "북마크 0→3"], facts.DifferencesFrom(facts with { Pages = 4, Bookmarks = 0 }));
    }

    [Fact]
    public void ProtectionIsReadWhereTheFilterIsWrittenWithWhiteSpace()
    {
        string locked = Pdfs.Make(In("locked.pdf"), 1, password: "pw");
        string raw = File.ReadAllText(locked, System.Text.Encoding.Latin1);
        int filter = raw.IndexOf("/Filter/Standard", StringComparison.Ordinal);
        int lineBreak = raw.LastIndexOf("obj\n", filter, StringComparison.Ordinal) + 3;
        // The line break after "obj" makes room for the space, so the cross-reference offsets still hold.
        File.WriteAllText(locked, raw[..lineBreak] + raw[(lineBreak + 1)..filter] + "/Filter /Standard" + raw[(filter + 16)..], System.Text.Encoding.Latin1);

        JobFile file = JobFile.FromPath(locked, ["pw"]);

        Assert.Equal((FileStatus.Ready, ProtectionKind.OpenPassword, "128 bit AES"), (file.Status, file.Protection.Kind, file.Protection.Algorithm));
    }

    [Fact]
    public void OutlineLevelsRebuildTheTree()
    {
        using var document = new PdfDocument();
        for (int i = 0; i < 3; i++) document.AddPage();
        PdfOutlineReader.Write(document, [new("A", 0, 0), new("A.1", 1, 1), new("A.1.a", 1, 2), new("deep", 2, 5), new("B", 2, 0), new("gone", 9, 0)]);

        Assert.Equal(["A", "B"], document.Outlines.Select(o => o.Title));
        Assert.Equal(["A.1.a"], document.Outlines[0].Outlines[0].Outlines.Select(o => o.Title));
        // A bookmark that skips levels nests one below the bookmark before it.
        Assert.Equal([("A", 0, 0), ("A.1", 1, 1), ("A.1.a", 1, 2), ("deep", 2, 3), ("B", 2, 0)],
            PdfOutlineReader.Read(document).Select(b => (b.Title, b.Page, b.Level)));
    }
}

public class ProfileStoreTests : TempFolder
{
    [Fact]
    public void SaveAsAndSwitchKeepProfilesButNeverPasswords()
    {
        var store = new ProfileStore(Root);
        JobSettings edited = store.Current.Clone();
        edited.Split.EveryN = 5;
        edited.Security.OpenPassword = "secret";
        edited.Security.OwnerPassword = "owner";
        store.SaveProfileAs(" Weekly ", edited);

        string saved = File.ReadAllText(In("settings.json"));
        Assert.DoesNotContain("secret", saved);
        Assert.DoesNotContain("owner", saved);

        var reopened = new ProfileStore(Root);
        Assert.Equal("Weekly", reopened.State.CurrentProfile);
        Assert.Equal([ProfileStore.DefaultProfile, "Weekly"], reopened.ProfileNames);
        Assert.Equal(5, reopened.Current.Split.EveryN);
        Assert.Equal(2, reopened.Switch(ProfileStore.DefaultProfile).Split.EveryN);
        Assert.Equal(5, reopened.Switch("Weekly").Split.EveryN);
        Assert.Equal(5, reopened.Switch("missing").Split.EveryN);
        Assert.Equal("Weekly", reopened.State.CurrentProfile);
        Assert.Throws<ArgumentException>(() => reopened.SaveProfileAs("  ", edited));
    }

    [Fact]
    public void ACorruptFileIsSetAsideAndDefaultsLoad()
    {
        File.WriteAllText(In("settings.json"), "{ broken");
        var store = new ProfileStore(Root);

        Assert.Equal("{ broken", File.ReadAllText(In("settings.json.corrupt")));
        Assert.Equal([ProfileStore.DefaultProfile], store.ProfileNames);
        Assert.Equal(ProfileStore.DefaultProfile, store.State.CurrentProfile);
    }
}

public class LicenseManagerTests : TempFolder
{
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        }
    }

    private readonly CountingHandler server = new();

    private LicenseManager Manager() =>
        new(LicenseSetup.Config, new MachineInfo(), new HttpClient(server), Root, "1.0");

    [Fact]
    public async Task StartsAsDemoAndRefusesABadKeyWithoutARequest()
    {
        LicenseManager manager = Manager();
        Assert.Equal((LicenseState.Demo, false, null), (manager.State, manager.IsActivated, manager.Details));

        LicenseResult result = await manager.ActivateAsync("MSR-AAAAA-BBBBB");
        Assert.False(result.Ok);
        Assert.Equal(0, server.Requests);
        Assert.Equal(LicenseState.Demo, manager.State);
    }

    [Fact]
    public void OfflineRequestCarriesTheKeyAndFingerprint()
    {
        LicenseManager manager = Manager();
        Assert.Null(manager.CreateOfflineRequest("bad"));

        OfflineActivationRequest request = OfflineFiles.ReadRequest(manager.CreateOfflineRequest(" MSRAAAAABBBBBCCCCCDDDDDEEEEE ")!)!;
        Assert.Equal("MSR-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", request.Key);
        Assert.Equal(manager.Fingerprint, request.MachineFingerprint);
        Assert.Equal("1.0", request.AppVersion);
        Assert.Equal(Environment.MachineName, request.ComputerName);
        Assert.False(File.Exists(In(a.z.켊())));
    }

    [Fact]
    public void AResponseThatDoesNotVerifyIsRefusedAndNotStored()
    {
        LicenseManager manager = Manager();
        using var key = SigningKeys.CreateNew();
        string certificate = ActivationCertificateTests.Sign(key, a.z.켄(), new CertificateData { Product = a.z.켇(), MachineFingerprint = manager.Fingerprint });
        string response = OfflineFiles.Write(new OfflineActivationResponse { Certificate = certificate });

        Assert.False(manager.ImportOfflineResponse("MSR-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", response).Ok);
        Assert.False(manager.ImportOfflineResponse("MSR-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", "{}").Ok);
        Assert.False(File.Exists(In(a.z.켊())));
        Assert.Equal(LicenseState.Demo, Manager().State);
    }

    [Fact]
    public async Task ReleasingWithNothingToReleaseSucceedsWithoutARequest()
    {
        LicenseResult result = await Manager().DeactivateAsync();
        Assert.True(result.Ok);
        Assert.Equal(0, server.Requests);
    }
}
