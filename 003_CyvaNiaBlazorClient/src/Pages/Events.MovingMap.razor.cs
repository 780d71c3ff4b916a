/*
 * Handles the recording, report, link and moving-map actions of the events page, mostly by calling
 * a JavaScript "open" with "_blank" or by navigating to the moving-map workspace tab. Chart
 * preparation turns a route's chart pack into entries stored in MapState under the selected
 * event's title, adding to any entries already there. Traffic change notifications refresh runways
 * and re-render the page, and Dispose unsubscribes from them.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class Events : IDisposable
{
    /// <summary>
    /// Only a recording whose status is exactly "Recording" is stopped; any other status is
    /// cancelled.
    /// </summary>
    private Task StopOrCancelAsync(EventRecordingDto rec) =>
        rec.Status == "Recording" ? StopRecordingAsync(rec) : CancelRecordingAsync(rec);

    private async Task DownloadRecordingAsync(EventRecordingDto rec)
    {
        await JS.InvokeVoidAsync("open", $"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/csv", "_blank");
    }

    private async Task OpenReportAsync(EventRecordingDto rec, string icao, bool yours = false)
    {
        await JS.InvokeVoidAsync("open",
            $"api/Events/recordings/{Uri.EscapeDataString(rec.Id)}/report/{Uri.EscapeDataString(icao)}{(yours ? "?yours=true" : "")}",
            "_blank");
    }

    [Inject] private EventReportMaker ReportMaker { get; set; } = null!;

    private Task MakeReportsAsync(EventRecordingDto rec) =>
        ReportMaker.MakeAsync(rec, async () => { await LoadRecordingsAsync(); StateHasChanged(); });

    private async Task OpenLink()
    {
        var link = Traffic.Selected?.Link;
        if (!string.IsNullOrEmpty(link)) await JS.InvokeVoidAsync("open", link, "_blank");
    }

    private async Task OpenChartLink(string url) => await JS.InvokeVoidAsync("open", url, "_blank");

    private void OpenChartsOnMovingMap(NetworkEventRoute r)
    {
        var eventTitle = Traffic.Selected?.Title?.Trim() ?? "";
        var check = _routeChecks.TryGetValue(r, out var c) ? c : null;
        // A route with no check counts as error-free, so its charts are still prepared when a plan
        // exists.
        if (check == null || string.IsNullOrEmpty(check.Error))
        {
            if (_plans.TryGetValue(r, out var plan))
            {
                var charts = new List<MapState.ChartToPrepare>();
                foreach (var it in ChartPackOf(r, check ?? new RouteCheck("", "", new(), new(), ""), plan))
                {
                    // SID charts belong to the departure airport; every other kind goes to the
                    // arrival.
                    var icao = (it.Kind == "SID" ? r.Departure : r.Arrival).ToUpperInvariant();
                    // A name like "X (2 variants: A, B)" yields an entry for "X", then one each
                    // for "A" and "B".
                    var variants = Regex.Match(it.Name, @"^(.*?) \(\d+ variants: (.*)\)$");
                    charts.Add(new MapState.ChartToPrepare(icao, it.Kind, variants.Success ? variants.Groups[1].Value : it.Name));
                    if (variants.Success)
                        charts.AddRange(variants.Groups[2].Value.Split(", ").Select(v => new MapState.ChartToPrepare(icao, it.Kind, v)));
                }
                var prev = MapState.ChartsToPrepareByEvent.TryGetValue(eventTitle, out var p) ? p : new List<MapState.ChartToPrepare>();
                // Distinct drops repeated entries once the new charts are added to those already
                // stored for this event.
                MapState.ChartsToPrepareByEvent[eventTitle] = prev.Concat(charts).Distinct().ToList();
            }
        }
        // The event is selected and the map opened even when no charts were added.
        MapState.SelectChartsEvent(eventTitle);
        MapState.RequestTopDrawer();
        Navigation.NavigateTo("/workspace?tab=moving-map", false, false);
    }

    private void OnShowOnMapChanged(bool on)
    {
        Traffic.SetShowOnMap(on);
        Console.WriteLine($"[Events] traffic on the map: {on}");
    }

    private void GoToMovingMap() => Navigation.NavigateTo("/workspace?tab=moving-map", false, false);

    [Inject] private SetupAirports SetupAirports { get; set; } = null!;

    private Task LoadAirportAsSetupDoesAsync(string icao, bool departure, string planRunway) =>
        SetupAirports.LoadAirportAsync(icao, departure, planRunway);

    private void OnTrafficChanged()
    {
        RefreshRunwaysIfDue();
        // InvokeAsync is used because the change notification may arrive outside the renderer's
        // context.
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Traffic.Changed -= OnTrafficChanged;
    }
}
