/*
 * Renders the options step of a wizard by building a Blazor render tree by hand. The screen has a
 * protection radio group with password and permission fields, a document-properties radio group
 * with metadata fields, two output checkboxes, a settings-error list, and a summary card with a
 * Next button. Every input reads its value from Session.Settings. Its handler writes the new value
 * back and then calls Session.SettingsChanged. The sub-field blocks are emitted only while their
 * mode is selected, and Next is disabled while Session.SettingsErrors has entries. Two helpers
 * build one radio option each, and each group shares a name attribute.
 */
using System.Linq;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// The output protection level, the document properties, and the small options.
///
/// Every control writes straight into the shared JobSettings record and reports the change.
/// </summary>
public class OptionsStep : SessionComponent
{
    // A short alias keeps the render code readable.
    private JobSettings S => Session.Settings;

    /// <summary>
    /// All change handlers go through this one call. Each handler calls it only after assigning the
    /// new value, so Session.SettingsChanged sees the settings with the edit already applied.
    /// </summary>
    private void Changed() => Session.SettingsChanged();

    /// <summary>
    /// Every sequence number here is a fixed literal, and Blazor's diff matches frames across
    /// renders by it. A number must stay tied to its source position and must not be reused in this
    /// method. The conditional password and properties blocks keep their own numbers whether or not
    /// they render. A new element needs fresh numbers rather than shifted ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "screen");

