/*
 * Draws small inline icons by reference. IconSprite writes a single hidden svg holding one symbol
 * per icon, each with an id of "i-" plus the icon's name. Every Icon emits an svg whose use
 * element points at "#i-" plus its Name. An Icon therefore shows something only when an IconSprite
 * has been rendered in the same document and Name exactly matches one of its symbol ids. Adding an
 * icon means adding a symbol with that prefix to the sprite. Icons and sprite are both hidden from
 * assistive technology, so any meaning must come from nearby text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// Renders one icon from the sprite that <see cref="IconSprite"/> declares.
/// Symbols are referenced rather than drawn to keep the markup readable.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Left at the default empty string, the href becomes "#i-", which matches no symbol and draws
    /// an empty icon. EditorRequired only produces an editor warning, not a runtime check.
    /// </summary>
    [Parameter, EditorRequired] public string Name { get; set; } = "";
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // String concatenation treats a null Class as empty, giving "icon " with a trailing space;
        // with Class "icon-lg" the result is "icon icon-lg".
        __builder.AddAttribute(1, "class", "icon " + Class);
        __builder.AddAttribute(2, "aria-hidden", "true");
        // Keeps the svg itself out of the keyboard focus order, since the icon is decorative.
        __builder.AddAttribute(3, "focusable", "false");
        __builder.OpenElement(4, "use");
        // The fragment reference resolves within the current document. Example: Name "check" gives
        // "#i-check".
        __builder.AddAttribute(5, "href", "#i-" + Name);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}

/// <summary>Declares every icon symbol once, hidden, for <see cref="Icon"/> to reference.</summary>
public class IconSprite : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Zero width and height with absolute positioning keep the sprite out of the layout while
        // its symbols stay reachable by use elements. Symbol ids must be unique on the page, so
        // this component belongs on a page once.
        __builder.AddMarkupContent(0, "<svg width=\"0\" height=\"0\" style=\"position:absolute\" aria-hidden=\"true\"><symbol id=\"i-files\" viewBox=\"0 0 24 24\"><path d=\"M15 2H8a2 2 0 0 0-2 2v12a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V7zM15 2v5h5M4 7v13a2 2 0 0 0 2 2h10\"></path></symbol>\n    <symbol id=\"i-folder\" viewBox=\"0 0 24 24\"><path d=\"M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z\"></path></symbol>\n    <symbol id=\"i-plus\" viewBox=\"0 0 24 24\"><path d=\"M12 5v14M5 12h14\"></path></symbol>\n    <symbol id=\"i-trash\" viewBox=\"0 0 24 24\"><path d=\"M3 6h18M8 6V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6\"></path></symbol>\n    <symbol id=\"i-grip\" viewBox=\"0 0 24 24\"><path d=\"M9 6h.01M9 12h.01M9 18h.01M15 6h.01M15 12h.01M15 18h.01\" stroke-width=\"3\"></path></symbol>\n    <symbol id=\"i-lock\" viewBox=\"0 0 24 24\"><path d=\"M5 11h14a1 1 0 0 1 1 1v8a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1v-8a1 1 0 0 1 1-1zM8 11V7a4 4 0 0 1 8 0v4\"></path></symbol>\n    <symbol id=\"i-check\" viewBox=\"0 0 24 24\"><path d=\"M20 6L9 17l-5-5\"></path></symbol>\n    <symbol id=\"i-alert\" viewBox=\"0 0 24 24\"><path d=\"M10.3 3.9L1.8 18a2 2 0 0 0 1.7 3h17a2 2 0 0 0 1.7-3L13.7 3.9a2 2 0 0 0-3.4 0zM12 9v4M12 17h.01\"></path></symbol>\n    <symbol id=\"i-left\" viewBox=\"0 0 24 24\"><path d=\"M15 18l-6-6 6-6\"></path></symbol>\n    <symbol id=\"i-right\" viewBox=\"0 0 24 24\"><path d=\"M9 18l6-6-6-6\"></path></symbol>\n    <symbol id=\"i-help\" viewBox=\"0 0 24 24\"><path d=\"M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20M9.1 9a3 3 0 0 1 5.8 1c0 2-3 3-3 3M12 17h.01\"></path></symbol>\n    <symbol id=\"i-moon\" viewBox=\"0 0 24 24\"><path d=\"M21 12.8A9 9 0 1 1 11.2 3a7 7 0 0 0 9.8 9.8z\"></path></symbol>\n    <symbol id=\"i-sun\" viewBox=\"0 0 24 24\"><path d=\"M12 7a5 5 0 1 0 0 10a5 5 0 1 0 0-10M12 1v2M12 21v2M4.2 4.2l1.4 1.4M18.4 18.4l1.4 1.4M1 12h2M21 12h2M4.2 19.8l1.4-1.4M18.4 5.6l1.4-1.4\"></path></symbol>\n    <symbol id=\"i-list\" viewBox=\"0 0 24 24\"><path d=\"M8 6h13M8 12h13M8 18h13M3 6h.01M3 12h.01M3 18h.01\"></path></symbol>\n    <symbol id=\"i-chev\" viewBox=\"0 0 24 24\"><path d=\"M9 18l6-6-6-6\"></path></symbol>\n    <symbol id=\"i-x\" viewBox=\"0 0 24 24\"><path d=\"M18 6L6 18M6 6l12 12\"></path></symbol>\n    <symbol id=\"i-upload\" viewBox=\"0 0 24 24\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4M17 8l-5-5-5 5M12 3v12\"></path></symbol>\n    <symbol id=\"i-search\" viewBox=\"0 0 24 24\"><path d=\"M11 3a8 8 0 1 0 0 16a8 8 0 1 0 0-16M21 21l-4.3-4.3\"></path></symbol>\n    <symbol id=\"i-back\" viewBox=\"0 0 24 24\"><path d=\"M19 12H5M12 19l-7-7 7-7\"></path></symbol>\n    <symbol id=\"i-globe\" viewBox=\"0 0 24 24\"><path d=\"M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20M2 12h20M12 2c2.8 2.7 4 6.2 4 10s-1.2 7.3-4 10c-2.8-2.7-4-6.2-4-10s1.2-7.3 4-10\"></path></symbol>\n    <symbol id=\"i-file\" viewBox=\"0 0 24 24\"><path d=\"M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8zM14 2v6h6\"></path></symbol>\n    <symbol id=\"i-user\" viewBox=\"0 0 24 24\"><path d=\"M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2M12 3a4 4 0 1 0 0 8a4 4 0 1 0 0-8\"></path></symbol>\n    <symbol id=\"i-book\" viewBox=\"0 0 24 24\"><path d=\"M2 4h6a4 4 0 0 1 4 4v13a3 3 0 0 0-3-3H2zM22 4h-6a4 4 0 0 0-4 4v13a3 3 0 0 1 3-3h7z\"></path></symbol>\n    <symbol id=\"i-headset\" viewBox=\"0 0 24 24\"><path d=\"M3 18v-6a9 9 0 0 1 18 0v6M21 19a2 2 0 0 1-2 2h-1a2 2 0 0 1-2-2v-3a2 2 0 0 1 2-2h3zM3 19a2 2 0 0 0 2 2h1a2 2 0 0 0 2-2v-3a2 2 0 0 0-2-2H3z\"></path></symbol>\n    <symbol id=\"i-info\" viewBox=\"0 0 24 24\"><path d=\"M12 2a10 10 0 1 0 0 20a10 10 0 1 0 0-20M12 16v-4M12 8h0.01\"></path></symbol>\n    <symbol id=\"i-key\" viewBox=\"0 0 24 24\"><path d=\"M21 2l-2 2M15.5 7.5l3 3L22 7l-3-3M11.4 11.6a5.5 5.5 0 1 0-7.8 7.8a5.5 5.5 0 0 0 7.8-7.8zM11.4 11.6L15.5 7.5\"></path></symbol>\n    <symbol id=\"i-printer\" viewBox=\"0 0 24 24\"><path d=\"M6 9V2h12v7M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2M6 14h12v8H6z\"></path></symbol></svg>");
    }
}
