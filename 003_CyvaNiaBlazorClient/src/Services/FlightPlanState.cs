using Newtonsoft.Json;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Holds the departure and arrival ICAO codes for the active flight plan.
/// Registered as a singleton so the Flight Plan panel and the Home page share the same state.
/// Raises OnChange whenever either ICAO changes so interested components can re-render
/// or trigger downstream actions (e.g. refreshing runway dropdowns on HomePage).
/// </summary>
public class FlightPlanState
{
    public event Action<string>? ProcedureChanged;
    /// <summary>Store the procedure + tell the map to switch its overlay. No-op on the same value.</summary>
    public void SetProcedure(string kind, string proc)
    {
        // A null or blank procedure is ignored, so selecting nothing never clears an existing
        // selection.
        proc = (proc ?? "").Trim();
        if (proc.Length == 0) return;
        // Any kind other than "SID" or "STAR" is treated as the approach.
        var cur = kind == "SID" ? SelectedSidProc : kind == "STAR" ? SelectedStarProc : SelectedApproachProc;
        if (string.Equals(cur, proc, StringComparison.OrdinalIgnoreCase)) return;
        switch (kind) { case "SID": SelectedSidProc = proc; break;
                        case "STAR": SelectedStarProc = proc; break;
                        // The event always reports the approach as "APP", whatever kind string was
                        // passed.
                        default: SelectedApproachProc = proc; kind = "APP"; break; }
        // Raised only when the value actually changes; the comparison ignores case.
        ProcedureChanged?.Invoke(kind);
    }

    /// <summary>Whether the next generated SimBrief plan includes the departure/arrival runways.</summary>
    public bool SendRunwaysToSimBrief { get; set; } = false;

    /// <summary>The localStorage key the app's SimBrief flow uses for the SimBrief user.</summary>
    public const string SimBriefUserKey = "sfm.simbrief.user";

    /// <summary>SimBrief PILOT ID remembered from SimBrief, to pre-fill the next SimBrief link.</summary>
    public string SimBriefUser { get; set; } = string.Empty;

    /// <summary>
    /// Not shown, and no IFR, until the pilot taps Unlock Chart. Reset to false when the app closes.
    /// </summary>
    public bool IfrUnlocked { get; set; }

    /// <summary>Waypoint (latitude, longitude) of the vectors leg, if any.</summary>
    public (double, double)? VectorsWaypoint { get; set; }

    /// <summary>Whether the vectors leg has been announced.</summary>
    public bool VectorsAnnounced { get; set; }

    /// <summary>Whether the early vectors announcement has been made.</summary>
    public bool VectorsEarlyAnnounced { get; set; }

    /// <summary>Route scanned from MCDU/ACARS, waiting to be applied.</summary>
    public brilaRen.Shared.MyRoute? PendingRoute { get; set; }

    /// <summary>The parsed IVAO ACARS flight plan, set after a successful fetch.
    /// The route enters the app by writing DepartureIcao/DepartureRunway/ArrivalIcao/ArrivalRunway/FlightRules.</summary>
    public IvaoFlightPlan? IvaoPlan { get; set; }

    /// <summary>The parsed SimBrief OFP — the plan from simbrief.com.</summary>
    public SimBriefOfp? SimBriefOfp { get; set; }

    /// <summary>
    /// Raised only by the Set and Clear methods below; setting the ICAO or runway properties
    /// directly raises nothing.
    /// </summary>
    public event Action? OnChange;

    /// <summary>Departure ICAO (e.g. "OMDB").</summary>
    public string DepartureIcao { get; set; } = string.Empty;

    /// <summary>Departure runway designator (e.g. "12R"), if supplied by the Flight Plan panel.</summary>
    public string DepartureRunway { get; set; } = string.Empty;

    /// <summary>Arrival ICAO (e.g. "LFMN").</summary>
    public string ArrivalIcao { get; set; } = string.Empty;

    /// <summary>Arrival runway designator, if supplied by the Flight Plan panel.</summary>
    public string ArrivalRunway { get; set; } = string.Empty;

    /// <summary>"I" = IFR, "V" = VFR, empty = unknown (no active flight plan).</summary>
    public string FlightRules { get; set; } = string.Empty;

    /// <summary>Rules of the vectors leg being flown — "IFR"/"VFR"/"" (empty when not vectors).</summary>
    public string VectorsFrom { get; set; } = "";

    /// <summary>Rules the leg AFTER the active one begins at — "IFR"/"VFR"/"".</summary>
    public string VectorsTo { get; set; } = "";

    /// <summary>Which IVAO procedure, if any, has been selected — set when an Apply button is pressed.</summary>
    public string SelectedApproachProc  { get; set; } = string.Empty;
    public string SelectedSidProc        { get; set; } = string.Empty;
    public string SelectedStarProc       { get; set; } = string.Empty;

    /// <summary>Map overlay layer names the user has TOGGLED OFF. Registered overlays not listed here are treated
    /// as on, so new OFP overlays appear active by default.</summary>
    public HashSet<string> HiddenMapLayers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string SelectedApproachTransition { get; set; } = string.Empty;

    /// <summary>Minimums captured from charts for the active airport+ATIS. JSON of List&lt;AtisMinimumsEntry&gt;.</summary>
    public string ChartMinimumsJson { get; set; } = string.Empty;
    /// <summary>ICAO the chart minimums were last fetched for.</summary>
    public string ChartMinimumsIcao { get; set; } = string.Empty;

    public void SetDeparture(string icao, string runway)
    {
        DepartureIcao    = icao;
        DepartureRunway  = runway;
        NotifyStateChanged();
    }

    public void SetArrival(string icao, string runway)
    {
        ArrivalIcao   = icao;
        ArrivalRunway = runway;
        NotifyStateChanged();
    }

    public void SetFlightPlan(string depIcao, string depRunway, string arrIcao, string arrRunway)
    {
        DepartureIcao    = depIcao;
        DepartureRunway  = depRunway;
        ArrivalIcao      = arrIcao;
        ArrivalRunway    = arrRunway;
        NotifyStateChanged();
    }

    /// <summary>
    /// Resets only the four airport and runway fields; procedures, rules, pending runways and OFP
    /// data are kept.
    /// </summary>
    public void Clear()
    {
        DepartureIcao    = string.Empty;
        DepartureRunway  = string.Empty;
        ArrivalIcao      = string.Empty;
        ArrivalRunway    = string.Empty;
        NotifyStateChanged();
    }

    private void NotifyStateChanged() => OnChange?.Invoke();

    /// <summary>Pending departure runway deferred for SimBrief (applied after generation completes).</summary>
    public string PendingDepRunway  { get; set; } = "";

    /// <summary>Pending arrival runway deferred for SimBrief (applied after generation completes).</summary>
    public string PendingArrRunway  { get; set; } = "";

    /// <summary>Pending approach deferred for SimBrief (applied after generation completes).</summary>
    public string PendingApproach    { get; set; } = "";
    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public List<EventUsedDto> EventUsed { get; set; } = new();
}
