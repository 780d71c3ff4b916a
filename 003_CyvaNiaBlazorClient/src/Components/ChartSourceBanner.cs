/*
 * Shows a one-line banner that names the official chart provider for an ICAO code and links to its
 * source page, and shows no banner when no provider is resolved. Each time parameters are set, the
 * code goes through EAipProviderRegistry.ResolveByIcao and the result is stored in a field that
 * the render reads. The style block is emitted whether or not the banner appears.
 */
using Microsoft.AspNetCore.Components;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Thin banner naming the official provider of a chart.
///
/// "Thin" = 36 px tall, light tan background, one-line text + link.
///
/// Goal: give the user transparency about the official provider of the chart they
/// are using, and link back to the public source if they want to verify access
/// policies for themselves.
///
/// Renders only when a provider is resolved for the ICAO code.
/// </summary>
public class ChartSourceBanner : ComponentBase
{
    /// <summary>
    /// May be null; it is passed unchanged to the registry lookup, which decides what a null or
    /// unknown code resolves to.
    /// </summary>
    [Parameter] public string? IcaoCode { get; set; }

    /// <summary>
    /// The last lookup result; null means the banner markup is skipped on render.
    /// </summary>
    private EAipProviderRegistry.EAipProvider? _provider;

    /// <summary>
    /// Runs before the first render and again whenever parameters change, so a new IcaoCode swaps
    /// the provider before the next render.
    /// </summary>
    protected override void OnParametersSet() =>
        _provider = EAipProviderRegistry.ResolveByIcao(IcaoCode);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_provider is not null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "chart-source-banner");
            __builder.AddMarkupContent(2, "<span class=\"csb-icon\" aria-hidden=\"true\">🤖</span>\n");
            __builder.OpenElement(3, "span");
            __builder.AddAttribute(4, "class", "csb-text");
            __builder.AddMarkupContent(5, "Official source: ");
            __builder.OpenElement(6, "b");
            // DisplayName and SourceUrl are written with AddContent and are HTML-encoded as text;
            // SourceUrl also serves as the link target without change.
            __builder.AddContent(7, _provider.DisplayName);
            __builder.CloseElement();
            __builder.AddMarkupContent(8, " ·\nAccess policies may change; verify directly at\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\n");
            __builder.OpenElement(10, "a");
            __builder.AddAttribute(11, "class", "csb-link");
            __builder.AddAttribute(12, "href", _provider.SourceUrl);
            __builder.AddAttribute(13, "target", "_blank");
            __builder.AddAttribute(14, "rel", "noopener noreferrer");
            __builder.AddContent(15, _provider.SourceUrl);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // This sits outside the provider check, so the stylesheet is present even when the banner
        // is not. nowrap with ellipsis keeps the text on one line inside the fixed 36px height,
        // and flex-shrink:0 keeps the banner from collapsing in a flex parent.
        __builder.AddMarkupContent(16,
            "<style>\n" +
            "    .chart-source-banner {\n" +
            "        height: 36px;\n" +
            "        min-height: 36px;\n" +
            "        display: flex;\n" +
            "        align-items: center;\n" +
            "        gap: 8px;\n" +
            "        padding: 0 12px;\n" +
            "        background: #fff8dc; /* cornsilk, visible but not aggressive */\n" +
            "        border-bottom: 1px solid #e0d9b8;\n" +
            "        font-size: 12px;\n" +
            "        line-height: 1.2;\n" +
            "        color: #4a4a4a;\n" +
            "        white-space: nowrap;\n" +
            "        overflow: hidden;\n" +
            "        text-overflow: ellipsis;\n" +
            "        flex-shrink: 0; /* nunca colapsar dentro de flex containers do iframe */\n" +
            "    }\n" +
            "\n" +
            "    .csb-icon { font-size: 14px; }\n" +
            "    .csb-text { overflow: hidden; text-overflow: ellipsis; }\n" +
            "    .csb-link {\n" +
            "        color: #0066cc;\n" +
            "        text-decoration: underline;\n" +
            "        overflow: hidden;\n" +
            "        text-overflow: ellipsis;\n" +
            "    }\n" +
            "    .csb-link:hover { color: #003d99; }\n" +
            "</style>");
    }
}
