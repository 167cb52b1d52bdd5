/*
 * Renders the file-list step of a wizard by building the Blazor render tree by hand. The page has
 * a drop or choose area with file and folder buttons and, only when the session holds files, a
 * list header with counts, a sort menu and a clear link, the keyed file rows with their actions,
 * and a continue button. Beside them an aside reports on the selected file. All list and selection
 * state is read from the inherited Session and localizer L. Clicks and key presses call Session
 * methods (Select, Remove, SetSort, Clear, GoTo) or raise the parent's callbacks, and the next
 * render reflects the changed Session.
 */
using System.Linq;
using MagicPdfMerge.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// The file list step: adding, ordering and removing files, with a report
/// on the selected file beside the list.
/// </summary>
public class FilesStep : SessionComponent
{
    /// <summary>Whether files can be dropped onto the page.</summary>
    [Parameter] public bool CanDrop { get; set; }

    /// <summary>Open the file picker.</summary>
    [Parameter] public EventCallback OnAddFiles { get; set; }

    /// <summary>Open the folder picker.</summary>
    [Parameter] public EventCallback OnAddFolder { get; set; }

    /// <summary>Open the password dialog for a locked file.</summary>
    [Parameter] public EventCallback<int> OnEnter { get; set; }

    /// <summary>
    /// Maps a key press on a row to a session action for that row's position. Enter and space
    /// select the row, and the arrow keys select the neighbouring position index + 1 or index - 1.
    /// For the first row, ArrowUp therefore passes -1, so range handling is left to Session.Select.
    /// Delete removes the row, and any other key does nothing.
    /// </summary>
    void OnKey(KeyboardEventArgs e, int index)
    {
        switch (e.Key)
        {
            case "Enter" or " ": Session.Select(index); break;
            case "ArrowDown": Session.Select(index + 1); break;
            case "ArrowUp": Session.Select(index - 1); break;
            case "Delete": Session.Remove(index); break;
        }
    }

    /// <summary>
    /// Unreadable and Failed count as errors, while NeedsPassword does not. The result picks the
    /// error style for a row's summary and chooses the error hint in the report.
    /// </summary>
    static bool IsBroken(FileStatus status) =>
        status is FileStatus.Unreadable or FileStatus.Failed;

    /// <summary>
    /// Each sequence number is a hard-coded constant tied to its place in the source, and the diff
    /// uses them to match frames between renders. New frames need their own constants, and numbers
    /// must never be computed from loop variables. Inside the row loop the same numbers repeat for
    /// every row, and SetKey tells the rows apart.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "screen");

