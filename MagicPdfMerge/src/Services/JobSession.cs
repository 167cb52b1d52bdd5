using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>The steps of the wizard, in order.</summary>
public enum WizardStep { Files, Mode, Options, Review, Running, Done }

/// <summary>
/// Everything the screens share, one for the program: the file list, the current profile's settings,
/// the wizard's step, the checks and the run. Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class JobSession
{
    private readonly List<JobFile> files = [];
    private readonly ProfileStore store;
    private readonly ILicenseService license;
    private readonly Lang lang;
    /// <summary>Passwords typed in this session, tried on files added later; kept in memory only.</summary>
    private readonly List<string> passwords = [];
    private CancellationTokenSource? running;
    private JobFile? selected;

    public JobSession(ProfileStore store, ILicenseService license, Lang lang)
    {
        this.store = store;
        this.license = license;
        this.lang = lang;
        Settings = store.Current.Clone();
        license.Changed += Notify;
    }

    public event Action? Changed;

    public void Notify() => Changed?.Invoke();

    public bool Activated => license.IsActivated;

    // ---- files ----

    public IReadOnlyList<JobFile> Files => files;

    public int SelectedIndex => selected is null ? -1 : files.IndexOf(selected);

    /// <summary>The selected file while it is listed.</summary>
    public JobFile? Selected => SelectedIndex >= 0 ? selected : null;

    public SortOrder Sort { get; private set; } = SortOrder.Added;

    /// <summary>The files a run will use: in a split, pictures are left out.</summary>
    public IEnumerable<JobFile> Usable => files.Where(f => f.CanUse && (IsMerge || !f.IsImage));

    public int LockedCount => files.Count(f => f.Status == FileStatus.NeedsPassword);

    /// <summary>Adds files, and the PDFs and pictures directly in folders; a path already listed is skipped.</summary>
    public async Task AddPathsAsync(IEnumerable<string> paths)
    {
        var wanted = paths.SelectMany<string, string>(p => Directory.Exists(p)
                ? Directory.EnumerateFiles(p).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || JobFile.IsImagePath(f)).Order(StringComparer.OrdinalIgnoreCase)
                : [p])
            .Select(Path.GetFullPath)
            .Where(p => !files.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (wanted.Count == 0) return;
        var known = passwords.ToList();
        var added = await Task.Run(() => wanted.Select(p => JobFile.FromPath(p, known)).ToList());
        files.AddRange(added);
        if (Selected is null) selected = added[0];
        SetSort(Sort);
    }

    /// <summary>A position outside the list selects nothing.</summary>
    public void Select(int index)
    {
        selected = index >= 0 && index < files.Count ? files[index] : null;
        Notify();
    }

    public void SetSort(SortOrder order)
    {
        Sort = order;
        IEnumerable<JobFile>? sorted = order switch
        {
            SortOrder.Added => files.OrderBy(f => f.Id),
            SortOrder.Name => files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
            SortOrder.Modified => files.OrderBy(f => f.Modified),
            _ => null,
        };
        if (sorted is not null)
        {
            var list = sorted.ToList();
            files.Clear();
            files.AddRange(list);
        }
        RefreshChecks();
    }

    /// <summary>Moves a file to another position; the order becomes manual.</summary>
    public void Move(int from, int to)
    {
        if (from < 0 || from >= files.Count || to < 0 || to >= files.Count || from == to) return;
        var file = files[from];
        files.RemoveAt(from);
        files.Insert(to, file);
        Sort = SortOrder.Manual;
        RefreshChecks();
    }

    public void Remove(int index)
    {
        if (index < 0 || index >= files.Count) return;
        files.RemoveAt(index);
        RefreshChecks();
    }

    public void Clear()
    {
        files.Clear();
        RefreshChecks();
    }

    /// <summary>
    /// Re-reads a locked file with the password and, when asked, every other locked file too.
    /// Gives back whether the file opened, and why not.
    /// </summary>
    public async Task<(bool Ok, string? Error)> EnterPasswordAsync(int fileId, string password, bool tryOthers)
    {
        var file = files.FirstOrDefault(f => f.Id == fileId);
        if (file is null) return (false, null);
        var others = tryOthers ? files.Where(f => f != file && f.Status == FileStatus.NeedsPassword).ToList() : [];
        await Task.Run(() =>
        {
            file.Refresh([password]);
            if (file.Status != FileStatus.NeedsPassword)
                foreach (var other in others) other.Refresh([password]);
        });
        if (file.Status != FileStatus.NeedsPassword && !passwords.Contains(password)) passwords.Add(password);
        RefreshChecks();
        return file.Status switch
        {
            FileStatus.NeedsPassword => (false, lang["pw.wrong"]),
            FileStatus.Ready => (true, null),
            _ => (false, file.Error),
        };
    }

    // ---- settings and profiles ----

    /// <summary>The current profile's settings as edited here; saved only by <see cref="PersistCurrentProfile"/> or <see cref="SaveProfileAs"/>.</summary>
    public JobSettings Settings { get; private set; }

    public IReadOnlyList<string> SettingsErrors => Settings.Validate();

    public bool IsMerge => Settings.Mode == JobMode.Merge;

    public string CurrentProfile => store.State.CurrentProfile;

    public IEnumerable<string> ProfileNames => store.ProfileNames;

    /// <summary>Every edit of <see cref="Settings"/> reports here.</summary>
    public void SettingsChanged() => RefreshChecks();

    /// <summary>Writes the edited settings into the current profile; the store never writes passwords.</summary>
    public void PersistCurrentProfile()
    {
        store.State.Profiles[store.State.CurrentProfile] = Settings.Clone();
        store.Save();
    }

    public void SwitchProfile(string name)
    {
        Settings = store.Switch(name);
        SettingsChanged();
    }

    public void SaveProfileAs(string name)
    {
        store.SaveProfileAs(name, Settings);
        Notify();
    }

    /// <summary>How many files a split gives this file; null where that depends on its content.</summary>
    public int? PartsFor(JobFile file)
    {
        var split = Settings.Split;
        int pages = file.PageCount;
        return split.Mode switch
        {
            SplitMode.EachPage => pages,
            SplitMode.EveryN => (pages + Math.Max(1, split.EveryN) - 1) / Math.Max(1, split.EveryN),
            SplitMode.EqualParts => Math.Clamp(split.Parts, 1, Math.Max(1, pages)),
            SplitMode.Ranges => PageRanges.Parse(split.Ranges, pages)?.Count,
            SplitMode.ExtractPages => PageRanges.Parse(split.Ranges, pages) is { } picked ? Math.Min(1, picked.Count) : null,
            SplitMode.Odd => Math.Min(1, pages),
            SplitMode.Even => pages < 2 ? 0 : 1,
            _ => null,
        };
    }

    /// <summary>How many pages a merge takes from this file; null where its range picks nothing.</summary>
    public static int? MergePagesFor(JobFile file)
    {
        if (string.IsNullOrWhiteSpace(file.Range)) return file.PageCount;
        int picked = PageRanges.Parse(file.Range, Math.Max(1, file.PageCount))?.Sum(r => r.Count) ?? 0;
        return picked > 0 ? picked : null;
    }

    // ---- the wizard ----

    public WizardStep Step { get; private set; } = WizardStep.Files;

    public void GoTo(WizardStep step)
    {
        Step = step;
        Notify();
    }

    // ---- checks ----

    public bool ChecksOpen { get; set; }

    public IReadOnlyList<CheckItem>? Checks { get; private set; }

    public bool HasBlockingProblems => Check().Any(c => c.Level == CheckLevel.Problem);

    public void RunChecks()
    {
        Checks = Check();
        ChecksOpen = true;
        Notify();
    }

    /// <summary>Checks already run follow the file list and settings as they change.</summary>
    private void RefreshChecks()
    {
        if (Checks is not null) Checks = Check();
        Notify();
    }

    private IReadOnlyList<CheckItem> Check() => Preflight.Run(files, Settings, Activated);

    // ---- the run ----

    public JobProgress? Progress { get; private set; }

    public JobRunResult? Result { get; private set; }

    public async Task RunAsync()
    {
        using var cancel = running = new CancellationTokenSource();
        Progress = null;
        Result = null;
        GoTo(WizardStep.Running);
        var progress = new Progress<JobProgress>(p => { Progress = p; Notify(); });
        try
        {
            Result = await new SplitMergeEngine().RunAsync(files.ToList(), Settings, Activated, progress, cancel.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The engine throws for settings or an output folder it cannot use: back to Review, where the checks show why.
            AppLog.Error("Run", ex);
            Checks = [.. Check(), new CheckItem(CheckLevel.Problem, CheckKind.OutputFolder, lang.F("run.notstarted", ex.Message))];
            ChecksOpen = true;
            GoTo(WizardStep.Review);
            return;
        }
        finally
        {
            running = null;
        }
        GoTo(WizardStep.Done);
    }

    public void Cancel() => running?.Cancel();

    /// <summary>A new job: no files, no result, back to the first step; the settings stay.</summary>
    public void StartOver()
    {
        files.Clear();
        Result = null;
        Progress = null;
        Checks = null;
        ChecksOpen = false;
        GoTo(WizardStep.Files);
    }

    /// <summary>Leaves the result; the files stay listed for another run.</summary>
    public void BackToList()
    {
        Result = null;
        Progress = null;
        Notify();
    }
}
