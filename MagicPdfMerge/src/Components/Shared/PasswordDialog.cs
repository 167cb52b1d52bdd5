/*
 * A modal that asks for the password of one locked file from the session. The parent opens it by
 * setting FileId and closes it by clearing FileId. OnParametersSet resolves the id to a file.
 * OnAfterRenderAsync then opens or closes the browser dialog through JS interop, using shownFor to
 * do each only once per file. Submit passes the password, and whether to try it on the other
 * locked files, to the session. On success it asks the parent to close; on failure it keeps the
 * dialog open and shows the error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Components.Shared;

public class PasswordDialog : SessionComponent
{
    [Parameter] public int? FileId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] IJSRuntime JS { get; set; } = default!;

    ElementReference dlg, input;
    string password = "";
    bool tryOthers = true, working;
    string? error;
    /// <summary>
    /// Null when FileId is null or names no file in Session.Files; every field of the form depends
    /// on it.
    /// </summary>
    JobFile? file;
    /// <summary>
    /// Id of the file the modal was last opened for, so a re-render for the same file does not call
    /// showModal again.
    /// </summary>
    int? shownFor;

    protected override void OnParametersSet() =>
        file = FileId is { } id ? Session.Files.FirstOrDefault(f => f.Id == id) : null;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after each render, because dlg and input only hold element references once the
        // dialog has been rendered.
        if (file is not null && shownFor != file.Id)
        {
            shownFor = file.Id;
            password = "";
            error = null;
            // Re-renders so the cleared password and error reach the form before the modal
            // appears.
            StateHasChanged();
            await JS.InvokeVoidAsync("msr.showModal", dlg);
            await JS.InvokeVoidAsync("msr.focus", input);
        }
        else if (file is null && shownFor is not null)
        {
            shownFor = null;
            await JS.InvokeVoidAsync("msr.closeModal", dlg);
        }
    }

    async Task Submit()
    {
        // Guards against an empty submit, which the disabled button does not prevent for a
        // keyboard Enter in every case.
        if (file is null || string.IsNullOrEmpty(password)) return;
        // While working is true the submit button is disabled and shows the checking label.
        working = true;
        // tryOthers keeps its default of true when the checkbox is hidden because one file or none
        // is locked.
        var (ok, err) = await Session.EnterPasswordAsync(file.Id, password, tryOthers);
        working = false;
        if (ok) { password = ""; await OnClose.InvokeAsync(); }
        else     error = err;
    }

    /// <summary>
    /// Only notifies the parent; the modal closes in OnAfterRenderAsync once the parent clears
    /// FileId.
    /// </summary>
    Task Close() { password = ""; return OnClose.InvokeAsync(); }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // The dialog element is always rendered, even with no file, so dlg stays valid for
        // closeModal.
        b.OpenElement(0, "dialog");
        b.AddAttribute(1, "aria-labelledby", "pwTitle");
        b.AddAttribute(2, "onclose", EventCallback.Factory.Create<EventArgs>(this, Close));
        b.AddAttribute(3, "oncancel", EventCallback.Factory.Create<EventArgs>(this, Close));
        b.AddElementReferenceCapture(4, r => dlg = r);
        if (file is not null)
        {
            b.OpenElement(5, "form");
            b.AddAttribute(6, "class", "dlg");
            b.AddAttribute(7, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Submit));
            // Stops the browser from submitting the form as a page navigation.
            b.AddEventPreventDefaultAttribute(8, "onsubmit", true);

            b.OpenElement(9, "h2");
            b.AddAttribute(10, "id", "pwTitle");
            b.AddContent(11, L["pw.title"]);
            b.CloseElement();
            b.AddMarkupContent(12, "\n            ");

            b.OpenElement(13, "p");
            b.AddContent(14, L.F("pw.help", file.Name));
            b.CloseElement();
            b.AddMarkupContent(15, "\n            ");

            b.OpenElement(16, "div");
            b.AddAttribute(17, "class", "field");
            b.OpenElement(18, "label");
            b.AddAttribute(19, "for", "pwInput");
            b.AddContent(20, L["pw.label"]);
            b.CloseElement();
            b.AddMarkupContent(21, "\n                ");
            b.OpenElement(22, "input");
            b.AddAttribute(23, "class", "input");
            b.AddAttribute(24, "id", "pwInput");
            b.AddAttribute(25, "type", "password");
            b.AddAttribute(26, "autocomplete", "off");
            // Marks the field invalid only after a failed attempt, alongside the alert span below.
            b.AddAttribute(27, "aria-invalid", error is null ? "false" : "true");
            b.AddAttribute(28, "value", BindConverter.FormatValue(password));
            b.AddAttribute(29, "oninput", EventCallback.Factory.CreateBinder(this, v => password = v, password));
            b.SetUpdatesAttributeName("value");
            b.AddElementReferenceCapture(30, r => input = r);
            b.CloseElement();
            if (error is not null)
            {
                b.OpenElement(31, "span");
                b.AddAttribute(32, "class", "field-err");
                b.AddAttribute(33, "role", "alert");
                b.AddContent(34, error);
                b.CloseElement();
            }
            b.CloseElement();

            // Offering to try the password on other files only makes sense when more than one file
            // is locked.
            if (Session.LockedCount > 1)
            {
                b.OpenElement(35, "label");
                b.AddAttribute(36, "class", "check");
                b.OpenElement(37, "input");
                b.AddAttribute(38, "type", "checkbox");
                b.AddAttribute(39, "checked", BindConverter.FormatValue(tryOthers));
                b.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, v => tryOthers = v, tryOthers));
                b.SetUpdatesAttributeName("checked");
                b.CloseElement();
                b.AddContent(41, " ");
                b.AddContent(42, L["pw.tryothers"]);
                b.CloseElement();
            }

            b.OpenElement(43, "div");
            b.AddAttribute(44, "class", "dlg-actions");
            b.OpenElement(45, "button");
            b.AddAttribute(46, "class", "btn btn-ghost");
            b.AddAttribute(47, "type", "button");
            b.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            b.AddContent(49, L["common.cancel"]);
            b.CloseElement();
            b.AddMarkupContent(50, "\n                ");
            b.OpenElement(51, "button");
            b.AddAttribute(52, "class", "btn btn-primary");
            b.AddAttribute(53, "type", "submit");
            b.AddAttribute(54, "disabled", working || string.IsNullOrEmpty(password));
            b.AddContent(55, working ? L["lic.checking"] : L["pw.open"]);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }
}
