/*
 * Builds parts of the events page: for each event route it shows which SIDs and STARs from SFM's
 * data fit the runways the pilot picked, lists the charts to prepare, and offers a button that
 * opens them on the Moving Map. It also renders the recorder's health. Runway choices come from
 * ATIS entries through RunwayFor, and SameRw and MismatchNote compare a pilot's pick with the
 * runway in use. The route views read two dictionaries keyed by route, _routeChecks and _plans,
 * and draw nothing for a route that is in neither. The views are written directly as
 * RenderTreeBuilder calls, so every OpenElement or OpenComponent needs its matching Close call in
 * the same branch.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class Events
{
    private List<NetworkEvent> _events = new();
    private bool _loading = true;
    private string _loadError = "";

    private string _network = "";
    private string _search = "";
    private List<AtcBookingDto> _atc = new();
    private string _atcMessage = "";

    /// <summary>
    /// Result of checking one route: its first and last fix, the SIDs and STARs found, or an Error
    /// text. RouteCheckView treats Sids and Stars as covering all runways and narrows them by the
    /// plan's runway; a non-empty Error replaces the whole SID/STAR block.
    /// </summary>
    private sealed record RouteCheck(string FirstFix, string LastFix, List<string> Sids, List<string> Stars, string Error);
    /// <summary>
    /// Keyed by route; a route with no entry gets no SID/STAR block in RouteCheckView.
    /// </summary>
    private readonly Dictionary<NetworkEventRoute, RouteCheck> _routeChecks = new();

    // What the pilot picked for each route - the charts offered follow it.
    private readonly Dictionary<NetworkEventRoute, RoutePlan> _plans = new();
    private List<NetworkEventRoute> _airportRoutes = new();
    // Approach procedures by landing runway.
    private readonly Dictionary<string, List<string>> _approachesByRunway =
        new(StringComparer.OrdinalIgnoreCase);
    // Live wind per ICAO (direction, knots).
    private readonly Dictionary<string, (int dir, int spd)?> _windNow = new(StringComparer.OrdinalIgnoreCase);
    private sealed class SidRowsDto { public List<SidRowDto> Data { get; set; } = new(); }
    private sealed class SidRowDto
    {
        public string Proc { get; set; } = "";
        public string MyTransition { get; set; } = "";
        public string Waypoint { get; set; } = "";
    }
    private sealed class StarsByFixDto { public List<string> Data { get; set; } = new(); }

    private sealed class CacheDto { public string Data { get; set; } = ""; }

    /// <summary>
    /// Per-route choices kept in _plans. In RouteCheckView, DepRunway and ArrRunway narrow the SIDs
    /// and STARs shown and label them ("from RW27L"), and a route gets a chart list only once it
    /// has a plan here.
    /// </summary>
    private sealed class RoutePlan
    {
        public bool DepPicked { get; set; }
        public bool ArrPicked { get; set; }
        public List<string> DepRunways { get; set; } = new();
        public List<string> ArrRunways { get; set; } = new();
        public string DepRunway { get; set; } = "";
        public string ArrRunway { get; set; } = "";
        public List<string> Approaches { get; set; } = new();
        public string Approach { get; set; } = "";
        public string AtisNote { get; set; } = "";
        public string DepNote { get; set; } = "";
        public string ArrNote { get; set; } = "";
        public string DepFrom { get; set; } = "";
        public string ArrFrom { get; set; } = "";
        public string Aircraft { get; set; } = "";
        public string RouteText { get; set; } = "";
    }

    // The facility part of a booked position ("EGLL_N_APP" -> "APP").
    internal static string FacilityOf(AtcBookingDto b)
    {
        // A position with no '_' comes back whole, and an empty Position gives "" because Split
        // then returns one empty part.
        string[] parts = b.Position.Split('_');
        return parts[parts.Length - 1];
    }

    /// <summary>
    /// Returns the runway ATIS gives for one airport and direction, taken from the first ATIS entry
    /// whose Icao equals icao exactly (case-sensitive). Example: Departure "27L" for EGLL gives
    /// ("RW27L", "atis", "EGLL departures: 27L — &lt;Station&gt; ATIS"), plus a space and
    /// Information when that is non-empty. The runway comes back in the "RW" + number form, which
    /// SameRw strips again for comparisons.
    /// </summary>
    private static (string runway, string note, string display) RunwayFor(
        string icao, bool arrival, IEnumerable<RunwayInUseDto> atis)
    {
        string dep = arrival ? "arrivals" : "departures";
        var inUse = atis.FirstOrDefault(x => x.Icao == icao);
        // A missing entry and an empty Arrival/Departure field both end as "", so both take the
        // not-known path below.
        string v = inUse is null ? "" : arrival ? inUse.Arrival : inUse.Departure;
        if (v.Length > 0)
        {
            string code = "RW" + v;
            string note = "atis";
            return (code, note, $"{icao} {dep}: {v} — {inUse!.Station} ATIS" +
                (inUse.Information.Length > 0 ? " " + inUse.Information : ""));
        }
        // With no runway known, runway and note are both empty and only the display text carries
        // the explanation.
        return ("", "", icao + " " + dep + ": runway NOT KNOWN yet — no ATIS online (it comes " +
            "with the controllers, usually near the event's start). Check the event's briefing; " +
            "the Moving Map warns you if the ATIS then gives another runway than your plan's.");
    }

    // "RW13L" and "13L" mean the same runway - the sim data carries it with an
    // RW on it, ATIS strings and briefings without. A leading zero is dropped too.
    internal static string SameRw(string r) => r.Replace("RW", "").TrimStart('0');

    /// <summary>
    /// Empty unless both runways are known and differ after SameRw. Example: picked "RW27R", ATIS
    /// "27L" gives " — YOUR CHOICE 27R IS NOT THE ONE IN USE"; picked "RW09", ATIS "9" gives "",
    /// since both become "9".
    /// </summary>
    internal static string MismatchNote(string picked, string atisRwy) =>
        picked.Length > 0 && atisRwy.Length > 0 && SameRw(picked) != SameRw(atisRwy)
            ? " — YOUR CHOICE " + picked.Replace("RW", "") + " IS NOT THE ONE IN USE" : "";

    private string _xpFolder = "";
    private string _xpAirports = "";
    private bool _xpAirways = true;
    private string _xpResult = "";

    /// <summary>
    /// Draws a route's check in two independent blocks: the SID/STAR result from _routeChecks, then
    /// the chart list from _plans. The first argument of each builder call is Blazor's sequence
    /// number, which its diff uses to match output between renders; keep them as fixed literals
    /// when editing.
    /// </summary>
    private Microsoft.AspNetCore.Components.RenderFragment RouteCheckView(NetworkEventRoute r) => __b3 =>
    {
        // rc stays null when the route has not been checked; the chart block further down tests
        // for that.
        _routeChecks.TryGetValue(r, out var rc);
        if (rc != null)
        {
            __b3.OpenElement(89, "div");
            __b3.AddAttribute(90, "style", "font-size: 12px; margin-top: 4px;");
            // An error here also keeps the chart list below from being drawn, as its condition
            // requires an empty Error.
            if (!string.IsNullOrEmpty(rc.Error))
            {
                __b3.OpenElement(91, "span");
                __b3.AddAttribute(92, "style", "color:#b26a00;");
                __b3.AddContent(93, "SFM data could not be checked: ");
                __b3.AddContent(94, rc.Error);
                __b3.CloseElement();
            }
            else
            {
                _plans.TryGetValue(r, out var plan);
                // The SIDs that take off from the runway the pilot picked (or every SID at the
                // airport if there is no plan for this route yet).
                var takeoffSids = plan is null ? rc.Sids : rc.Sids.Where(s => ServesRunway(s, plan.DepRunway)).ToList();
                // Same narrowing for arrivals, by ArrRunway.
                var landingStars = plan is null ? rc.Stars : rc.Stars.Where(s => ServesRunway(s, plan.ArrRunway)).ToList();
                // Green when at least one procedure fits the chosen runway, red when the narrowed
                // list is empty.
                bool takeoffOk = takeoffSids.Count > 0;
                bool landingOk = landingStars.Count > 0;
                __b3.OpenElement(95, "div");
                __b3.AddAttribute(96, "style", "color:" + (takeoffOk ? "#2e7d32" : "#c62828") + ";");
                __b3.OpenElement(97, "b");
                __b3.AddContent(98, "SID to ");
                __b3.AddContent(99, rc.FirstFix);
                __b3.AddContent(100, plan != null ? " from " + plan.DepRunway : "");
                __b3.AddContent(101, ":");
                __b3.CloseElement();
                __b3.AddMarkupContent(102, "\n                        ");
                // When nothing fits the picked runway, the full list is shown instead, e.g. SIDs
                // that exist only for other runways, so the pilot sees what SFM's data does hold.
                __b3.AddContent(103, (takeoffOk
                    ? string.Join(", ", takeoffSids)
                    : "none in SFM's data (all runways: " + (rc.Sids.Count > 0 ? string.Join(", ", rc.Sids) : "none") + ")"));
                __b3.CloseElement();
                __b3.AddMarkupContent(104, "\n                    ");
                __b3.OpenElement(105, "div");
                __b3.AddAttribute(106, "style", "color:" + (landingOk ? "#2e7d32" : "#c62828") + ";");
                __b3.OpenElement(107, "b");
                __b3.AddContent(108, "STAR from ");
                __b3.AddContent(109, rc.LastFix);
                __b3.AddContent(110, plan != null ? " to " + plan.ArrRunway : "");
                __b3.AddContent(111, ":");
                __b3.CloseElement();
                __b3.AddMarkupContent(112, "\n                        ");
                __b3.AddContent(113, (landingOk
                    ? string.Join(", ", landingStars)
                    : "none in SFM's data (all runways: " + (rc.Stars.Count > 0 ? string.Join(", ", rc.Stars) : "none") + ")"));
                __b3.CloseElement();
                __b3.AddMarkupContent(114, "\n                    ");
                __b3.AddMarkupContent(115, "<div style=\"color:#6b6b6b;\">Check the designators on the chart: a newer AIRAC may change the number (e.g. 1L → 2L).</div>");
            }
            __b3.CloseElement();
        }

        // The charts the Moving Map will want (a SID, a STAR, an approach) and what they cover, so
        // the pilot prepares them all before the event.
        if ((rc == null || string.IsNullOrEmpty(rc.Error)) && _plans.TryGetValue(r, out var pk))
        {
            // Without a check, ChartPackOf is given an empty RouteCheck with no fixes, SIDs or
            // STARs for this route.
            var pack = ChartPackOf(r, rc ?? new RouteCheck("", "", new(), new(), ""), pk);
            // An empty pack draws nothing at all, not even the heading.
            if (pack.Count > 0)
            {
                __b3.OpenElement(116, "div");
                __b3.AddAttribute(117, "style", "font-size: 12px; margin-top: 6px; padding: 6px 8px; border: 1px solid #d0c4e4; border-radius: 6px; background: #faf7fe;");
                __b3.OpenElement(118, "b");
                __b3.AddContent(119, "Charts to prepare (");
                __b3.AddContent(120, pack.Count);
                __b3.AddContent(121, "):");
                __b3.CloseElement();
                __b3.AddMarkupContent(122, " CHARTS takes you to the Moving Map: crop each from ChartFox, the AIP or EAD,\n                    Paste it (SID / STAR / Approach) and georeference it under its name below. It is kept on this PC for 28 days and comes\n                    on the map by itself when its procedure is chosen in Flight Plans; on the map each one has its own opacity.\n");
                // Without a check there are no SIDs or STARs from SFM's data in the list, so the
                // pilot is asked to type the briefing's route.
                if (rc == null)
                {
                    __b3.AddMarkupContent(123, "<span style=\"color:#6b6b6b;\"> Type the briefing's route above for its SID and STAR too.</span>");
                }
                __b3.OpenElement(124, "ol");
                __b3.AddAttribute(125, "style", "margin: 4px 0 0 18px; padding: 0;");
                // Each item shows Kind and Name in bold, then Runways and Why. The same sequence
                // numbers repeat for every item, which Blazor accepts inside a loop.
                foreach (var it in pack)
                {
                    __b3.OpenElement(126, "li");
                    __b3.OpenElement(127, "b");
                    __b3.AddContent(128, it.Kind);
                    __b3.AddContent(129, " ");
                    __b3.AddContent(130, it.Name);
                    __b3.CloseElement();
                    __b3.AddMarkupContent(131, " — ");
                    __b3.AddContent(132, it.Runways);
                    __b3.AddMarkupContent(133, " · ");
                    __b3.OpenElement(134, "span");
                    __b3.AddAttribute(135, "style", "color:#6b6b6b;");
                    __b3.AddContent(136, it.Why);
                    __b3.CloseElement();
                    __b3.CloseElement();
                }
                __b3.CloseElement();
                __b3.CloseElement();
            }
        }
    };
    private List<EventRecordingDto> _recordings = new();

    private List<SiteReportDto> _siteReports = new();
    public sealed class SiteReportDto
    {
        public string Network { get; set; } = "";
        public string File { get; set; } = "";
        public string Label { get; set; } = "";
        public int Pilots { get; set; }
        public string Date { get; set; } = "";
    }

    private sealed partial class RecordingHealthDto
    {
        public bool recordsHere { get; set; }
        public bool autoOn { get; set; }
        public DateTime? lastLoopUtc { get; set; }
        public DateTime? lastAutoReadUtc { get; set; }
        public int lastAutoEvents { get; set; }
        public int scheduled { get; set; }
        public DateTime? nextStartUtc { get; set; }
        public string? lastCsv { get; set; }
        public DateTime? lastCsvUtc { get; set; }
        public string? driveFolder { get; set; }
        public DateTime? driveScheduleUtc { get; set; }
        public string? driveLastCsv { get; set; }
        public DateTime? driveLastCsvUtc { get; set; }
        /// <summary>
        /// Passed to Ago together with every timestamp shown in RecordingHealthView.
        /// </summary>
        public DateTime nowUtc { get; set; }
    }

    /// <summary>
    /// Renders one small filled "Charts" button; the click lambda captures r, so each route's
    /// button calls OpenChartsOnMovingMap for its own route.
    /// </summary>
    private RenderFragment ChartSourceButtons(NetworkEventRoute r) => __b2 =>
    {
        __b2.AddMarkupContent(137, "\n        ");
        __b2.OpenComponent<MudButton>(138);
        __b2.AddComponentParameter(139, "Size", MudBlazor.Size.Small);
        __b2.AddComponentParameter(140, "Variant", MudBlazor.Variant.Filled);
        __b2.AddComponentParameter(141, "Class", "purple-button");
        // StartIcon takes raw SVG path markup, not an icon name.
        __b2.AddComponentParameter(142, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.5 3l-.16.03L15 5.1 9 3 3.36 4.9c-.21.07-.36.25-.36.48V20.5c0 .28.22.5.5.5l.16-.03L9 18.9l6 2.1 5.64-1.9c.21-.07.36-.25.36-.48V3.5c0-.28-.22-.5-.5-.5zM15 19l-6-2.11V5l6 2.11V19z\"/>");
        __b2.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenChartsOnMovingMap(r)));
        __b2.AddAttribute(144, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__b3 =>
        {
            __b3.AddContent(145, "Charts");
        }));
        __b2.CloseComponent();
        __b2.AddMarkupContent(146, "\n    ");
    };

    /// <summary>
    /// Renders the recorder status from _health: a MudAlert with the verdict and severity from
    /// HealthVerdict, then lines for this PC, current and scheduled recordings, each task and the
    /// Drive export, ending with a button that reads the status again. Unlike the fragments above,
    /// it writes straight into the builder it is given.
    /// </summary>
    private void RecordingHealthView(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __b3)
    {
        var h = _health;
        // With no status yet, _healthBusy picks between a waiting text and a failure text, and the
        // rest of the view is skipped by the early return.
        if (h is null)
        {
            __b3.OpenElement(84, "span");
            __b3.AddContent(85, _healthBusy ? "Reading…" : "Not read - the server did not answer.");
            __b3.CloseElement();
            return;
        }
        var (verdict, severity) = HealthVerdict(h);
        __b3.OpenComponent<MudAlert>(86);
        __b3.AddComponentParameter(87, "Severity", severity);
        __b3.AddComponentParameter(88, "Dense", true);
        __b3.AddComponentParameter(89, "Class", "mb-1");
        __b3.AddAttribute(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__b4 =>
        {
            __b4.AddContent(91, verdict);
        }));
        __b3.CloseComponent();
        __b3.AddMarkupContent(92, "\n                        ");
        __b3.OpenElement(93, "div");
        __b3.AddContent(94, "This PC: build ");
        __b3.OpenElement(95, "b");
        __b3.AddContent(96, h.build);
        __b3.CloseElement();
        __b3.AddMarkupContent(97, " · Record every event ");
        __b3.OpenElement(98, "b");
        __b3.AddContent(99, h.autoOn ? "ON" : "OFF");
        __b3.CloseElement();
        __b3.AddMarkupContent(100, " · recorder last ran ");
        __b3.AddContent(101, Ago(h.lastLoopUtc, h.nowUtc));
        __b3.AddMarkupContent(102, "\n                            · event lists read ");
        __b3.AddContent(103, Ago(h.lastAutoReadUtc, h.nowUtc));
        // The event count is left out when it is zero.
        __b3.AddContent(104, h.lastAutoEvents > 0 ? $" ({h.lastAutoEvents} events)" : "");
        if (!string.IsNullOrEmpty(h.lastAutoError))
        {
            __b3.OpenElement(105, "span");
            __b3.AddAttribute(106, "style", "color:#c62828;");
            __b3.AddMarkupContent(107, " · error: ");
            __b3.AddContent(108, h.lastAutoError);
            __b3.CloseElement();
        }
        __b3.CloseElement();
        __b3.AddMarkupContent(109, "\n                        ");
        __b3.OpenElement(110, "div");
        __b3.AddContent(111, "Recording now: ");
        __b3.OpenElement(112, "b");
        // An empty recording list prints "none" rather than an empty string.
        __b3.AddContent(113, h.recording.Count == 0 ? "none" : string.Join(", ", h.recording));
        __b3.CloseElement();
        __b3.AddMarkupContent(114, " · scheduled: ");
        __b3.OpenElement(115, "b");
        __b3.AddContent(116, h.scheduled);
        __b3.CloseElement();
        // Shown only when a next start is known, formatted "dd MMM HH:mm" with a literal Z after
        // it.
        __b3.AddContent(117, h.nextStartUtc is { } ns ? $" (next from {ns:dd MMM HH:mm}Z)" : "");
        __b3.AddMarkupContent(118, "\n                            · last recording written here: ");
        __b3.AddContent(119, h.lastCsv ?? "none");
        __b3.AddContent(120, " ");
        __b3.AddContent(121, Ago(h.lastCsvUtc, h.nowUtc));
        __b3.CloseElement();
        // Each task is read by key with GetValueOrDefault, which yields null for a missing key
        // instead of throwing.
        foreach (var k in h.tasks)
        {
            __b3.OpenElement(122, "div");
            __b3.AddContent(123, "Task ");
            __b3.OpenElement(124, "b");
            __b3.AddContent(125, k.GetValueOrDefault("name"));
            __b3.CloseElement();
            __b3.AddContent(126, ": last run ");
            __b3.AddContent(127, k.GetValueOrDefault("lastRun"));
            __b3.AddMarkupContent(128, ", result\n                                ");
            __b3.OpenElement(129, "b");
            // Only a lastResult of exactly "0" counts as success and gets " (fine)"; any other
            // value, including a missing one, is shown in red.
            __b3.AddAttribute(130, "style", k.GetValueOrDefault("lastResult") == "0" ? "" : "color:#c62828;");
            __b3.AddContent(131, k.GetValueOrDefault("lastResult"));
            __b3.CloseElement();
            __b3.AddContent(132, k.GetValueOrDefault("lastResult") == "0" ? " (fine)" : "");
            __b3.AddContent(133, ", next ");
            __b3.AddContent(134, k.GetValueOrDefault("nextRun"));
            __b3.CloseElement();
        }
        __b3.OpenElement(135, "div");
        __b3.AddContent(136, "Google Drive (what the desktop exported): ");
        // A null driveFolder prints "folder not found on this PC", and the schedule and
        // newest-recording details below are then left out.
        __b3.AddContent(137, h.driveFolder == null ? "folder not found on this PC" : "");
        if (h.driveFolder != null)
        {
            __b3.OpenElement(138, "span");
            __b3.AddContent(139, "schedule updated ");
            __b3.OpenElement(140, "b");
            // DriveStale decides whether the schedule's age is shown in red.
            __b3.AddAttribute(141, "style", DriveStale(h) ? "color:#c62828;" : "");
            __b3.AddContent(142, Ago(h.driveScheduleUtc, h.nowUtc));
            __b3.CloseElement();
            __b3.AddMarkupContent(143, " · newest recording ");
            __b3.AddContent(144, h.driveLastCsv ?? "none");
            __b3.AddContent(145, " ");
            __b3.AddContent(146, Ago(h.driveLastCsvUtc, h.nowUtc));
            __b3.CloseElement();
        }
        __b3.CloseElement();
        // The export line appears only when it has non-whitespace text.
        if (!string.IsNullOrWhiteSpace(h.driveExportLine))
        {
            __b3.OpenElement(147, "div");
            __b3.AddAttribute(148, "style", "color:#607d8b;");
            __b3.AddContent(149, "Last export: ");
            __b3.AddContent(150, h.driveExportLine);
            __b3.CloseElement();
        }
        __b3.OpenComponent<MudButton>(151);
        __b3.AddComponentParameter(152, "Size", MudBlazor.Size.Small);
        __b3.AddComponentParameter(153, "Variant", MudBlazor.Variant.Text);
        // "Read again" reloads the status through LoadHealthAsync.
        __b3.AddComponentParameter(154, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LoadHealthAsync));
        __b3.AddComponentParameter(155, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
        __b3.AddAttribute(156, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__b4 =>
        {
            __b4.AddContent(157, "Read again");
        }));
        __b3.CloseComponent();
    }
}