        // Heading
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "screen-head");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L["opt.title"]);
        builder.CloseElement();
        // These whitespace markup nodes only space out the generated HTML and carry no content.
        builder.AddMarkupContent(6, "\n        ");
        builder.OpenElement(7, "p");
        builder.AddContent(8, L["opt.lead"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        // The options column holds the three groups and the error list. It stays open until after
        // the SettingsErrors component near the end of the method.
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col");

        // Protection
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "group");
        // The radiogroup role and aria-labelledby point at the heading id set just below. The two
        // id strings must stay equal for screen readers to name the group.
        builder.AddAttribute(14, "role", "radiogroup");
        builder.AddAttribute(15, "aria-labelledby", "protTitle");
        builder.OpenElement(16, "h2");
        builder.AddAttribute(17, "class", "group-title");
        builder.AddAttribute(18, "id", "protTitle");
        builder.AddContent(19, L["prot.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");
        // Each option comes from the Protection helper. Its checked state and its handler both
        // depend on the mode value passed in.
        builder.AddContent(21, Protection(OutputProtection.None, L["prot.none"], L["prot.none.help"]));
        builder.AddMarkupContent(22, "\n            ");
        builder.AddContent(23, Protection(OutputProtection.Password, L["prot.new"], L["prot.new.help"]));
        // The password fields exist only while Password is picked. Picking None hides them but
        // leaves OpenPassword, ConfirmPassword, OwnerPassword and the permit flags in S.Security
        // as they were.
        if (S.Security.Mode == OutputProtection.Password)
        {
            // The mismatch flag is raised only once something has been typed into the confirm
            // field. For example, with OpenPassword "abc" and an empty ConfirmPassword it is
            // false, so no error shows yet. With ConfirmPassword "ab" it is true. With "abc" it is
            // false again.
            var mismatch = S.Security.ConfirmPassword != S.Security.OpenPassword && S.Security.ConfirmPassword.Length > 0;

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "sub-fields");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "grid2");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "field");
            builder.OpenElement(30, "label");
            builder.AddAttribute(31, "for", "pw1");
            builder.AddContent(32, L["prot.pw1"]);
            builder.CloseElement();
            builder.OpenElement(33, "input");
            builder.AddAttribute(34, "class", "input");
            builder.AddAttribute(35, "id", "pw1");
            builder.AddAttribute(36, "type", "password");
            builder.AddAttribute(37, "autocomplete", "new-password");
            // The input's value comes from the settings, and the oninput binder writes it back on
            // every keystroke. Because of that, the mismatch check and the error list update while
            // the user types.
            builder.AddAttribute(38, "value", BindConverter.FormatValue(S.Security.OpenPassword));
            builder.AddAttribute(39, "oninput", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Security.OpenPassword = value; Changed(); }, S.Security.OpenPassword));
            // SetUpdatesAttributeName tells the renderer that this event changes the value
            // attribute. The renderer then keeps the DOM value and the bound field in step instead
            // of treating the typed text as stale.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n                        ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "field");
            builder.OpenElement(43, "label");
            builder.AddAttribute(44, "for", "pw2");
            builder.AddContent(45, L["prot.pw2"]);
            builder.CloseElement();
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "class", "input");
            builder.AddAttribute(48, "id", "pw2");
            builder.AddAttribute(49, "type", "password");
            builder.AddAttribute(50, "autocomplete", "new-password");
            // aria-invalid follows the mismatch flag computed above. It stays "false" while the
            // confirm box is empty.
            builder.AddAttribute(51, "aria-invalid", mismatch ? "true" : "false");
            builder.AddAttribute(52, "value", BindConverter.FormatValue(S.Security.ConfirmPassword));
            builder.AddAttribute(53, "oninput", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Security.ConfirmPassword = value; Changed(); }, S.Security.ConfirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The mismatch message is placed inside the confirm field's div, under its input, and
            // only while the flag is set.
            if (mismatch)
            {
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "field-err");
                builder.AddContent(56, L["err.mismatch"]);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n                    ");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "field");
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "for", "pw3");
            builder.AddContent(62, L["prot.owner"]);
            builder.CloseElement();
            builder.OpenElement(63, "input");
            builder.AddAttribute(64, "class", "input");
            builder.AddAttribute(65, "id", "pw3");
            builder.AddAttribute(66, "type", "password");
            builder.AddAttribute(67, "autocomplete", "new-password");
            // The owner password has no confirmation box, and nothing in this component compares
            // it with the open password.
            builder.AddAttribute(68, "value", BindConverter.FormatValue(S.Security.OwnerPassword));
            builder.AddAttribute(69, "oninput", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Security.OwnerPassword = value; Changed(); }, S.Security.OwnerPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "hint");
            builder.AddContent(72, L["prot.owner.help"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                    ");

            // The permissions label is a plain span, not a legend, so it is not tied to the
            // checkboxes for assistive technology.
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "label");
            builder.AddAttribute(76, "style", "font-weight:600");
            builder.AddContent(77, L["prot.allow"]);
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n                    ");

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "style", "display:flex;gap:var(--space-lg);flex-wrap:wrap");

            builder.OpenElement(81, "label");
            builder.AddAttribute(82, "class", "check");
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "type", "checkbox");
            // Checkboxes bind through "checked" and onchange with a bool binder. The flag is
            // written once per toggle, not per keystroke as with the password boxes.
            builder.AddAttribute(85, "checked", BindConverter.FormatValue(S.Security.PermitPrint));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) => { S.Security.PermitPrint = value; Changed(); }, S.Security.PermitPrint));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(87, " ");
            builder.AddContent(88, L["prot.print"]);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n                        ");

            builder.OpenElement(90, "label");
            builder.AddAttribute(91, "class", "check");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "type", "checkbox");
            builder.AddAttribute(94, "checked", BindConverter.FormatValue(S.Security.PermitCopy));
            builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) => { S.Security.PermitCopy = value; Changed(); }, S.Security.PermitCopy));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(96, " ");
            builder.AddContent(97, L["prot.copy"]);
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n                        ");

            builder.OpenElement(99, "label");
            builder.AddAttribute(100, "class", "check");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "type", "checkbox");
            builder.AddAttribute(103, "checked", BindConverter.FormatValue(S.Security.PermitEdit));
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this,
                (bool value) => { S.Security.PermitEdit = value; Changed(); }, S.Security.PermitEdit));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddContent(105, " ");
            builder.AddContent(106, L["prot.edit"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        // This closes the protection group. The sub-fields above sit inside it, so they appear
        // directly under the selected radio.
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n\n        ");

        // Document properties
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "group");
        // The properties group uses the same radiogroup and aria-labelledby pattern as the
        // protection group, this time with the "propsTitle" id.
        builder.AddAttribute(110, "role", "radiogroup");
        builder.AddAttribute(111, "aria-labelledby", "propsTitle");
        builder.OpenElement(112, "h2");
        builder.AddAttribute(113, "class", "group-title");
        builder.AddAttribute(114, "id", "propsTitle");
        builder.AddContent(115, L["props.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n            ");
        // The Keep, Clear and Edit options all come from the Props helper, which shares the radio
        // name "props".
        builder.AddContent(117, Props(PropertiesMode.Keep, L["props.keep"], L["props.keep.help"]));
        builder.AddMarkupContent(118, "\n            ");
        builder.AddContent(119, Props(PropertiesMode.Clear, L["props.clear"], L["props.clear.help"]));
        builder.AddMarkupContent(120, "\n            ");
        builder.AddContent(121, Props(PropertiesMode.Edit, L["props.edit"], L["props.edit.help"]));
        // The metadata fields render only in Edit mode. Switching to Keep or Clear hides them, but
        // nothing here resets Title, Author, Subject or Keywords, so earlier entries stay in
        // S.Properties.
        if (S.Properties.Mode == PropertiesMode.Edit)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "sub-fields");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "grid2");

            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "field");
            builder.OpenElement(128, "label");
            builder.AddAttribute(129, "for", "pTitle");
            builder.AddContent(130, L["props.f.title"]);
            builder.CloseElement();
            builder.OpenElement(131, "input");
            builder.AddAttribute(132, "class", "input");
            builder.AddAttribute(133, "id", "pTitle");
            // maxlength is enforced by the browser only. The binder stores whatever string
            // arrives, and this component does no truncation.
            builder.AddAttribute(134, "maxlength", "200");
            builder.AddAttribute(135, "value", BindConverter.FormatValue(S.Properties.Title));
            // Unlike the password boxes, the metadata fields bind with onchange. The value is
            // written and Changed runs when the browser fires change, usually on blur or Enter,
            // not on each keystroke.
            builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Properties.Title = value; Changed(); }, S.Properties.Title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n                        ");

            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "field");
            builder.OpenElement(140, "label");
            builder.AddAttribute(141, "for", "pAuthor");
            builder.AddContent(142, L["props.f.author"]);
            builder.CloseElement();
            builder.OpenElement(143, "input");
            builder.AddAttribute(144, "class", "input");
            builder.AddAttribute(145, "id", "pAuthor");
            builder.AddAttribute(146, "maxlength", "200");
            builder.AddAttribute(147, "value", BindConverter.FormatValue(S.Properties.Author));
            builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Properties.Author = value; Changed(); }, S.Properties.Author));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\n                        ");

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "field");
            builder.OpenElement(152, "label");
            builder.AddAttribute(153, "for", "pSubject");
            builder.AddContent(154, L["props.f.subject"]);
            builder.CloseElement();
            builder.OpenElement(155, "input");
            builder.AddAttribute(156, "class", "input");
            builder.AddAttribute(157, "id", "pSubject");
            builder.AddAttribute(158, "maxlength", "200");
            builder.AddAttribute(159, "value", BindConverter.FormatValue(S.Properties.Subject));
            builder.AddAttribute(160, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Properties.Subject = value; Changed(); }, S.Properties.Subject));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n                        ");

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "field");
            builder.OpenElement(164, "label");
            builder.AddAttribute(165, "for", "pKeywords");
            builder.AddContent(166, L["props.f.keywords"]);
            builder.CloseElement();
            builder.OpenElement(167, "input");
            builder.AddAttribute(168, "class", "input");
            builder.AddAttribute(169, "id", "pKeywords");
            // Keywords allow 400 characters, while the other three metadata fields allow 200.
            builder.AddAttribute(170, "maxlength", "400");
            builder.AddAttribute(171, "value", BindConverter.FormatValue(S.Properties.Keywords));
            builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this,
                (string value) => { S.Properties.Keywords = value; Changed(); }, S.Properties.Keywords));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(173, "\n\n        ");

        // More options
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "group");
        builder.OpenElement(176, "h2");
        builder.AddAttribute(177, "class", "group-title");
        builder.AddContent(178, L["more.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n            ");

        builder.OpenElement(180, "label");
        builder.AddAttribute(181, "class", "checkrow");
        builder.OpenElement(182, "input");
        builder.AddAttribute(183, "type", "checkbox");
        // The "More options" checkboxes write to S.Output rather than S.Security or S.Properties.
        // They are always shown, whatever the other modes are.
        builder.AddAttribute(184, "checked", BindConverter.FormatValue(S.Output.KeepBookmarks));
        builder.AddAttribute(185, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => { S.Output.KeepBookmarks = value; Changed(); }, S.Output.KeepBookmarks));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(186, "span");
        builder.OpenElement(187, "strong");
        builder.AddContent(188, L["more.bookmarks"]);
        builder.CloseElement();
        builder.OpenElement(189, "span");
        builder.AddContent(190, L["more.bookmarks.help"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(191, "\n            ");

        builder.OpenElement(192, "label");
        builder.AddAttribute(193, "class", "checkrow");
        builder.OpenElement(194, "input");
        builder.AddAttribute(195, "type", "checkbox");
        builder.AddAttribute(196, "checked", BindConverter.FormatValue(S.Output.Verify));
        builder.AddAttribute(197, "onchange", EventCallback.Factory.CreateBinder(this,
            (bool value) => { S.Output.Verify = value; Changed(); }, S.Output.Verify));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(198, "span");
        builder.OpenElement(199, "strong");
        builder.AddContent(200, L["more.verify"]);
        builder.CloseElement();
        builder.OpenElement(201, "span");
        builder.AddContent(202, L["more.verify.help"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(203, "\n        ");
        // SettingsErrors is opened with no parameters, after all three groups. Its position keeps
        // any messages below the controls that produce them.
        builder.OpenComponent<SettingsErrors>(204);
        builder.CloseComponent();
        // This closes the options column. The summary card that follows is its sibling inside the
        // section.
        builder.CloseElement();
        builder.AddMarkupContent(205, "\n\n    ");

        // Job summary card
        builder.OpenElement(206, "aside");
        builder.AddAttribute(207, "class", "card");
        // The card's aria-label is localized through L, like its visible text, so it follows the
        // current culture.
        builder.AddAttribute(208, "aria-label", L["card.job"]);
        builder.OpenElement(209, "h2");
        // The heading depends only on Session.IsMerge: true shows the merging label, and false
        // shows the splitting label.
        builder.AddContent(210, Session.IsMerge ? L["card.merging"] : L["card.splitting"]);
        builder.CloseElement();
        builder.AddMarkupContent(211, "\n        ");
        builder.OpenElement(212, "dl");
        builder.AddAttribute(213, "class", "facts");
        builder.OpenElement(214, "div");
        builder.OpenElement(215, "dt");
        builder.AddContent(216, L["card.files"]);
        builder.CloseElement();
        builder.OpenElement(217, "dd");
        // Count() is the LINQ extension, so it enumerates Session.Usable on each render. The
        // result is formatted with "N0" in L.Culture, giving digit grouping and no decimals. For
        // example, 1234 becomes "1,234" under an English culture.
        builder.AddContent(218, Session.Usable.Count().ToString("N0", L.Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(219, "\n            ");
        builder.OpenElement(220, "div");
        builder.OpenElement(221, "dt");
        builder.AddContent(222, L["card.protection"]);
        builder.CloseElement();
        builder.OpenElement(223, "dd");
        // Any mode other than Password is shown with the None label.
        builder.AddContent(224, S.Security.Mode == OutputProtection.Password ? L["prot.new"] : L["prot.none"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(225, "\n        ");
        builder.OpenElement(226, "button");
        builder.AddAttribute(227, "class", "btn btn-primary");
        builder.AddAttribute(228, "type", "button");
        // Next only calls Session.GoTo with WizardStep.Review. Any check against the settings
        // errors is made by the disabled attribute below, not inside this handler.
        builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.GoTo(WizardStep.Review)));
        // A bool disabled value is rendered by Blazor as the attribute when true and omitted when
        // false. The button becomes usable once Session.SettingsErrors.Count drops to zero.
        builder.AddAttribute(230, "disabled", Session.SettingsErrors.Count > 0);
        builder.AddContent(231, L["opt.next"]);
        builder.CloseElement();
        builder.CloseElement();

        // This closes the section that holds both the column and the card.
        builder.CloseElement();
    }

    /// <summary>
    /// The fragment captures m, title and help. The checked state is evaluated each time the
    /// fragment renders, against the current mode. All options share the name "prot", so the
    /// browser keeps only one checked. The change event fires on the radio being selected, so the
    /// handler ignores the event arguments and simply stores its own m. Its sequence numbers start
    /// at 232 so they never collide with the method above.
    /// </summary>
    private RenderFragment Protection(OutputProtection m, string title, string help) => builder =>
    {
        builder.OpenElement(232, "label");
        builder.AddAttribute(233, "class", "opt");
        builder.OpenElement(234, "input");
        builder.AddAttribute(235, "type", "radio");
        builder.AddAttribute(236, "name", "prot");
        // Passing a bool makes Blazor render checked only for the option whose m equals the
        // current mode.
        builder.AddAttribute(237, "checked", S.Security.Mode == m);
        builder.AddAttribute(238, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
        {
            // Setting the mode here is what shows or hides the password block on the next render
            // of BuildRenderTree. Changed runs after the assignment so the session sees the new
            // mode.
            S.Security.Mode = m;
            Changed();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n            ");
        builder.OpenElement(240, "span");
        builder.OpenElement(241, "strong");
        builder.AddContent(242, title);
        builder.CloseElement();
        builder.OpenElement(243, "span");
        builder.AddContent(244, help);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// This mirrors Protection for PropertiesMode with the radio name "props" and sequence numbers
    /// from 245. Choosing Edit reveals the metadata fields on the next render.
    /// </summary>
    private RenderFragment Props(PropertiesMode m, string title, string help) => builder =>
    {
        builder.OpenElement(245, "label");
        builder.AddAttribute(246, "class", "opt");
        builder.OpenElement(247, "input");
        builder.AddAttribute(248, "type", "radio");
        builder.AddAttribute(249, "name", "props");
        builder.AddAttribute(250, "checked", S.Properties.Mode == m);
        builder.AddAttribute(251, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () =>
        {
            // The mode is stored before Changed is called, matching the order every other handler
            // keeps.
            S.Properties.Mode = m;
            Changed();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(252, "\n            ");
        builder.OpenElement(253, "span");
        builder.OpenElement(254, "strong");
        builder.AddContent(255, title);
        builder.CloseElement();
        builder.OpenElement(256, "span");
        builder.AddContent(257, help);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };
}
