using System.Diagnostics;
using System.Net.Http.Json;
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Client service that starts, stops, and records a demo session, and exposes the download links for CSV/TXT export.
/// Raises <see cref="Changed"/> so the toggle and any page that records steps stay in sync without a page having to poll.
/// </summary>
public class DemoRecorderService
{
    private readonly HttpClient _http;
    private readonly Stopwatch _stopwatch = new();
    private int _sequence;

    public DemoRecorderService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Fires whenever recording starts, stops, or something is recorded — the toggle re-renders on this.</summary>
    public event Action? Changed;

    /// <summary>True while a demo is being recorded.</summary>
    public bool IsRecording { get; private set; }

    /// <summary>The recorded demo's id, or null when no demo has been started.</summary>
    public int? CurrentDemoId { get; private set; }

    /// <summary>The recorded demo's name, or null when no demo has been started.</summary>
    public string? CurrentDemoName { get; private set; }

    /// <summary>Starts a new demo and begins stamping each recorded step's elapsed time against it.</summary>
    public async Task<DemoSession> StartAsync(string? name = null, string? comments = null)
    {
        if (IsRecording)
            throw new InvalidOperationException("A demo recording is already active.");

        var response = await _http.PostAsJsonAsync("api/demo/start", new StartDemoRequest { Name = name, Comments = comments });
        response.EnsureSuccessStatusCode();
        var session = await response.Content.ReadFromJsonAsync<DemoSession>()
                      ?? throw new InvalidOperationException("The server did not return a demo session.");

        CurrentDemoId = session.Id;
        CurrentDemoName = session.Name;
        _sequence = 0;
        // Step timestamps count from here, so the first recorded step is about 0 ms.
        _stopwatch.Restart();
        IsRecording = true;
        NotifyChanged();
        return session;
    }

    /// <summary>
    /// Records the "Stop Demo" click itself as a final step, then marks the demo stopped. The click is
    /// recorded while the demo is still active so it's the last step of the export, not orphaned.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsRecording || CurrentDemoId is not { } demoId)
            return;
        // Recorded before IsRecording is cleared, since RecordAsync does nothing once recording
        // has stopped.
        await RecordAsync("DemoRecorder", "StopDemo", "Stop Demo", "Click");

        var response = await _http.PostAsJsonAsync($"api/demo/{demoId}/stop", new StopDemoRequest());
        // If the stop request fails, this throws and IsRecording stays true, so stopping can be
        // tried again.
        response.EnsureSuccessStatusCode();

        _stopwatch.Stop();
        IsRecording = false;
        NotifyChanged();
    }

    /// <summary>Records one control interaction into the active demo; a no-op when nothing is recording.</summary>
    public async Task RecordAsync(string pageName, string controlName, string? controlText, string action,
                                  string? narration = null, string? notes = null)
    {
        if (!IsRecording || CurrentDemoId is not { } demoId)
            return;

        var request = new RecordDemoStepRequest
        {
            DemoId = demoId,
            Sequence = ++_sequence,
            TimestampMs = (int)_stopwatch.ElapsedMilliseconds,
            PageName = pageName,
            ControlName = controlName,
            ControlText = controlText,
            Action = action,
            Narration = narration,
            Notes = notes
        };

        var response = await _http.PostAsJsonAsync("api/demo/step", request);
        response.EnsureSuccessStatusCode();
        NotifyChanged();
    }

    /// <summary>
    /// Records a click and then runs it, so the recording captures every button that actually runs.
    /// Recording happens first so the step is logged even if the click itself throws.
    /// </summary>
    public async Task DemoClickAsync(string pageName, string controlName, string? controlText, Func<Task> action,
                                     string? narration = null, string? notes = null)
    {
        await RecordAsync(pageName, controlName, controlText, "Click", narration, notes);
        await action();
    }

    /// <summary>Synchronous-action overload of <see cref="DemoClickAsync(string, string, string, Func{Task}, string, string)"/>.</summary>
    public async Task DemoClickAsync(string pageName, string controlName, string? controlText, Action action,
                                     string? narration = null, string? notes = null)
    {
        await RecordAsync(pageName, controlName, controlText, "Click", narration, notes);
        action();
    }

    /// <summary>Absolute URL of the current demo's CSV export, resolved against the client's API base address.</summary>
    public string? ExportCsvUrl =>
        CurrentDemoId is { } demoId ? new Uri(_http.BaseAddress!, $"api/demo/{demoId}/export.csv").ToString() : null;

    /// <summary>Absolute URL of the current demo's TXT export, resolved against the client's API base address.</summary>
    public string? ExportTxtUrl =>
        CurrentDemoId is { } demoId ? new Uri(_http.BaseAddress!, $"api/demo/{demoId}/export.txt").ToString() : null;

    private void NotifyChanged() => Changed?.Invoke();
}
