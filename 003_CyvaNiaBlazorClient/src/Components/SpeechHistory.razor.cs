/*
 * Adds an icon button that opens a floating panel listing recent speech lines, each with a time, a
 * speaker, the text and an optional reason. Opening the panel calls RefreshAsync, which fetches
 * the whole list from the JavaScript function getSpeechHistory and replaces _lines. It then starts
 * a two-second timer that repeats the fetch for as long as the panel stays open. The timer fires
 * off the render thread, so its callback goes through InvokeAsync before touching component state.
 * Clear asks JavaScript to empty its history and then refetches. Toggling the panel closed, or
 * disposing the component, stops the timer.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Panel listing every spoken line, with a one-line reason for why it was said.
/// A button opens/closes the readout.
/// </summary>
public class SpeechHistory : ComponentBase, IDisposable
{
    /// <summary>
    /// Used for both JavaScript calls, getSpeechHistory and clearSpeechHistory.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Replaced wholesale by each successful fetch and never appended to. Rows render in the order
    /// JavaScript returns them.
    /// </summary>
    private List<Line> _lines = new();
    /// <summary>
    /// Starts false, so the panel stays hidden until the first toggle.
    /// </summary>
    private bool _open;
    /// <summary>
    /// At most one timer exists, because ToggleAsync disposes any previous one before deciding
    /// whether to start another.
    /// </summary>
    private System.Threading.Timer? _timer;

    /// <summary>
    /// Filled by deserialising the JavaScript result. A field whose name does not map onto one of
    /// these properties keeps its empty-string default.
    /// </summary>
    private sealed class Line
    {
        public string Time { get; set; } = "";
        public string Who { get; set; } = "";
        public string Text { get; set; } = "";
        public string Why { get; set; } = "";
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudTooltip>(0);
        builder.AddComponentParameter(1, "Text", "What was said");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
        {
            builder2.OpenComponent<MudBlazor.MudIconButton>(3);
            builder2.AddComponentParameter(4, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><circle cx=\"9\" cy=\"9\" r=\"4\"/><path d=\"M9 15c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4zm7.76-9.64l-1.68 1.69c.84 1.18.84 2.71 0 3.89l1.68 1.69c2.020-2.02 2.02-5.07 0-7.27zM20.07 2l-1.63 1.63c2.77 3.02 2.77 7.56 0 10.74L20.07 16c3.9-3.89 3.91-9.95 0-14z\"/>".Replace("2.020-2.02", "2.02-2.02"));
            builder2.AddComponentParameter(5, "Size", MudBlazor.Size.Small);
            builder2.AddComponentParameter(6, "Style", "color:white;");
            // The same ToggleAsync handler serves both this button and the panel's close icon, so
            // either one opens or closes the panel and starts or stops polling.
            builder2.AddComponentParameter(7, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<Task>(this.ToggleAsync)));
            builder2.CloseComponent();
        });
        builder.CloseComponent();

        // While the panel is closed, only the tooltip and button render.
        if (_open)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "position:fixed; top:42px; right:12px; width:420px; max-height:70vh; overflow-y:auto; z-index:1500;\n                background:rgba(20,28,36,0.95); color:#e8eef5; border-radius:8px; padding:8px 10px; font-size:12px;\n                box-shadow:0 4px 12px rgba(0,0,0,0.5);");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "style", "display:flex; align-items:center; justify-content:space-between; margin-bottom:6px;");
            builder.AddMarkupContent(12, "<b>What was said</b>\n            ");
            builder.OpenElement(13, "div");
            builder.OpenComponent<MudBlazor.MudButton>(14);
            builder.AddComponentParameter(15, "Size", MudBlazor.Size.Small);
            builder.AddComponentParameter(16, "Variant", MudBlazor.Variant.Text);
            builder.AddComponentParameter(17, "Style", "color:#9fd3ff;");
            // Clear empties the history on the JavaScript side and then refetches; it does not
            // touch _lines directly.
            builder.AddComponentParameter(18, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<Task>(this.ClearAsync)));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)delegate(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder2)
            {
                builder2.AddContent(20, "Clear");
            });
            builder.CloseComponent();
            builder.AddMarkupContent(21, "\n                ");
            builder.OpenComponent<MudBlazor.MudIconButton>(22);
            builder.AddComponentParameter(23, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
            builder.AddComponentParameter(24, "Size", MudBlazor.Size.Small);
            builder.AddComponentParameter(25, "Style", "color:#e8eef5;");
            builder.AddComponentParameter(26, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Func<Task>(this.ToggleAsync)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // An empty list shows the placeholder, and the loop below then adds no rows.
            if (_lines.Count == 0)
            {
                builder.AddMarkupContent(27, "<div style=\"opacity:0.7;\">Nothing said yet.</div>");
            }

            foreach (var line in _lines)
            {
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "style", "padding:2px 0; border-bottom:1px solid rgba(255,255,255,0.08);");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "style", "opacity:0.6; font-family:Consolas,monospace;");
                builder.AddContent(32, line.Time);
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n                ");
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "style", "color:#9fd3ff; margin:0 4px;");
                builder.AddContent(36, line.Who);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                ");
                builder.OpenElement(38, "span");
                builder.AddContent(39, line.Text);
                builder.CloseElement();
                // The reason row appears only when Why has visible text; blank reasons add no
                // extra line.
                if (!string.IsNullOrWhiteSpace(line.Why))
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "style", "opacity:0.6; font-style:italic; margin-left:62px;");
                    builder.AddContent(42, "why: ");
                    builder.AddContent(43, line.Why);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    private async Task ToggleAsync()
    {
        _open = !_open;
        // Disposing the timer before the open check means that closing stops polling and reopening
        // never leaves a second timer running.
        _timer?.Dispose();
        _timer = null;

        if (_open)
        {
            // Awaited before the timer is created, so the first fetch completes before any tick.
            // The first tick comes 2000 ms later and then repeats every 2000 ms.
            await RefreshAsync();
            // While open, keep the readout live so each new speech line appears on its own
            // (no need to click Refresh between calls).
            _timer = new System.Threading.Timer(_ => InvokeAsync(RefreshAsync), null, 2000, 2000);
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            var history = await JS.InvokeAsync<List<Line>>("getSpeechHistory");
            // A null result becomes an empty list. An exception skips this assignment, so the
            // previous lines stay on screen.
            _lines = history ?? new List<Line>();
        }
        catch
        {
            // Ignore transient JS errors; the timer will retry.
        }

        // Sits outside the try, so the panel re-renders even after a failed fetch.
        StateHasChanged();
    }

    private async Task ClearAsync()
    {
        // A failed clear is swallowed. The refresh that follows shows whatever JavaScript still
        // holds.
        try { await JS.InvokeVoidAsync("clearSpeechHistory"); } catch { }
        await RefreshAsync();
    }

    /// <summary>
    /// Stops the polling timer when the component is removed; with no timer this does nothing.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
