/*
 * Wraps calls to the server's flight automation endpoints and keeps the last status received as an
 * immutable snapshot. RefreshAsync polls the status and asks for waypoints only until a first
 * status has arrived. When a response omits the waypoint list, the previous list is kept.
 * StartAsync and StopAsync go through ReadResponseAsync, which turns a failed response into an
 * InvalidOperationException carrying the server's error text and otherwise replaces the snapshot.
 * PreviewAsync and DirectToAsync raise errors the same way but leave the snapshot untouched.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services;

/// <summary>Client for the server's flight automation API.</summary>
public sealed class Automation
{
    private HttpClient _http;

    public Automation(HttpClient http)
    {
        _http = http;
        // Seeds an inactive "idle" snapshot, so Snapshot, IsActive and Status have values before
        // the first refresh.
        Snapshot = new FlightAutomationStatus(false, false, false, false, "idle", 0, null);
    }

    public FlightAutomationStatus Snapshot { get; private set; }
    public bool IsActive => Snapshot.Active;
    public string Status => Snapshot.Status;

    /// <summary>
    /// Changes only the local copy through a `with` expression; nothing is sent to the server.
    /// </summary>
    public void SetStatus(string status) => Snapshot = Snapshot with { Status = status };

    // Waypoints are requested only until the first status has arrived.
    bool _receivedStatus;

    public async Task RefreshAsync(CancellationToken cancellation = default)
    {
        // The flag is the negated _receivedStatus, so the query ends in "True" on the first call
        // and "False" after one status has been stored.
        var status = await _http.GetFromJsonAsync<FlightAutomationStatus>(
            "api/FlightAutomation/status?includeWaypoints=" + !_receivedStatus, cancellation);
        // A null body leaves both the snapshot and _receivedStatus unchanged, so the next call
        // asks for waypoints again.
        if (status is not null)
        {
            // Keep the local waypoint list when the server leaves it out.
            Snapshot = status with { Waypoints = status.Waypoints ?? Snapshot.Waypoints };
            _receivedStatus = true;
        }
    }

    public async Task StartAsync(FlightAutomationRequest request)
    {
        using var response = await _http.PostAsJsonAsync("api/FlightAutomation/start", request);
        await ReadResponseAsync(response);
    }

    /// <summary>Asks the server which waypoints a CSV route expands to.</summary>
    public async Task<List<FlightAutomationPoint>> PreviewAsync(string csv)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/FlightAutomation/preview", new FlightAutomationPreviewRequest(csv));
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadFromJsonAsync<AutomationError>();
            throw new InvalidOperationException(err?.Error ?? $"Route preview HTTP {(int)response.StatusCode}");
        }
        // A null body becomes an empty list, so callers never get null.
        return await response.Content.ReadFromJsonAsync<List<FlightAutomationPoint>>()
               ?? new List<FlightAutomationPoint>();
    }

    /// <summary>Sends the automation directly to the waypoint at the given index.</summary>
    public async Task DirectToAsync(int index)
    {
        using var response = await _http.PostAsync($"api/FlightAutomation/direct-to?index={index}", null);
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadFromJsonAsync<AutomationError>();
            throw new InvalidOperationException(err?.Error ?? $"Direct-to HTTP {(int)response.StatusCode}");
        }
    }

    /// <summary>Stops the running automation.</summary>
    public async Task StopAsync()
    {
        using var response = await _http.PostAsync("api/FlightAutomation/stop", null);
        await ReadResponseAsync(response);
    }

    private async Task ReadResponseAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadFromJsonAsync<AutomationError>();
            // When the parsed error is null, the message falls back to the status code, e.g.
            // "Automation HTTP 500".
            throw new InvalidOperationException(err?.Error ?? $"Automation HTTP {(int)response.StatusCode}");
        }
        var status = await response.Content.ReadFromJsonAsync<FlightAutomationStatus>();
        // A null body keeps the previous snapshot.
        Snapshot = status ?? Snapshot;
    }

    /// <summary>Autopilot master engaged, read from either the SimConnect or the MobiFlight variable.</summary>
    public static bool IsAutopilotOn(FlightUpdate update)
        => update.AutopilotMaster != 0 || update.AutopilotMasterMobiFlight != 0;

    /// <summary>
    /// Shape of the error body read by all three error paths.
    /// </summary>
    private sealed record AutomationError(string Error);
}
