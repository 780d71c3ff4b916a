/*
 * Shows a MudBlazor dialog asking the pilot to name a visual waypoint. Typed text binds to
 * UserInput on every keystroke. The helper text re-renders with a live preview of what Sanitize
 * will produce. Enter or Ok closes with the sanitized name. Escape or the "Keep" button closes
 * with DefaultName, and both close with an Ok result, so neither path returns a cancelled dialog.
 * Sanitize is public and static, so it can run without an instance, and here it serves both the
 * preview and the final value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text;

namespace CyvaNiaBlazorClient.Components;

public class VfrWaypointNameDialog : ComponentBase
{
    /// <summary>
    /// Acts as both the Sanitize fallback and the value returned by Cancel; it defaults to "WP01"
    /// when the parent passes nothing.
    /// </summary>
    [Parameter] public string DefaultName { get; set; } = "WP01";

    /// <summary>
    /// Starts empty and is not prefilled, so the preview shows DefaultName until the pilot types
    /// something usable.
    /// </summary>
    private string UserInput { get; set; } = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "background-color: white; color: #333;");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudText>(3);
            builder2.AddComponentParameter(4, "Typo", MudBlazor.Typo.h6);
            builder2.AddAttribute(5, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.AddContent(6, "Name this point");
            });
            builder2.CloseComponent();
        });
        builder.AddAttribute(7, "DialogContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudStack>(8);
            builder2.AddComponentParameter(9, "Spacing", 2);
            builder2.AddComponentParameter(10, "Style", "width: 340px;");
            builder2.AddAttribute(11, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.OpenComponent<MudBlazor.MudText>(12);
                builder3.AddComponentParameter(13, "Typo", MudBlazor.Typo.body2);
                builder3.AddComponentParameter(14, "Style", "color:#555;");
                builder3.AddAttribute(15, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder4)
                {
                    builder4.AddMarkupContent(16, "\n                A visual checkpoint you will see from the air: a lake, a river bend, a highway crossing, a town, a power plant...\n            ");
                });
                builder3.CloseComponent();
                builder3.AddMarkupContent(17, "\n            ");
                builder3.OpenComponent<MudBlazor.MudTextField<string>>(18);
                builder3.AddComponentParameter(19, "Label", "Name");
                builder3.AddComponentParameter(20, "Variant", MudBlazor.Variant.Outlined);
                builder3.AddComponentParameter(21, "Margin", MudBlazor.Margin.Dense);
                builder3.AddComponentParameter(22, "Immediate", true);
                builder3.AddComponentParameter(23, "AutoFocus", true);
                // Caps raw typing at 20 characters. Sanitize later shortens the result to at most
                // 12.
                builder3.AddComponentParameter(24, "MaxLength", 20);
                // Recomputed on every render. With Immediate on, the preview follows each
                // keystroke, and blank input previews DefaultName.
                builder3.AddComponentParameter(25, "HelperText", "Saved as " + Sanitize(UserInput, DefaultName) + "  (A-Z, 0-9, '-', up to 12)");
                builder3.AddComponentParameter(26, "OnKeyUp", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new global::System.Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this.OnKeyUp)));
                builder3.AddComponentParameter(27, "Value", UserInput);
                builder3.AddComponentParameter(28, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => UserInput = __value, UserInput)));
                builder3.CloseComponent();
            });
            builder2.CloseComponent();
        });
        builder.AddAttribute(29, "DialogActions", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudButton>(30);
            builder2.AddComponentParameter(31, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(this.Cancel)));
            builder2.AddAttribute(32, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.AddContent(33, "Keep " + this.DefaultName);
            });
            builder2.CloseComponent();
            builder2.AddMarkupContent(34, "\n        ");
            builder2.OpenComponent<MudBlazor.MudButton>(35);
            builder2.AddComponentParameter(36, "Color", MudBlazor.Color.Primary);
            builder2.AddComponentParameter(37, "Variant", MudBlazor.Variant.Filled);
            builder2.AddComponentParameter(38, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(this.Ok)));
            builder2.AddAttribute(39, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.AddContent(40, "Ok");
            });
            builder2.CloseComponent();
        });
        builder.CloseComponent();
    }

    /// <summary>
    /// Supplied by the enclosing MudDialog; Ok and Cancel both call it, so a null value would
    /// throw.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    private void OnKeyUp(KeyboardEventArgs e)
    {
        // Enter returns so the Escape branch is skipped; other keys only change text through
        // ValueChanged.
        if (e.Key == "Enter") { Ok(); return; }
        if (e.Key == "Escape") { Cancel(); }
    }

    /// <summary>
    /// Uses the same Sanitize call as the helper text, so the saved name always matches the
    /// preview.
    /// </summary>
    private void Ok() => MudDialog.Close(DialogResult.Ok(Sanitize(UserInput, DefaultName)));

    /// <summary>
    /// Closes with an Ok result carrying DefaultName rather than cancelling, so callers always
    /// receive a name.
    /// </summary>
    private void Cancel() => MudDialog.Close(DialogResult.Ok(DefaultName));

    /// <summary>
    /// Normalises what the pilot typed into an ICAO-ish waypoint identifier: A-Z, 0-9 and '-' only, up to 12 characters.
    /// Falls back to <paramref name="fallback"/> when nothing usable remains.
    /// </summary>
    public static string Sanitize(string raw, string fallback)
    {
        // The fallback is returned exactly as given and is not itself sanitized.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        var sb = new StringBuilder();
        foreach (var c in raw.Trim().ToUpperInvariant())
        {
            // Only ASCII letters and digits survive uppercasing. Accented letters and symbols are
            // treated as separators.
            if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) { sb.Append(c); continue; }
            // A separator adds a hyphen only after some kept character and only if the last one
            // isn't already a hyphen. Runs of separators therefore collapse to one, and the result
            // never starts with a hyphen. Example: " lake erie!! " builds "LAKE-ERIE-".
            if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
        }

        // Removes a trailing hyphen left by a final separator, so "LAKE-ERIE-" becomes
        // "LAKE-ERIE".
        var result = sb.ToString().Trim('-');
        // Example: "POWER PLANT NORTH" gives "POWER-PLANT-NORTH", which is 17 characters. Cutting
        // to 12 gives "POWER-PLANT-", and TrimEnd leaves "POWER-PLANT".
        if (result.Length > 12) result = result.Substring(0, 12).TrimEnd('-');
        // Input with no letters or digits, such as "!!!", ends up empty and falls back.
        return result.Length > 0 ? result : fallback;
    }
}
