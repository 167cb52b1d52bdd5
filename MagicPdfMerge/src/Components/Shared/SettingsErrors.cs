/*
 * Shows an alert callout holding only the first entry of Session.SettingsErrors, and renders
 * nothing while that list is empty. Any further errors surface only after earlier ones leave the
 * list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

namespace MagicPdfMerge.Components.Shared;

/// <summary>Shows the first settings-file problem.</summary>
public class SettingsErrors : SessionComponent
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Session.SettingsErrors.Count > 0) {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "callout err");
__builder.AddAttribute(2, "role", "alert");
__builder.OpenComponent<Icon>(3);
__builder.AddComponentParameter(4, "Name", "alert");
__builder.CloseComponent();
__builder.OpenElement(5, "span");
__builder.AddContent(6, Session.SettingsErrors[0]);
__builder.CloseElement();
__builder.CloseElement();
        }
    }
}