        // Heading
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "screen-head");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["files.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "p");
        builder.AddContent(8, L["files.lead"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");

        // Main column
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "drop");
        builder.OpenElement(14, "h2");
        // CanDrop switches both the heading and the help text between the drop wording and the
        // choose-only wording.
        builder.AddContent(15, CanDrop ? L["files.drop"] : L["files.choose"]);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n");
        builder.OpenElement(17, "p");
        builder.AddContent(18, CanDrop ? L["files.drop.help"] : L["files.choose.help"]);
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "drop-actions");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn btn-primary btn-lg");
        builder.AddAttribute(24, "type", "button");
        // Wraps the parent's callback so a click raises it. The MouseEventArgs is not passed on.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddFiles));
        builder.AddContent(26, L["files.choosefiles"]);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-lg");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAddFolder));
        builder.AddContent(32, L["files.choosefolder"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With zero files only the drop area and the report are rendered, so the sort menu, the
        // list and the continue button are all absent.
        if (Session.Files.Count > 0)
        {
            builder.OpenElement(33, "div");

            // List header with count, ordering and clear
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "list-head");
            builder.OpenElement(36, "span");
            // Pages are summed only over files whose CanUse is true. For example, usable files of
            // 3 and 5 pages plus a locked one of 10 give a total of 8 pages, while the file count
            // still shows 3.
            var usablePages = Session.Files.Where(f => f.CanUse).Sum(f => f.PageCount);
            builder.AddContent(37, L.F("files.count",
                L.Count("n.files", Session.Files.Count),
                L.Count("n.pages", usablePages)));
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "list-tools");
            builder.OpenElement(41, "label");
            builder.AddAttribute(42, "class", "visually-hidden");
            builder.AddAttribute(43, "for", "sortBy");
            builder.AddContent(44, L["files.order"]);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n");
            builder.OpenElement(46, "select");
            builder.AddAttribute(47, "class", "select");
            builder.AddAttribute(48, "id", "sortBy");
            // The current Sort enum is rendered as its name, which matches the option values
            // because these are enum values rendered the same way.
            builder.AddAttribute(49, "value", Session.Sort);
            builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => Session.SetSort(Enum.Parse<SortOrder>(e.Value.ToString()))));
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", SortOrder.Added);
            builder.AddContent(53, L["files.order.added"]);
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n");
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", SortOrder.Name);
            builder.AddContent(57, L["files.order.name"]);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", SortOrder.Modified);
            builder.AddContent(61, L["files.order.date"]);
            builder.CloseElement();
            // Manual is listed only while it is already the current order. Without this entry the
            // select would have no option matching its value. Users still cannot choose Manual
            // from the menu.
            if (Session.Sort == SortOrder.Manual)
            {
                builder.OpenElement(62, "option");
                builder.AddAttribute(63, "value", SortOrder.Manual);
                builder.AddContent(64, L["files.order.manual"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n");
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "class", "link");
            builder.AddAttribute(68, "type", "button");
            // The click handler discards the event arguments and empties the whole session list.
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Clear()));
            builder.AddContent(70, L["files.clear"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n");

            // The files themselves
            builder.OpenElement(72, "ul");
            builder.AddAttribute(73, "class", "files");
            builder.AddAttribute(74, "aria-label", L["files.list.label"]);
            for (var i = 0; i < Session.Files.Count; i++)
            {
                // Copies the loop variable so each handler captures its own row position. In a for
                // loop the variable i is shared across iterations, so handlers capturing it would
                // all see its final value, Files.Count.
                var index = i;
                var file = Session.Files[i];
                var locked = file.Status == FileStatus.NeedsPassword;
                // Selection is tracked by position, so it follows Session's own index rather than
                // the file's Id.
                var selected = Session.SelectedIndex == index;
                // FileText.Tag supplies both the CSS modifier and the label for this row's status
                // tag.
                var (tagClass, tagText) = FileText.Tag(L, file);

                builder.OpenElement(75, "li");
                // When a row is neither locked nor selected, the class string keeps trailing
                // spaces, for example "file pick  ". The browser ignores them.
                builder.AddAttribute(76, "class", "file pick " + (locked ? "locked" : "") + " " + (selected ? "selected" : ""));
                builder.AddAttribute(77, "tabindex", "0");
                // Blazor omits an attribute whose value is null, so only the selected row carries
                // aria-current.
                builder.AddAttribute(78, "aria-current", selected ? "true" : null);
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Select(index)));
                builder.AddAttribute(80, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OnKey(e, index)));
                // Keying rows by file.Id lets the diff match rows by file rather than by position.
                // After a reorder or a removal, each row's DOM element and focus therefore stay
                // with its file.
                builder.SetKey(file.Id);
                builder.AddMarkupContent(81, "<span></span>\n");

                builder.OpenComponent<Icon>(82);
                builder.AddComponentParameter(83, "Name", locked ? "lock" : "file");
                builder.AddComponentParameter(84, "Class", "ficon");
                builder.CloseComponent();
                builder.AddMarkupContent(85, "\n");

                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "style", "min-width:0");
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "file-name");
                // The row's tooltip shows the full path, while the visible text is only the name.
                builder.AddAttribute(90, "title", file.Path);
                builder.AddContent(91, file.Name);
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n");
                builder.OpenElement(93, "span");
                // A broken file's summary gets the error style, and every other status gets the
                // range style.
                builder.AddAttribute(94, "class", IsBroken(file.Status) ? "file-err" : "file-range");
                builder.AddContent(95, FileText.Summary(L, file));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(96, "\n");

                builder.OpenElement(97, "span");
                builder.AddAttribute(98, "class", "tag " + tagClass);
                builder.AddContent(99, tagText);
                builder.CloseElement();
                builder.AddMarkupContent(100, "\n");

                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "style", "display:flex;gap:var(--space-xs);align-items:center");
                if (locked)
                {
                    builder.OpenElement(103, "button");
                    builder.AddAttribute(104, "class", "btn");
                    builder.AddAttribute(105, "type", "button");
                    // The password dialog receives the file's Id, not its list position.
                    builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEnter.InvokeAsync(file.Id)));
                    // Stops the click from bubbling to the row's own onclick. Without this,
                    // entering a password would also select the row.
                    builder.AddEventStopPropagationAttribute(107, "onclick", true);
                    builder.AddContent(108, L["pw.enter"]);
                    builder.CloseElement();
                }
                builder.OpenElement(109, "button");
                builder.AddAttribute(110, "class", "link");
                builder.AddAttribute(111, "type", "button");
                // Removal is by position, so it relies on index matching the Files order of this
                // render.
                builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.Remove(index)));
                // Keeps the click from reaching the row's select handler for the same position.
                builder.AddEventStopPropagationAttribute(113, "onclick", true);
                builder.AddContent(114, L["files.remove"]);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n");

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "right-actions");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "btn btn-primary btn-lg");
            builder.AddAttribute(120, "type", "button");
            // Continues to the Mode step. The button label includes the file count, such as the
            // localized form of "3 files".
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.GoTo(WizardStep.Mode)));
            builder.AddContent(122, L.F("files.continue", L.Count("n.files", Session.Files.Count)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n\n");

        // Report on the selected file
        builder.OpenElement(124, "aside");
        builder.AddAttribute(125, "class", "card");
        builder.AddAttribute(126, "aria-label", L["report.title"]);
        builder.OpenElement(127, "h2");
        builder.AddContent(128, L["report.title"]);
        builder.CloseElement();

        // Selected is null when nothing is selected, and the report then shows only the empty
        // hint.
        var current = Session.Selected;
        if (current is not null)
        {
            builder.OpenElement(129, "p");
            builder.AddAttribute(130, "class", "report-name");
            builder.AddAttribute(131, "title", current.Path);
            builder.AddContent(132, current.Name);
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n");

            builder.OpenElement(134, "dl");
            builder.AddAttribute(135, "class", "facts");
            builder.OpenElement(136, "div");
            builder.OpenElement(137, "dt");
            builder.AddContent(138, L["report.size"]);
            builder.CloseElement();
            builder.OpenElement(139, "dd");
            builder.AddContent(140, FileText.Size(L, current.SizeBytes));
            builder.CloseElement();
            builder.CloseElement();
            // Pages, bookmarks, form fields and attachments appear only for usable files that are
            // not images. Size and protection are shown for every selected file.
            if (current.CanUse && !current.IsImage)
            {
                builder.OpenElement(141, "div");
                builder.OpenElement(142, "dt");
                builder.AddContent(143, L["card.pages"]);
                builder.CloseElement();
                builder.OpenElement(144, "dd");
                // N0 formats with group separators and no decimals in the localizer's culture. For
                // example, 1234 becomes "1,234" under en-US.
                builder.AddContent(145, current.Facts.Pages.ToString("N0", L.Culture));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n");
                builder.OpenElement(147, "div");
                builder.OpenElement(148, "dt");
                builder.AddContent(149, L["report.bookmarks"]);
                builder.CloseElement();
                builder.OpenElement(150, "dd");
                builder.AddContent(151, current.Facts.Bookmarks.ToString("N0", L.Culture));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(152, "\n");
                builder.OpenElement(153, "div");
                builder.OpenElement(154, "dt");
                builder.AddContent(155, L["report.fields"]);
                builder.CloseElement();
                builder.OpenElement(156, "dd");
                builder.AddContent(157, current.Facts.FormFields.ToString("N0", L.Culture));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n");
                builder.OpenElement(159, "div");
                builder.OpenElement(160, "dt");
                builder.AddContent(161, L["report.attachments"]);
                builder.CloseElement();
                builder.OpenElement(162, "dd");
                builder.AddContent(163, current.Facts.Attachments.ToString("N0", L.Culture));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(164, "div");
            builder.OpenElement(165, "dt");
            builder.AddContent(166, L["report.protection"]);
            builder.CloseElement();
            builder.OpenElement(167, "dd");
            // FileText.Kind supplies the protection text for any status, including locked and
            // broken files.
            builder.AddContent(168, FileText.Kind(L, current));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // These three hints form one chain, so at most one of them appears. Password takes
            // precedence over broken, and broken over image.
            if (current.Status == FileStatus.NeedsPassword)
            {
                builder.OpenElement(169, "p");
                builder.AddAttribute(170, "class", "hint");
                builder.AddContent(171, L["report.needspassword"]);
                builder.CloseElement();
            }
            else if (IsBroken(current.Status))
            {
                builder.OpenElement(172, "p");
                builder.AddAttribute(173, "class", "hint");
                // Shows the file's own error message, or falls back to the generic unreadable text
                // when Error is null.
                builder.AddContent(174, current.Error ?? L["files.unreadable"]);
                builder.CloseElement();
            }
            else if (current.IsImage)
            {
                builder.OpenElement(175, "p");
                builder.AddAttribute(176, "class", "hint");
                builder.AddContent(177, L["report.image"]);
                builder.CloseElement();
            }

            // This check sits outside the chain above and reads Facts even for files whose fact
            // rows were hidden. The extras hint can therefore appear for an image or a locked file
            // whenever its counts are non-zero.
            if (current.Facts.FormFields > 0 || current.Facts.Attachments > 0)
            {
                builder.OpenElement(178, "p");
                builder.AddAttribute(179, "class", "hint");
                builder.AddContent(180, L["report.extras"]);
                builder.CloseElement();
            }

            // The signed warning is also independent of the status chain and appears whenever the
            // signature count is above zero.
            if (current.Facts.Signatures > 0)
            {
                builder.OpenElement(181, "p");
                builder.AddAttribute(182, "class", "hint");
                builder.OpenElement(183, "span");
                builder.AddAttribute(184, "class", "tag tag-warn");
                builder.OpenComponent<Icon>(185);
                builder.AddComponentParameter(186, "Name", "alert");
                builder.AddComponentParameter(187, "Class", "icon-sm");
                builder.CloseComponent();
                builder.AddContent(188, L["report.signed"]);
                builder.CloseElement();
                builder.AddContent(189, " ");
                builder.AddContent(190, L["report.signed.help"]);
                builder.CloseElement();
            }
        }
        else
        {
            // Shown only when no file is selected, which includes the empty list.
            builder.OpenElement(191, "p");
            builder.AddAttribute(192, "class", "hint");
            builder.AddContent(193, L["report.empty"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }
}
