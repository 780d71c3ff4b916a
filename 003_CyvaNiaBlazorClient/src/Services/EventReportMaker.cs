/*
 * Drives event reports from the browser through the HTTP API. MakeAsync asks the server to build
 * reports and polls the recording list until the worker stops. It then reads plan and STAR map
 * frames, labels each frame with the runways and procedures flown at its airport, and hands the
 * frames to the JavaScript capture function. ForPublishingAsync separately copies finished reports
 * for publishing and sums up the results in snackbars. The read helpers log failures to the
 * console and return empty lists instead of throwing.
 */
using System.Net.Http.Json;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>Makes event reports on demand, starts the map capture for their view from above and
/// copies them for publishing.</summary>
public sealed class EventReportMaker
{
    private readonly HttpClient _http;
    private readonly IJSRuntime _js;
    private readonly ISnackbar _snackbar;

    public EventReportMaker(HttpClient http, IJSRuntime js, ISnackbar snackbar)
    {
        _http = http;
        _js = js;
        _snackbar = snackbar;
    }

    /// <summary>
    /// Set for the whole of MakeAsync, polling included, and cleared in its finally block; a call
    /// made while it is true returns without doing anything.
    /// </summary>
    public bool Busy { get; private set; }

    /// <summary>The procedures and runways an event flew its arrivals on, the airports with the
    /// most landings first, then the most arriving flights.</summary>
    public async Task<List<EventUsedDto>> UsedAsync(string recId)
    {
        // Airports sort by landings summed over their runways, with ties broken by arriving
        // flights: one with runways of 10 and 5 landings (15) comes before one with 12. A null
        // body or any failure gives an empty list, so callers can't tell a failure from nothing
        // flown.
        try { return (await _http.GetFromJsonAsync<List<EventUsedDto>>($"api/Events/recordings/{Uri.EscapeDataString(recId)}/used") ?? new())
               .OrderByDescending(u => u.Runways.Sum(r => r.Landings)).ThenByDescending(u => u.Arriving).ToList(); }
        catch (Exception ex) { Console.WriteLine($"[EventReport] used procedures not read: {ex.Message}"); return new(); }
    }

    /// <summary>Copy one recording's reports (or only the given airport's) to the website's
    /// reports folder for publishing.</summary>
    public async Task ForPublishingAsync(EventRecordingDto rec, string? icao = null)
    {
        var pushed = new List<string>();
        var notPushed = new List<string>();
        var noGif = new List<string>();
        var noBrief = false;
        // Without icao, every airport in rec.Reports is posted; with it, only that airport is
        // posted, even if it is not in Reports.
        foreach (var at in icao == null ? rec.Reports : new List<string> { icao })
        {
            try
            {
                var resp = await _http.PostAsync($"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/publish/{Uri.EscapeDataString(at)}", null);
                // A refused copy shows the server's reply text and goes on to the next airport
                // without entering any list.
                if (!resp.IsSuccessStatusCode)
                {
                    _snackbar.Add($"{at}: {await resp.Content.ReadAsStringAsync()}", Severity.Warning);
                    continue;
                }

                var pub = await resp.Content.ReadFromJsonAsync<Published>();
                if (pub != null) pushed.Add(pub.Url);
                if (pub != null && string.IsNullOrEmpty(pub.Brief)) noBrief = true;
                // Only airports that have a brief but no GIF are listed here, so a missing brief
                // is reported once through noBrief and not twice.
                if (string.IsNullOrEmpty(pub?.Gif) && pub != null && !string.IsNullOrEmpty(pub.Brief))
                    noGif.Add(at);
                // Pushed defaults to false when the reply leaves it out, so such a reply counts as
                // copied but not pushed.
                if (pub is { Pushed: false }) notPushed.Add($"{at} ({pub.PushMessage})");
            }
            catch (Exception ex) { _snackbar.Add($"{at}: not copied ({ex.Message})", Severity.Warning); }
        }

        // With no successful copy there is no summary; the per-airport warnings have already been
        // shown.
        if (pushed.Count == 0) return;
        Console.WriteLine($"[EventReport] for publishing: {string.Join(", ", pushed)}");
        Components.EventOutbox.RefreshSoon();
        // The message is a success only when every copied report was also pushed; a single
        // unpushed airport turns it into a warning that lists that airport with the server's
        // message.
        _snackbar.Add((notPushed.Count == 0
                ? $"Published - online in about 2 minutes: {string.Join("  ", pushed)}. "
                : $"Copied to the website's reports folder, NOT pushed: {string.Join("; ", notPushed)}. ")
            + (noBrief
                ? "Not in the e-mail outbox yet: make the report again."
                : "The e-mail: bottom drawer, envelope (Ctrl+V puts the text, the links and the GIF in the body)."),
            notPushed.Count == 0 ? Severity.Success : Severity.Warning,
            o => o.VisibleStateDuration = 15000);

        if (noGif.Count > 0)
        {
            Console.WriteLine($"[EventReport] no e-mail GIF for {string.Join(", ", noGif)}: no view from above");
            _snackbar.Add($"No GIF for {string.Join(", ", noGif)}: the report has no view from above. Report, then Capture, then For publishing again - else the e-mail has the summary and the link only.",
                Severity.Warning, o => o.VisibleStateDuration = 20000);
        }
    }

