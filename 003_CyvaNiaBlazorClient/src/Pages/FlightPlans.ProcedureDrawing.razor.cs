/*
 * Prepares procedure geometry for drawing on the flight-plan map. It finds where a 3 degree
 * descent reaches the route's highest altitude, turns server STAR rows into one waypoint list per
 * procedure and transition, and draws SID transitions as smoothed polylines with labels. STAR
 * groups come from a single fetch per airport; the airport's position comes from another endpoint.
 * Each SID group is collected into a shared location list, drawn, and then cleared before the next
 * group starts. Route names are built up in a string passed by reference, which also stops a
 * waypoint from being added twice within one group.
 */
using System.Net.Http.Json;
using System.Linq;
using System.Text.Json;
using Plotly.Blazor;
using Plotly.Blazor.LayoutLib;
using Plotly.Blazor.Traces;
using Plotly.Blazor.Traces.ScatterLib;
using MudBlazor;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using CyvaNia.Shared;
using Transition = CyvaNia.Shared.Transition;
using brilaRen.Shared;
using brilaRen.Shared.AeronauticalNavigation;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Matches a top-of-descent marker by name. It is true when the name contains "TOP OF
        /// DESCENT" anywhere, or equals "TOD" once trimmed, ignoring case in both tests. So "Top of
        /// Descent 1" and " tod " match, while "TODAY" and null do not.
        /// </summary>
        private static bool IsSimBriefTodName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && (name.Contains("TOP OF DESCENT", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name.Trim(), "TOD", StringComparison.OrdinalIgnoreCase));
        }

        // Builds a 3 degree ramp backwards from the first fix carrying an altitude restriction,
        // climbing towards the highest altitude of the list. Null when there is nothing to ramp.
        private static ThreeDegRamp BuildThreeDegRamp(List<PlaceMark> pms, Func<int, AltitudeConstraintInfo> infoAt, Func<int, bool> isFix)
        {
            // -1 means no restricted fix found yet; the search loop's condition ends the loop as
            // soon as one is set.
            int firstFixIndex = -1;
            double minAlt = 0;
            // The first and last entries are never treated as the anchor fix. A list with fewer
            // than three entries finds nothing and returns null before Max is called.
            for (int i = 1; i < pms.Count - 1 && firstFixIndex < 0; i++)
            {
                if (!isFix(i)) continue;
                var info = infoAt(i);
                if (info == null) continue;
                if (info.RestrictionType == AltitudeRestrictionType.None) continue;
                // A positive MaxAltitude takes priority over MinAltitude. For example, a fix with
                // Max 0 and Min 6000 anchors the ramp at 6000.
                double? restriction = info.MaxAltitude.HasValue && info.MaxAltitude.Value > 0 ? info.MaxAltitude : info.MinAltitude;
                if (restriction.HasValue && restriction.Value > 0)
                {
                    firstFixIndex = i;
                    minAlt = restriction.Value;
                }
            }
            if (firstFixIndex < 0) return null;

            // The peak is taken over every entry, not only those before the anchor fix.
            double peakAlt = pms.Max(p => p.Altitude);
            // The peak must clear the anchor altitude by more than 100 ft. An anchor at 5000 with
            // a peak of 5100 gives no ramp.
            if (peakAlt <= minAlt + 100) return null;

            var minByIndex = new Dictionary<int, double>();
            double prevAlt = minAlt;
            double? peakLat = null;
            double? peakLon = null;
            int todListIndex = -1;
            // Walks from the anchor towards the start of the list, adding the leg to the next
            // entry each step. The walk stops at index 1 or at the first entry whose origem is
            // "sid".
            for (int r = firstFixIndex - 1; r >= 1; r--)
            {
                if (pms[r].origem == "sid") break;
                double legNm = HaversineNM(pms[r].Latitude, pms[r].Longitude, pms[r + 1].Latitude, pms[r + 1].Longitude);
                // Each leg raises the ramp linearly. For example, from prevAlt 5000 over a 10 NM
                // leg it reaches 5000 + 10 × FtPerNm3Deg.
                double rampAlt = prevAlt + legNm * FtPerNm3Deg;
                if (rampAlt >= peakAlt)
                {
                    // the peak falls inside this leg: interpolate its position
                    double fraction = legNm > 0 ? (peakAlt - prevAlt) / (legNm * FtPerNm3Deg) : 0;
                    // The fraction is measured from pms[r + 1] back towards pms[r]. For example,
                    // prevAlt 5000, peak 8000 and a leg worth 6000 ft of climb give 0.5, so the
                    // peak sits midway along the leg.
                    peakLat = pms[r + 1].Latitude + (pms[r].Latitude - pms[r + 1].Latitude) * fraction;
                    peakLon = pms[r + 1].Longitude + (pms[r].Longitude - pms[r + 1].Longitude) * fraction;
                    todListIndex = r + 1;
                    // Earlier entries are given the peak as their minimum while they stay more
                    // than 50 ft below it. The run stops at the first entry that is lower than the
                    // one after it, or that belongs to the SID.
                    for (int w = r; w >= 1; w--)
                    {
                        if (pms[w].Altitude >= peakAlt - 50 || pms[w].Altitude < pms[w + 1].Altitude || pms[w].origem == "sid")
                            break;
                        minByIndex[w] = peakAlt;
                    }
                    break;
                }
                if (isFix(r))
                {
                    // A fix's positive MaxAltitude caps the ramp. The capped value becomes
                    // prevAlt, so the next leg climbs from the cap rather than from the uncapped
                    // ramp.
                    double? maxAlt = infoAt(r)?.MaxAltitude;
                    if (maxAlt.HasValue && maxAlt.Value > 0 && rampAlt > maxAlt.Value)
                        rampAlt = maxAlt.Value;
                }
                minByIndex[r] = rampAlt;
                prevAlt = rampAlt;
            }
            // If the walk ends without reaching the peak, peakLat and peakLon stay null and
            // todListIndex stays -1. minByIndex then holds only the ramp values that were
            // computed.
            return new ThreeDegRamp(minByIndex, pms[firstFixIndex].Name, minAlt, peakAlt, peakLat, peakLon, todListIndex,
                pms[firstFixIndex].Latitude, pms[firstFixIndex].Longitude);
        }

        void DrawFlightPath()
        {
            Snackbar.Add("Draw Flight Path clicked", Severity.Info);
        }

        /// <summary>
        /// Returns one entry per (procedure, enroute transition). Each entry lists the waypoints in
        /// order: the transition's own waypoints, then the common route, then the chosen runway
        /// segment. Procedures keep their first-seen order, and duplicates are dropped ignoring
        /// case.
        /// </summary>
        private async Task<List<(string Proc, string TransitionKey, List<Transition> WayPoints)>> BuildStarDrawGroupsAsync(string icao, Func<string> runwayNow, IEnumerable<string> wantedProcs)
        {
            var result = new List<(string Proc, string TransitionKey, List<Transition> WayPoints)>();
            var procsInOrder = wantedProcs.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (procsInOrder.Count == 0 || string.IsNullOrWhiteSpace(icao)) return result;

            // one fetch for every STAR at the airport
            List<brilaRen.Shared.RawStarRow> allRows;
            // Any fetch or deserialisation failure is logged and yields an empty result rather
            // than an exception.
            try { allRows = await Http.GetFromJsonAsync<List<brilaRen.Shared.RawStarRow>>("api/PROC/GetAllStarsRaw/" + icao); }
            catch (Exception ex) { Console.WriteLine($"[BuildStarDrawGroupsAsync] fetch failed: {ex.Message}"); return result; }
            if (allRows == null || allRows.Count == 0) return result;

            // The runway callback is read once, after the fetch, so the value current at that
            // moment applies to every procedure.
            string rwyNow = runwayNow();
            // the literal "ALL" is the airport-wide filter: every runway branch is drawn
            bool allRunways = string.Equals(rwyNow?.Trim(), AllApproaches, StringComparison.OrdinalIgnoreCase);
            // Every "RW" is stripped before "RW" is put back. Both "RW28C" and "28C" become
            // "RW28C"; null or empty becomes "RW", which is too short for the fallback.
            string rwyTail = (rwyNow ?? "").Replace("RW", "").Trim(); // "28C" or ""
            string canonicalRwy = "RW" + rwyTail;
            // a parallel-runway request (L/C/R/T) falls back to the runway's "B" branch
            string fallbackRwy = canonicalRwy;
            // For example, "RW28C" falls back to "RW28B". A runway ending in a digit keeps itself
            // as the fallback.
            if (canonicalRwy.Length > 2 && (canonicalRwy[canonicalRwy.Length - 1] == 'L'
                || canonicalRwy[canonicalRwy.Length - 1] == 'C'
                || canonicalRwy[canonicalRwy.Length - 1] == 'R'
                || canonicalRwy[canonicalRwy.Length - 1] == 'T'))
                fallbackRwy = canonicalRwy.Substring(0, canonicalRwy.Length - 1) + "B";

            foreach (var proc in procsInOrder)
            {
                // Rows are matched by their trimmed identifier, ignoring case; a procedure with no
                // rows adds nothing.
                var members = allRows.Where(r => string.Equals((r.SIDSTARApproachIdentifier ?? "").Trim(), proc, StringComparison.OrdinalIgnoreCase)).ToList();
                if (members.Count == 0) continue;
                var tree = brilaRen.Shared.StarTreeBuilder.BuildStarTree(proc, members);
                brilaRen.Shared.StarBranch runwayBranch = null;
                // With the airport-wide filter, runwayBranch stays null. Procedures with enroute
                // or common segments then get no runway segment, and only runway-only STARs draw
                // every branch.
                if (!allRunways)
                {
                    runwayBranch = tree.RunwayBranches.FirstOrDefault(b => string.Equals(b.Name, canonicalRwy, StringComparison.OrdinalIgnoreCase));
                    runwayBranch ??= tree.RunwayBranches.FirstOrDefault(b => string.Equals(b.Name, fallbackRwy, StringComparison.OrdinalIgnoreCase));
                }

                var enrouteBranches = tree.EnrouteBranches;
                // The synthesised branch has no waypoints of its own, so its list is just the
                // common route plus any runway segment. Its name falls back to "" when no member
                // row qualifies.
                if (enrouteBranches.Count == 0 && tree.CommonRoute.Waypoints.Count > 0)
                {
                    // no declared enroute transitions: the common route is the STAR, named after
                    // the first enroute transition identifier found among the members
                    string entry = members
                        .Where(r => r.RouteType == "2" || r.RouteType == "5" || r.RouteType == "8" || r.RouteType == "M")
                        .Select(r => (r.TransitionIdentifier ?? "").Trim())
                        .FirstOrDefault(t => !string.IsNullOrEmpty(t)) ?? "";
                    enrouteBranches = new List<brilaRen.Shared.StarBranch>
                        { new brilaRen.Shared.StarBranch { Name = entry, Waypoints = new List<PlaceMark>() } };
                }
                // When a tree has no enroute, common or runway waypoints at all, the loop below
                // runs over an empty list and adds nothing.
                if (enrouteBranches.Count == 0 && tree.CommonRoute.Waypoints.Count == 0 && tree.RunwayBranches.Count > 0)
                {
                    // runway-only STAR: no common route and no enroute transitions
                    result.AddRange(RunwayOnlyStarGroups(icao, proc, tree, runwayBranch, allRunways));
                    continue;
                }

                foreach (var branch in enrouteBranches)
                {
                    var leaf = new List<PlaceMark>();
                    if (branch.Waypoints.Count > 0) leaf.AddRange(branch.Waypoints);
                    leaf.AddRange(tree.CommonRoute.Waypoints);
                    // waypoints from the runway segment on are vector handoffs
                    int vectorFrom = leaf.Count;
                    if (runwayBranch != null) leaf.AddRange(runwayBranch.Waypoints);
                    if (leaf.Count == 0) continue;

                    var transitions = new List<Transition>();
                    for (int i = 0; i < leaf.Count; i++)
                    {
                        var pm = leaf[i];
                        // SequenceNumber starts at 0 and follows the concatenated order. The
                        // RF-leg fields are copied so that arcs can be rebuilt when drawing.
                        var row = new Transition
                        {
                            Proc = proc, Icao = icao, MyTransition = branch.Name,
                            Altitude = pm.Altitude, Latitude = pm.Latitude, Longitude = pm.Longitude, Waypoint = pm.Name,
                            SequenceNumber = i,
                            IsVectorHandoff = runwayBranch != null && i >= vectorFrom,
                            MyLocation = new Location { Latitude = pm.Latitude, Longitude = pm.Longitude, Altitude = pm.Altitude },
                            IsRfLeg = pm.IsRfLeg, IsRightTurn = pm.IsRightTurn,
                            CenterLatitude = pm.CenterLatitude, CenterLongitude = pm.CenterLongitude
                        };
                        transitions.Add(row);
                    }
                    result.Add((proc, branch.Name, transitions));
                }
            }
            return result;
        }

        // one draw group per runway branch of a runway-only STAR
        private static IEnumerable<(string Proc, string TransitionKey, List<Transition> WayPoints)> RunwayOnlyStarGroups(
            string icao, string proc, brilaRen.Shared.StarTree tree, brilaRen.Shared.StarBranch runwayBranch, bool allRunways)
        {
            // Without the airport-wide filter, at most the single matched branch is used. A null
            // match yields no groups.
            var lists = allRunways ? tree.RunwayBranches : (runwayBranch == null ? new List<brilaRen.Shared.StarBranch>() : new List<brilaRen.Shared.StarBranch> { runwayBranch });
            foreach (var branch in lists)
            {
                // A branch with no waypoints is skipped. Runway-only groups never mark vector
                // handoffs, and they number their waypoints from 0.
                if (branch.Waypoints.Count == 0) continue;
                var transitions = branch.Waypoints.Select((pm, idx) => new Transition
                {
                    Proc = proc, Icao = icao, MyTransition = branch.Name,
                    Altitude = pm.Altitude, Latitude = pm.Latitude, Longitude = pm.Longitude, Waypoint = pm.Name,
                    SequenceNumber = idx,
                    IsVectorHandoff = false,
                    MyLocation = new Location { Latitude = pm.Latitude, Longitude = pm.Longitude, Altitude = pm.Altitude },
                    IsRfLeg = pm.IsRfLeg, IsRightTurn = pm.IsRightTurn,
                    CenterLatitude = pm.CenterLatitude, CenterLongitude = pm.CenterLongitude
                }).ToList();
                yield return (proc, branch.Name, transitions);
            }
        }

        private async Task<Location> GetAirportLocationAsync(string icao)
        {
            // The all-zero location is returned whenever the request, the response or the parsing
            // fails.
            Location loc = new(0, 0, 0);
            try
            {
                var airportResponse = await Http.GetFromJsonAsync<AirportDataResponse>($"api/Airport/{icao}");
                if (airportResponse != null && airportResponse.data != null)
                {
                    // Field 0 is ignored, and fields 1 to 3 are parsed with the invariant culture,
                    // so "." is the decimal separator. The third field is rounded to an integer by
                    // Convert.ToInt32, to the nearest even value on a tie, so "150.6" becomes 151.
                    // Fewer than four fields throw and are caught below.
                    string[] parts = airportResponse.data.Split(',');
                    loc = new Location(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                                       double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture),
                                       Convert.ToInt32(double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetAirportLocationAsync] Error loading {icao}: {ex.Message}");
            }
            return loc;

        }

        private void AppendRouteLocation(List<Location> locsRoute, Transition transition, ref string nome)
        {
            // The waypoint is skipped when its name already appears as a substring of the
            // accumulated name. That name is reset per group by the caller, so deduplication is
            // per group.
            if (nome.Contains(transition.Waypoint)) return;
            // An RF leg needs a previous point to start its arc. If it is the first point in the
            // list, it is added as a plain location instead.
            if (transition.IsRfLeg && locsRoute.Count > 0)
            {
                var prev = locsRoute[locsRoute.Count - 1];
                var arcPts = new List<PlaceMark>
                {
                    new() { Latitude = prev.Latitude, Longitude = prev.Longitude, Altitude = prev.Altitude },
                    new PlaceMark
                    {
                        Name = transition.Waypoint,
                        Latitude = transition.MyLocation.Latitude,
                        Longitude = transition.MyLocation.Longitude,
                        Altitude = transition.MyLocation.Altitude,
                        IsRfLeg = true,
                        IsRightTurn = transition.IsRightTurn,
                        CenterLatitude = transition.CenterLatitude,
                        CenterLongitude = transition.CenterLongitude
                    }
                };
                // The arc runs from the last stored location to the RF waypoint around its centre.
                // Every point of the returned polyline is appended in order.
                var arcPolyline = ArincProcedureEngine.BuildProcedurePolyline(arcPts, "arc", "#FF00FF", 2.5);
                foreach (var p in arcPolyline.Points)
                    locsRoute.Add(new Location { Latitude = p.Latitude, Longitude = p.Longitude, Altitude = p.Altitude });
            }
            else
            {
                locsRoute.Add(new Location
                {
                    Latitude = transition.MyLocation.Latitude,
                    Longitude = transition.MyLocation.Longitude,
                    Altitude = transition.MyLocation.Altitude
                });
            }
            // The name grows as "_WP1_WP2…". The caller later prefixes it to form the polyline's
            // name.
            nome = nome + "_" + transition.Waypoint;
        }

        private async Task ProcessSidTransitions(List<Transition> transitions, string procvalue)
        {
            // The departure airport location is loaded once and prepended to every group's route.
            // On failure it is the all-zero location.
            var locdep = await GetAirportLocationAsync(DepartureIcao);
            try
            {
                List<string> avoidrepetitions = new();
                List<Transition> mytransitions = new();
                // Groups by procedure and transition, largest group first. OrderByDescending is
                // stable, so groups of equal size keep their order of first appearance.
                var orderedtransitions = transitions
                    .GroupBy(t => new { t.Proc, t.MyTransition })
                    .OrderByDescending(g => g.Count())
                    .Select(g => (g.Key.Proc, g.Key.MyTransition, g.ToList()))
                    .ToList();
                if (orderedtransitions.Count == 0) return;
                string myoldproc = orderedtransitions[0].Item1;
                List<Location> locsRoute = new();
                Location lastfix = new(0, 0, 0);
                string nome = "";
                // forcor advances once per group and picks the polyline colour. mudacor advances
                // each time a group's procedure differs from the previous group's, and picks the
                // label colour.
                int forcor = 0;
                int mudacor = 1;
                foreach (var (myproc, mytransitionkey, waypoints) in orderedtransitions)
                {
                    int sequence = 1;
                    double lastLat = 0;
                    double lastLon = 0;
                    if (myproc != myoldproc)
                    {
                        mudacor++;
                        myoldproc = myproc;
                    }
                    string textoconc = "";
                    mytransitions = waypoints;
                    string k = "";
                    foreach (var transition in mytransitions)
                    {
                        // Only the first waypoint of a group starts the route at the departure
                        // airport and decides whether the group is labelled.
                        if (sequence == 1)
                        {
                            var begin = locdep;
                            locsRoute.Add(new Location
                            {
                                Latitude = begin.Latitude,
                                Longitude = begin.Longitude,
                                Altitude = begin.Altitude
                            });
                            textoconc = transition.Proc + ":" + transition.MyTransition;
                            // The check is a substring test on earlier "Proc:Transition" keys. A
                            // repeated key is marked "skip", which suppresses the label, but the
                            // group's polyline is still drawn.
                            if (!avoidrepetitions.Any(s => s.Contains(textoconc)))
                            {
                                k = "continue";
                                avoidrepetitions.Add(textoconc);
                            }
                            else
                            {
                                k = "skip";
                            }
                        }
                        AppendRouteLocation(locsRoute, transition, ref nome);
                        // The label position is the group's last transition, rounded to 4
                        // decimals. It is updated even when AppendRouteLocation skipped that
                        // waypoint.
                        lastLat = Math.Round(transition.MyLocation.Latitude, 4);
                        lastLon = Math.Round(transition.MyLocation.Longitude, 4);
                        sequence++;
                    }
                    lastfix = new Location(lastLat, lastLon, 0);
                    if (k == "continue")
                    {
                        // runway transitions ("RW28C" or the airport-wide "ALL") are labelled
                        // with their last waypoint instead of the transition key
                        bool isRunwayKey = !string.IsNullOrEmpty(mytransitionkey)
                            && (string.Equals(mytransitionkey, AllApproaches, StringComparison.OrdinalIgnoreCase)
                                || (mytransitionkey.Length >= 3
                                    && (mytransitionkey[0] == 'R' || mytransitionkey[0] == 'r')
                                    && (mytransitionkey[1] == 'W' || mytransitionkey[1] == 'w')
                                    && char.IsDigit(mytransitionkey[2])));
                        string lastWaypoint = mytransitions.Count > 0 ? mytransitions[mytransitions.Count - 1].Waypoint : "";
                        string label = isRunwayKey && !string.IsNullOrWhiteSpace(lastWaypoint) ? lastWaypoint : mytransitionkey;
                        await customlabelstyleDepStar(textoconc, lastfix, "", "sid", UtilsSvc.mycor(mudacor), mudacor, myproc, mytransitionkey, label);
                    }
                    // The final name reads like "ABCD_sid_PROC_TRN_WP1_WP2". Colons and spaces
                    // become underscores before the name is used.
                    nome = DepartureIcao + "_sid_" + myproc + "_" + mytransitionkey + nome.Trim();
                    // The route is smoothed before it is converted and drawn with width 6 and the
                    // group's colour index.
                    await NovaPolylineLocs(ConvertToPolylineLocations(SuavizaRotaFlyBy(locsRoute, 1.5, 12, 0.5)), nome.Trim().Replace(":", "_").Replace(" ", "_"), UtilsSvc.mycor(forcor), 6, false, "SID");
                    // The shared list and name are reset so that the next group starts from an
                    // empty route.
                    locsRoute.Clear();
                    mytransitions.Clear();
                    nome = "";
                    forcor++;
                }
            }
            catch (SystemException er)
            {
                // Errors are written to the log only when debug is "yes"; otherwise the remaining
                // groups are abandoned silently.
                if (debug == "yes")
                    GeraLog(er, "Error", "");
            }
        }

    }
}
