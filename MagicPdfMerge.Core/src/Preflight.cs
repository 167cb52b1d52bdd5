/*
 * Builds the job's traffic-light check list in a fixed order: settings problems first, then
 * per-file findings, then job-wide counts, the output folder and the activation state. Each
 * finding becomes a CheckItem whose level is Problem (red), NeedsLook (amber) or Fine (green).
 * Findings that concern a single file carry that file's Id.
 */
namespace MagicPdfMerge.Core;

public sealed record CheckItem(
    CheckLevel Level,
    CheckKind Kind,
    string Message,
    int? FileId = null);

/// <summary>
/// The traffic-light check.  
/// 
/// It only READS.  It reads the file list, its settings, whether the program is
/// unlocked, and writes down what it found.  
/// 
/// Three lights:
///   Green  — fine.
///   Amber  — will work, but someone should look first.
///   Red    — will break.
/// </summary>
public static class Preflight
{
    public static IReadOnlyList<CheckItem> Run(
        IReadOnlyList<JobFile> files, JobSettings s, bool activated)
    {
        var checks = new List<CheckItem>();

        // Settings problems carry no FileId because they belong to the whole job.
        foreach (var problem in s.Validate())
            checks.Add(new CheckItem(CheckLevel.Problem, CheckKind.Settings, problem));

        foreach (var file in files)
        {
            switch (file.Status)
            {
                case FileStatus.NeedsPassword:
                    checks.Add(new CheckItem(CheckLevel.NeedsLook, CheckKind.Password,
                        Text.F(L.PreflightNeedsPassword, file.Name), file.Id));
                    break;

                // Unsupported is Red, while NeedsPassword above is only Amber.
                case FileStatus.Unsupported:
                case FileStatus.Unreadable:
                    checks.Add(new CheckItem(CheckLevel.Problem, CheckKind.Unreadable,
                        Text.F(L.PreflightUnreadable, file.Name, file.Error).Trim(), file.Id));
                    break;
            }

            // The switch above does not exit the loop, so one usable file can pick up the image,
            // signature and range items all together.
            if (file.CanUse && file.IsImage && s.Mode == JobMode.Merge)
            {
                checks.Add(new CheckItem(CheckLevel.NeedsLook, CheckKind.Image,
                    Text.F(L.PreflightMixedType, file.Name), file.Id));
            }

            if (file.CanUse && file.Facts.Signatures > 0)
            {
                checks.Add(new CheckItem(CheckLevel.NeedsLook, CheckKind.Signatures,
                    Text.F(L.PreflightSignatures, file.Name), file.Id));
            }

            if (file.CanUse && s.Mode == JobMode.Merge && !string.IsNullOrWhiteSpace(file.Range))
            {
                // Math.Max keeps the page count at least 1, so a file with a PageCount of 0 is
                // parsed as if it had one page. A null or empty result both mean the range selects
                // nothing, and that is red.
                var picked = PageRanges.Parse(file.Range!, Math.Max(1, file.PageCount));
                if (picked is null || picked.Count == 0)
                {
                    checks.Add(new CheckItem(CheckLevel.Problem, CheckKind.Settings,
                        Text.F(L.PicksNothing(), file.Name, file.Range), file.Id));
                }
            }
        }

        // In Merge mode every usable file counts, while other modes leave images out. For example,
        // two usable PDFs and one usable image count 3 in Merge mode and 2 in any other mode.
        var usable = files.Count(f => f.CanUse && (s.Mode == JobMode.Merge || !f.IsImage));
        if (usable == 0)
        {
            checks.Add(new CheckItem(CheckLevel.Problem, CheckKind.Count,
                Text.T(L.PreflightNoneUsable)));
        }
        else if (s.Mode == JobMode.Merge && usable == 1)
        {
            // One usable file is amber only in Merge mode, since merging needs at least two files
            // to combine anything.
            checks.Add(new CheckItem(CheckLevel.NeedsLook, CheckKind.Count,
                Text.T(L.PreflightOneFile)));
        }

        if (string.IsNullOrWhiteSpace(s.Output.Folder))
        {
            checks.Add(new CheckItem(CheckLevel.Problem, CheckKind.OutputFolder,
                Text.T(L.PreflightNoOutputFolder)));
        }
        else
        {
            // A set folder still produces a green item, so the output location always appears in
            // the list.
            checks.Add(new CheckItem(CheckLevel.Fine, CheckKind.OutputFolder,
                Text.F(L.PreflightOutputFolder, s.Output.Folder)));
        }

        if (!activated)
        {
            checks.Add(new CheckItem(CheckLevel.NeedsLook, CheckKind.Demo,
                Text.T(L.PreflightNotActivated)));
        }

        return checks;
    }
}
