/*
 * Shows an about box inside a native dialog element whose visibility follows the Open parameter.
 * BuildRenderTree always emits the dialog element and fills it only while Open is true. After each
 * render, OnAfterRenderAsync compares Open with the shown flag and calls the JS function
 * msr.showModal or msr.closeModal on the captured element. Every way of dismissing the dialog goes
 * through Close, which only raises OnClose. The parent must set Open back to false; otherwise
 * shown stays true and a later open never calls msr.showModal again.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MagicPdfMerge.Services;

namespace MagicPdfMerge.Components.Shared;

public class AboutDialog : SessionComponent
{
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] ILicenseService License { get; set; } = default!;

    /// <summary>
    /// Filled by the capture in BuildRenderTree, so it points at a real element only after the
    /// first render. This is why the JS calls live in OnAfterRenderAsync.
    /// </summary>
    ElementReference dlg;
    /// <summary>
    /// Records which of the two JS calls ran last, so a rerender with an unchanged Open makes no JS
    /// call.
    /// </summary>
    bool shown;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Runs after every render, not just the first, and acts only on transitions. Example: Open
    /// goes from false to true, the render adds the contents, and since shown is false
    /// msr.showModal runs; a later render with Open still true does nothing.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (Open && !shown) {
            // Set before the await so a render that completes while the JS call is pending does
            // not issue a second msr.showModal.
            shown = true;
            await JS.InvokeVoidAsync("msr.showModal", dlg);
        } else if (!Open && shown) {
            shown = false;
            await JS.InvokeVoidAsync("msr.closeModal", dlg);
        }
    }

    Task Close() => OnClose.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "dialog");
        __builder.AddAttribute(1, "class", "wide");
        __builder.AddAttribute(2, "aria-labelledby", "aboutTitle");
        // Both the close and cancel events route to Close. A press of Escape raises cancel and
        // then close, so OnClose can run twice for one dismissal and its handler has to tolerate
        // that.
        __builder.AddAttribute(3, "onclose", EventCallback.Factory.Create<EventArgs>(this, Close));
        __builder.AddAttribute(4, "oncancel", EventCallback.Factory.Create<EventArgs>(this, Close));
        __builder.AddElementReferenceCapture(5, value => dlg = value);
        // While closed, the dialog element stays in the DOM but empty, so the captured reference
        // remains valid for the next open.
        if (Open) {
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "dlg");
            __builder.AddMarkupContent(8, "<img src=\"img/msr-logo-144.png\" alt=\"Fernwood Labs\" width=\"206\" height=\"60\" style=\"width:206px;height:auto\">\n            ");
            __builder.OpenElement(9, "h2");
            __builder.AddAttribute(10, "id", "aboutTitle");
            __builder.AddContent(11, "Fernwood PDF Split & Merge Tool");
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\n            ");
            __builder.OpenElement(13, "dl");
            __builder.AddAttribute(14, "class", "about-grid");
            __builder.OpenElement(15, "dt");
            __builder.AddContent(16, L["about.version"]);
            __builder.CloseElement();
            __builder.OpenElement(17, "dd");
            __builder.AddContent(18, AppInfo.Version);
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n                ");
            __builder.OpenElement(20, "dt");
            __builder.AddContent(21, L["about.licence"]);
            __builder.CloseElement();
            __builder.OpenElement(22, "dd");
            // The licence state is read each time the dialog renders, choosing between the
            // "lic.active" and "app.demo" keys.
            __builder.AddContent(23, License.IsActivated ? L["lic.active"] : L["app.demo"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n                ");
            __builder.OpenElement(25, "dt");
            __builder.AddContent(26, L["about.system"]);
            __builder.CloseElement();
            __builder.OpenElement(27, "dd");
            __builder.AddContent(28, AppInfo.System);
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\n                ");
            __builder.OpenElement(30, "dt");
            __builder.AddContent(31, L["about.support"]);
            __builder.CloseElement();
            __builder.OpenElement(32, "dd");
            __builder.AddContent(33, "support@fernwood.example");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(34, "\n            ");
            __builder.OpenElement(35, "p");
            __builder.AddAttribute(36, "class", "hint");
            __builder.AddContent(37, L["about.components"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(38, "\n            ");
            __builder.AddMarkupContent(39, "<p class=\"hint\">© 2015 - 2026 Fernwood Labs LLC. All Rights Reserved.</p>\n            ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "dlg-actions");
            __builder.OpenElement(42, "button");
            __builder.AddAttribute(43, "class", "btn");
            __builder.AddAttribute(44, "type", "button");
            __builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => AppLinks.OpenAsync("https://www.fernwood.example/")));
            __builder.AddContent(46, L["about.website"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(47, "\n                ");
            __builder.OpenElement(48, "button");
            __builder.AddAttribute(49, "class", "btn btn-primary");
            __builder.AddAttribute(50, "type", "button");
            // The Done button shares Close with the browser events, so the parent sees one kind of
            // request whatever the trigger.
            __builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            __builder.AddContent(52, L["common.done"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
