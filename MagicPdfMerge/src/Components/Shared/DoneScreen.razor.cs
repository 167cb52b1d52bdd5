/*
 * Builds the summary screen for a finished job from Session.Result, and renders nothing when there
 * is no result. Entries are split once per render into saved and failed lists, and every later
 * part reads those lists. Those parts are the heading and badge, a table of saved outputs capped
 * at MaxRows with a verification tag per row, a table of every failure with its note, and a side
 * card with counts and actions. The actions either change wizard state through Session (StartOver,
 * or Back via BackToList then GoTo) or ask FileDialogs to open the output folder or the log file.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

namespace MagicPdfMerge.Components.Shared;

public class DoneScreen : SessionComponent
{
    /// <summary>
    /// Caps only the rows drawn in the saved table; the heading and side card counts use the full
    /// list. Example: 250 saved entries draw 200 rows plus a hint reporting 50 more.
    /// </summary>
    const int MaxRows = 200;

    /// <summary>Goes back to the file list so the user can change settings and run again.</summary>
    void Back()
    {
        Session.BackToList();
        Session.GoTo(WizardStep.Review);
    }

    /// <summary>Shell opens: the output folder and the log file.</summary>
    [Inject] FileDialogs Dialogs { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var result = Session.Result;
        // Returning before any element is opened leaves the component empty rather than drawing a
        // partial screen.
        if (result is null) return;

        // Any status other than exactly Core's EntryOk counts as failed, so the two lists always
        // split every entry between them; the comparison is case-sensitive.
        var saved = result.Entries.Where(e => e.Status == Core.L.EntryOk()).ToList();
        var failed = result.Entries.Where(e => e.Status != Core.L.EntryOk()).ToList();
        // Only saved entries are counted, so this never exceeds saved.Count. The comparison with
        // Core.L.Verified() is an exact string match.
        int verifiedCount = saved.Count(e => e.Verified == Core.L.Verified());
        var shownRows = saved.Take(MaxRows).ToList();

        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "screen");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "screen-head");
        __builder.AddAttribute(4, "style", "grid-template-columns:auto minmax(0,1fr);column-gap:var(--space-md);align-items:center");
        __builder.OpenElement(5, "div");
        // The "bad" class and the alert icon are chosen only when nothing was saved. Otherwise the
        // class string ends in a space, which browsers ignore.
        __builder.AddAttribute(6, "class", "done-badge " + (saved.Count == 0 ? "bad" : ""));
        __builder.AddAttribute(7, "style", "grid-row:1 / 3");
        __builder.OpenComponent<Icon>(8);
        __builder.AddComponentParameter(9, "Name", saved.Count == 0 ? "alert" : "check");
        __builder.AddComponentParameter(10, "Class", "icon-lg");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\n        ");
        __builder.OpenElement(12, "h1");
        // The order of checks sets priority. A cancelled run gets the stopped title even if some
        // files were saved; next, an empty saved list gets the none title; only then does the job
        // mode pick the merge or split title. Example: a run cancelled after 3 saves shows
        // "done.stopped".
        __builder.AddContent(13, result.Cancelled ? L["done.stopped"]
            : saved.Count == 0 ? L["done.none"]
            : result.Mode == JobMode.Merge ? L["done.title.merge"] : L["done.title.split"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\n        ");
        __builder.OpenElement(15, "p");
        __builder.AddContent(16, L.F("done.lead", L.Count("n.files", saved.Count)));
        __builder.AddContent(17, " ");
        // With no failures this adds an empty string, and the two surrounding spaces collapse to
        // one in HTML.
        __builder.AddContent(18, failed.Count > 0 ? L.F("done.notall", failed.Count) : "");
        __builder.AddContent(19, " ");
        __builder.AddContent(20, L["done.originals"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n    ");

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "col");
        // The saved table is omitted entirely when nothing was saved, so an all-failed run shows
        // only the failure table.
        if (saved.Count > 0) {
            __builder.OpenElement(24, "table");
            __builder.AddAttribute(25, "class", "result-table");
            __builder.OpenElement(26, "thead");
            __builder.OpenElement(27, "tr");
            __builder.OpenElement(28, "th");
            __builder.AddAttribute(29, "scope", "col");
            __builder.AddContent(30, L["done.savedas"]);
            __builder.CloseElement();
            __builder.OpenElement(31, "th");
            __builder.AddAttribute(32, "scope", "col");
            __builder.AddContent(33, L["card.pages"]);
            __builder.CloseElement();
            __builder.OpenElement(34, "th");
            __builder.AddAttribute(35, "scope", "col");
            __builder.AddContent(36, L["report.size"]);
            __builder.CloseElement();
            __builder.OpenElement(37, "th");
            __builder.AddAttribute(38, "scope", "col");
            __builder.AddContent(39, L["done.check"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n                ");
            __builder.OpenElement(41, "tbody");
            // Each pass reuses the same sequence numbers and the rows carry no key, so the
            // renderer matches rows by position between renders.
            foreach (var row in shownRows) {
                __builder.OpenElement(42, "tr");
                __builder.OpenElement(43, "td");
                __builder.AddAttribute(44, "class", "mono");
                // The tooltip carries the full output path while the cell text is only the file
                // name.
                __builder.AddAttribute(45, "title", row.OutputFile);
                __builder.AddContent(46, Path.GetFileName(row.OutputFile));
                __builder.CloseElement();
                __builder.AddMarkupContent(47, "\n                            ");
                __builder.OpenElement(48, "td");
                // Pages are formatted with group separators in L.Culture; for example, 1234
                // becomes "1,234" under an English culture. PageRange is appended in parentheses
                // only when it is not empty, giving for example "12 (1-12)".
                __builder.AddContent(49, row.Pages.ToString("N0", L.Culture));
                __builder.AddContent(50, row.PageRange.Length > 0 ? " (" + row.PageRange + ")" : "");
                __builder.CloseElement();
                __builder.AddMarkupContent(51, "\n                            ");
                __builder.OpenElement(52, "td");
                __builder.AddContent(53, FileText.Size(L, row.SizeBytes));
                __builder.CloseElement();
                __builder.AddMarkupContent(54, "\n                            ");
                __builder.OpenElement(55, "td");
                // Verified is a string: Core's Verified and CheckFailed get tags, and any other
                // value leaves the cell empty.
                if (row.Verified == Core.L.Verified()) {
                    __builder.OpenElement(56, "span");
                    __builder.AddAttribute(57, "class", "tag tag-ok");
                    __builder.OpenComponent<Icon>(58);
                    __builder.AddComponentParameter(59, "Name", "check");
                    __builder.AddComponentParameter(60, "Class", "icon-sm");
                    __builder.CloseComponent();
                    __builder.AddContent(61, L["done.verified"]);
                    __builder.CloseElement();
                } else if (row.Verified == Core.L.CheckFailed()) {
                    __builder.OpenElement(62, "span");
                    __builder.AddAttribute(63, "class", "tag tag-warn");
                    __builder.OpenComponent<Icon>(64);
                    __builder.AddComponentParameter(65, "Name", "alert");
                    __builder.AddComponentParameter(66, "Class", "icon-sm");
                    __builder.CloseComponent();
                    __builder.AddContent(67, L["done.notverified"]);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // True only when the MaxRows cap dropped rows; the hint reports the difference, for
            // example 250 − 200 = 50.
            if (saved.Count > shownRows.Count) {
                __builder.OpenElement(68, "p");
                __builder.AddAttribute(69, "class", "hint");
                __builder.AddContent(70, L.F("done.more.rows", saved.Count - shownRows.Count));
                __builder.CloseElement();
            }
        }
        if (failed.Count > 0) {
            __builder.OpenElement(71, "table");
            __builder.AddAttribute(72, "class", "result-table");
            __builder.OpenElement(73, "thead");
            __builder.OpenElement(74, "tr");
            __builder.OpenElement(75, "th");
            __builder.AddAttribute(76, "scope", "col");
            __builder.AddContent(77, L["done.notsaved"]);
            __builder.CloseElement();
            __builder.OpenElement(78, "th");
            __builder.AddAttribute(79, "scope", "col");
            __builder.AddContent(80, L["done.why"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(81, "\n                ");
            __builder.OpenElement(82, "tbody");
            // Failures are not capped, and each row shows only the source file name and the
            // entry's Note.
            foreach (var entry in failed) {
                __builder.OpenElement(83, "tr");
                __builder.OpenElement(84, "td");
                __builder.AddContent(85, Path.GetFileName(entry.SourceFile));
                __builder.CloseElement();
                __builder.OpenElement(86, "td");
                __builder.AddContent(87, entry.Note);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(88, "\n    ");

        __builder.OpenElement(89, "aside");
        __builder.AddAttribute(90, "class", "card");
        __builder.AddAttribute(91, "aria-label", L["done.next"]);
        __builder.OpenElement(92, "h2");
        __builder.AddContent(93, L["done.next"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(94, "\n        ");
        __builder.OpenElement(95, "dl");
        __builder.AddAttribute(96, "class", "facts");
        __builder.OpenElement(97, "div");
        __builder.OpenElement(98, "dt");
        __builder.AddContent(99, L["done.saved"]);
        __builder.CloseElement();
        __builder.OpenElement(100, "dd");
        __builder.AddContent(101, saved.Count.ToString("N0", L.Culture));
        __builder.CloseElement();
        __builder.CloseElement();
        // Reads the current Session settings at render time rather than a value stored with the
        // result, so the verified row appears or disappears with the setting.
        if (Session.Settings.Output.Verify) {
            __builder.OpenElement(102, "div");
            __builder.OpenElement(103, "dt");
            __builder.AddContent(104, L["done.verified"]);
            __builder.CloseElement();
            __builder.OpenElement(105, "dd");
            // Shows verified saved entries against all saved entries, for example 180 of 200.
            __builder.AddContent(106, L.F("card.of", verifiedCount, saved.Count));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (failed.Count > 0) {
            __builder.OpenElement(107, "div");
            __builder.OpenElement(108, "dt");
            __builder.AddContent(109, L["done.notsaved"]);
            __builder.CloseElement();
            __builder.OpenElement(110, "dd");
            // Unlike the saved count above, this count is added as a plain number without culture
            // formatting.
            __builder.AddContent(111, failed.Count);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (saved.Count > 0) {
            __builder.OpenElement(112, "button");
            __builder.AddAttribute(113, "class", "btn btn-primary");
            __builder.AddAttribute(114, "type", "button");
            // Opens the directory of the first saved entry and passes that entry's full path as
            // the second argument. Outputs written to other directories are not opened.
            __builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Dialogs.OpenFolder(Path.GetDirectoryName(saved[0].OutputFile), saved[0].OutputFile)));
            __builder.OpenComponent<Icon>(116);
            __builder.AddComponentParameter(117, "Name", "folder");
            __builder.CloseComponent();
            __builder.AddContent(118, L["done.openfolder"]);
            __builder.CloseElement();
        }
        // The button exists only when the job recorded a log path. The handler captures result, so
        // it opens the path from the result this render used.
        if (result.LogPath != null) {
            __builder.OpenElement(119, "button");
            __builder.AddAttribute(120, "class", "btn");
            __builder.AddAttribute(121, "type", "button");
            __builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Dialogs.OpenFile(result.LogPath)));
            __builder.OpenComponent<Icon>(123);
            __builder.AddComponentParameter(124, "Name", "list");
            __builder.CloseComponent();
            __builder.AddContent(125, L["done.openlog"]);
            __builder.CloseElement();
        }
        __builder.OpenElement(126, "button");
        __builder.AddAttribute(127, "class", "btn");
        __builder.AddAttribute(128, "type", "button");
        // StartOver is bound directly as the handler, so the click goes straight to Session with
        // no local step.
        __builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.StartOver));
        __builder.AddContent(130, L["done.more"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(131, "\n        ");
        __builder.OpenElement(132, "button");
        __builder.AddAttribute(133, "class", "link");
        __builder.AddAttribute(134, "type", "button");
        __builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        __builder.AddContent(136, L["done.back"]);
        __builder.CloseElement();
        // The demo hint needs both an unactivated session and at least one saved file, so a run
        // that saved nothing never shows it.
        if (!Session.Activated && saved.Count > 0) {
            __builder.OpenElement(137, "p");
            __builder.AddAttribute(138, "class", "hint");
            __builder.AddContent(139, L["done.demo"]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
