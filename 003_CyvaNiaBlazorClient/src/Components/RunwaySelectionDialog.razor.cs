/*
 * Shows a MudBlazor dialog that lists one airport's runways and lets the user type the runway to
 * use. The parameters fill the title and the read-only list. OnParametersSet seeds the text field
 * with DefaultRunway, and the field binds two-way to UserInput. Enter or the Ok button runs Ok,
 * which passes UserInput through NormalizeRunway and closes the cascaded dialog instance with that
 * string; Escape or the Cancel button cancels it. Both paths dereference the cascaded MudDialog,
 * so the component needs the IMudDialogInstance that a dialog opened by MudBlazor's dialog service
 * receives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// The markup is built by hand in BuildRenderTree. The sequence number passed to each builder call
/// marks a fixed position for Blazor's diffing, so when the markup is edited these numbers must
/// stay constant and unique within the method.
/// </summary>
public class RunwaySelectionDialog : ComponentBase
{
    [Parameter] public string AirportIdent { get; set; } = "";
    /// <summary>
    /// Shown verbatim in the grey box; it is neither split nor validated, and NormalizeRunway does
    /// not compare the typed runway against it.
    /// </summary>
    [Parameter] public string RunwaysCsv { get; set; } = "";
    /// <summary>
    /// Only used to prefill the text field, and only while UserInput is still empty.
    /// </summary>
    [Parameter] public string DefaultRunway { get; set; } = "";

    /// <summary>
    /// Holds the raw text exactly as typed; normalisation happens only when Ok runs.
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
                // The ident is appended as given, so an empty AirportIdent leaves the title as
                // just the prefix and dash.
                builder3.AddContent(6, "Choose runway — " + this.AirportIdent);
            });
            builder2.CloseComponent();
        });
        builder.AddAttribute(7, "DialogContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudStack>(8);
            builder2.AddComponentParameter(9, "Spacing", 2);
            builder2.AddComponentParameter(10, "Style", "width: 320px;");
            builder2.AddAttribute(11, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.OpenComponent<MudBlazor.MudText>(12);
                builder3.AddComponentParameter(13, "Typo", MudBlazor.Typo.body2);
                builder3.AddAttribute(14, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder4)
                {
                    builder4.AddContent(15, "Available:");
                });
                builder3.CloseComponent();
                builder3.AddMarkupContent(16, "\r\n            ");
                builder3.OpenComponent<MudBlazor.MudPaper>(17);
                builder3.AddComponentParameter(18, "Elevation", 0);
                builder3.AddComponentParameter(19, "Class", "pa-2");
                builder3.AddComponentParameter(20, "Style", "background-color:#f5f5f5; font-family: monospace;");
                builder3.AddAttribute(21, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder4)
                {
                    // Null, empty or whitespace-only input shows the "(none found)" placeholder;
                    // anything else is printed unchanged.
                    builder4.AddContent(22, global::System.String.IsNullOrWhiteSpace(this.RunwaysCsv) ? "(none found)" : this.RunwaysCsv);
                });
                builder3.CloseComponent();
                builder3.AddMarkupContent(23, "\r\n\r\n            ");
                builder3.OpenComponent<MudBlazor.MudTextField<string>>(24);
                builder3.AddComponentParameter(25, "Label", "Runw:");
                builder3.AddComponentParameter(26, "Variant", MudBlazor.Variant.Outlined);
                builder3.AddComponentParameter(27, "Margin", MudBlazor.Margin.Dense);
                // Immediate makes the field raise ValueChanged on each keystroke, so UserInput is
                // already current when the Enter key-up calls Ok.
                builder3.AddComponentParameter(28, "Immediate", true);
                builder3.AddComponentParameter(29, "AutoFocus", true);
                builder3.AddComponentParameter(30, "OnKeyUp", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new global::System.Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this.OnKeyUp)));
                builder3.AddComponentParameter(31, "Value", UserInput);
                // Writes every edit back into UserInput, completing the two-way binding with the
                // Value parameter above.
                builder3.AddComponentParameter(32, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => UserInput = __value, UserInput)));
                builder3.CloseComponent();
            });
            builder2.CloseComponent();
        });
        builder.AddAttribute(33, "DialogActions", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudButton>(34);
            builder2.AddComponentParameter(35, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(this.Cancel)));
            builder2.AddAttribute(36, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.AddContent(37, "Cancel");
            });
            builder2.CloseComponent();
            builder2.AddMarkupContent(38, "\r\n        ");
            builder2.OpenComponent<MudBlazor.MudButton>(39);
            builder2.AddComponentParameter(40, "Color", MudBlazor.Color.Primary);
            builder2.AddComponentParameter(41, "Variant", MudBlazor.Variant.Filled);
            builder2.AddComponentParameter(42, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(this.Ok)));
            builder2.AddAttribute(43, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder3)
            {
                builder3.AddContent(44, "Ok");
            });
            builder2.CloseComponent();
        });
        builder.CloseComponent();
    }

    /// <summary>
    /// Supplied by the enclosing MudDialog. If it is null, Ok and Cancel throw a
    /// NullReferenceException.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    protected override void OnParametersSet()
    {
        // Runs on first render and again whenever the parent passes parameters. Seeding only while
        // UserInput is empty keeps text the user already typed. If the user cleared the field,
        // though, a later parameter update refills it with DefaultRunway.
        if (string.IsNullOrEmpty(UserInput) && !string.IsNullOrWhiteSpace(DefaultRunway))
            UserInput = DefaultRunway;
    }

    private void OnKeyUp(KeyboardEventArgs e)
    {
        // Enter returns at once, so the Escape check is skipped. Other keys do nothing here,
        // because typed text reaches UserInput through ValueChanged.
        if (e.Key == "Enter") { Ok(); return; }
        if (e.Key == "Escape") { Cancel(); }
    }

    private void Ok()
    {
        var normalized = NormalizeRunway(UserInput);
        // Input with no digit normalises to an empty string, and the dialog still closes with an
        // Ok result. Callers therefore get "" rather than a cancellation when no runway number was
        // typed.
        MudDialog.Close(DialogResult.Ok(normalized));
    }

    /// <summary>
    /// Closes without data, so the caller sees a cancelled DialogResult.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    /// <summary>
    /// Accept whatever the user typed and normalise: uppercase + strip any prefix that isn't a digit.
    /// Returns an empty string when the user left the field blank or typed no numeric part.
    /// </summary>
    private static string NormalizeRunway(string? raw)
    {
        // Null, empty or whitespace-only input returns before Trim, so Trim is never called on
        // null.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var trimmed = raw.Trim().ToUpperInvariant();
        // Example: " rwy 09r" becomes "RWY 09R" after trimming and uppercasing. The loop then
        // skips R, W, Y and the space to reach index 4, and the result is "09R". Only leading
        // non-digits are dropped, so "27 L" stays "27 L".
        int i = 0;
        while (i < trimmed.Length && !char.IsDigit(trimmed[i])) i++;
        // When no digit is found, i equals the length. For "RWY", i is 3 and the empty string is
        // returned.
        return i < trimmed.Length ? trimmed.Substring(i) : "";
    }
}
