/*
 * Shows a MudBlazor dialog explaining how to view a country's official charts on an external site,
 * because chart display inside the app is pending authorization. The render tree is built by hand:
 * BuildRenderTree wraps title, content and action fragments in a MudDialog, then appends a style
 * block that targets the dialog's class and the open button. Four string parameters supply the
 * text, and the search hint, link and open button appear only when SearchText or ProviderUrl is
 * not blank. Both close controls cancel the cascaded dialog instance, and the open button passes
 * the URL and search text to a browser-side JavaScript function.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

public class OfficialChartGuideDialog : ComponentBase
{
    /// <summary>
    /// This is emitted as raw markup next to the dialog rather than as scoped CSS, so it reaches
    /// its targets only through the class names set on the MudDialog and on the open button;
    /// renaming either class breaks the styling.
    /// </summary>
    private const string DialogStyle = "<style>\n    .official-chart-guide-dialog {\n        margin-left: 8px;\n        margin-right: auto;\n        width: min(520px, calc(100vw - 24px));\n        background: #ffffff !important;\n        color: #151515 !important;\n        border: 1px solid #aeb7bf;\n        box-shadow: 0 8px 28px rgba(0, 0, 0, 0.32) !important;\n    }\n\n    .official-chart-guide-dialog .mud-dialog-title,\n    .official-chart-guide-dialog .mud-dialog-content,\n    .official-chart-guide-dialog .mud-dialog-actions {\n        background: #ffffff !important;\n        color: #151515 !important;\n    }\n\n    .official-chart-guide-dialog .mud-dialog-actions {\n        padding: 10px 16px 14px;\n        border-top: 1px solid #d7dde2;\n    }\n\n    .official-chart-open-button {\n        background: #00a9c8 !important;\n        color: #ffffff !important;\n        min-height: 38px;\n        padding: 0 16px !important;\n        font-weight: 600 !important;\n    }\n</style>";

    /// <summary>
    /// Set by the cascading value of the dialog that hosts this component; Close calls Cancel on
    /// it, so closing depends on the component being shown as a dialog.
    /// </summary>
    [CascadingParameter]
    public IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Used only by OpenOfficialSiteAsync to call the browser function.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Parameter]
    public string Country { get; set; } = "";

    [Parameter]
    public string ProviderUrl { get; set; } = "";

    [Parameter]
    public string Instructions { get; set; } = "";

    [Parameter]
    public string SearchText { get; set; } = "";

    /// <summary>
    /// Sequence numbers are fixed literals, unique across this method and all nested fragments (0
    /// to 68), which lets Blazor's diffing match frames between renders; reusing a number or
    /// generating one at runtime would defeat that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "official-chart-guide-dialog");
        builder.AddAttribute(2, "TitleContent", new RenderFragment(BuildTitle));
        builder.AddAttribute(22, "DialogContent", new RenderFragment(BuildContent));
        builder.AddAttribute(54, "DialogActions", new RenderFragment(BuildActions));
        builder.CloseComponent();
        builder.AddMarkupContent(67, "\n\n");
        builder.AddMarkupContent(68, DialogStyle);
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(3);
        builder.AddComponentParameter(4, "Row", true);
        builder.AddComponentParameter(5, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(6, "Style", "width:100%;");
        // Title text, then a spacer, then the close icon; the spacer takes the free width, so the
        // icon sits at the right edge.
        builder.AddAttribute(7, "ChildContent", new RenderFragment(row =>
        {
            row.OpenComponent<MudText>(8);
            row.AddComponentParameter(9, "Typo", Typo.h6);
            row.AddAttribute(10, "ChildContent", new RenderFragment(text =>
            {
                text.AddContent(11, "Official charts for ");
                // Added as text content, so a country name is encoded rather than read as markup;
                // an empty Country leaves just "Official charts for ".
                text.AddContent(12, Country);
            }));
            row.CloseComponent();
            row.AddMarkupContent(13, "\n            ");
            row.OpenComponent<MudSpacer>(14);
            row.CloseComponent();
            row.AddMarkupContent(15, "\n            ");
            row.OpenComponent<MudIconButton>(16);
            row.AddComponentParameter(17, "Icon", Icons.Material.Filled.Close);
            row.AddComponentParameter(18, "Size", Size.Small);
            row.AddComponentParameter(19, "Title", "Close");
            row.AddComponentParameter(20, "AriaLabel", "Close");
            row.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(23);
        builder.AddComponentParameter(24, "Spacing", 2);
        builder.AddComponentParameter(25, "Style", "width:460px; max-width:calc(100vw - 32px);");
        builder.AddAttribute(26, "ChildContent", new RenderFragment(stack =>
        {
            stack.OpenComponent<MudAlert>(27);
            stack.AddComponentParameter(28, "Severity", Severity.Info);
            stack.AddComponentParameter(29, "Dense", true);
            stack.AddAttribute(30, "ChildContent", new RenderFragment(alert =>
            {
                alert.AddMarkupContent(31, "\n                Chart display is pending authorization. Use the official AIS website and follow these steps.\n            ");
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(32, "\n\n            ");
            stack.OpenComponent<MudPaper>(33);
            stack.AddComponentParameter(34, "Elevation", 0);
            stack.AddComponentParameter(35, "Class", "pa-3");
            // pre-wrap keeps the line breaks in Instructions, and the 420px max height with
            // overflow scrolls long instructions instead of growing the dialog.
            stack.AddComponentParameter(36, "Style", "background:#f5f7f9; white-space:pre-wrap; line-height:1.65; max-height:420px; overflow:auto;");
            stack.AddAttribute(37, "ChildContent", new RenderFragment(paper =>
            {
                paper.AddContent(38, Instructions);
            }));
            stack.CloseComponent();

            // A null, empty or whitespace-only search text counts as absent, and the whole hint is
            // left out.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                stack.OpenComponent<MudAlert>(39);
                stack.AddComponentParameter(40, "Severity", Severity.Success);
                stack.AddComponentParameter(41, "Dense", true);
                stack.AddComponentParameter(42, "Variant", Variant.Outlined);
                stack.AddAttribute(43, "ChildContent", new RenderFragment(alert =>
                {
                    alert.AddMarkupContent(44, "\n                    Browser search: ");
                    alert.OpenElement(45, "strong");
                    alert.AddContent(46, SearchText);
                    alert.CloseElement();
                    // The same SearchText is passed to openOfficialChartSite together with the URL
                    // when the open button is pressed.
                    alert.AddMarkupContent(47, "<br>\n                    It will be copied when the official site is opened. At the charts page, use Ctrl+F and Ctrl+V.\n                ");
                }));
                stack.CloseComponent();
            }

            if (!string.IsNullOrWhiteSpace(ProviderUrl))
            {
                // A new tab opened with noopener and noreferrer gets no window.opener reference
                // back to this page and no referrer header.
                stack.OpenComponent<MudLink>(48);
                stack.AddComponentParameter(49, "Href", ProviderUrl);
                stack.AddComponentParameter(50, "Target", "_blank");
                stack.AddComponentParameter(51, "Rel", "noopener noreferrer");
                stack.AddAttribute(52, "ChildContent", new RenderFragment(link =>
                {
                    link.AddContent(53, ProviderUrl);
                }));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(55);
        builder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(57, "ChildContent", new RenderFragment(button =>
        {
            button.AddContent(58, "Close");
        }));
        builder.CloseComponent();

        // Uses the same blank test as the link, so the open button appears only when there is a
        // URL to pass to the browser function.
        if (!string.IsNullOrWhiteSpace(ProviderUrl))
        {
            builder.OpenComponent<MudButton>(59);
            builder.AddComponentParameter(60, "Variant", Variant.Filled);
            builder.AddComponentParameter(61, "Color", Color.Primary);
            builder.AddComponentParameter(62, "Class", "official-chart-open-button");
            builder.AddComponentParameter(63, "StartIcon", Icons.Material.Filled.OpenInNew);
            builder.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOfficialSiteAsync));
            builder.AddAttribute(65, "ChildContent", new RenderFragment(button =>
            {
                button.AddMarkupContent(66, "\n                Open official site in new tab\n            ");
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Cancel closes the dialog with a canceled result, so a caller awaiting the result sees the
    /// same outcome from either close control.
    /// </summary>
    private void Close() => MudDialog.Cancel();

    /// <summary>
    /// The dialog stays open after the call, and the returned flag is only logged. If the
    /// JavaScript function is missing or throws, InvokeAsync raises an exception that this method
    /// does not catch.
    /// </summary>
    private async Task OpenOfficialSiteAsync()
    {
        Console.WriteLine($"[ChartAccess] Opening official AIS site for {Country}: {ProviderUrl}");
        bool opened = await JS.InvokeAsync<bool>("openOfficialChartSite", ProviderUrl, SearchText);
        Console.WriteLine($"[ChartAccess] Browser tab opened: {opened}");
    }
}
