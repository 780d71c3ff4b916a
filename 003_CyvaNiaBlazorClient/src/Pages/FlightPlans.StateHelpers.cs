/*
 * Holds the state of a Blazor flight-plan page and the small helpers it leans on: map settings,
 * airport and runway picks, SID/STAR/approach procedure choices, FR24 search results, an image
 * overlay and VFR altitude notes. The static helpers normalise runway and fix idents, compute
 * great-circle bearings, pick a route segment's phase colour and build procedure fix lists and
 * transition summaries. Airport coordinates come from the loaded airport list first and fall back
 * to an HTTP lookup. Several private records and DTO classes give shape to the JSON the page
 * reads.
 */
using Microsoft.AspNetCore.Components;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace CyvaNiaBlazorClient.Pages;

public partial class FlightPlans : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager Navigation {get;set;}

    private string _pendingEventApproach = "";
    private string chartType = "SIDs";
    private string navMode = "A";
    private string addressGText = "";
    private string azureMapsKey = "";
    /// <summary>
    /// The map starts at zoom level 12 until the page changes it.
    /// </summary>
    private double zoomLevel = 12;

    // ── Map configuration ──────────────────────────────────────────────────
    private string _mapProvider = "MapTiler";
    private string _mapKey = "";

    /// <summary>
    /// Region, departure and arrival start as the literal "none" rather than an empty string.
    /// </summary>
    private string airportCountry = "United States";
    private string airportRegion = "none";
    private string airportDepart = "none";
    private string airportDest = "none";

    private string completeFP = "";
    private string flightPlanDep = "";
    private string flightPlanArr = "";
    private string flightPlanDepRunway = "";
    private string flightPlanArrRunway = "";

    private string _depAirportGeo = "";
    private string _arrAirportGeo = "";
    private string searchstringDep = "";
    private string latLonPoint = "";

    private List<CyvaNia.Shared.Transition> _sidTransitions  = new();
    private List<CyvaNia.Shared.Transition> _starTransitions = new();

    private string _lastEndpointFitKey = "";


    private List<brilaRen.Shared.MyRoute> _ifrRoutes = new();
    private List<Fr24FlightSummaryDto> _fr24Flights = new();
    private string _fr24SearchRoute = "";
    /// <summary>
    /// Holds today's UTC date with the time part zeroed, taken when the component is built.
    /// </summary>
    private DateTime? _fr24SearchDate = DateTime.UtcNow.Date;
    private string _fr24ApproachInfo = "";
    private Dictionary<string, string> _fr24HeadingMap = new();
    private Dictionary<string, string> _fr24DurationMap = new();
    private string _overlayImageDataUrl = "";
    private double _overlayOpacity = 0.55;
    private List<OverlayWaypoint> _overlayWaypoints = new();
    private string _geoRefLocalities = "";
    private string selectedSidTransit = "";
    private string selectedStarTransit = "";
    private string selectedIacTransit = "";

    private string _selectedSidProc = "";
    private string _selectedStarProc = "";
    private string _selectedAppProc = "";

    private string _simbriefTypeTyped = "";
    private string _lastRouteSource = "";

    private List<string> FlightPlanDepartureRunways {get;set;} = new();
    private List<string> FlightPlanArrivalRunways { get; set; } = new();
    private List<string> FlightPlanSB { get; set; } = new();
    private List<string> SidProcNames { get; set; } = new();
    private List<string> SidTransitNames { get; set; } = new();
    private List<string> StarProcNames { get; set; } = new();
    private List<string> StarTransitNames { get; set; } = new();
    private List<string> AppProcNames { get; set; } = new();
    private List<string> IacTransitNames { get; set; } = new();
    private string selectedFlightPoint = "Departure";

    private static readonly bool ShowIfrSequenceWindow = true;
    private static readonly bool AutoReopenSimBrief = false;

    /// <summary>
    /// Maps each route phase to its line colour; SegmentPhase also uses these keys to decide
    /// whether a point's origem is a known phase.
    /// </summary>
    private static readonly Dictionary<string, string> PhaseColors = new()
    {
        ["sid"]     = "#FF69B4",
        ["astar"]   = "#FF00FF",
        ["star"]    = "#FFD700",
        ["iap"]     = "#32CD32",
        ["enroute"] = "#00FFFF",
    };

    /// <summary>
    /// Badge colours use the same phase keys as PhaseColors but different colours.
    /// </summary>
    private static readonly Dictionary<string, string> PhaseBadgeColors = new()
    {
        ["sid"]      = "#FFFF00",
        ["astar"]    = "#00FF00",
        ["enroute"]  = "#00FF00",
        ["star"]     = "#ADD8E6",
        ["iap"]      = "#FFD700",
    };
    private int  genRouteCruiseFl      = 350;
    // ── VFR Sequence state ────────────────────────────────────────────────────
    private readonly HashSet<PlaceMark> _vfrFixedAltitudePoints = new();
    private int  _vfrWaypointCounter = 1;
    /// <summary>
    /// Starts at -1, below any valid list index.
    /// </summary>
    private int  _vfrSelectedSegmentIndex = -1;
    private readonly Dictionary<PlaceMark, int> _vfrTerrainFt = new();
    /// <summary>
    /// Keyed by PlaceMark instance: Item1 is the main note, a non-empty Item2 is a warning that
    /// adds ⚠ to label and tooltip, and Item3 is shown after "Above:".
    /// </summary>
    private readonly Dictionary<PlaceMark, (string, string, string)> _vfrAltitudeNotes = new();
    private string _ivaoSignedInAs = "";
    /// <summary>
    /// The legs map is shown by default in every edition except the community one.
    /// </summary>
    private bool _showLegsMap = !CyvaNia.Shared.Edition.IsCommunity;
    private string _fixProcsIdent = "";
    private List<(string TabKind, string ProcName, string Transition, string Fixes)> _fixProcsRows = new();
    private List<brilaRen.Shared.ProcedureLegs.Leg> _starLegs     = new();
    private List<brilaRen.Shared.ProcedureLegs.Leg> _approachLegs = new();
    private string _legsMessage     = "";
    private string _starsRawIcao    = "";
    private List<brilaRen.Shared.ProcedureLegs.StarRow> _starsRaw = new();

    private List<string> _boxArrivalFixes   = new();
    private List<string> _boxDepartureFixes = new();
    private string _boxAutoText   = "";

    /// <summary>
    /// Case-insensitive, so "abc" and "ABC" count as the same hint.
    /// </summary>
    private readonly HashSet<string> _transitHintsShown = new(StringComparer.OrdinalIgnoreCase);
    private double _radarOpacity = 0.6;
    private string _simPlnFolder = "";

    private string filePathG = "";

    private string riderValue = "";
    private string flightRules = "ifr";

    private readonly string debug = "no";
    /// <summary>
    /// Case-sensitive: "HT12" matches, but "ht12", "HT" and "HT1A" do not.
    /// </summary>
    private static readonly Regex TerrainCheckpointNameRegex = new("^HT\\d+$", RegexOptions.Compiled);

    /// <summary>
    /// A null name is tested as "" and so never matches.
    /// </summary>
    private static bool IsTerrainCheckpointName(string? name) => TerrainCheckpointNameRegex.IsMatch(name ?? "");

    /// <summary>Finds the loaded airport by ident, preferring the entry for the given runway.</summary>
    private LGravaNavRunw? FindAirportRunway(string ident, string runway)
    {
        // Returns null for a blank ident or when no airport matches. The airport ident is trimmed,
        // the argument is not. OrderByDescending on a bool puts the matching runway first and
        // keeps list order among the rest, so if no runway matches, the first entry for that
        // airport is returned.
        return AirportState.Airports
            .Where(a => a != null
                && !string.IsNullOrWhiteSpace(ident)
                && string.Equals(a._ident?.Trim(), ident, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => string.Equals(a._runwident, runway, StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
    }

    /// <summary>Sort order of a procedure layer: SID, STAR, approach, then the rest.</summary>
    internal static int LayerOrder(string layer)
        => layer switch
        {
            "sid" => 0,
            "star" => 1,
            "arr" or "iap" => 2,
            _ => 3,
        };

    /// <summary>Trims, uppercases and strips a leading "RW" prefix.</summary>
    internal static string StripRw(string r)
    {
        // Example: " rw27l" becomes "27L"; "RW" alone becomes "".
        var s = (r ?? "").Trim().ToUpperInvariant();
        return s.StartsWith("RW") ? s[2..] : s;
    }

    /// <summary>Initial great-circle bearing in degrees (0-360) from one point to another.</summary>
    internal static double BearingDegrees(PlaceMark from, PlaceMark to)
    {
        // Example: from (0,0) to (0,1) gives y = sin(1°) and x = 0, so atan2 gives 90, which is
        // due east.
        double lat1 = from.Latitude * Math.PI / 180;
        double lat2 = to.Latitude * Math.PI / 180;
        double dLon = (to.Longitude - from.Longitude) * Math.PI / 180;
        double y = Math.Sin(dLon) * Math.Cos(lat2);
        double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon);
        // Adding 360 before the modulo maps atan2's -180..180 range onto 0..360, so -90 becomes
        // 270.
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    private string VfrPointLabel(PlaceMark pm)
    {
        // Only waypoint and terrain points get altitude labels; any other type shows its plain
        // name.
        if (pm.tipo != "wp" && pm.tipo != "terrain")
            return pm.Name;
        string prefix = IsNamedVfrPoint(pm) ? pm.Name + " " : "";
        string warning = _vfrAltitudeNotes.TryGetValue(pm, out var note) && note.Item2.Length > 0 ? " ⚠" : "";
        // Example: an unnamed point at 4500.4 ft with a warning note shows "4500 ⚠".
        return $"{prefix}{pm.Altitude:0}{warning}";
    }

    private string VfrPointTooltip(PlaceMark pm)
    {
        // With no altitude note, the tooltip is just the label.
        if (!_vfrAltitudeNotes.TryGetValue(pm, out var note))
            return VfrPointLabel(pm);
        return $"{pm.Name}: {pm.Altitude:0} ft - {note.Item1}"
            + (_vfrTerrainFt.TryGetValue(pm, out var terrainFt) ? $"\nTerrain {terrainFt:0} ft" : "")
            + (note.Item3.Length > 0 ? "\nAbove: " + note.Item3 : "")
            + (note.Item2.Length > 0 ? "\n⚠ " + note.Item2 : "");
    }

    internal static string OfpFingerprint(SimBriefOfp? ofp)
    {
        // Gives "id|unix" when either part is set; a null OFP or an empty id with a zero time
        // gives "".
        if (ofp != null && (ofp.RequestId.Length != 0 || ofp.GeneratedUnix != 0))
            return $"{ofp.RequestId}|{ofp.GeneratedUnix}";
        return "";
    }

    internal static string StripRunwayPrefix(string value)
    {
        var s = (value ?? string.Empty).Trim().ToUpperInvariant();
        // Same result as StripRw, but the prefix test uses ordinal comparison.
        return s.StartsWith("RW", StringComparison.Ordinal) ? s.Substring(2) : s;
    }

    private async Task<(double Lat, double Lon)?> ResolveAirportLocationAsync(string icao, LGravaNavRunw? loadedAirport)
    {
        // An airport that is already loaded supplies coordinates without a network call.
        if (loadedAirport != null)
            return (loadedAirport._latitude, loadedAirport._longitude);
        try
        {
            var info = await Http.GetFromJsonAsync<AirportLocationInfo>("api/AirportInfo/" + Uri.EscapeDataString(icao.Trim()));
            // Coordinates of exactly (0,0) count as missing.
            if (info != null && (info.Latitude != 0 || info.Longitude != 0))
                return (info.Latitude, info.Longitude);
        }
        catch (Exception e)
        {
            // Any failure is logged to the console and ends in null, the same as a missing result.
            Console.WriteLine("[FlightPlans] Endpoint lookup failed for " + icao + ": " + e.Message);
        }
        return null;
    }

    internal static string JoinTransitionNames(IEnumerable<string> transitions)
        => string.Join(", ", transitions
            .Select(x => string.IsNullOrWhiteSpace(x) || x == AllApproaches ? "common" : x.Trim())
            .Distinct()
            .OrderBy(x => x));

    private bool IsSelectedAppProc(CyvaNia.Shared.Transition t)
        => string.Equals(t.Proc, _selectedAppProc, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A leg with a blank transition or AllApproaches belongs to every transition.
    /// </summary>
    internal static bool IsCommonTransition(CyvaNia.Shared.Transition t)
        => string.IsNullOrWhiteSpace(t.MyTransition) || t.MyTransition.Trim() == AllApproaches;

    private bool IsSelectedIacTransition(CyvaNia.Shared.Transition t)
        => string.Equals(t.MyTransition?.Trim(), selectedIacTransit.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null-safe: null and "  " compare as equal.
    /// </summary>
    internal static bool SameIdent(string a, string b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private static void AddComboFixes(IEnumerable<string> fixes, string kind, string proc, string transit, string icao,
        Dictionary<string, ComboFix> map)
    {
        // Fixes are trimmed and uppercased. Empties, the airport itself and runway fixes such as
        // "RW27" are skipped. The first call to add a fix keeps its kind, proc and transit, so
        // call order sets priority.
        foreach (var fix in (fixes ?? Enumerable.Empty<string>()).Select(f => (f ?? "").Trim().ToUpperInvariant()))
        {
            if (fix.Length > 0 && !SameIdent(fix, icao) && !Regex.IsMatch(fix, "^RW\\d") && !map.ContainsKey(fix))
                map[fix] = new ComboFix(kind, proc, transit);
        }
    }

    internal static List<string> ProcFixes(List<CyvaNia.Shared.Transition> all, string proc, string transit)
    {
        // Uses ProcFixesQuiet when it returns a list. Otherwise it lists every leg of the
        // procedure, whatever its transition, by SequenceNumber. A null list gives an empty
        // result.
        return ProcFixesQuiet(all, proc, transit)
            ?? (all ?? new List<CyvaNia.Shared.Transition>())
                .Where(t => string.Equals(t.Proc, proc, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.SequenceNumber)
                .Select(t => t.Waypoint)
                .ToList();
    }

    internal static bool IsProcSelectionComplete(string proc, string transit, List<string> names)
    {
        // A blank transit is enough only when every transition name is blank, which includes an
        // empty list. Example: names ["", "ALPHA"] with transit "" gives false.
        if (string.IsNullOrWhiteSpace(proc))
            return false;
        if (string.IsNullOrWhiteSpace(transit))
            return names.All(string.IsNullOrWhiteSpace);
        return true;
    }

    /// <summary>
    /// Example: "ABC/12" becomes "ABC"; a value with no slash is returned whole.
    /// </summary>
    internal static string FixIdent(string w) => w.Split('/')[0];

    private static string SegmentPhase(int to, List<PlaceMark> placemarks)
    {
        // Uses the segment's end point phase unless that point is the last one. Otherwise it falls
        // back to the start point's phase, and to "astar" for segment 1 or an unknown phase.
        // Example: the final segment after a "star" point gives "star".
        if (to != placemarks.Count - 1 && PhaseColors.ContainsKey(placemarks[to].origem ?? ""))
            return placemarks[to].origem;
        if (to <= 1 || !PhaseColors.ContainsKey(placemarks[to - 1].origem ?? ""))
            return "astar";
        return placemarks[to - 1].origem;
    }

    private void SetSimPlnFolder(string value)
    {
        _simPlnFolder = value;
    }

    /// <summary>
    /// Response records keep lowercase property names such as data and width, as they stand.
    /// </summary>
    private record NavaidCsvResponse(string data);

    private class AirportDataResponse
    {
        public string data { get; set; }
    }

    private record MapConfigResponse(string Provider, string Key);

    private record ScreenSize(double width, double height);

    private record OverlayWaypoint(string Ident, double Lat, double Lon);

    /// <summary>
    /// Holds one procedure point with its position, altitude and the layer, procedure and
    /// transition it came from.
    /// </summary>
    private sealed class UnfoldedPointDto
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public int Altitude { get; set; }
        public string Layer { get; set; } = "";
        public string Ident { get; set; } = "";
        public string Proc { get; set; } = "";
        public string Transition { get; set; } = "";
        public string Tag { get; set; } = "";
    }

    private sealed class CsvListResponse
    {
        public List<string> Data { get; set; }
    }

    private sealed class StarsByFixDto
    {
        public List<string> Data { get; set; } = new();
    }

    private sealed partial class LatestPlnDto
    {
        /// <summary>
        /// Time the latest saved plan was written.
        /// </summary>
        public DateTime SavedAt { get; set; }
    }
}