    /// <summary>The charts prepared for the given airports.</summary>
    public async Task<List<PreparedChartDto>> PreparedAsync(IEnumerable<string> icaos)
    {
        // Duplicates are dropped before joining, and an empty set skips the request; the whole
        // comma list is escaped as one query value.
        var ids = string.Join(',', icaos.Distinct());
        if (ids.Length == 0) return new();
        try { return await _http.GetFromJsonAsync<List<PreparedChartDto>>($"api/PreparedCharts?icaos={Uri.EscapeDataString(ids)}") ?? new(); }
        catch (Exception ex) { Console.WriteLine($"[EventReport] prepared charts not read: {ex.Message}"); return new(); }
    }

    public static PreparedChartDto? PreparedFor(string icao, EventUsedProcedure p,
        IEnumerable<PreparedChartDto> charts) => PreparedChart.ForFlown(icao, p.Kind, p.Names, charts);

    public static string ProcLabel(EventUsedProcedure p) => $"{p.Kind} {string.Join(" / ", p.Names)}";

    /// <summary>
    /// Runways come first with landing counts, then each procedure with its flight count and any
    /// matching prepared chart, joined by middle dots. The singular form is used only at exactly 1,
    /// so a runway "27" with 1 landing reads "27 1 landing" and 0 reads "0 landings".
    /// </summary>
    private static string UsedLine(EventUsedDto u, List<PreparedChartDto> charts) => string.Join(" · ",
            u.Runways.Select(r => $"{r.Runway} {r.Landings} landing{(r.Landings == 1 ? "" : "s")}")
            .Concat(u.Procedures.Select(p =>
            {
                var s = $"{ProcLabel(p)} {p.Flights} flight{(p.Flights == 1 ? "" : "s")}";
                var chart = PreparedFor(u.Icao, p, charts);
                return s + (chart != null ? $" (chart prepared: {chart.Name})" : "");
            })));

    /// <summary>Every non-empty recording with at least 35 pilots, newest first.</summary>
    public async Task<List<EventRecordingDto>> RecordingsAsync()
    {
        // RunReportsAsync polls through this list, so a recording with fewer than 35 pilots or no
        // rows is never found there.
        try { return (await _http.GetFromJsonAsync<List<EventRecordingDto>>("api/Events/recordings") ?? new())
               .Where(r => r.Rows > 0 && r.Pilots >= 35)
               .OrderByDescending(r => r.StartUtc).ToList(); }
        catch (Exception ex) { Console.WriteLine($"[EventReport] recordings unavailable: {ex.Message}"); return new(); }
    }

