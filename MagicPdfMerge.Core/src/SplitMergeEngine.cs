/*
 * Runs one split or merge job over a list of input files on a background task and writes each
 * output PDF into the chosen folder. Every written output adds one log entry, and so does every
 * skipped or failed file. RunAsync validates the settings, resolves the output folder and hands
 * control to RunSplit or RunMerge. Both go through Write, which builds a fresh document with
 * Compose, copies the properties, watermarks it when not activated, optionally encrypts it and
 * saves it through a temporary file. Status and OutputCount on each JobFile change as the job runs
 * and are what the caller sees afterwards, while the shared log becomes a report only at the end.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace MagicPdfMerge.Core;

/// <summary>Runs a whole job: validate settings, open each file once, split or merge,
/// never touching the originals.</summary>
public sealed class SplitMergeEngine {

    /// <summary>
    /// Bad settings or a blank folder throw before any file is touched. Cancellation does not throw
    /// out of this method; it returns a result with stopped set, so callers must check that flag.
    /// </summary>
    public async Task<JobRunResult> RunAsync(IReadOnlyList<JobFile> files, JobSettings settings, bool activated,
                                             IProgress<JobProgress>? progress = null, CancellationToken ct = default) {
        // Every validation message is joined into one exception message, so the caller sees all
        // problems at once, not just the first.
        var errors = settings.Validate();
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" / ", errors));

        var folder = settings.Output.Folder;
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException(Text.T("Wybierz folder wynikowy.", "Pick an output folder."));
        // The folder is resolved to a full path once, before the background work starts;
        // CreateDirectory does nothing when it already exists.
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);

        var started = DateTime.Now;
        var log = new List<JobLogEntry>();
        var stopped = false;

        try {
            // The PDF work is synchronous, so it runs on a thread-pool task; passing ct also means
            // a token already cancelled before the start surfaces here as
            // OperationCanceledException.
            await Task.Run(() => {
                if (settings.Mode == JobMode.Merge) RunMerge(files, settings, activated, folder, log, progress, ct);
                else RunSplit(files, settings, activated, folder, log, progress, ct);
            }, ct);
        } catch (OperationCanceledException) {
            stopped = true;
            // Files caught mid-work go back to Ready so they can be run again; files already Done,
            // Failed or skipped keep their status.
            foreach (var file in files.Where(f => f.Status == FileStatus.Running)) file.Status = FileStatus.Ready;
        }

        // The log sits in the output folder - but only if something triggered it.
        string? logPath = null;
        // An empty log means no file was written, skipped or failed, so no report is produced.
        if (settings.Output.Log != LogFormat.None && log.Count > 0) {
            try { logPath = JobLogWriter.Write(folder, log, settings.Output.Log, started,
                                               settings.Mode == JobMode.Merge ? "merge" : "split"); }
            catch (Exception) { /* a missing report never fails the job */ }
        }

        // The log is returned even when stopped and then holds the entries for outputs written
        // before cancellation.
        return new JobRunResult(settings.Mode, log, logPath, stopped);
    }

    /// <summary>What went wrong before we even opened the file, or null if nothing's wrong.</summary>
    private static string? Blocked(JobFile file) => file.Status switch {
        FileStatus.NeedsPassword => Text.T("Zablokowany - brak hasła", "Locked - no password"),
        FileStatus.Unsupported => file.Error ?? Text.T("Niewspierany", "Not supported"),
        FileStatus.Unreadable => file.Error ?? Text.T("Nieczytelny", "Unreadable"),
        _ => null,
    };

    /// <summary>
    /// Entry for a file that produced no output: it has no target path, no page list and zero size,
    /// the output column carries the skipped or failed label, and the note carries the reason.
    /// </summary>
    private static JobLogEntry LogFile(JobFile file, string output, string note) => new(
        file.Path, Text.None, file.PageCount, Text.None, 0, output, Text.None, note);

    /// <summary>Open a file, or throw the reason (locked, damaged, not a PDF) it can't be read.</summary>
    private static OpenResult OpenChecked(JobFile file) {
        // Only the one stored password is tried; a file without one is opened with null.
        var result = PdfOpener.Open(file.Path, file.Password is null ? null : [file.Password]);
        if (result.Outcome == OpenOutcome.Ok) return result;
        // The failed result is disposed here because it is never handed back, so no caller's using
        // block would release it.
        result.Dispose();
        throw new InvalidOperationException(result.Outcome == OpenOutcome.NeedsPassword
            ? Text.T("Plik jest zablokowany i nie pasuje mu ta sama hasło.", "The file is locked and the password didn't open it.")
            : result.Error ?? Text.T("Nie da się odczytać pliku.", "The file can't be read."));
    }

    // ---- Split -----------------------------------------------------------------------------------

    private static void RunSplit(IReadOnlyList<JobFile> files, JobSettings settings, bool activated, string root,
                                 List<JobLogEntry> log, IProgress<JobProgress>? progress, CancellationToken ct) {
        // The namer is created once per job, not per file, so whatever it keeps between Unique
        // calls spans every input of the split.
        var naming = new OutputNamer();

        for (var fileIndex = 0; fileIndex < files.Count; fileIndex++) {
            var file = files[fileIndex];
            ct.ThrowIfCancellationRequested();

            // Images are rejected in split mode before their status is even checked, because they
            // have no pages to split.
            var blocked = file.IsImage ? Text.T("obrazy nie mają stron do podzielenia", "images don't have pages to split") : Blocked(file);
            if (blocked is not null) { log.Add(LogFile(file, L.EntrySkipped(), blocked)); continue; }

            // OutputCount is reset so that a rerun counts only this run's outputs.
            file.Status = FileStatus.Running;
            file.OutputCount = 0;
            // The last argument is the number of finished files: fileIndex before the work and
            // fileIndex + 1 after it. A skipped file reports neither.
            progress?.Report(new JobProgress(fileIndex, files.Count, file.Name, fileIndex));

            try {
                // The source stays open for the whole loop because every output copies pages from
                // it; the using releases it on failure too.
                using var opened = OpenChecked(file);
                var source = opened.Document;

                var pages = PartsFor(file, source, settings.Split, ct);
                // An empty part list counts as a failure of this file, so the log states why
                // nothing was written.
                if (pages.Count == 0) throw new InvalidOperationException(Text.T("podział nie znalazł nic do zapisania", "the split found nothing to write"));

                // Bookmarks are read once per source file and filtered for each part below.
                var bookmarks = settings.Output.KeepBookmarks ? PdfOutlineReader.Read(source) : new List<Bookmark>();
                // With FolderPerFile, each input's outputs go into a subfolder named from its
                // sanitized base name, with the given fallback; Write creates the folder.
                var inFolder = settings.Split.FolderPerFile ? Path.Combine(root, OutputNamer.Sanitize(file.BaseName, "output")) : root;

                for (var i = 0; i < pages.Count; i++) {
                    ct.ThrowIfCancellationRequested();
                    var part = pages[i];
                    // Page numbers handed to the pattern are one-based: a part of source indices
                    // 4, 5, 6 gives first 5 and last 7. Min and Max are used because a Ranges or
                    // ExtractPages part need not be ascending.
                    var label = OutputNamer.Fill(settings.Split.Pattern, file.BaseName, i + 1, pages.Count, part.Source.Min() + 1, part.Source.Max() + 1, part.Label);
                    var path = naming.Unique(inFolder, label);

                    var localOf = new Dictionary<int, int>();
                    // Maps each source page index to its position in this part; TryAdd keeps the
                    // first position when a page repeats, so Source [3, 1, 3] gives 3→0 and 1→1.
                    for (var p = 0; p < part.Source.Count; p++) localOf.TryAdd(part.Source[p], p);
                    // Matching bookmarks are cloned so that retargeting them leaves the shared
                    // list intact for the next part. The query is lazy and is enumerated inside
                    // Write during this same iteration, while part and localOf are still current.
                    var keep = bookmarks.Where(b => localOf.ContainsKey(b.Page))
                                        .Select(b => { var copy = b.Clone(); copy.Page = localOf[b.Page]; return copy; });

                    var parts = part.Source.Select(p => new PageRef(file, source, p)).ToList();
                    var (verified, size) = Write(parts, keep, source, settings, activated, path, ct);
                    log.Add(new JobLogEntry(file.Path, path, parts.Count, Describe(part.Source), size, L.EntryOk(), verified, null));
                    file.OutputCount++;
                }

                file.Status = FileStatus.Done;
            } catch (OperationCanceledException) {
                // Rethrown so that cancellation reaches RunAsync and stops the whole job instead
                // of being logged as this file's failure.
                throw;
            } catch (Exception ex) {
                file.Status = FileStatus.Failed;
                // InvalidOperationException messages are this engine's own readable reasons; any
                // other exception is turned into text by PdfOpener.Describe.
                file.Error = ex is InvalidOperationException ? ex.Message : PdfOpener.Describe(ex);
                log.Add(LogFile(file, L.EntryFailed(), file.Error));
            }

            progress?.Report(new JobProgress(fileIndex, files.Count, file.Name, fileIndex + 1));
        }
    }

    /// <summary>One output of a split: the source page indices and an optional name.</summary>
    private sealed record SplitPart(List<int> Source, string? Label);

    /// <summary>The parts one split produces - each one a page-index list and an optional name.</summary>
    private static List<SplitPart> PartsFor(JobFile file, PdfDocument document, SplitOptions options, CancellationToken ct) {
        var total = document.PageCount;
        var all = Enumerable.Range(0, total).ToList();

        List<SplitPart> Single(List<int> pages) => [new(pages, null)];

        // EveryN clamps to at least 1 because Chunk rejects sizes below 1. A null Ranges parse
        // becomes no parts, which RunSplit reports as nothing to write. ExtractPages flattens
        // every range, in the given order, into one part. Odd takes zero-based even indices, i.e.
        // pages 1, 3, 5; Even yields nothing for a one-page file. BySize converts MB to bytes, so
        // 2.5 becomes 2,621,440. An unknown mode gives no parts.
        IEnumerable<SplitPart> parts = options.Mode switch {
            SplitMode.EachPage => all.Select(index => new SplitPart([index], null)),
            SplitMode.EveryN => all.Chunk(Math.Max(1, options.EveryN)).Select(chunk => new SplitPart(chunk.ToList(), null)),
            SplitMode.EqualParts => EqualParts(all, options.Parts),
            SplitMode.Ranges => (PageRanges.Parse(options.Ranges, total) ?? []).Select(part => new SplitPart(part, null)),
            SplitMode.ExtractPages => (PageRanges.Parse(options.Ranges, total) ?? []).SelectMany(p => p).ToList() is { Count: > 0 } picked ? Single(picked) : [],
            SplitMode.Odd => Single(all.Where(i => i % 2 == 0).ToList()),     // every odd page number
            SplitMode.Even => total < 2 ? [] : Single(all.Where(i => i % 2 == 1).ToList()),
            SplitMode.BySize => BySize(all.Select(index => new PageRef(file, document, index)).ToList(), (long)(options.MaxSizeMb * 1024d * 1024d), ct)
                                    .Select(range => new SplitPart(all.GetRange(range.Start, range.End - range.Start), null)),
            SplitMode.ByBookmark => ByBookmark(document, all),
            SplitMode.ByText => ByText(file, total, options.Text, ct),
            _ => [],
        };
        // Materialized here so that the lazy cases run their parsing and measuring once, inside
        // this call.
        return parts.ToList();
    }

    /// <summary>
    /// The parts hold consecutive pages and are never empty: the count is clamped so that asking
    /// for more parts than there are pages gives one page each.
    /// </summary>
    private static List<SplitPart> EqualParts(List<int> all, int count) {
        var total = all.Count;
        count = Math.Clamp(count, 1, total);
        var result = new List<SplitPart>();
        var start = 0;
        for (var i = 0; i < count; i++) {
            // The remainder goes to the first parts: 10 pages in 3 parts gives sizes 4, 3, 3, i.e.
            // indices 0-3, 4-6 and 7-9.
            var size = total / count + (i < total % count ? 1 : 0);
            result.Add(new SplitPart(all.GetRange(start, size), null));
            start += size;
        }
        return result;
    }

    /// <summary>Cut wherever a top-level bookmark starts a new part; the pages before the
    /// first bookmark become a part of their own.</summary>
    private static List<SplitPart> ByBookmark(PdfDocument document, List<int> all) {
        // Only top-level bookmarks cut. When several start on the same page, the first one's title
        // names the part.
        var starts = PdfOutlineReader.Read(document).Where(b => b.Level == 0)
                                                    .GroupBy(b => b.Page)
                                                    .ToDictionary(g => g.Key, g => g.First().Title);
        if (starts.Count == 0) throw new InvalidOperationException(Text.T("ten plik nie ma zakładek, po których dałoby się ciąć", "this file has no bookmarks to cut at"));
        return Cut(all, starts);
    }

    /// <summary>Cut in front of every page that mentions the text.</summary>
    private static List<SplitPart> ByText(JobFile file, int total, string text, CancellationToken ct) {
        var starts = new Dictionary<int, string>();
        // The same password that opened it for the library - nothing else does.
        var options = new UglyToad.PdfPig.ParsingOptions { Password = file.Password ?? Text.None };
        using (var document = UglyToad.PdfPig.PdfDocument.Open(file.Path, options)) {
            // The bound is the smaller of the two libraries' page counts, so neither reader is
            // asked for a page it lacks; PdfPig numbers pages from 1, hence i + 1.
            for (var i = 0; i < Math.Min(total, document.NumberOfPages); i++) {
                ct.ThrowIfCancellationRequested();
                // Matching is ordinal and case-insensitive against the trimmed search text. A
                // matching page starts a part without a title of its own.
                if (document.GetPage(i + 1).Text.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)) starts[i] = Text.None;
            }
        }
        if (starts.Count == 0) throw new InvalidOperationException(Text.T("nie znalazłem tego tekstu nigdzie", "the text wasn't found anywhere"));
        return Cut(Enumerable.Range(0, total).ToList(), starts);
    }

    /// <summary>
    /// Walks the pages in order and opens a new part at the first page and at every start, so pages
    /// before the first start form an unnamed leading part. With 6 pages and starts at 2 and 4, the
    /// parts are [0,1], [2,3] and [4,5]. Only a non-empty title names a part.
    /// </summary>
    private static List<SplitPart> Cut(List<int> all, Dictionary<int, string> starts) {
        var result = new List<SplitPart>();
        foreach (var index in all) {
            if (result.Count == 0 || starts.ContainsKey(index)) result.Add(new SplitPart(new List<int>(), starts.TryGetValue(index, out var l) && l.Length > 0 ? l : null));
            result[^1].Source.Add(index);
        }
        return result;
    }

    /// <summary>
    /// Collapses consecutive indices into one-based ranges: [0,1,2,5,7,8] gives "1-3, 6, 8-9". Once
    /// 20 entries exist and pages remain, an ellipsis is added and the rest is dropped.
    /// </summary>
    public static string Describe(IReadOnlyList<int> pages) {
        var parts = new List<string>();
        for (var i = 0; i < pages.Count;) {
            var end = i;
            while (end + 1 < pages.Count && pages[end + 1] == pages[end] + 1) end++;
            parts.Add(i == end ? $"{pages[i] + 1}" : $"{pages[i] + 1}-{pages[end] + 1}");
            i = end + 1;
            if (parts.Count >= 20 && i < pages.Count) { parts.Add("…"); break; }
        }
        return string.Join(", ", parts);
    }

    // ---- Merge -----------------------------------------------------------------------------------

    private static void RunMerge(IReadOnlyList<JobFile> files, JobSettings settings, bool activated, string root,
                                 List<JobLogEntry> log, IProgress<JobProgress>? progress, CancellationToken ct) {
        // sources keeps every opened PDF alive until the merged outputs are written, and the
        // finally releases them. merged lists the files that passed every check and contribute
        // pages.
        var sources = new List<OpenResult>();
        var merged = new List<JobFile>();
        try {
            var opened = new List<(JobFile File, List<PageRef> Pages, List<Bookmark> Bookmarks)>();

            for (var fileIndex = 0; fileIndex < files.Count; fileIndex++) {
                var file = files[fileIndex];
                ct.ThrowIfCancellationRequested();

                var blocked = Blocked(file);
                if (blocked is not null) { log.Add(LogFile(file, L.EntrySkipped(), blocked)); continue; }

                file.Status = FileStatus.Running;
                file.OutputCount = 0;
                progress?.Report(new JobProgress(fileIndex, files.Count, file.Name, fileIndex));

                try {
                    // A picture becomes a PageRef with no document and index 0, and Compose draws
                    // it as its own page.
                    if (file.IsImage) {
                        // A photo just becomes one more page, at whatever place it's dropped.
                        opened.Add((file, [new PageRef(file, null, 0)], new List<Bookmark>()));
                    } else {
                        var result = OpenChecked(file);
                        // Added to sources immediately, so the file is released even when the
                        // range checks below throw.
                        sources.Add(result);
                        var document = result.Document;

                        // A per-file Range picks pages in the order given. A null parse means the
                        // range doesn't fit the file and an empty one selects nothing; both fail
                        // only this file.
                        var wanted = !string.IsNullOrWhiteSpace(file.Range) ? PageRanges.Parse(file.Range, document.PageCount)?.SelectMany(p => p).ToList()
                                   : Enumerable.Range(0, document.PageCount).ToList();
                        if (wanted is null) throw new InvalidOperationException(Text.T("te strony nie pasują do tego pliku", "those pages don't fit this file"));
                        if (wanted.Count == 0) throw new InvalidOperationException(Text.T("podział nie znalazł nic do zapisania", "the split found nothing to write"));

                        var localOf = new Dictionary<int, int>();
                        // Same first-position mapping as in split, used to retarget this file's
                        // bookmarks onto its selected pages.
                        for (var i = 0; i < wanted.Count; i++) localOf.TryAdd(wanted[i], i);
                        var keep = settings.Output.KeepBookmarks ? PdfOutlineReader.Read(document).Where(b => localOf.ContainsKey(b.Page))
                                                                                                  .Select(b => { var copy = b.Clone(); copy.Page = localOf[b.Page]; return copy; }).ToList()
                                 : new List<Bookmark>();

                        opened.Add((file, wanted.Select(p => new PageRef(file, document, p)).ToList(), keep));
                    }
                    merged.Add(file);
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    file.Status = FileStatus.Failed;
                    file.Error = ex is InvalidOperationException ? ex.Message : PdfOpener.Describe(ex);
                    log.Add(LogFile(file, L.EntryFailed(), file.Error));
                }
            }

            // When every file was skipped or failed, nothing is written and the per-file entries
            // make up the whole log.
            if (opened.Count == 0) return;

            // Order: one after another, or one page from each in turn.
            var pages = new List<PageRef>();
            var bookmarks = new List<Bookmark>();
            // Alternate takes page i from each file in turn, and shorter files drop out when
            // exhausted: A with 3 pages and B with 1 gives A1, B1, A2, A3. No bookmarks are
            // carried in this mode.
            if (settings.Merge.Alternate) {
                var longest = opened.Max(x => x.Pages.Count);
                for (var i = 0; i < longest; i++) foreach (var entry in opened) if (i < entry.Pages.Count) pages.Add(entry.Pages[i]);
            } else {
                foreach (var entry in opened) {
                    var start = pages.Count;
                    // With BookmarksFromNames and more than one input, each file gets a top-level
                    // bookmark at its first page and its own bookmarks move one level down. Every
                    // bookmark is shifted by start, the number of pages already placed.
                    if (settings.Merge.BookmarksFromNames && opened.Count > 1) bookmarks.Add(new Bookmark(entry.File.BaseName, start, 0));
                    bookmarks.AddRange(entry.Bookmarks.Select(b => new Bookmark(b.Title, b.Page + start, b.Level + (settings.Merge.BookmarksFromNames && opened.Count > 1 ? 1 : 0))));
                    pages.AddRange(entry.Pages);
                }
            }
            ct.ThrowIfCancellationRequested();

            // Without size splitting there is one output covering all pages, with End exclusive.
            var outputs = settings.Merge.SplitBySize ? BySize(pages, (long)(settings.Merge.MaxSizeMb * 1024d * 1024d), ct) : new List<(int Start, int End)> { (0, pages.Count) };
            var naming = new OutputNamer();
            // Properties come from the first merged PDF. This is null when only pictures were
            // merged.
            var infoFrom = opened.Select(x => x.Pages[0].Doc).FirstOrDefault(d => d is not null);
            // A single input is logged by its full path; several inputs are logged as a
            // comma-joined list of names.
            var sourceNames = opened.Count == 1 ? opened[0].File.Path : string.Join(", ", opened.Select(x => x.File.Name));

            for (var n = 0; n < outputs.Count; n++) {
                ct.ThrowIfCancellationRequested();
                var (start, end) = outputs[n];
                // For several outputs, the last page passed is end, because the exclusive end
                // equals the one-based last page: run (0, 12) covers pages 1-12.
                var name = outputs.Count == 1 ? settings.Merge.FileName.Trim()
                                              : OutputNamer.Fill($"{OutputNamer.Token.FileName} part {OutputNamer.Token.Sequence} of {outputs.Count}", settings.Merge.FileName.Trim(), n + 1, outputs.Count, start + 1, end, Text.None);
                var path = naming.Unique(root, name);

                // Bookmarks inside [start, end) are cloned and shifted so they point at pages of
                // this output.
                var keep = bookmarks.Where(b => b.Page >= start && b.Page < end).Select(b => { var copy = b.Clone(); copy.Page = b.Page - start; return copy; });
                var (verified, size) = Write(pages[start..end], keep, infoFrom, settings, activated, path, ct);
                log.Add(new JobLogEntry(sourceNames, path, end - start, outputs.Count == 1 ? Text.None : $"{start + 1}-{end}", size, L.EntryOk(), verified, null));
            }

            // Each merged file gets the same output count, since every output mixes pages from all
            // of them.
            foreach (var file in merged) { file.Status = FileStatus.Done; file.OutputCount = outputs.Count; }
            // One final report marks every file finished.
            progress?.Report(new JobProgress(files.Count - 1, files.Count, Text.None, files.Count));
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Any failure after the inputs were gathered, while measuring or writing, fails every
            // contributing file with the same message and adds one log entry under the merge file
            // name.
            var message = ex is InvalidOperationException ? ex.Message : PdfOpener.Describe(ex);
            foreach (var file in merged) { file.Status = FileStatus.Failed; file.Error = message; }
            log.Add(new JobLogEntry(settings.Merge.FileName, Text.None, 0, Text.None, 0, L.EntryFailed(), Text.None, message));
        } finally {
            // The finally releases the sources on success, failure and cancellation alike.
            foreach (var source in sources) source.Dispose();
        }
    }

    // ---- Building and writing --------------------------------------------------------------------

    /// <summary>One page of an output: the document it lives in (none for a picture) and which page.</summary>
    private sealed record PageRef(JobFile File, PdfDocument? Doc, int Index);

    /// <summary>Put the pages into a fresh document; a picture becomes a page of its own size.
    /// The pictures stay open in <paramref name="resources"/> until the document is saved.</summary>
    private static PdfDocument Compose(IReadOnlyList<PageRef> pages, List<IDisposable> resources, CancellationToken ct) {
        SystemFontResolver.EnsureInstalled();
        var document = new PdfDocument();
        foreach (var page in pages) {
            ct.ThrowIfCancellationRequested();
            if (page.Doc is not null) {
                // The page comes from its source document, which RunSplit or RunMerge keeps open
                // until Write has saved.
                document.AddPage(page.Doc.Pages[page.Index]);
            } else {
                var image = XImage.FromFile(page.File.Path);
                // Registered right away, so the image is disposed even when a later page throws.
                resources.Add(image);
                var added = document.AddPage();
                // The page takes the image's size in points, at least 1 point each way, and the
                // image is drawn to fill it exactly.
                added.Width = XUnit.FromPoint(Math.Max(1, image.PointWidth));
                added.Height = XUnit.FromPoint(Math.Max(1, image.PointHeight));
                using var graphics = XGraphics.FromPdfPage(added);
                graphics.DrawImage(image, 0, 0, added.Width.Point, added.Height.Point);
            }
        }
        return document;
    }

    /// <summary>What writing these pages out would weigh - built in memory, never on disk.</summary>
    private static long Size(IReadOnlyList<PageRef> pages, CancellationToken ct) {
        var resources = new List<IDisposable>();
        try {
            // The measured document has no bookmarks, properties, watermark or encryption, so the
            // saved file can differ in size from this figure.
            using var document = Compose(pages, resources, ct);
            using var stream = new MemoryStream();
            // false keeps the stream open after saving, so its Length can still be read.
            document.Save(stream, false);
            return stream.Length;
        } finally {
            foreach (var resource in resources) resource.Dispose();
        }
    }

    /// <summary>Cut the pages into runs that each stay under the limit, found by halving;
    /// a single page that is too big on its own still gets a run of its own.</summary>
    private static List<(int Start, int End)> BySize(List<PageRef> pages, long limit, CancellationToken ct) {
        // For each run, the whole remainder is tried first. Otherwise a binary search keeps end as
        // a length that fits, or as the single first page, and over as one that doesn't. From 10
        // pages: 5 fits → end 5, 7 doesn't → over 7, 6 fits → end 6, so the run is pages 0-5.
        // Every probe composes and saves in memory.
        var result = new List<(int Start, int End)>();
        for (var start = 0; start < pages.Count;) {
            // A one-page run is never measured, which is why an oversized single page still
            // becomes a run of its own.
            var end = start + 1;
            if (Size(pages.GetRange(start, pages.Count - start), ct) <= limit) {
                end = pages.Count;
            } else {
                var over = pages.Count;
                while (over - end > 1) {
                    var middle = end + (over - end) / 2;
                    if (Size(pages.GetRange(start, middle - start), ct) <= limit) end = middle;
                    else over = middle;
                }
            }
            result.Add((start, end));
            start = end;
        }
        return result;
    }

    /// <summary>Write one output through a temporary file, then optionally read it back
    /// to check the page count.</summary>
    private static (string Verified, long Size) Write(IReadOnlyList<PageRef> pages, IEnumerable<Bookmark> bookmarks, PdfDocument? infoFrom,
                                                      JobSettings settings, bool activated, string path, CancellationToken ct) {
        var resources = new List<IDisposable>();
        string? password;
        try {
            // Content is finished first; Protect comes last and returns the open password, which
            // the read-back below needs.
            using var document = Compose(pages, resources, ct);
            PdfOutlineReader.Write(document, bookmarks);
            ApplyProperties(document, infoFrom, settings.Properties);
            if (!activated) PdfWatermark.Apply(document, ct);
            password = Protect(document, settings.Security);
            ct.ThrowIfCancellationRequested();
            // Creates the FolderPerFile subfolder when it doesn't exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Saving under path + ".tmp" and then moving keeps a partly written file from ever
            // appearing under the final name. Move with overwrite false throws when the final path
            // already exists, and the inner finally deletes the temporary file whenever the save
            // or move fails.
            var temporary = path + ".tmp";
            try {
                document.Save(temporary);
                File.Move(temporary, path, false);
            } finally {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        } finally {
            foreach (var resource in resources) resource.Dispose();
        }

        var verified = Text.None;
        // The check reopens the written file with PdfPig and compares its page count; any error
        // while reading marks the check failed rather than failing the job.
        if (settings.Output.Verify) {
            try {
                var options = new UglyToad.PdfPig.ParsingOptions { Password = password ?? Text.None };
                using var check = UglyToad.PdfPig.PdfDocument.Open(path, options);
                verified = check.NumberOfPages == pages.Count ? L.Verified() : L.CheckFailed();
            } catch (Exception) {
                verified = L.CheckFailed();
            }
        }
        // The size reported is that of the file actually written, not an in-memory estimate.
        return (verified, new FileInfo(path).Length);
    }

    internal static void ApplyProperties(PdfDocument document, PdfDocument? from, PropertiesOptions options) {
        // Clear leaves all four fields unset. Any other mode copies them from the source when
        // there is one.
        if (options.Mode == PropertiesMode.Clear) return;
        if (from is not null) {
            try {
                document.Info.Title = from.Info.Title;
                document.Info.Author = from.Info.Author;
                document.Info.Subject = from.Info.Subject;
                document.Info.Keywords = from.Info.Keywords;
            } catch (Exception) { /* a source without readable properties just keeps none */ }
        }
        // Edit then overrides only the non-blank fields, trimmed: a Title of "  Report " becomes
        // "Report", and the other three stay as copied.
        if (options.Mode != PropertiesMode.Edit) return;
        if (!string.IsNullOrWhiteSpace(options.Title)) document.Info.Title = options.Title.Trim();
        if (!string.IsNullOrWhiteSpace(options.Author)) document.Info.Author = options.Author.Trim();
        if (!string.IsNullOrWhiteSpace(options.Subject)) document.Info.Subject = options.Subject.Trim();
        if (!string.IsNullOrWhiteSpace(options.Keywords)) document.Info.Keywords = options.Keywords.Trim();
    }

    /// <summary>Encrypt the output if asked to; returns the password needed to open it.</summary>
    internal static string? Protect(PdfDocument document, SecurityOptions options) {
        // Only Password mode encrypts, using the library's V5 default encryption. A blank owner
        // password is replaced by a random 32-character hex string from 16 bytes. Print also sets
        // full-quality print; Edit also sets annotations and assembly; form filling is always
        // allowed. The open password is returned as entered so that Write can verify with it.
        if (options.Mode != OutputProtection.Password) return null;
        document.SecurityHandler.SetEncryption(PdfDefaultEncryption.V5);
        if (options.OpenPassword.Length > 0) document.SecuritySettings.UserPassword = options.OpenPassword;
        document.SecuritySettings.OwnerPassword = options.OwnerPassword.Length > 0 ? options.OwnerPassword : Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        document.SecuritySettings.PermitPrint = options.PermitPrint;
        document.SecuritySettings.PermitFullQualityPrint = options.PermitPrint;
        document.SecuritySettings.PermitExtractContent = options.PermitCopy;
        document.SecuritySettings.PermitModifyDocument = options.PermitEdit;
        document.SecuritySettings.PermitAnnotations = options.PermitEdit;
        document.SecuritySettings.PermitFormsFill = true;
        document.SecuritySettings.PermitAssembleDocument = options.PermitEdit;
        return options.OpenPassword;
    }
}
