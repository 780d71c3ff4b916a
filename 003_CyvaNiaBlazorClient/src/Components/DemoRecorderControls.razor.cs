using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNiaBlazorClient.Services;
using System;
using System.Threading.Tasks;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Reusable demo recording controls for the checklist toolbar.
/// Renders Start Demo + Stop Demo buttons (exactly one is visible at a time
/// based on the demo state) plus Export CSV and TXT buttons that link to the
/// demo's export endpoints directly.
/// </summary>
public partial class DemoRecorderControls : ComponentBase, IDisposable
{
    /// <summary>
    /// When true, the controls sit in normal flow instead of fixed in the app bar.
    /// </summary>
    [Parameter] public bool Inline { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private DemoRecorderService DemoRecorder { get; set; } = null!;

    protected override void OnInitialized()
    {
        DemoRecorder.Changed += OnDemoRecorderChanged;
    }

    private async Task StartDemoAsync()
    {
        try
        {
            await DemoRecorder.StartAsync(null, null);
            // The start click is logged only after StartAsync succeeds, so it lands in the new
            // session.
            await DemoRecorder.RecordAsync("DemoRecorder", "StartDemo", "Start Demo", "Click");
            Snackbar.Add("Demo recording started.", Severity.Success);
        }
        catch (Exception ex)
        {
            // Any failure is shown as a notice instead of escaping the click handler.
            Snackbar.Add($"Could not start demo recording: {ex.Message}", Severity.Error);
        }
    }

    private async Task StopDemoAsync()
    {
        try
        {
            await DemoRecorder.StopAsync();
            Snackbar.Add("Demo recording stopped.", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Could not stop demo recording: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Changed may fire off the render thread, so the re-render is marshalled through InvokeAsync.
    /// </summary>
    private void OnDemoRecorderChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Must unsubscribe, or the service keeps this disposed component alive and keeps
        // re-rendering it.
        DemoRecorder.Changed -= OnDemoRecorderChanged;
    }
}
