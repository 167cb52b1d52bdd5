/*
 * Lets the user pick which saved profile the session uses, or save the current settings under a
 * new name. The parent shows or hides it with Open. OnAfterRenderAsync turns that flag into
 * showModal or closeModal calls, and the shown flag makes each happen once per change. Choosing a
 * profile in the select stores the current one before switching. Submitting the form saves a copy
 * under the typed name. Done and the browser's own close or cancel events only notify the parent,
 * which is expected to set Open back to false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Components.Shared;

public class ProfilesDialog : SessionComponent
{
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] IJSRuntime JS { get; set; } = default!;

    ElementReference dlg;
    string name = "";
    /// <summary>
    /// True between the showModal call and the matching closeModal call, so repeated renders with
    /// the same Open value do nothing.
    /// </summary>
    bool shown;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Open && !shown)
        {
            // Each opening starts with an empty name box; StateHasChanged re-renders so the
            // cleared value is shown.
            shown = true; name = "";
            StateHasChanged();
            await JS.InvokeVoidAsync("msr.showModal", dlg);
        }
        else if (!Open && shown)
        {
            shown = false;
            await JS.InvokeVoidAsync("msr.closeModal", dlg);
        }
    }

    void Use(ChangeEventArgs e)
    {
        // switching away from an unsaved profile would silently drop
        // what this session learned; persist first (F-30)
        Session.PersistCurrentProfile();
        // A null select value falls back to the default profile.
        Session.SwitchProfile(e.Value?.ToString() ?? ProfileStore.DefaultProfile);
    }

    void Save()
    {
        // Blank or whitespace-only names are ignored, matching the disabled state of the save
        // button.
        if (string.IsNullOrWhiteSpace(name)) return;
        Session.SaveProfileAs(name);
        // Clearing the name re-disables the save button until a new name is typed.
        name = "";
    }

    /// <summary>
    /// Does not close the modal itself; that happens once the parent passes Open as false.
    /// </summary>
    Task Close() => OnClose.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        // Rendered even when closed so the dlg reference exists for showModal and closeModal.
        b.OpenElement(0, "dialog");
        b.AddAttribute(1, "aria-labelledby", "profTitle");
        b.AddAttribute(2, "onclose", EventCallback.Factory.Create<EventArgs>(this, Close));
        b.AddAttribute(3, "oncancel", EventCallback.Factory.Create<EventArgs>(this, Close));
        b.AddElementReferenceCapture(4, r => dlg = r);
        if (Open)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "dlg");

            b.OpenElement(7, "h2");
            b.AddAttribute(8, "id", "profTitle");
            b.AddContent(9, L["profiles.title"]);
            b.CloseElement();
            b.AddMarkupContent(10, "\n            ");

            b.OpenElement(11, "p");
            b.AddContent(12, L["profiles.help"]);
            b.CloseElement();
            b.AddMarkupContent(13, "\n            ");

            b.OpenElement(14, "div");
            b.AddAttribute(15, "class", "field");
            b.OpenElement(16, "label");
            b.AddAttribute(17, "for", "profPick");
            b.AddContent(18, L["profiles.use"]);
            b.CloseElement();
            b.AddMarkupContent(19, "\n                ");
            b.OpenElement(20, "select");
            b.AddAttribute(21, "class", "select");
            b.AddAttribute(22, "id", "profPick");
            // The select is not two-way bound: it shows Session.CurrentProfile, and a change goes
            // through Use, after which the next render reflects the switched profile.
            b.AddAttribute(23, "value", Session.CurrentProfile);
            b.AddAttribute(24, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Use));
            foreach (var profile in Session.ProfileNames)
            {
                b.OpenElement(25, "option");
                b.AddAttribute(26, "value", profile);
                b.AddContent(27, ProfileName(profile));
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(28, "\n            ");

            b.OpenElement(29, "form");
            b.AddAttribute(30, "class", "field");
            b.AddAttribute(31, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, Save));
            // Prevents a page navigation, so pressing Enter in the name box only runs Save.
            b.AddEventPreventDefaultAttribute(32, "onsubmit", true);
            b.OpenElement(33, "label");
            b.AddAttribute(34, "for", "profName");
            b.AddContent(35, L["profiles.saveas"]);
            b.CloseElement();
            b.AddMarkupContent(36, "\n                ");
            b.OpenElement(37, "div");
            b.AddAttribute(38, "style", "display:flex;gap:var(--space-xs)");
            b.OpenElement(39, "input");
            b.AddAttribute(40, "class", "input");
            b.AddAttribute(41, "id", "profName");
            b.AddAttribute(42, "placeholder", L["profiles.example"]);
            b.AddAttribute(43, "autocomplete", "off");
            b.AddAttribute(44, "value", BindConverter.FormatValue(name));
            b.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this, v => name = v, name));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.AddMarkupContent(46, "\n                    ");
            b.OpenElement(47, "button");
            b.AddAttribute(48, "class", "btn");
            b.AddAttribute(49, "type", "submit");
            b.AddAttribute(50, "disabled", string.IsNullOrWhiteSpace(name));
            b.AddContent(51, L["common.save"]);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(52, "\n            ");

            b.OpenElement(53, "div");
            b.AddAttribute(54, "class", "dlg-actions");
            b.OpenElement(55, "button");
            b.AddAttribute(56, "class", "btn btn-primary");
            b.AddAttribute(57, "type", "button");
            b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            b.AddContent(59, L["common.done"]);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
    }
}
