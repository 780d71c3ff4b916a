/*
 * Builds a flight plan from a typed route line. The line is reduced to waypoint idents, and each
 * ident is looked up in turn: first in the chosen SID, then in arrival procedure points fetched
 * one procedure at a time as needed, then through a navaid lookup near the arrival or departure
 * airport. One unresolved ident stops the whole run. Resolved points become PlaceMarks between the
 * departure and arrival airports, with altitude constraints, altitudes carried forward from the
 * previous point, an optional chart-minimum floor and leg distances. The map is then redrawn,
 * PlaceMarkState is replaced and a PLN is saved if asked. FetchProcedurePointsAsync turns one
 * procedure's CSV reply into points for the lookup loop.
 */
using brilaRen.Shared.ApproachMonitoring;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json.Linq;
using CyvaNia.Shared;
using Transition = CyvaNia.Shared.Transition;
using System.Globalization;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Pages
{
    /// <summary>
    /// Flight Plan panel: choose dep/arr, then SID/STAR + transitions and an instrument approach, and build the plan
    /// point by point. Each point becomes a map pin with a badge showing its altitude constraint
    /// (AltitudeConstraintInfo, or empty when none).
    /// </summary>
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The route step by step: you type the points (CI16L FI16L ...); each point is matched against the SID points,
        /// then the approach and STAR points of the arrival airport, then navaids/fixes near the arrival or the
        /// departure. The points go to the map with their altitudes, and the Moving Map follows that sequence.
        /// </summary>
        private async Task MakePlanFromTextAsync(string text, bool fromFlightPlanBox, bool savePln = false)
        {
            // Both codes are trimmed and upper-cased, so they can be compared exactly with the
            // upper-cased tokens below.
            string dep = (flightPlanDep ?? "").Trim().ToUpperInvariant();
            string arr = (flightPlanArr ?? "").Trim().ToUpperInvariant();
            if (dep.Length == 0 || arr.Length == 0)
            {
                Snackbar.Add("Set Dep and Arr first (they come from Setup).", Severity.Warning);
                return;
            }
            // The set ignores case. Any token matching a SID or STAR name is dropped, so a route
            // line that still names its procedures, e.g. "PROC1 AAA DCT BBB", leaves only AAA and
            // BBB.
            HashSet<string> procNames = new HashSet<string>(SidProcNames.Concat(StarProcNames), StringComparer.OrdinalIgnoreCase);
            // Split with a null separator array splits on any whitespace, and RemoveEmptyEntries
            // drops the gaps left by repeated spaces.
            List<string> tokens = (text ?? "").ToUpperInvariant()
                                                             .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                                                             .Where(w => w != "DCT" && !procNames.Contains(w)).ToList();    // route-line tokens that aren't points: DCT separators, earlier SID/STAR choices
            string arrRunway = flightPlanArrRunway ?? "";    // the plan box can carry it ("...ROVA/16L" = ROVA then runway 16L at the arrival)
            List<string> points = new List<string>();
            for (int k = 0; k < tokens.Count; k++)
            {
                // Split with a limit of 2 gives at most two parts, so "SBXX/16L" becomes "SBXX"
                // and "16L", and a plain ident gives one part.
                string[] pt = tokens[k].Split('/', 2);
                // The departure code is skipped wherever it appears, including more than once.
                if (pt[0] == dep)
                    continue;    // the departure airport

                // The arrival code ends the route, and any tokens after it are ignored.
                if (pt[0] == arr)
                {
                    if (pt.Length == 2 && pt[1].Length > 0)
                        arrRunway = pt[1].StartsWith("RW", StringComparison.OrdinalIgnoreCase) ? pt[1] : ("RW" + pt[1]);
                    break;     // arrival defined in the plan itself ("ICAO/RW16L") or in the arrival runway field
                }
                points.Add(tokens[k]);
            }
            // Nothing is changed when no points are left; the hint text depends on whether the
            // line came from the plan box.
            if (points.Count == 0)
            {
                Snackbar.Add(fromFlightPlanBox
                    ? "The Flight Plan box has no points: choose the STAR and the approach (and the SID) first."
                    : $"Type the points in the route line first, e.g. CI16L FI16L {arr}/16L.", Severity.Warning);
                return;
            }

            // the points of the chosen SID + transition (no transition = all of its transitions)
            List<UnfoldedPointDto> sidPoints = (_sidTransitions ?? new List<Transition>())
                .Where(t => selectedSidProc.Length > 0 && string.Equals(t.Proc, selectedSidProc, StringComparison.OrdinalIgnoreCase)
                            && (selectedSidTransit.Length == 0 || string.Equals(t.MyTransition, selectedSidTransit, StringComparison.OrdinalIgnoreCase))
                            && (t.Latitude != 0 || t.Longitude != 0))
                .OrderBy(t => t.SequenceNumber)
                .Select(t => new UnfoldedPointDto
                {
                    Layer = "sid",
                    Ident = (t.Waypoint ?? "").Trim().ToUpperInvariant(),
                    Lat = t.Latitude, Lon = t.Longitude,
                    Altitude = t.Altitude,
                    Proc = selectedSidProc, Transition = selectedSidTransit,
                    Tag = $"polywp_sid_{selectedSidProc}:{selectedSidTransit}_{t.Waypoint}"
                })
                .ToList();

            // the arrival search order: chosen approach (its transition first), chosen STAR, then the other approaches
            List<(string layer, string proc, string transition)> sources = new List<(string layer, string proc, string transition)>();
            // Search order: the chosen approach with its transition, then the whole approach so
            // points outside that transition can still be found, then the chosen STAR, then every
            // other approach of the arrival airport.
            if (selectedAppProc.Length > 0)
            {
                if (selectedIacTransit.Length > 0)
                    sources.Add(("iap", selectedAppProc, selectedIacTransit));
                sources.Add(("iap", selectedAppProc, ""));
            }
            if (selectedStarProc.Length > 0)
                sources.Add(("star", selectedStarProc, selectedStarTransit));
            sources.AddRange(AppProcNames.Where(p => p != selectedAppProc).Select(p => ("iap", p, "")));

            List<UnfoldedPointDto> procPoints = new List<UnfoldedPointDto>();
            // loaded is the index of the next source to fetch. A source is fetched only when an
            // ident is not found in the points already loaded, and each source is fetched at most
            // once. A route whose points all lie in the first source costs one request.
            int loaded = 0;
            List<UnfoldedPointDto> points2 = new List<UnfoldedPointDto>();
            List<string> missing = new List<string>();

            foreach (string ident in points)
            {
                // SID points are checked first. Among procedure points, FirstOrDefault takes the
                // earliest loaded, so when an ident appears in several procedures the earlier
                // source in the order wins.
                UnfoldedPointDto? hit = sidPoints.FirstOrDefault(p => p.Ident == ident)
                                        ?? procPoints.FirstOrDefault(p => p.Ident == ident);
                while (hit == null && loaded < sources.Count)
                {
                    (string layer, string proc, string transition) = sources[loaded++];
                    procPoints.AddRange(await FetchProcedurePointsAsync(arr, layer, proc, transition));
                    hit = procPoints.FirstOrDefault(p => p.Ident == ident);
                }
                // finally: a navaid/fix near the arrival or the departure
                foreach (string near in new[] { arr, dep }.Distinct())
                {
                    // Once a point is found, the remaining airport is not queried; a failed
                    // request or an unreadable reply falls through to the next airport.
                    if (hit != null) break;
                    try
                    {
                        HttpResponseMessage resp = await Http.GetAsync($"api/Navaid/resolve?ident={Uri.EscapeDataString(ident)}&nearIcao={Uri.EscapeDataString(near)}");
                        if (resp.IsSuccessStatusCode)
                        {
                            // The "data" field is read as one comma-separated string, with
                            // latitude and longitude in fields 1 and 2. Fewer than three fields,
                            // or numbers that don't parse, leave hit null.
                            string[] f = (JObject.Parse(await resp.Content.ReadAsStringAsync())["data"]?.ToString() ?? "").Split(',');
                            if (f.Length >= 3 && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lng))
                                hit = new UnfoldedPointDto { Layer = "fp", Ident = ident, Lat = lat, Lon = lng, Tag = "fp_route_" + ident };
                        }
                    }
                    catch (Exception ex) { Console.WriteLine($"[MakePlan] {ident} near {near}: {ex.Message}"); }
                }
                if (hit == null)
                    missing.Add(ident);
                else
                    points2.Add(hit);
            }
            // A single missing ident stops the run before the map, PlaceMarkState or the PLN are
            // touched; the warning lists every missing ident at once.
            if (missing.Count > 0)
            {
                Snackbar.Add($"Not found near {arr} or {dep}: {string.Join(", ", missing)}. " +
                             $"The plan was not changed{(savePln ? " and no PLN saved" : "")}.", Severity.Warning);
                Console.WriteLine($"[MakePlan] not found: {string.Join(" ", missing)} (searched {loaded} procedures of {arr}, then navaids/fixes)");
                return;
            }

            // departure and arrival airport
            AirportLocationInfo? depInfo, arrInfo;
            // If either request throws, both are set to null, so a failed fetch gets the same
            // warning as an empty reply.
            try
            {
                depInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{dep}");
                arrInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{arr}");
            }
            catch { arrInfo = depInfo = null; }
            if (depInfo == null || arrInfo == null)
            {
                Snackbar.Add($"Could not fetch the coordinates of {dep}/{arr}.", Severity.Warning);
                return;
            }

            // altitude constraints: every point of a STAR or approach leg (not the generic FP fixes)
            Dictionary<UnfoldedPointDto, AltitudeConstraintInfo> cons = new();
            // Points are grouped by procedure and transition, so one constraint request covers
            // each leg. SID and navaid points get no constraint. Each constraint is stored against
            // the point object itself.
            foreach (var g in points2.Where(p => p.Layer is "star" or "iap").GroupBy(p => (p.Proc, p.Transition)))
            {
                Dictionary<string, AltitudeConstraintInfo> ac = await GetAltitudeDescriptionsAsync(arr, g.Select(p => p.Ident).Distinct().ToList(), g.Key.Proc, g.Key.Transition);
                foreach (UnfoldedPointDto pt in g)
                    if (ac.TryGetValue(pt.Ident, out AltitudeConstraintInfo? c))
                        cons[pt] = c;
            }

            // The departure mark has ordem 0, and every later mark takes marks.Count, so ordem
            // always equals the mark's position in the list.
            List<PlaceMark> marks = new List<PlaceMark> { new PlaceMark
                { Name = dep, Latitude = depInfo.Latitude, Longitude = depInfo.Longitude, Altitude = 0, ordem = 0, origem = "astar_dep", tipo = "dep", Runway = flightPlanDepRunway } };
            List<(UnfoldedPointDto pt, string label)> badges = new List<(UnfoldedPointDto, string)>();
            foreach (UnfoldedPointDto p in points2)
            {
                cons.TryGetValue(p, out AltitudeConstraintInfo? c);
                PlaceMark pm = new PlaceMark
                {
                    Name = p.Ident, Latitude = p.Lat, Longitude = p.Lon, Altitude = p.Altitude, ordem = marks.Count,
                    origem = p.Layer is "star" or "iap" or "sid" ? p.Layer : "fp", tipo = ""
                };
                // a point without altitude takes the altitude of the point before it
                if (pm.Altitude <= 0 && marks.Count > 1 && marks[^1].Altitude > 0)
                {
                    pm.Altitude = marks[^1].Altitude;
                    Console.WriteLine($"[MakePlan] {p.Ident}: no altitude, {pm.Altitude:0} ft from {marks[^1].Name}");
                }
                // Constraint fields are copied only when a constraint was found; a null Symbol
                // becomes an empty description.
                if (c != null)
                {
                    pm.AltitudeDescription = c.Symbol ?? "";
                    pm.RestrictionType = c.RestrictionType;
                    pm.MinAltitude = c.MinAltitude;
                    pm.MaxAltitude = c.MaxAltitude;
                    pm.GlideSlopeAltitude = c.GlideSlopeAltitude;
                }
                marks.Add(pm);
                // The badge label uses the point's own altitude, not the carried-forward value in
                // the mark.
                badges.Add((p, BuildAltitudeBadgeLabel(p.Ident, p.Altitude, c)));
            }

            // the chart's circling minimum of the chosen approach is the floor for the approach points;
            // read from the plate of the arrival airport in the Moving Map (none = no floor)
            if (string.Equals(FlightPlanState.ChartMinimumsIcao, arr, StringComparison.OrdinalIgnoreCase)
                && selectedAppProc.Length > 0
                && ChartMinimums.Pick(FlightPlanState.ChartMinimumsJson, selectedAppProc, 'C') is { } mda)
            {
                // The floor applies only when the plate read is for this arrival, an approach is
                // chosen, and Pick finds a value for it. Approach marks with a positive altitude
                // below the minimum are raised to its ceiling, e.g. 1200 ft with a minimum of
                // 1340.5 becomes 1341 ft. Marks at 0 are left alone.
                foreach (PlaceMark fix in marks.Where(m => m.origem == "iap" && m.Altitude > 0 && m.Altitude < mda.Minimum))
                {
                    Console.WriteLine($"[MakePlan] {fix.Name}: {fix.Altitude:0} ft below the chart's {mda.Label} - {mda.Minimum:0} ft in the plan");
                    fix.Altitude = (int)Math.Ceiling(mda.Minimum);
                }
            }
            else if (selectedAppProc.Length > 0)
                Console.WriteLine($"[MakePlan] MDA floor not applied: no plate of {arr} read in the Moving Map ({FlightPlanState.ChartMinimumsIcao}), or not an MDA approach");
            // The arrival mark is added after the floor, so it keeps altitude 0. It carries the
            // runway taken from the route line or from the field.
            marks.Add(new PlaceMark
            {
                Name = arr, Latitude = arrInfo.Latitude, Longitude = arrInfo.Longitude, Altitude = 0,
                ordem = marks.Count, origem = "astar_arr", tipo = "arr", Runway = arrRunway
            });
            // Each mark's distance is the Haversine distance from the mark before it; the
            // departure mark keeps its default.
            for (int i = 1; i < marks.Count; i++)
                marks[i].distance = UtilsSvc.Haversine(marks[i - 1].Latitude, marks[i - 1].Longitude, marks[i].Latitude, marks[i].Longitude);

            // map: clear the earlier routes, then a badge per point and the route line
            try
            {
                // Earlier routes and pins are removed by tag prefix before drawing. If any interop
                // call throws, the rest of the drawing is skipped and only logged, but the plan
                // state below is still replaced.
                await JS.InvokeVoidAsync("deletePolylinesPrefix", "simbrief_route");
                await JS.InvokeVoidAsync("deletePolylinesPrefix", "ifr_route");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "simbrief");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "ifrroute");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "fp_");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_");
                foreach ((UnfoldedPointDto pt, string label) in badges)
                    await JS.InvokeVoidAsync("drawWaypointBadge", label, pt.Lat, pt.Lon, "#FFD700", pt.Layer, pt.Ident, pt.Tag, "#000000");
                // From the plan box the line starts at the departure airport; from a typed line it
                // starts at the first point. Fewer than two positions draw no line.
                List<PolylineLocation> track = marks.Skip(fromFlightPlanBox ? 0 : 1)
                                                                .Select(m => new PolylineLocation(m.Latitude, m.Longitude)).ToList();
               if (track.Count >= 2)
                    await NovaPolylineLocs(track, "ifr_route_plan", "#FF00FF", 4, false, "ifrroute");
            }
            catch (Exception ex) { Console.WriteLine("[MakePlan] map update: " + ex.Message); }

            // from the plan box the aircraft starts en route to the first point
            PlaceMarkState.StartAtInFlight = fromFlightPlanBox && points2.Count > 0 ? points2[0].Ident : "";
            PlaceMarkState.SetPlaceMarks(marks);
            _lastRouteSource = "Route";
            await RefreshApproachSymbolsAsync();
            Console.WriteLine($"[MakePlan] {dep} -> {string.Join(" ", badges.Select(b => b.label))} -> {arr} {arrRunway}: {points2.Count} points, {cons.Count} with a restriction");
            Snackbar.Add($"Plan now {string.Join(" ", points2.Select(p => p.Ident))} {arr}{(arrRunway.Length > 0 ? " " + arrRunway : "")}: " +
                "the Moving Map follows it from the leg the aircraft is on.", Severity.Success);
            if (savePln)
            {
                // The PLN is saved only after the plan has been replaced, and a save failure is
                // reported without undoing the plan.
                try { await SaveSimbriefFlightPlan(false); }
                catch (Exception ex) { Snackbar.Add("The PLN was not saved: " + ex.Message, Severity.Error); }
            }
        }

        /// <summary>One procedure's points from the server: STAR via PROC, IAP via IAP/route (whole procedure when
        /// no transition is given). Altitudes given as FLnnn are turned into feet.</summary>
        private async Task<List<UnfoldedPointDto>> FetchProcedurePointsAsync(string icao, string layer, string proc, string transition)
        {
            string url;
            if (layer == "star")
            {
                // The arrival runway field comes first; otherwise a transition that starts with
                // "RW" is sent as the runway. With neither, no runway query is added.
                string runway = !string.IsNullOrWhiteSpace(flightPlanArrRunway) ? flightPlanArrRunway
                                : transition.StartsWith("RW", StringComparison.OrdinalIgnoreCase) ? transition : "";
                // An empty STAR transition is sent as AllApproaches in the path.
                url = $"api/PROC/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}/{Uri.EscapeDataString(transition.Length > 0 ? transition : AllApproaches)}"
                      + (runway.Length > 0 ? $"?runway={Uri.EscapeDataString(runway)}" : "");
            }
            else
                url = transition.Length > 0
                      ? $"api/IAP/route/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}/{Uri.EscapeDataString(transition)}"
                      : $"api/IAP/route-ext/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}";

            List<UnfoldedPointDto> points = new List<UnfoldedPointDto>();
            try
            {
                // Any request or JSON failure is logged and leaves the list empty, and a null
                // reply or null Data loops over nothing.
                CsvListResponse? resp = await Http.GetFromJsonAsync<CsvListResponse>(url);
                foreach (string line in resp?.Data ?? new List<string>())
                {
                    string[] f = line.Split(',');
                    // Lines with fewer than four fields, a blank ident, or coordinates that don't
                    // parse with invariant culture are skipped.
                    if (f.Length < 4 || string.IsNullOrWhiteSpace(f[0])) continue;
                    if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double la)
                        || !double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lo)) continue;

                    string alt = f[3].Trim().ToUpperInvariant();
                    // Example: "FL120" gives 12000 ft, "3500" gives 3500 and "3500.6" rounds to
                    // 3501. Empty text, or text that parses neither way, gives 0, which the
                    // carry-forward above later fills in.
                    int feet = alt.StartsWith("FL") && int.TryParse(alt.Substring(2), out int fl) ? fl * 100
                               : (double.TryParse(alt, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? (int)Math.Round(v) : 0);
                    string ident = f[0].Trim().ToUpperInvariant();
                    // Consecutive repeats of the same ident are collapsed into the first one,
                    // keeping its coordinates and altitude; repeats that are not next to each
                    // other are kept.
                    if (points.Count > 0 && points[^1].Ident == ident) continue;

                    points.Add(new UnfoldedPointDto { Layer = layer, Ident = ident, Lat = la, Lon = lo, Altitude = feet,
                                                      Proc = proc, Transition = transition,
                                                      Tag = $"polywp_{layer}_{proc}:{transition}_{ident}" });
                }
            }
            catch (Exception ex) { Console.WriteLine($"[UseAsArrival] {url}: {ex.Message}"); }
            // The caller appends this list to its loaded procedure points, so an empty list just
            // moves the search on to the next source.
            return points;
        }
    }
}
