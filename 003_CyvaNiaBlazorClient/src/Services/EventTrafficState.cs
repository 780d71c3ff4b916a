using System.Net.Http.Json;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Event-traffic state lifted above the page components so it survives navigation
/// (the user browses other pages while the flight path map keeps pilots plotted).
/// One selected event; a shared poll feeds whatever consumers want it — currently the
/// flight path map's overlay. Consumers subscribe to Changed and re-read the snapshot.
/// </summary>
public class EventTrafficState : IDisposable
{
    private readonly HttpClient _http;
    private System.Threading.Timer? _timer;
    private bool _busy;

    public EventTrafficState(HttpClient http) => _http = http;

    public NetworkEvent? Selected { get; private set; }
    public bool ShowOnMap { get; private set; }
    public List<EventTrafficPilot> Pilots { get; private set; } = new();
    public string Error { get; private set; } = "";
    public DateTime? UpdatedLocal { get; private set; }

    public event Action? Changed;

    /// <summary>Select an event to track (null = none). Triggers an immediate refresh.</summary>
    public void Select(NetworkEvent? ev)
    {
        Selected = ev;
        Pilots = new();
        UpdatedLocal = null;
        Error = "";
        Changed?.Invoke();
        if (ev != null) _ = RefreshAsync();
        // Runs after the immediate refresh starts; the timer's zero due time can fire a second
        // refresh, which _busy turns away while the first is pending.
        Restart();
    }

    public void SetShowOnMap(bool on)
    {
        ShowOnMap = on;
        Changed?.Invoke();
        Restart();
    }

    private void Restart()
    {
        // The old timer is always disposed first, so turning the map off or clearing the selection
        // stops polling.
        _timer?.Dispose();
        _timer = null;
        // Poll only while an event is selected and its traffic is shown on the map.
        if (Selected != null && ShowOnMap)
            _timer = new System.Threading.Timer(
                _ => _ = RefreshAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(15));
    }

    public async Task RefreshAsync()
    {
        // The selection is captured once so a reply can be matched against the event chosen at
        // send time, and a later Select is not overwritten by a stale result.
        var ev = Selected;
        // _busy drops overlapping polls: a 15-second tick that fires while a slow request is still
        // pending is skipped, not queued.
        if (ev == null || _busy) return;
        _busy = true;
        try
        {
            // Event airports plus every route's departure and arrival, with blanks removed and
            // duplicates dropped, go out as one comma list that is escaped as a single query
            // value.
            var apts = string.Join(',', ev.Airports.Concat(ev.Routes.SelectMany(r => new[] { r.Departure, r.Arrival })).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct());
            var result = await _http.GetFromJsonAsync<List<EventTrafficPilot>>(
                $"api/Events/traffic?network={Uri.EscapeDataString(ev.Network)}&airports={Uri.EscapeDataString(apts)}");
            // The finally block still clears _busy on this early return, but Changed is not raised
            // for the discarded result.
            if (ev != Selected) return;     // selection changed while the request was in flight
            Pilots = result ?? new();
            UpdatedLocal = DateTime.Now;
            Error = "";
        }
        catch (Exception ex)
        {
            // Pilots is kept on failure, so the map goes on showing the last good traffic next to
            // the error.
            Error = "Traffic unavailable: " + ex.Message;
            Console.WriteLine("[Events] " + Error);
        }
        finally
        {
            _busy = false;
            // A selection made while this request was pending was turned away as busy; load it now.
            if (ev != Selected) _ = RefreshAsync();
        }
        Changed?.Invoke();
    }

    public void Dispose() => _timer?.Dispose();
}
