/*
 * Renders a license modal that either shows the active license with a release button or, when no
 * license is active, offers a key field for online activation plus an offline request and response
 * exchange. The dialog element is always rendered so its reference stays captured, while its
 * content is emitted only while Open is true. OnAfterRenderAsync compares Open with the shown flag
 * and calls the script helpers that open or close the native modal once per change. The handlers
 * share the key, working, ok and message fields, and each render reads them to set button states
 * and the status line. Activation goes through the injected license service, while release and the
 * offline steps need the manager exposed by the concrete LicenseService.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using MagicPdfMerge.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace MagicPdfMerge.Components.Shared;

public class LicenseDialog : SessionComponent
{
    /// <summary>
    /// Captured on every render from the outer dialog element, which exists even while closed, so
    /// the close call can still reach it.
    /// </summary>
    private ElementReference dlg;
    /// <summary>
    /// Captured only while the key form is rendered; it is focused right after the modal opens.
    /// </summary>
    private ElementReference input;
    /// <summary>
    /// Status text shown under the form; null hides the status paragraph, and ok picks its style.
    /// </summary>
    private string? message;
    private bool ok;
    private bool working;
    /// <summary>
    /// Mirrors whether the script side currently has the modal open, so show and close are each
    /// sent once per change of Open rather than after every render.
    /// </summary>
    private bool shown;
    /// <summary>
    /// Typed license key, written on each input event; a blank or whitespace-only value disables
    /// activation and both offline buttons.
    /// </summary>
    private string key = "";

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private FileDialogs Dialogs { get; set; } = default!;
    [Inject] private ILicenseService License { get; set; } = default!;

    /// <summary>
    /// Null when the injected service is not the concrete LicenseService; Deactivate and
    /// OpenResponse then do nothing, and SaveRequest reports a bad key.
    /// </summary>
    private MagicPdfMerge.Core.LicenseManager? Manager
        => (License as LicenseService)?.Manager;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after render so the dialog and input references are populated; key and message are
        // reset before showing, so a reopened dialog starts empty with no stale status.
        if (Open && !shown)
        {
            shown = true;
            key = "";
            message = null;
            await JS.InvokeVoidAsync("msr.showModal", dlg);
            await JS.InvokeVoidAsync("msr.focus", input);
        }
        else if (!Open && shown)
        {
            // Reached only after Open turns false while the modal was shown; by this render the
            // content has already left the tree.
            shown = false;
            await JS.InvokeVoidAsync("msr.closeModal", dlg);
        }
    }

    private async Task Activate()
    {
        // Set before the await so the render Blazor performs when the handler yields shows the
        // checking label and disables the button.
        working = true;
        (ok, message) = await License.ActivateAsync(key);
        working = false;
        // The key is cleared only on success; after a failure it stays in the field for
        // correction, next to the service's message.
        if (ok)
        {
            key = "";
        }
    }

    private async Task Deactivate()
    {
        // Without the concrete manager there is nothing to release, so the click is ignored and no
        // message is set.
        if (Manager is null)
        {
            return;
        }
        working = true;
        var result = await Manager.DeactivateAsync();
        ok = result.Ok;
        message = result.Message;
        working = false;
    }

    private async Task SaveRequest()
    {
        // A null request, whether from a missing manager or from the manager returning none for
        // this key, is reported with the short bad-key text.
        var request = Manager?.CreateOfflineRequest(key);
        if (request is null)
        {
            ok = false;
            message = L["lic.badkey.short"];
            return;
        }
        // The file dialog returns null when the user cancels; then ok and message keep their
        // previous values.
        var path = await Dialogs.SaveTextAsync("PDF Split & Merge Tool activation.msrreq", request);
        if (path is not null)
        {
            ok = true;
            // The success text is formatted with the saved path and a contact address.
            message = L.F("lic.offline.saved", path, "support@pdftool.example");
        }
    }

    private async Task OpenResponse()
    {
        if (Manager is null)
        {
            return;
        }
        // Cancelling the picker yields null and ends the step without changing the status.
        var json = await Dialogs.PickTextAsync(L["lic.offline.open"]);
        if (json is null)
        {
            return;
        }
        // The key currently in the field is passed along with the file text, and the result sets
        // ok and message the same way the other handlers do.
        var result = Manager.ImportOfflineResponse(key, json);
        ok = result.Ok;
        message = result.Message;
    }

    /// <summary>
    /// Shared by the done and cancel buttons and by the dialog's native close and cancel events, so
    /// pressing Escape also reports closing to the parent.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dialog");
        builder.AddAttribute(1, "class", "wide");
        builder.AddAttribute(2, "aria-labelledby", "licTitle");
        // Both native events route to Close; the modal itself is closed by script only once Open
        // becomes false.
        builder.AddAttribute(3, "onclose", EventCallback.Factory.Create<EventArgs>(this, Close));
        builder.AddAttribute(4, "oncancel", EventCallback.Factory.Create<EventArgs>(this, Close));
        builder.AddElementReferenceCapture(5, value => dlg = value);
        // When Open is false only the empty dialog element is emitted, which keeps the captured
        // reference valid.
        if (Open)
        {
            var manager = Manager;
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "dlg");

            builder.OpenElement(8, "h2");
            builder.AddAttribute(9, "id", "licTitle");
            builder.AddContent(10, L["lic.title"]);
            builder.CloseElement();

            var details = manager?.Details;
            // The active view needs both details and IsActivated; otherwise the key form is shown.
            // Non-null details implies a non-null manager, which makes the null-forgiving operator
            // hold.
            if (details is not null && manager!.IsActivated)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "license-box ok");
                builder.OpenElement(13, "strong");
                builder.AddContent(14, L["lic.active"]);
                builder.CloseElement();
                builder.AddMarkupContent(15, "\n                    ");
                builder.OpenElement(16, "dl");
                builder.AddAttribute(17, "class", "about-grid");
                builder.OpenElement(18, "dt");
                builder.AddContent(19, L["lic.to"]);
                builder.CloseElement();
                builder.AddMarkupContent(20, "\n                        ");
                builder.OpenElement(21, "dd");
                builder.AddContent(22, details.LicensedTo);
                builder.CloseElement();
                builder.AddMarkupContent(23, "\n                        ");
                builder.OpenElement(24, "dt");
                builder.AddContent(25, L["lic.edition"]);
                builder.CloseElement();
                builder.AddMarkupContent(26, "\n                        ");
                builder.OpenElement(27, "dd");
                builder.AddContent(28, details.Edition);
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                        ");
                builder.OpenElement(30, "dt");
                builder.AddContent(31, L["lic.key"]);
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n                        ");
                builder.OpenElement(33, "dd");
                builder.AddAttribute(34, "class", "mono");
                // Only the manager's key hint is displayed, not the typed key.
                builder.AddContent(35, manager.KeyHint);
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                        ");
                builder.OpenElement(37, "dt");
                builder.AddContent(38, L["lic.updates"]);
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n                        ");
                builder.OpenElement(40, "dd");
                // UpdatesUntil is turned into a midnight DateTime so it can be formatted with the
                // long date pattern of the localizer's culture.
                builder.AddContent(41, details.UpdatesUntil.ToDateTime(TimeOnly.MinValue).ToString("D", L.Culture));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n                ");

                builder.OpenElement(43, "p");
                builder.AddContent(44, L["lic.release.help"]);
                builder.CloseElement();

                if (message is not null)
                {
                    builder.OpenElement(45, "p");
                    // ok chooses the success or error style, and the status role lets screen
                    // readers announce the text.
                    builder.AddAttribute(46, "class", ok ? "msg-ok" : "field-err");
                    builder.AddAttribute(47, "role", "status");
                    builder.AddContent(48, message);
                    builder.CloseElement();
                }

                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "dlg-actions");
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", "btn btn-primary");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.AddContent(55, L["common.done"]);
                builder.CloseElement();
                builder.OpenElement(126, "button");
                builder.AddAttribute(127, "class", "btn");
                builder.AddAttribute(128, "type", "button");
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Deactivate));
                // Disabled while a request is running; the label switches to the checking text at
                // the same time.
                builder.AddAttribute(130, "disabled", working);
                builder.AddContent(131, working ? L["lic.checking"] : L["lic.release"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(56, "p");
                builder.AddContent(57, L["lic.intro"]);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                ");

                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "field");
                builder.OpenElement(61, "label");
                builder.AddAttribute(62, "for", "licKey");
                builder.AddContent(63, L["lic.key"]);
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n                    ");
                builder.OpenElement(65, "input");
                builder.AddAttribute(66, "class", "input mono");
                builder.AddAttribute(67, "id", "licKey");
                builder.AddAttribute(68, "placeholder", "MSR-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");
                builder.AddAttribute(69, "autocomplete", "off");
                builder.AddAttribute(70, "spellcheck", "false");
                // The value attribute, the input binder and SetUpdatesAttributeName together form
                // a two-way binding that writes key on each keystroke, so the disabled states
                // below follow the typing immediately.
                builder.AddAttribute(71, "value", BindConverter.FormatValue(key, culture: null));
                builder.AddAttribute(72, "oninput", EventCallback.Factory.CreateBinder(this, value => key = value, key, culture: null));
                builder.SetUpdatesAttributeName("value");
                builder.AddElementReferenceCapture(73, value => input = value);
                builder.CloseElement();
                builder.CloseElement();

                if (message is not null)
                {
                    builder.OpenElement(74, "p");
                    builder.AddAttribute(75, "class", ok ? "msg-ok" : "field-err");
                    builder.AddAttribute(76, "role", "status");
                    builder.AddContent(77, message);
                    builder.CloseElement();
                }

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "dlg-actions");
                builder.AddAttribute(80, "style", "justify-content:space-between;flex-wrap:wrap");
                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "link");
                builder.AddAttribute(83, "type", "button");
                // Opens the purchase page through AppLinks from the link-styled button.
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => AppLinks.OpenAsync("https://www.pdftool.example/pdf-split-and-merge/buy-now.html")));
                builder.AddContent(85, L["lic.buy"]);
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                    ");
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "style", "display:flex;gap:var(--space-xs)");
                builder.OpenElement(89, "button");
                builder.AddAttribute(90, "class", "btn");
                builder.AddAttribute(91, "type", "button");
                builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
                builder.AddContent(93, L["common.cancel"]);
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                        ");
                builder.OpenElement(95, "button");
                builder.AddAttribute(96, "class", "btn btn-primary");
                builder.AddAttribute(97, "type", "button");
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activate));
                // Activation needs a non-blank key and no request in flight; a whitespace-only key
                // counts as blank.
                builder.AddAttribute(99, "disabled", working || string.IsNullOrWhiteSpace(key));
                builder.AddContent(100, working ? L["lic.checking"] : L["app.activate"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                ");

                builder.OpenElement(102, "details");
                builder.AddAttribute(103, "class", "more");
                builder.OpenElement(104, "summary");
                builder.AddContent(105, L["lic.offline.title"]);
                builder.CloseElement();
                builder.AddMarkupContent(106, "\n                    ");
                builder.OpenElement(107, "p");
                builder.AddAttribute(108, "class", "hint");
                builder.AddContent(109, L["lic.offline.help"]);
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                    ");
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "style", "display:flex;gap:var(--space-xs);flex-wrap:wrap;margin-top:var(--space-sm)");
                builder.OpenElement(113, "button");
                builder.AddAttribute(114, "class", "btn");
                builder.AddAttribute(115, "type", "button");
                builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRequest));
                // The offline buttons check only for a non-blank key, not the working flag.
                builder.AddAttribute(117, "disabled", string.IsNullOrWhiteSpace(key));
                builder.AddContent(118, L["lic.offline.save"]);
                builder.CloseElement();
                builder.AddMarkupContent(119, "\n                        ");
                builder.OpenElement(120, "button");
                builder.AddAttribute(121, "class", "btn");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenResponse));
                builder.AddAttribute(124, "disabled", string.IsNullOrWhiteSpace(key));
                builder.AddContent(125, L["lic.offline.open"]);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
