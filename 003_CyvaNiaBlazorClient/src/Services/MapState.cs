using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// Holds the state for the map, including whether it's initialized and various map-related features (like Sectionals), as well as the currently selected map provider and keys. This state is shared across the app.
public class MapState
{
    public sealed record ChartToPrepare(string Icao, string Kind, string Name);

    public bool MapInitialized { get; set; } = false;
    public bool SectionalOn { get; set; } = false;
    public double SectionalOpacity { get; set; } = 0.85;
    public string SectionalInfo { get; set; } = "";
    public string MapProvider { get; set; } = "MapTiler";
    public string AzureMapsKey { get; set; } = "";
    public string MapTilerKey { get; set; } = "";
    public List<ComboDataAll> AllAvailableCharts { get; set; } = new();
    public List<ComboDataAll> AvailableCharts { get; set; } = new();
    public ComboDataAll? SelectedChart { get; set; }
    public string SelectedChartType { get; set; } = "IAP";
    public List<string> SimBriefFP { get; set; } = new();
    public List<string> FpNavaids { get; set; } = new();
    public string MissedApproachText { get; set; } = "";
    public string CurrentPdfUrl { get; set; } = "";
    public string CurrentPdfName { get; set; } = "";

    /// The approach charts to prepare for the current event.
    public List<ChartToPrepare> ChartsToPrepare { get; set; } = new();

    /// Event the approach charts belong to (trimmed).
    public string ChartsEventTitle { get; private set; } = "";

    /// Per-event memory of the approach charts: event title → chart list (case-insensitive).
    public Dictionary<string, List<ChartToPrepare>> ChartsToPrepareByEvent { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// Sets the current event and swaps the remembered approach charts.
    public void SelectChartsEvent(string? title)
    {
        // Trimming matters because the dictionary key is the trimmed title; " ILS " and "ils" hit
        // the same entry.
        ChartsEventTitle = (title ?? "").Trim();
        // The list object is shared with the dictionary, so edits to ChartsToPrepare change the
        // event's remembered charts; an unknown or empty title gets a fresh list that is not
        // stored.
        ChartsToPrepare = ChartsToPrepareByEvent.TryGetValue(ChartsEventTitle, out var list) ? list : new List<ChartToPrepare>();
    }

    public bool FPLoaded { get; set; } = false;
    /// A top-drawer request can arrive while the map page isn't rendered, so it's stored here and taken when the page is ready.
    public bool TopDrawerRequested { get; private set; }
    public event Action? TopDrawerRequestChanged;
    /// <summary>
    /// The flag is set before the event fires, so a handler can take it immediately or leave it for
    /// the page to take later.
    /// </summary>
    public void RequestTopDrawer() { TopDrawerRequested = true; TopDrawerRequestChanged?.Invoke(); }

    public bool TakeTopDrawerRequest()
    {
        // Read-and-clear: only the first caller after a request sees true, so the drawer opens
        // once per request.
        var v = TopDrawerRequested; TopDrawerRequested = false; return v;
    }

    /// True while the simulator reports a live session.
    public bool SimulatorConnected { get; set; }
    public event Action? OnChange;
    /// <summary>
    /// Listeners run on the caller's thread; nothing here marshals to the UI.
    /// </summary>
    public void NotifyStateChanged() => OnChange?.Invoke();
}