    /// <summary>Make the reports, then - by default - start the map capture for the view from
    /// above around the flown airports. With one airport whose report already exists, only that
    /// airport is captured and its report is not made again unless it has no frames.</summary>
    public async Task MakeAsync(EventRecordingDto rec, Func<Task>? onProgress = null, bool capture = true,
        string? onlyIcao = null)
    {
        if (Busy) return;
        Busy = true;
        try
        {
            // made means the single airport's report already exists, so reports are not run first;
            // the match ignores case. Without capture, onlyIcao does not affect this and reports
            // always run.
            var made = capture && onlyIcao != null
                       && rec.Reports.Contains(onlyIcao, StringComparer.OrdinalIgnoreCase);
            // A refused, empty or unfinished report run ends the make here; finally still clears
            // Busy.
            if (!made && !await RunReportsAsync(rec.Id, onProgress)) return;
            if (!capture) return;

            List<MapFrameDto>? frames = null;
            try { frames = await _http.GetFromJsonAsync<List<MapFrameDto>>($"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/mapframes"); }
            catch (Exception ex) { Console.WriteLine($"[EventReport] map frames not read: {ex.Message}"); }
            if (onlyIcao != null) frames = frames?.Where(f => f.Icao.Equals(onlyIcao, StringComparison.OrdinalIgnoreCase)).ToList();
            // An existing report without frames is made again, then the frames are read once more.
            if ((frames == null || frames.Count == 0) && made)
            {
                Console.WriteLine($"[EventReport] {rec.Id} {onlyIcao}: no area for the view from above - the report is made again first");
                if (!await RunReportsAsync(rec.Id, onProgress)) return;
                // After rebuilding, made turns false so that the capture call below receives true
                // as its third argument.
                made = false;
                try { frames = await _http.GetFromJsonAsync<List<MapFrameDto>>($"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/mapframes"); }
                catch (Exception ex) { Console.WriteLine($"[EventReport] map frames not read: {ex.Message}"); }
                if (onlyIcao != null) frames = frames?.Where(f => f.Icao.Equals(onlyIcao, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            if (frames == null || frames.Count == 0)
            {
                _snackbar.Add($"Report made, but it has no area for the view from above{(onlyIcao != null ? " at " + onlyIcao : "")} (no landing measured): no capture.",
                    Severity.Warning, o => o.VisibleStateDuration = 12000);
                return;
            }

            // Each frame gets the line of runways and procedures flown at its airport.
            var used = await UsedAsync(rec.Id);
            var charts = await PreparedAsync(used.Select(u => u.Icao));
            foreach (var f in frames)
            {
                // A frame whose airport is missing from the used list keeps an empty Used.
                var u = used.FirstOrDefault(u => u.Icao.Equals(f.Icao, StringComparison.OrdinalIgnoreCase));
                if (u != null) f.Used = UsedLine(u, charts);
            }

            List<MapFrameDto>? starsFrames = null;
            try { starsFrames = await _http.GetFromJsonAsync<List<MapFrameDto>>($"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/starsframes"); }
            catch (Exception ex) { Console.WriteLine($"[EventReport] STARs frames not read: {ex.Message}"); }
            // Kind is set to "stars" before the airport filter, and STAR frames with an empty
            // Focus are dropped in the merge below.
            foreach (var f in starsFrames ?? new()) f.Kind = "stars";
            if (onlyIcao != null) starsFrames = starsFrames?.Where(f => f.Icao.Equals(onlyIcao, StringComparison.OrdinalIgnoreCase)).ToList();
            // Frames follow the airport order of UsedAsync (most landings first). Airports not in
            // that list get int.MaxValue and go last, then the order is by ICAO, and at each
            // airport plan frames come before STAR frames. With used = [A, B], a frame for C sorts
            // after both.
            frames = frames.Concat((starsFrames ?? new()).Where(f => f.Focus.Length > 0)).OrderBy(f =>
            {
                var i = used.FindIndex(u => u.Icao.Equals(f.Icao, StringComparison.OrdinalIgnoreCase));
                return i < 0 ? int.MaxValue : i;
            }).ThenBy(f => f.Icao).ThenBy(f => f.Kind == "stars" ? 1 : 0).ToList();

            var started = false;
            // A thrown JS error and a false return both lead to the warning that the map is not
            // loaded.
            try { started = await _js.InvokeAsync<bool>("startReportMapCapture", rec.Id, frames, !made); }
            catch (Exception ex) { Console.WriteLine($"[EventReport] map capture not started: {ex.Message}"); }
            if (started)
                _snackbar.Add("Reports made. For the view from above: arrange the map in the dashed rectangle (Moving Map or Flight Plans), then Capture in the panel at the top.",
                    Severity.Info, o => o.VisibleStateDuration = 15000);
            else
                _snackbar.Add("Reports made without the view from above: the map is not loaded (open the Moving Map once, then make them again).",
                    Severity.Warning);
        }
        finally { Busy = false; }
    }

    /// <returns>true when the report worker has finished with reports filed</returns>
    private async Task<bool> RunReportsAsync(string id, Func<Task>? onProgress)
    {
        // Any non-success status is reported as nothing recorded, whatever the server's actual
        // reason.
        var resp = await _http.PostAsync($"api/Events/recordings/{Uri.EscapeDataString(id)}/reports", null);
        if (!resp.IsSuccessStatusCode)
        {
            _snackbar.Add("Nothing recorded for this event yet.", Severity.Warning);
            return false;
        }

        // Poll until the worker stops.
        EventRecordingDto? done = null;
        // Up to 60 polls 5 seconds apart, about five minutes; onProgress is awaited on each round,
        // before the busy check.
        for (var i = 0; i < 60; i++)
        {
            var recs = await RecordingsAsync();
            done = recs.FirstOrDefault(r => r.Id == id);
            if (onProgress != null) await onProgress();
            // The loop also ends when the recording is missing from the list (done is null); the
            // method then returns false with no message.
            if (done is not { ReportBusy: true }) break;
            await Task.Delay(5000);
        }

        if (done is { ReportBusy: false } && done.Reports.Count == 0)
        {
            _snackbar.Add("No report: no arrival of the event was filed by 3 flights or more.", Severity.Info);
            return false;
        }

        // If the worker is still busy after the last poll, this returns false without telling the
        // user.
        return done is { ReportBusy: false };
    }

    /// <summary>
    /// The four settable properties are filled or changed on the client and travel with the frame
    /// to startReportMapCapture; Kind defaults to "plan", so frames read from mapframes count as
    /// plan frames.
    /// </summary>
    private sealed record MapFrameDto(string Icao, double North, double South, double East, double West,
        int Width, int Height, bool HasImage)
    {
        public string Used { get; set; } = "";
        public string Kind { get; set; } = "plan";
        public string Focus { get; set; } = "";
        public string Others { get; set; } = "";
    }

    /// <summary>
    /// Shape of the publish reply; Url feeds the summary, while Brief and Gif decide which
    /// follow-up warnings appear.
    /// </summary>
    private sealed record Published(string File, string Folder, string Url, string Brief, string Gif,
        bool Pushed = false, string? PushMessage = null);
}
