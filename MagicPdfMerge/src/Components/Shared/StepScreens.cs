/*
 * Two Blazor components draw the last steps of a merge or split job by building their render trees
 * by hand, and they read all job state from the shared Session. SaveStep shows job settings from
 * Session.Settings and writes the user's edits back into them, calling SettingsChanged after every
 * edit. It also shows optional check results, a summary, and a side card with file and page totals
 * and the buttons that run checks or start the job through Session.RunAsync. ProgressScreen reads
 * Session.Progress and each file's Status to draw an overall bar and a per-file list, and its
 * cancel button is wired to Session.Cancel. Both recompute everything they show on each render.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// Where the finished files go, what they are called, and whether they are protected.
/// </summary>
public class SaveStep : SessionComponent
{
    /// <summary>
    /// Re-reads Session.Settings on every access. The handlers below change what it returns in
    /// place and then call Changed.
    /// </summary>
    private JobSettings S => Session.Settings;

    /// <summary>
    /// Invoked with the file id from a password check's button. What happens next is up to whatever
    /// binds this callback.
    /// </summary>
    [Parameter] public EventCallback<int> OnEnter { get; set; }

    /// <summary>
    /// Folder picker, used only by Browse.
    /// </summary>
    [Inject] private FileDialogs Dialogs { get; set; }

    /// <summary>
    /// Every edit handler calls this after changing S: Browse, both log controls, the open-folder
    /// checkbox and the typed folder.
    /// </summary>
    private void Changed() => Session.SettingsChanged();

    /// <summary>
    /// A null result leaves the folder unchanged and raises nothing. Otherwise the picked folder
    /// replaces any typed one and Changed is raised.
    /// </summary>
    private async Task Browse()
    {
        var folder = await Dialogs.PickFolderAsync();
        if (folder is not null) { S.Output.Folder = folder; Changed(); }
    }

    /// <summary>
    /// Toggles the check results. If they are open, it closes them and calls Notify directly,
    /// because no setting changed. Otherwise it asks the session to run the checks. The check
    /// button's label follows ChecksOpen, so it reads "hide" or "run" to match.
    /// </summary>
    private void Check()
    {
        if (Session.ChecksOpen) { Session.ChecksOpen = false; Session.Notify(); }
        else Session.RunChecks();
    }

    /// <summary>
    /// Sequence numbers are fixed constants tied to each source position, not running counters.
    /// Blazor's diff depends on them staying stable across renders, so a new element needs a new
    /// unique number rather than renumbering the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Taken as a list once, so the count comparison, page sum and button count below all work
        // on the same snapshot.
        var usable = Session.Usable.ToList();
        // A positive value adds the "left out" hint to the side card.
        var locked = Session.LockedCount;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "screen");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "screen-head");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["save.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "p");
        // The lead text counts every session file, usable or not.
        builder.AddContent(8, L.F("save.lead", L.Count("n.files", Session.Files.Count)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col");

        // The panel appears only when ChecksOpen is true and Checks is present. If ChecksOpen is
        // true but Checks is null, nothing is drawn.
        if (Session.ChecksOpen && Session.Checks is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "group checks");
            builder.OpenElement(14, "h2");
            builder.AddAttribute(15, "class", "group-title");
            builder.AddContent(16, L["checks.title"]);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n                ");
            builder.OpenElement(18, "ul");
            foreach (var check in Session.Checks)
            {
                builder.OpenElement(19, "li");

                builder.OpenElement(20, "span");
                // Any level other than Fine or Problem is shown with the warning style.
                var tagClass = check.Level switch
                {
                    CheckLevel.Fine => "tag-ok",
                    CheckLevel.Problem => "tag-err",
                    _ => "tag-warn",
                };
                builder.AddAttribute(21, "class", "tag " + tagClass);
                builder.OpenComponent<Icon>(22);
                // Only Fine gets the check icon. Problem and every other level share the alert
                // icon, and the tag class and text then tell Problem apart from warnings.
                builder.AddComponentParameter(23, "Name", check.Level == CheckLevel.Fine ? "check" : "alert");
                builder.AddComponentParameter(24, "Class", "icon-sm");
                builder.CloseComponent();
                var tagText = check.Level switch
                {
                    CheckLevel.Fine => L["checks.fine"],
                    CheckLevel.Problem => L["checks.problem"],
                    _ => L["checks.look"],
                };
                builder.AddContent(25, tagText);
                builder.CloseElement();
                builder.AddMarkupContent(26, "\n                            ");

                builder.OpenElement(27, "span");
                builder.AddContent(28, check.Message);
                builder.CloseElement();

                // A button appears only for password checks that carry a file id. The pattern
                // variable is fresh on each loop pass, so each button's lambda reports its own
                // file.
                if (check.Kind == CheckKind.Password && check.FileId is int fileId)
                {
                    builder.OpenElement(29, "button");
                    builder.AddAttribute(30, "class", "btn");
                    builder.AddAttribute(31, "type", "button");
                    builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEnter.InvokeAsync(fileId)));
                    builder.AddContent(33, L["pw.enter"]);
                    builder.CloseElement();
                }
                else
                {
                    // The empty placeholder span gives rows without a button the same third child
                    // as rows with one.
                    builder.AddMarkupContent(34, "<span></span>");
                }

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "group");
        builder.OpenElement(37, "h2");
        builder.AddAttribute(38, "class", "group-title");
        builder.AddContent(39, L["save.summary"]);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");
        builder.OpenElement(41, "dl");
        builder.AddAttribute(42, "class", "facts");

        builder.OpenElement(43, "div");
        builder.OpenElement(44, "dt");
        builder.AddContent(45, L["save.job"]);
        builder.CloseElement();
        builder.OpenElement(46, "dd");
        // Because of operator precedence, the ternary's else branch is the whole concatenation.
        // Merge shows just the mode name, while split shows the split label, ": ", and the split
        // mode's name.
        builder.AddContent(47, Session.IsMerge ? L["mode.merge"] : L["mode.split"] + ": " + FileText.SplitModeName(L, S.Split.Mode));
        builder.CloseElement();
        builder.CloseElement();

        if (Session.IsMerge)
        {
            builder.OpenElement(48, "div");
            builder.OpenElement(49, "dt");
            builder.AddContent(50, L["merge.name"]);
            builder.CloseElement();
            builder.OpenElement(51, "dd");
            builder.AddAttribute(52, "class", "mono");
            // Surrounding spaces are trimmed before the extension is added, so "  Report " shows
            // as "Report.pdf".
            builder.AddContent(53, S.Merge.FileName.Trim() + ".pdf");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(54, "div");
            builder.OpenElement(55, "dt");
            builder.AddContent(56, L["names.pattern"]);
            builder.CloseElement();
            builder.OpenElement(57, "dd");
            builder.AddAttribute(58, "class", "mono");
            builder.AddContent(59, S.Split.Pattern);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(60, "div");
        builder.OpenElement(61, "dt");
        builder.AddContent(62, L["card.protection"]);
        builder.CloseElement();
        builder.OpenElement(63, "dd");
        // Only Password mode shows as new protection. Every other mode shows as none.
        builder.AddContent(64, S.Security.Mode == OutputProtection.Password ? L["prot.new"] : L["prot.none"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n\n        ");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "group");
        builder.OpenElement(68, "h2");
        builder.AddAttribute(69, "class", "group-title");
        builder.AddContent(70, L["more.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n            ");

        builder.OpenElement(72, "label");
        builder.AddAttribute(73, "class", "checkrow");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "type", "checkbox");
        // The box is ticked whenever any log format is chosen.
        builder.AddAttribute(76, "checked", S.Output.Log != LogFormat.None);
        builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // Ticking always picks Excel and unticking sets None. So a CSV choice becomes Excel
            // after the box is unticked and ticked again.
            S.Output.Log = (bool)e.Value ? LogFormat.Excel : LogFormat.None;
            Changed();
        }));
        builder.CloseElement();
        builder.OpenElement(78, "span");
        builder.OpenElement(79, "strong");
        builder.AddContent(80, L["card.log"]);
        builder.CloseElement();
        builder.OpenElement(81, "span");
        builder.AddContent(82, L["card.log.help"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The format buttons appear only while logging is on. They switch directly between Excel
        // and CSV without passing through None.
        if (S.Output.Log != LogFormat.None)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "sub-fields");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "seg");
            builder.AddAttribute(87, "role", "group");
            builder.AddAttribute(88, "aria-label", L["card.logformat"]);
            builder.AddAttribute(89, "style", "justify-self:start");

            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "type", "button");
            // aria-pressed marks the active format, so the two buttons read as a segmented toggle.
            builder.AddAttribute(92, "aria-pressed", S.Output.Log == LogFormat.Excel ? "true" : "false");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                S.Output.Log = LogFormat.Excel;
                Changed();
            }));
            builder.AddContent(94, "Excel");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n                        ");

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "aria-pressed", S.Output.Log == LogFormat.Csv ? "true" : "false");
            builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                S.Output.Log = LogFormat.Csv;
                Changed();
            }));
            builder.AddContent(100, "CSV");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(101, "label");
        builder.AddAttribute(102, "class", "checkrow");
        builder.OpenElement(103, "input");
        builder.AddAttribute(104, "type", "checkbox");
        // This is manual two-way binding. CreateBinder converts the incoming value to bool before
        // the setter runs. SetUpdatesAttributeName tells the renderer the browser has already
        // changed "checked", so the next diff does not treat it as stale.
        builder.AddAttribute(105, "checked", BindConverter.FormatValue(S.Output.OpenFolderWhenDone));
        builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder<bool>(this, value =>
        {
            S.Output.OpenFolderWhenDone = value;
            Changed();
        }, S.Output.OpenFolderWhenDone));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(107, "span");
        builder.OpenElement(108, "strong");
        builder.AddContent(109, L["more.open"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(110, "\n        ");
        builder.OpenComponent<SettingsErrors>(111);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n\n    ");

        builder.OpenElement(113, "aside");
        builder.AddAttribute(114, "class", "card");
        builder.AddAttribute(115, "aria-label", L["card.job"]);
        builder.OpenElement(116, "h2");
        builder.AddContent(117, Session.IsMerge ? L["card.merging"] : L["card.splitting"]);
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n        ");

        builder.OpenElement(119, "dl");
        builder.AddAttribute(120, "class", "facts");
        builder.OpenElement(121, "div");
        builder.OpenElement(122, "dt");
        builder.AddContent(123, L["card.files"]);
        builder.CloseElement();
        builder.OpenElement(124, "dd");
        // Shows "x of y" only when some files are unusable. For example, 3 usable of 5 passes 3
        // and 5 to "card.of", while 5 of 5 shows just "5" formatted for L.Culture.
        builder.AddContent(125, usable.Count < Session.Files.Count
            ? L.F("card.of", usable.Count, Session.Files.Count)
            : usable.Count.ToString(L.Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n            ");
        builder.OpenElement(127, "div");
        builder.OpenElement(128, "dt");
        builder.AddContent(129, L["card.pages"]);
        builder.CloseElement();
        builder.OpenElement(130, "dd");
        // In merge mode, each file adds the pages it contributes to the merge, and a null counts
        // as 0. In split mode, each file adds its full PageCount. For example, merge contributions
        // of 4, null and 10 give 14, shown with group separators by "N0".
        var pages = usable.Sum(f => Session.IsMerge ? JobSession.MergePagesFor(f) ?? 0 : f.PageCount);
        builder.AddContent(131, pages.ToString("N0", L.Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The hint appears only when at least one file is locked. It reuses the warning tag style
        // from the check list.
        if (locked > 0)
        {
            builder.OpenElement(132, "p");
            builder.AddAttribute(133, "class", "hint");
            builder.OpenElement(134, "span");
            builder.AddAttribute(135, "class", "tag tag-warn");
            builder.OpenComponent<Icon>(136);
            builder.AddComponentParameter(137, "Name", "alert");
            builder.AddComponentParameter(138, "Class", "icon-sm");
            builder.CloseComponent();
            builder.AddContent(139, L["checks.look"]);
            builder.CloseElement();
            builder.AddContent(140, " ");
            builder.AddContent(141, L.F("card.leftout", L.Count("n.files", locked)));
            builder.CloseElement();
        }

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "save-to");
        builder.OpenElement(144, "label");
        // The label's "for" matches the input's id "outDir", which ties the caption to the folder
        // field.
        builder.AddAttribute(145, "for", "outDir");
        builder.AddAttribute(146, "style", "font-weight:600;font-size:var(--text-lg)");
        builder.AddContent(147, L["card.saveto"]);
        builder.CloseElement();
        builder.AddMarkupContent(148, "\n            ");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "row");
        builder.OpenElement(151, "input");
        builder.AddAttribute(152, "class", "input");
        builder.AddAttribute(153, "id", "outDir");
        // The typed folder uses the same binder pattern as the checkbox. Because it binds to
        // onchange, the value is committed when the field changes and loses focus, not on every
        // keystroke.
        builder.AddAttribute(154, "value", BindConverter.FormatValue(S.Output.Folder));
        builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            S.Output.Folder = value;
            Changed();
        }, S.Output.Folder));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "class", "btn");
        builder.AddAttribute(158, "type", "button");
        // Browse is async. The event callback awaits it, and the component re-renders after the
        // picker returns.
        builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Browse));
        builder.AddContent(160, L["card.change"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n        ");

        builder.OpenElement(162, "button");
        builder.AddAttribute(163, "class", "btn");
        builder.AddAttribute(164, "type", "button");
        builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Check));
        builder.OpenComponent<Icon>(166);
        builder.AddComponentParameter(167, "Name", "search");
        builder.AddComponentParameter(168, "Class", "icon-sm");
        builder.CloseComponent();
        builder.AddContent(169, Session.ChecksOpen ? L["checks.hide"] : L["checks.run"]);
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n        ");

        builder.OpenElement(171, "button");
        builder.AddAttribute(172, "class", "btn btn-primary");
        builder.AddAttribute(173, "type", "button");
        // Start is disabled whenever HasBlockingProblems is true, whether or not the checks panel
        // is open.
        builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.RunAsync));
        builder.AddAttribute(175, "disabled", Session.HasBlockingProblems);
        // The button counts usable files only, so it can show fewer than the lead text's total.
        var fileCount = L.Count("n.files", usable.Count);
        builder.AddContent(176, Session.IsMerge
            ? L.F("save.go.merge", fileCount)
            : L.F("save.go.split", fileCount));
        builder.CloseElement();

        // The extra hint is shown only while the session is not activated.
        if (!Session.Activated)
        {
            builder.OpenElement(177, "p");
            builder.AddAttribute(178, "class", "hint");
            builder.AddContent(179, L["save.demo"]);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// Shows the running job file by file and lets it be cancelled.
/// </summary>
public class ProgressScreen : SessionComponent
{
    /// <summary>
    /// Draws the title, a status line, an overall progress bar, one row per session file with its
    /// current state, and a cancel button.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var progress = Session.Progress;
        // The fraction runs from 0 to 1. With no progress yet, or zero files, it is 0 rather than
        // a division by zero. For example, 3 of 8 files done gives 0.375.
        double fraction = progress is null || progress.FileCount == 0
            ? 0d
            : (double)progress.FilesDone / progress.FileCount;

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "screen");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "screen-head");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, Session.IsMerge ? L["run.title.merge"] : L["run.title.split"]);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "p");
        // Before the first progress report, the starting text is shown. After that it shows files
        // done against the total.
        builder.AddContent(8, progress is null
            ? L["run.starting"]
            : L.F("run.done", progress.FilesDone, progress.FileCount));
        builder.AddContent(9, " ");
        builder.AddContent(10, L["run.cancelhelp"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "progress");
        builder.AddAttribute(16, "role", "progressbar");
        builder.AddAttribute(17, "aria-label", L["run.overall"]);
        builder.AddAttribute(18, "aria-valuemin", "0");
        builder.AddAttribute(19, "aria-valuemax", "100");
        // The cast truncates toward zero, so 0.375 reports 37. The value reaches 100 only when the
        // fraction is exactly 1.
        builder.AddAttribute(20, "aria-valuenow", (int)(fraction * 100d));
        builder.OpenElement(21, "span");
        // The invariant culture keeps a dot as the decimal separator, which CSS needs. "0.###"
        // allows at most three decimals, so 0.375 gives "scaleX(0.375)" and 1 gives "scaleX(1)".
        builder.AddAttribute(22, "style", "transform:scaleX(" + fraction.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n        ");

        builder.OpenElement(24, "ul");
        builder.AddAttribute(25, "class", "files");
        // The polite live region has status text changes announced as files progress.
        builder.AddAttribute(26, "aria-live", "polite");
        foreach (var f in Session.Files)
        {
            builder.OpenElement(27, "li");
            builder.AddAttribute(28, "class", "file");
            // Keying rows by file id lets Blazor match rows across renders by identity instead of
            // by position.
            builder.SetKey(f.Id);
            builder.AddMarkupContent(29, "<span></span>\n                    ");
            builder.OpenComponent<Icon>(30);
            // The icon becomes a check only once the file is Done.
            builder.AddComponentParameter(31, "Name", f.Status == FileStatus.Done ? "check" : "file");
            builder.AddComponentParameter(32, "Class", "ficon");
            builder.CloseComponent();
            builder.AddMarkupContent(33, "\n                    ");

            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "style", "min-width:0");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "file-name");
            builder.AddContent(38, f.Name);
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                        ");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "file-range");
            // A Failed file shows its own Error when one is set and the generic text otherwise.
            // Any status not matched above falls through to the skipped text.
            var state = f.Status switch
            {
                FileStatus.Done => L["run.filedone"],
                FileStatus.Running => L["run.working"],
                FileStatus.Failed => f.Error ?? L["run.failed"],
                FileStatus.Ready => L["run.waiting"],
                _ => L["files.skipped"],
            };
            builder.AddContent(42, state);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\n                    ");

            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "file-pages");
            // The pages column is left blank when the count is zero or less.
            builder.AddContent(46, f.PageCount > 0 ? L.Count("n.pages", f.PageCount) : "");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                    <span></span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n        ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "right-actions");
        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "btn btn-lg");
        builder.AddAttribute(53, "type", "button");
        // Cancel is passed straight to the session. This component does not change screens itself.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.Cancel));
        builder.AddContent(55, L["common.cancel"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
