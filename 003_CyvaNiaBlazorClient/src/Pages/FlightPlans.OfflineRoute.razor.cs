/*
 * Builds one flight plan between the entered departure and arrival airports. It posts a request to
 * the server's airway route search, draws the searched box, the airway corridor and the route on
 * the map through JavaScript interop, and then rebuilds the generated legs of the shared
 * PlaceMarkState list. The rebuilt list runs departure airport, SID fixes, en-route fixes, STAR
 * and runway-transition fixes, approach fixes, then arrival airport. Altitude constraints and a
 * vertical profile are applied to the plan before listeners are notified, and the plan is then
 * saved and winds are computed. Each expected failure reports through a snackbar and returns
 * early; place marks are only replaced once the search has returned an ok route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        // ---------------------------
        // GenerateOfflineRouteAsync — A* offline routing via brilaRen RouteGen
        // ---------------------------
        private async Task GenerateOfflineRouteAsync()
        {
            // The click is recorded before any validation, so attempts with empty airport fields
            // are recorded too.
            await RecordFlightPlansDemoAsync("GenerateOfflineRoute", "Generate route", "Click", $"{DepartureIcao}/{ArrivalIcao}");
            Console.WriteLine($"[GenerateOfflineRoute] CLICKED dep='{DepartureIcao}' arr='{ArrivalIcao}'");
            try
            {
                // Both ICAOs are required because the airport coordinates fetched next are the
                // fallback endpoints and the coordinates sent in the request.
                if (string.IsNullOrWhiteSpace(DepartureIcao) || string.IsNullOrWhiteSpace(ArrivalIcao))
                {
                    Console.WriteLine("[GenerateOfflineRoute] missing ICAOs");
                    Snackbar.Add("Please enter departure and arrival airports first", Severity.Warning);
                    return;
                }

                // Coords for both airports — the node ids are ICAO, so the endpoints snap to
                // the airport nodes inside the route.
                var depInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{DepartureIcao.Trim().ToUpperInvariant()}");
                // Both lookups use the trimmed, upper-cased ICAO. GetFromJsonAsync throws on a
                // non-success status, so a failed lookup reaches the outer catch; this null check
                // only covers a null body.
                var arrInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{ArrivalIcao.Trim().ToUpperInvariant()}");
                if (depInfo == null || arrInfo == null)
                {
                    Snackbar.Add($"Could not fetch airport coords for {DepartureIcao}/{ArrivalIcao}", Severity.Warning);
                    return;
                }

                // The procedure course must be connected to the route: every SID exit and STAR
                // entry fix is a graph node, and the route runs from one to the other. The exit
                // and the entry are optional by nature — a cruise sits between them.
                var sidExit = GetSidExitFix();
                // Either fix may be null. The route then starts or ends at the airport coordinates
                // instead.
                var starEntry = GetStarEntryFix();
                // usingStar is captured before starEntry may be replaced by an approach entry.
                // Later steps use it to tell a real STAR end from an approach end: the reminder
                // messages, the STAR waypoint lists and the route string.
                bool usingStar = starEntry != null;

                // No STAR accepts the approach instead: its entry fix becomes the end of the
                // en-route part.
                if (!usingStar && !string.IsNullOrWhiteSpace(selectedAppProc))
                {
                    // This runs only when no STAR entry exists and an approach is selected. An
                    // unresolved approach entry aborts generation rather than silently falling
                    // back to the airport.
                    starEntry = await GetDirectApproachEntryFixAsync();
                    if (starEntry == null)
                    {
                        Snackbar.Add($"Could not resolve the entry of approach {selectedAppProc}.", Severity.Warning);
                        return;
                    }
                }

                // The explicit legs: airport ? SID exit ? [en-route] ? STAR entry ? airport.
                // Sent loose to the server (which runs the airway search) and connected
                // afterwards.
                var routeStart = new RouteWaypoint
                {
                    Ident = sidExit?.Name ?? DepartureIcao,
                    Lat = sidExit?.Latitude ?? depInfo.Latitude,
                    Lon = sidExit?.Longitude ?? depInfo.Longitude
                };
                // Each endpoint takes the procedure fix's name and position when there is one,
                // otherwise the airport ICAO and its coordinates. These are the legs later handed
                // to RouteGenEndpoints.Connect.
                var routeEnd = new RouteWaypoint
                {
                    Ident = starEntry?.Name ?? ArrivalIcao,
                    Lat = starEntry?.Latitude ?? arrInfo.Latitude,
                    Lon = starEntry?.Longitude ?? arrInfo.Longitude
                };

                // Talk back only about the pieces actually left dangling — a route without a
                // procedure is a normal point-to-point, not an error.
                var dangling = new List<string>();
                // Reminders are only produced when the airport actually has procedures to pick.
                // With no SID or STAR names loaded, a plain airport-to-airport route gives no
                // warning.
                if (sidExit == null && SidProcNames.Count > 0)
                    dangling.Add(string.IsNullOrEmpty(selectedSidProc)
                        ? "pick a SID and its transition to start at the SID exit"
                        : $"pick a transition for SID {selectedSidProc} to start at its exit");
                // The else branch covers a STAR whose entry fix resolved even though no transition
                // is selected. When the end comes from an approach, usingStar is false and neither
                // message is added.
                if (starEntry == null && StarProcNames.Count > 0)
                    dangling.Add("pick a STAR and its transition to end at the STAR entry");
                else if (usingStar && string.IsNullOrEmpty(selectedStarTransit))
                    dangling.Add($"pick a transition for STAR {selectedStarProc}");
                // The reminder stays visible for 10000 ms so the longer combined message can be
                // read.
                if (dangling.Count > 0)
                    Snackbar.Add(
                        $"Route from {routeStart.Ident} to {routeEnd.Ident}. To connect it to the procedures, " +
                        $"{string.Join("; ", dangling)}.",
                        Severity.Warning,
                        o => o.VisibleStateDuration = 10000);

                Console.WriteLine($"[GenerateOfflineRoute] {routeStart.Ident} -> {routeEnd.Ident}");
                Snackbar.Add($"Generating route {routeStart.Ident} ? {routeEnd.Ident}...", Severity.Info);

                // Missing procedure fixes are sent as an empty ident with 0/0 coordinates. The
                // cruise flight level is clamped to 10–600 and multiplied by 100, so FL350 gives
                // 35000 ft, FL5 gives 1000 and FL700 gives 60000. Box margin and snap radius are
                // fixed for every request.
                var req = new RouteGenRequest
                {
                    DepLat = depInfo.Latitude,
                    DepLon = depInfo.Longitude,
                    ArrLat = arrInfo.Latitude,
                    ArrLon = arrInfo.Longitude,
                    SidExitIdent = sidExit?.Name ?? "",
                    SidExitLat = sidExit?.Latitude ?? 0,
                    SidExitLon = sidExit?.Longitude ?? 0,
                    StarEntryIdent = starEntry?.Name ?? "",
                    StarEntryLat = starEntry?.Latitude ?? 0,
                    StarEntryLon = starEntry?.Longitude ?? 0,
                    CruiseFt = Math.Clamp(genRouteCruiseFl, 10, 600) * 100,
                    BoxMarginDeg = 2.0,
                    SnapRadiusNm = 80.0,
                    // The conventional toggle decides which VOR nodes are routable.
                    ConventionalOnly = ConventionalFilter.ConventionalOnly
                };

                // The stopwatch times only the POST round trip, for the console log.
                var sw = Stopwatch.StartNew();
                Console.WriteLine("[GenerateOfflineRoute] POST → api/RouteGen/find …");
                // The request is serialized as JSON. A non-success status does not throw here, so
                // it is checked explicitly below.
                var resp = await Http.PostAsJsonAsync("api/RouteGen/find", req);
                Console.WriteLine($"[GenerateOfflineRoute] POST returned status={(int)resp.StatusCode} after {sw.ElapsedMilliseconds}ms");
                // On a server error the body is logged to the console and only the status code is
                // shown to the user. The map and plan are left as they were.
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GenerateOfflineRoute] error body: {body}");
                    Snackbar.Add($"Server error: {(int)resp.StatusCode}", Severity.Error);
                    return;
                }
                // The result can be null when the body is JSON null. The logging and corridor
                // steps below use null-conditional access for that reason.
                var result = await resp.Content.ReadFromJsonAsync<RouteGenResponse>();
                Console.WriteLine($"[GenerateOfflineRoute] status={result?.Status} waypoints={result?.Waypoints?.Count} edges={result?.EdgesLoaded} nodes={result?.NodesVisited} ms={result?.ElapsedMs} error='{result?.Error}'");

                // The planar bbox actually searched, drawn as the route box — so the
                // corridor is visible next to the plan.
                if (result?.CorridorCorners != null && result.CorridorCorners.Count >= 4)
                {
                    // Corners are mapped to lat/lng objects for the map script. The first corner
                    // is appended again to close the outline, so four corners give five points.
                    // The old box is removed first so repeated generations do not stack outlines.
                    var corridor = result.CorridorCorners.Select(c => new { lat = c.Lat, lng = c.Lon }).ToList();
                    corridor.Add(corridor[0]);
                    await JS.InvokeVoidAsync("removePolyline", "enroute_bbox");
                    await JS.InvokeVoidAsync("drawNamedPolyline", "enroute_bbox", corridor, "#FFFF00", 2, true, 0.7, "enroute_bbox");
                    Console.WriteLine($"[GenerateOfflineRoute] corridor: {string.Join(" | ", result.CorridorCorners.Select(c => $"({c.Lat:F2},{c.Lon:F2})"))}");
                }

                // Airway-network corridor, drawn segment by segment.
                var airwaySegs = (result?.CorridorAirways ?? new List<AirwaySegment>())
                    .Select(a => new
                    {
                        awy = a.Airway,
                        fromLat = a.FromLat,
                        fromLon = a.FromLon,
                        toLat = a.ToLat,
                        toLon = a.ToLon
                    }).ToList();
                // This is called with an empty list when the response carries no airways.
                await JS.InvokeVoidAsync("drawAirwayCorridorSegments", airwaySegs);
                Console.WriteLine($"[GenerateOfflineRoute] corridor airway segments: {airwaySegs.Count}");

                // The corridor drawings above happen before this check, so a failed search still
                // shows the area and airways that were searched.
                if (result == null || result.Status != "ok" || result.Waypoints.Count == 0)
                {
                    Snackbar.Add($"Route not found: {result?.Error ?? "no response"}", Severity.Warning);
                    return;
                }

                // Connect the result to the explicit start and end legs.
                RouteGenEndpoints.Connect(result, routeStart, routeEnd);

                // A procedure name is passed only when its fix was actually used. A route ending
                // at an approach entry passes null for the STAR.
                _geoRefLocalities = RouteString.Build(result.Waypoints, DepartureIcao, ArrivalIcao,
                    sidExit != null ? selectedSidProc : null, usingStar ? selectedStarProc : null);

                // Route polyline — magenta, labelled per waypoint with the airway it is flown on.
                var locations = result.Waypoints.Select(w => new { lat = w.Lat, lng = w.Lon }).ToList();
                // The previous route line and its waypoint labels are removed by layer name before
                // redrawing, so only one generated route is shown.
                await JS.InvokeVoidAsync("removePolyline", "enroute_astar");
                await JS.InvokeVoidAsync("removeWaypointsByLayer", "enroute_astar");
                await JS.InvokeVoidAsync("drawNamedPolyline", "enroute_astar", locations, "#FF00FF", 3, false, 0.85, "enroute_astar");
                foreach (var w in result.Waypoints)
                {
                    // A waypoint flown on an airway gets a two-line label, the ident above the
                    // airway name in brackets. Direct legs show the ident alone.
                    var label = string.IsNullOrEmpty(w.Airway) ? w.Ident : $"{w.Ident}\n({w.Airway})";
                    await JS.InvokeVoidAsync("drawWaypointLabel", w.Ident, w.Lat, w.Lon, "#FF00FF", "enroute_astar", label, "enroute_astar", "#ffffff", 2, 14);
                }

                // === Build ONE flight plan: airport ? SID ? en-route ? STAR ? airport ===
                var sidWpNames = string.IsNullOrEmpty(selectedSidProc) ? new List<string>()
                    : _sidTransitions.Where(t => string.Equals(t.Proc, selectedSidProc, StringComparison.OrdinalIgnoreCase))
                                   .Where(t => string.IsNullOrEmpty(selectedSidTransit) || string.Equals(t.MyTransition, selectedSidTransit, StringComparison.OrdinalIgnoreCase))
                                   .OrderBy(t => t.SequenceNumber).Select(t => t.Waypoint)
                                   .Where(w => !string.IsNullOrEmpty(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // SID names come from the selected SID's rows in sequence order, narrowed to the
                // chosen transition only when one is selected. The STAR list needs a real STAR
                // plus a chosen transition, otherwise it is empty. Blank and repeated names are
                // dropped case-insensitively, keeping the first occurrence.
                var starWpNames = !usingStar || string.IsNullOrEmpty(selectedStarProc) || string.IsNullOrEmpty(selectedStarTransit) ? new List<string>()
                    : _starTransitions.Where(t => string.Equals(t.Proc, selectedStarProc, StringComparison.OrdinalIgnoreCase))
                                    .Where(t => string.Equals(t.MyTransition, selectedStarTransit, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(t => t.SequenceNumber).Select(t => t.Waypoint)
                                    .Where(w => !string.IsNullOrEmpty(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Which runway the STAR arrives by: the user's override if set, else the setup's
                // arrival runway. Left empty when unknown, and then no runway transition is fetched.
                string starRunway = !flightPlanArrRunway.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase)
                    ? flightPlanArrRunway : (SetupSvc?.SelectedArrivalRunway ?? "");
                // STAR runway-transition waypoints that are not already on the STAR transition,
                // in the order served, each with its coordinates and altitude.
                var starRwyWpNames = new List<string>();
                // Keyed case-insensitively to match the other coordinate maps consulted while
                // building the plan.
                var starRwyCoordMap = new Dictionary<string, (double lat, double lon, int altitude)>(StringComparer.OrdinalIgnoreCase);
                // Runway transition fixes are fetched only for a real STAR with a known runway. A
                // failure is logged and the plan is built without them.
                if (usingStar && !string.IsNullOrEmpty(selectedStarProc) && !string.IsNullOrEmpty(starRunway))
                {
                    try
                    {
                        var starRw = await Http.GetFromJsonAsync<STARDetailsResponse>(
                            $"api/PROC/{ArrivalIcao}/{selectedStarProc}/{starRunway}");
                        if (starRw?.Data != null)
                        {
                            foreach (var row in starRw.Data)
                            {
                                // Each row is comma-separated: name, latitude, longitude, optional
                                // altitude, optional leg marker. Rows with fewer than three
                                // columns or an empty name are skipped.
                                var cols = row.Split(',');
                                if (cols.Length < 3 || string.IsNullOrEmpty(cols[0])) continue;
                                // When a fifth column exists, only rows whose value starts with RW
                                // are kept. Rows without it are kept.
                                if (cols.Length > 4 && !cols[4].Trim().StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
                                var nm = cols[0].Trim();
                                // Fixes already on the STAR transition are skipped, so only the
                                // runway-specific continuation is added.
                                if (starWpNames.Contains(nm, StringComparer.OrdinalIgnoreCase)) continue;
                                if (!double.TryParse(cols[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double lat) ||
                                    !double.TryParse(cols[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double lon)) continue;
                                int alt = 0;
                                // A missing or unparseable altitude stays 0. A value such as
                                // 4999.6 rounds to 5000.
                                if (cols.Length > 3 && double.TryParse(cols[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double altD)) alt = (int)Math.Round(altD);
                                // The first occurrence of a name wins, which keeps the order in
                                // which the rows are served.
                                if (!starRwyWpNames.Contains(nm, StringComparer.OrdinalIgnoreCase))
                                {
                                    starRwyWpNames.Add(nm);
                                    starRwyCoordMap[nm] = (lat, lon, alt);
                                }
                            }
                        }
                    }
                    catch (Exception exS) { Console.WriteLine($"[GenRoute] STAR runway transition fetch failed: {exS.Message}"); }
                }
                // The chain is the SID names, the connected route idents, the STAR transition
                // names and the runway transition names, in that order.
                var presentIdents = new List<string>();
                presentIdents.AddRange(sidWpNames);
                presentIdents.AddRange(result.Waypoints.Select(w => w.Ident));
                presentIdents.AddRange(starWpNames);
                presentIdents.AddRange(starRwyWpNames);
                var planChain = new List<string>();
                // Only adjacent repeats are collapsed. If the SID ends at a fix and the route
                // starts at the same fix, it appears once. A fix repeated further apart stays
                // twice.
                foreach (var it in presentIdents)
                    if (planChain.Count == 0 || !string.Equals(planChain[planChain.Count - 1], it, StringComparison.OrdinalIgnoreCase)) planChain.Add(it);
                // The airports are trimmed from the chain ends because they are added separately
                // as the dep and arr marks.
                if (planChain.Count > 0 && string.Equals(planChain[0], DepartureIcao, StringComparison.OrdinalIgnoreCase)) planChain.RemoveAt(0);
                if (planChain.Count > 0 && string.Equals(planChain[planChain.Count - 1], ArrivalIcao, StringComparison.OrdinalIgnoreCase)) planChain.RemoveAt(planChain.Count - 1);

                // Coordinates come from every transition of the selected SID, not only the chosen
                // one. Rows with latitude 0 are excluded. A waypoint listed in several rows takes
                // the row with the highest altitude.
                var sidCoordMap = _sidTransitions
                    .Where(t => string.Equals(t.Proc, selectedSidProc, StringComparison.OrdinalIgnoreCase) && t.Latitude != 0)
                    .GroupBy(t => t.Waypoint, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Altitude).First(), StringComparer.OrdinalIgnoreCase);
                var starCoordMap = _starTransitions
                    .Where(t => string.Equals(t.Proc, selectedStarProc, StringComparison.OrdinalIgnoreCase) && t.Latitude != 0)
                    .GroupBy(t => t.Waypoint, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Altitude).First(), StringComparer.OrdinalIgnoreCase);
                // En-route coordinates use the first waypoint with each ident. Route waypoints
                // carry no altitude, so en-route marks get 0 here.
                var enrouteCoordMap = result.Waypoints
                    .GroupBy(w => w.Ident, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Adopt-or-clear: drop whatever earlier generated legs left in the plan.
                PlaceMarkState.PlaceMarks.RemoveAll(p =>
                    p.origem is "astar" or "enroute" or "astar_dep" or "astar_arr" or "sid" or "iap" or "star");
                // ord gives each mark added below a strictly increasing ordem. The profile later
                // sorts by ordem, so this sequence sets the flying order.
                int ord = 0;
                PlaceMarkState.PlaceMarks.Add(new PlaceMark
                {
                    Name = DepartureIcao,
                    Latitude = depInfo.Latitude,
                    Longitude = depInfo.Longitude,
                    Altitude = 0,
                    ordem = ord++,
                    origem = "astar_dep",
                    tipo = "dep",
                    Runway = flightPlanDepRunway
                });
                // Each ident is looked up in the SID map, then the en-route map, then the STAR
                // map, then the runway transition map. The first hit decides both coordinates and
                // origem, so a fix shared by the SID and the route is tagged sid.
                foreach (var ident in planChain)
                {
                    double lat = 0, lon = 0; int alt = 0;
                    string origem = "astar";
                    if (sidCoordMap.TryGetValue(ident, out var st)) { lat = st.Latitude; lon = st.Longitude; alt = st.Altitude; origem = "sid"; }
                    else if (enrouteCoordMap.TryGetValue(ident, out var er)) { lat = er.Lat; lon = er.Lon; origem = "astar"; }
                    else if (starCoordMap.TryGetValue(ident, out var stv)) { lat = stv.Latitude; lon = stv.Longitude; alt = stv.Altitude; origem = "star"; }
                    else if (starRwyCoordMap.TryGetValue(ident, out var rw)) { lat = rw.lat; lon = rw.lon; alt = rw.altitude; origem = "star"; }
                    // Idents found in none of the maps keep 0/0 and are left off the plan.
                    if (lat != 0 || lon != 0)
                        PlaceMarkState.PlaceMarks.Add(new PlaceMark { Name = ident, Latitude = lat, Longitude = lon, Altitude = alt, ordem = ord++, origem = origem });
                }

                // The selected IAP's fixes, each carrying its altitude for the profile. They go
                // straight on the plan so "Fly to the first waypoint" includes them.
                if (!string.IsNullOrWhiteSpace(selectedAppProc))
                {
                    try
                    {
                        // Approach fixes are appended after the chain, each with its Mda rounded
                        // into Altitude.
                        foreach (var f in await RouteGenEndpoints.GetApproachFixesAsync(Http, ArrivalIcao, selectedAppProc, selectedIacTransit))
                        {
                            // A fix already on the plan as a SID, route, STAR or approach mark,
                            // matched by name ignoring case, is not added again. Only the
                            // approach's new fixes extend the plan.
                            if (PlaceMarkState.PlaceMarks.Any(p => p.origem is "sid" or "astar" or "star" or "iap"
                                && string.Equals(p.Name, f.Name, StringComparison.OrdinalIgnoreCase))) continue;
                            PlaceMarkState.PlaceMarks.Add(new PlaceMark
                            {
                                Name = f.Name, Latitude = f.Lat, Longitude = f.Lon, Altitude = (int)Math.Round(f.Mda),
                                ordem = ord++, origem = "iap"
                            });
                        }
                    }
                    catch (Exception exI) { Console.WriteLine($"[GenRoute] approach fixes fetch failed: {exI.Message}"); }
                }

                // The arrival uses ord without incrementing it, so it is always ordered last.
                PlaceMarkState.PlaceMarks.Add(new PlaceMark
                {
                    Name = ArrivalIcao,
                    Latitude = arrInfo.Latitude,
                    Longitude = arrInfo.Longitude,
                    Altitude = 0,
                    ordem = ord,
                    origem = "astar_arr",
                    tipo = "arr"
                });

                // The trajectory profile over the full plan: SID + en-route + STAR + approach.
                var planMarks = PlaceMarkState.PlaceMarks
                    .Where(p => p.origem is "astar_dep" or "sid" or "astar" or "star" or "iap" or "astar_arr")
                    .OrderBy(p => p.ordem).ToList();

                // Altitude constraints for the STAR and approach fixes of the plan.
                try
                {
                    // Only STAR and approach marks are looked up. SID and en-route marks keep no
                    // constraint fields from this step.
                    var planIdents = planMarks.Where(p => p.origem is "star" or "iap").Select(p => p.Name).ToList();
                    if (planIdents.Count > 0)
                    {
                        // The other selectors are passed as null and the lookup is by fix name at
                        // the arrival airport. A failure is only logged, and the plan keeps its
                        // altitudes.
                        var info = await GetAltitudeDescriptionsAsync(ArrivalIcao, planIdents, null, null, null);
                        foreach (var p in planMarks.Where(p => p.origem is "star" or "iap"))
                        {
                            // Fixes missing from the result, or with a null entry, keep their
                            // existing constraint fields.
                            if (!info.TryGetValue(p.Name, out var it) || it == null) continue;
                            p.AltitudeDescription = it.Symbol ?? "";
                            p.RestrictionType = it.RestrictionType;
                            p.MinAltitude = it.MinAltitude;
                            p.MaxAltitude = it.MaxAltitude;
                            p.GlideSlopeAltitude = it.GlideSlopeAltitude;
                        }
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[GenRoute] altitude descriptions failed: {ex.Message}"); }

                // The same clamped cruise altitude as in the request is passed on.
                RouteProfile.Apply(planMarks, cruiseFt: Math.Clamp(genRouteCruiseFl, 10, 600) * 100);

                // Listeners are notified once, after every place mark change and the profile have
                // been applied.
                PlaceMarkState.NotifyChanged();

                // Marks the current plan as generated by this search.
                _lastRouteSource = "A-Star";
                // The summary reports the connected waypoint count together with the distance and
                // search statistics taken from the server response.
                Snackbar.Add($"Route: {result.Waypoints.Count} WPs, {result.TotalDistanceNm:F0} NM " +
                             $"({result.EdgesLoaded} edges, {result.NodesVisited} nodes, {result.ElapsedMs} ms)",
                             Severity.Success);

                // === 4 — Persist the A* plan to SimBrief slot ===
                await SaveSimbriefFlightPlan();

                // === 5 — Now that the route is known, compute & load winds along it ===
                ComputeAndShowWindsAsync(result.Waypoints);
            }
            catch (Exception ex)
            {
                // Exceptions not handled by the inner try blocks land here, such as from the
                // airport lookups, the POST, the JSON reads, the map calls or saving. They are
                // logged and shown without being rethrown.
                Console.WriteLine($"[GenerateOfflineRoute] {ex.Message}");
                Snackbar.Add("Route generation failed: " + ex.Message, Severity.Error);
            }
        }
    }
}
