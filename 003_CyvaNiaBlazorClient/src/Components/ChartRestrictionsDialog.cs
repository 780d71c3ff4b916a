/*
 * Renders a MudBlazor dialog that reports the result of a robots.txt check before a chart is
 * opened, and hands the user's choice back to whoever opened it. The body is picked by comparing
 * Outcome with three fixed strings. A non-blank ProviderUrl adds both a link and an extra button.
 * The cascaded dialog instance links the buttons to the caller: Cancel cancels the dialog, while
 * Continue and Open official site both close it with an Ok result whose data is "continue" or
 * "site", so the caller must read that data to tell them apart. The render tree is built by hand
 * with fixed sequence numbers, followed by an inline style block.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Dialog diagnostic for the chart access process (robots.txt).
///
/// Three outcomes reach this dialog:
///   - "ok"          : robots.txt loaded successfully. Displayed as a text block
///                     so the user can read it and decide for themselves.
///   - "no-robots"   : the official site has no robots.txt (or no URL is configured).
///   - "error"       : robots.txt could not be retrieved.
///
/// The last two are fail-open: the user is free to continue even without a verified
/// robots.txt, with a clear warning about the risk.
/// </summary>
public class ChartRestrictionsDialog : ComponentBase
{
    /// <summary>
    /// The dialog service supplies this when the component is shown as a dialog; Cancel, Continue
    /// and OpenOfficialSite all act through it, so the component relies on being opened that way.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    /// <summary>"ok" | "no-robots" | "error".</summary>
    [Parameter] public string Outcome { get; set; } = "";

    /// <summary>Official source URL (e.g. https://ead.decea.mil.br) for
    /// a one-click "Open official site" button.</summary>
    [Parameter] public string ProviderUrl { get; set; } = "";

    /// <summary>The chart URL the user is trying to open.</summary>
    [Parameter] public string ChartUrl { get; set; } = "";

    /// <summary>Raw robots.txt content (only filled in when Outcome = "ok").</summary>
    [Parameter] public string RobotsContent { get; set; } = "";

    /// <summary>Error detail (only filled in when Outcome = "error").</summary>
    [Parameter] public string ErrorDetail { get; set; } = "";

    /// <summary>
    /// Each frame has its own hard-coded sequence number so the renderer's diff can match frames
    /// between renders; a new frame needs a number not already used anywhere in this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The trailing style block selects on this class to force the white card, so renaming it
        // means renaming those selectors too.
        __builder.AddComponentParameter(1, "Class", "chart-restrictions-dialog");

        // The heading comes from HeaderText, so an Outcome outside the three known values still
        // gets a generic title.
        __builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "Typo", Typo.h6);
            title.AddComponentParameter(5, "Style", "color:#1a252c;");
            title.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, HeaderText())));
            title.CloseComponent();
        }));

        __builder.AddAttribute(8, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(9);
            content.AddComponentParameter(10, "Spacing", 2);
            content.AddComponentParameter(11, "Style", "width: 640px; max-width: 100%; color: #1a252c;");
            content.AddAttribute(12, "ChildContent", (RenderFragment)(stack =>
            {
                // The comparison is exact and case-sensitive; any other value, including the empty
                // default, renders none of the three branches and leaves only the official-site
                // link when ProviderUrl is set.
                if (Outcome == "ok")
                {
                    stack.OpenComponent<MudText>(13);
                    stack.AddComponentParameter(14, "Typo", Typo.body2);
                    stack.AddComponentParameter(15, "Style", "color:#1a252c;");
                    stack.AddAttribute(16, "ChildContent", (RenderFragment)(text =>
                    {
                        // AddMarkupContent inserts raw HTML, which is how the code, bold and
                        // italic tags in these fixed literals take effect; only constant strings
                        // go through this path.
                        text.AddMarkupContent(17, "Official site's ");
                        text.AddMarkupContent(18, "<code>robots.txt</code> content.\n");
                        text.AddMarkupContent(19, "<b>Read it and check whether anything prevents you from continuing</b>\nto display this chart (look, for example, for words such as\n");
                        text.AddMarkupContent(20, "<i>display</i>, ");
                        text.AddMarkupContent(21, "<i>show</i>, ");
                        text.AddMarkupContent(22, "<i>view</i>, or similar terms):\n");
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(23, "\n");
                    stack.OpenComponent<MudPaper>(24);
                    stack.AddComponentParameter(25, "Elevation", 0);
                    stack.AddComponentParameter(26, "Class", "pa-2");
                    // pre-wrap keeps the file's own line breaks while wrapping long lines, and the
                    // 280px max-height with overflow:auto scrolls a long file instead of
                    // stretching the dialog.
                    stack.AddComponentParameter(27, "Style", "background-color:#fff8dc; font-family:monospace; font-size:12px; color:#5a4a00; max-height:280px; overflow:auto; white-space:pre-wrap;");
                    // AddContent HTML-encodes RobotsContent, so any markup inside the fetched file
                    // is shown literally rather than rendered.
                    stack.AddAttribute(28, "ChildContent", (RenderFragment)(paper => paper.AddContent(29, RobotsContent)));
                    stack.CloseComponent();
                }
                else if (Outcome == "no-robots")
                {
                    stack.OpenComponent<MudText>(30);
                    stack.AddComponentParameter(31, "Typo", Typo.body2);
                    stack.AddComponentParameter(32, "Style", "color:#1a252c;");
                    stack.AddAttribute(33, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(34, "The official AIP site ");
                        text.AddMarkupContent(35, "<b>does not have a robots.txt file</b>\nor no URL is configured for this country. There is no\nmachine-readable rule to check. The decision is yours.\n");
                    }));
                    stack.CloseComponent();
                }
                else if (Outcome == "error")
                {
                    stack.OpenComponent<MudText>(36);
                    stack.AddComponentParameter(37, "Typo", Typo.body2);
                    stack.AddComponentParameter(38, "Style", "color:#1a252c;");
                    stack.AddAttribute(39, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(40, "<b>Could not retrieve</b> the ");
                        text.AddMarkupContent(41, "<code>robots.txt</code> file:\n");
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(42, "\n");
                    stack.OpenComponent<MudPaper>(43);
                    stack.AddComponentParameter(44, "Elevation", 0);
                    stack.AddComponentParameter(45, "Class", "pa-2");
                    stack.AddComponentParameter(46, "Style", "background-color:#fde7e7; font-family:monospace; font-size:12px; color:#7a1a1a;");
                    stack.AddAttribute(47, "ChildContent", (RenderFragment)(paper =>
                        paper.AddContent(48, string.IsNullOrWhiteSpace(ErrorDetail) ? "(no detail)" : ErrorDetail)));
                    stack.CloseComponent();
                    stack.AddMarkupContent(49, "\n");
                    stack.OpenComponent<MudText>(50);
                    stack.AddComponentParameter(51, "Typo", Typo.caption);
                    stack.AddComponentParameter(52, "Style", "color:#666;");
                    stack.AddAttribute(53, "ChildContent", (RenderFragment)(text =>
                        text.AddMarkupContent(54, "Without verification, continue at your own discretion.\n")));
                    stack.CloseComponent();
                }

                // The link and the "Open official site" button use the same IsNullOrWhiteSpace
                // test, so both appear or neither does, whatever the Outcome.
                if (!string.IsNullOrWhiteSpace(ProviderUrl))
                {
                    stack.OpenComponent<MudText>(55);
                    stack.AddComponentParameter(56, "Typo", Typo.body2);
                    stack.AddComponentParameter(57, "Style", "color:#1a252c;");
                    stack.AddAttribute(58, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(59, "Official site:\n");
                        text.OpenElement(60, "a");
                        // ProviderUrl is used as the href unchanged; target _blank with rel
                        // noopener noreferrer opens it in a new tab without giving the new page a
                        // handle to this window.
                        text.AddAttribute(61, "href", ProviderUrl);
                        text.AddAttribute(62, "target", "_blank");
                        text.AddAttribute(63, "rel", "noopener noreferrer");
                        text.AddAttribute(64, "style", "color:#0066cc; word-break:break-all;");
                        text.AddContent(65, ProviderUrl);
                        text.CloseElement();
                    }));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));

        __builder.AddAttribute(66, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(67);
            // Cancel is rendered in every case and reports a cancelled result, not an Ok one.
            actions.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(69, "Style", "color:#1a252c;");
            actions.AddAttribute(70, "ChildContent", (RenderFragment)(label => label.AddContent(71, "Cancel")));
            actions.CloseComponent();

            if (!string.IsNullOrWhiteSpace(ProviderUrl))
            {
                actions.OpenComponent<MudButton>(72);
                actions.AddComponentParameter(73, "Variant", Variant.Outlined);
                // This button does not navigate by itself; it closes the dialog with the data
                // "site" and leaves opening ProviderUrl to the caller.
                actions.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOfficialSite));
                actions.AddComponentParameter(75, "Style", "color:#1a252c; border-color:#1a252c;");
                actions.AddAttribute(76, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(77, "Open official site")));
                actions.CloseComponent();
            }

            actions.OpenComponent<MudButton>(78);
            actions.AddComponentParameter(79, "Variant", Variant.Filled);
            actions.AddComponentParameter(80, "Color", Color.Warning);
            // Continue is rendered for every Outcome, so the user can proceed after "no-robots"
            // and "error" as well as after "ok".
            actions.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Continue));
            actions.AddAttribute(82, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(83, "Continue")));
            actions.CloseComponent();
        }));
        __builder.CloseComponent();

        // The style element is emitted after the dialog component is closed, on every render, as a
        // document-wide style; the overlay rule is not scoped to this dialog's class and so
        // darkens any dialog overlay while this component is rendered.
        __builder.AddMarkupContent(84, "\n\n");
        __builder.AddMarkupContent(85,
            "<style>\n" +
            "    /* Dark mode makes MudDialog inherit a dark background and become hard to\n" +
            "       read over the map. Force an opaque white card through this class. */\n" +
            "    .mud-dialog.chart-restrictions-dialog {\n" +
            "        background-color: #ffffff !important;\n" +
            "        color: #1a252c !important;\n" +
            "    }\n" +
            "    .mud-dialog.chart-restrictions-dialog .mud-dialog-title,\n" +
            "    .mud-dialog.chart-restrictions-dialog .mud-dialog-content,\n" +
            "    .mud-dialog.chart-restrictions-dialog .mud-dialog-actions {\n" +
            "        background-color: #ffffff !important;\n" +
            "        color: #1a252c !important;\n" +
            "    }\n" +
            "    .mud-overlay-dialog {\n" +
            "        background-color: rgba(0, 0, 0, 0.55) !important;\n" +
            "    }\n" +
            "</style>");
    }

    /// <summary>
    /// Gives the title text for each known Outcome; the discard arm covers the empty default and
    /// any unknown value.
    /// </summary>
    private string HeaderText() => Outcome switch
    {
        "ok"        => "Read the official site's robots.txt and decide",
        "no-robots" => "Official site has no robots.txt",
        "error"     => "Could not verify the official site",
        _           => "Chart access confirmation"
    };

    /// <summary>
    /// Produces a cancelled dialog result, which lets callers treat it as backing out rather than
    /// as a choice.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Ok with "continue"; it shares the Ok result type with OpenOfficialSite, so only the data
    /// string tells the two apart.
    /// </summary>
    private void Continue() => MudDialog.Close(DialogResult.Ok("continue"));

    /// <summary>
    /// Also Ok, with "site" as the data, so a caller checking only for a non-cancelled result would
    /// treat this the same as Continue.
    /// </summary>
    private void OpenOfficialSite() => MudDialog.Close(DialogResult.Ok("site"));
}
