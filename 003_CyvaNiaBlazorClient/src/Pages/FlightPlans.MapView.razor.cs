using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNiaBlazorClient.Services;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : IAsyncDisposable
    {
        // ─── Map rendering ───────────────────────────────────────
        // Produces extra flight-plan points that round every interior corner
        // of the route so the drawn ribbon follows an arc instead of a sharp
        // vertex.
        //
        // For every interior vertex prev->corner->next, a fly-by arc is
        // generated and inserted in place of the corner. Turns above 135° are
        // drawn as a hairpin lobe instead; if that yields nothing, the fly-by
        // arc is tried, and if that yields nothing too, the corner is kept.
        //
        // Altitude of the corner is copied onto every generated arc point so
        // the altitude-based colouring keeps working.
        private static List<Location> SuavizaRotaFlyBy(
            List<Location> rota,
            double raioNM = 1.5,
            int segmentos = 12,
            double minLegNM = 0.5)
        {
            // Approx great-circle distance in NM (spherical, 2R = 6880.13 NM).
            double DistNM(Location o, Location p)
            {
                double dLat = (p.Latitude  - o.Latitude )  * Math.PI / 180.0;
                double dLon = (p.Longitude - o.Longitude) * Math.PI / 180.0;
                double φ1 = o.Latitude * Math.PI / 180.0;
                double φ2 = p.Latitude * Math.PI / 180.0;
                var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                      + Math.Cos(φ1) * Math.Cos(φ2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
                // Haversine: 2R·asin(√a) with R ≈ 3440.065 NM. Clamping √a to 1 keeps Asin defined
                // when rounding pushes it just above 1 for near-antipodal points.
                return 6880.13 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
            }

            // Approximates the heading change at corner `b`. Uses an
            // equirectangular local plane scaled by cos(latitude).
            double ViragemGraus(Location a, Location b, Location c)
            {
                double cosLat = Math.Cos(b.Latitude * Math.PI / 180.0);
                double v1x = (b.Longitude - a.Longitude) * cosLat;
                double v1y =  b.Latitude  - a.Latitude;
                double v2x = (c.Longitude - b.Longitude) * cosLat;
                double v2y =  c.Latitude  - b.Latitude;
                double cross = v1x * v2y - v1y * v2x;
                double dot   = v1x * v2x + v1y * v2y;
                // Atan2(cross, dot) gives the signed angle between the two legs in (-180°, 180°];
                // Abs drops the turn direction. A straight continuation gives 0°, and a full
                // reversal gives 180°.
                return Math.Abs(Math.Atan2(cross, dot)) * 180.0 / Math.PI;
            }

            // Fewer than three points means no interior corner, so the input list itself is
            // returned unchanged. A null route becomes an empty list, so callers never see null.
            if (rota == null || rota.Count < 3) return rota ?? new();

            var fplgen = new FlightPathGenerator();
            // The first and last route points are always emitted as they are. Only interior
            // vertices are replaced.
            var novo = new List<Location> { rota[0] };

            // Each corner is judged against the original neighbours in rota, not against the arc
            // points already emitted. Arcs for adjacent corners are computed independently and can
            // overlap when legs are shorter than the turn radius.
            for (int i = 1; i < rota.Count - 1; i++)
            {
                var ant  = rota[i - 1];
                var cur  = rota[i];
                var next = rota[i + 1];
                var alt  = cur.Altitude;   // thread altitude onto generated points

                double legPrevNM = DistNM(ant, cur);
                double legNextNM = DistNM(cur, next);

                // Zero/near-zero length leg (e.g. repeated fixes). Emit cur
                // once and move on.
                if (legPrevNM < minLegNM || legNextNM < minLegNM)
                {
                    // If either adjacent leg is under minLegNM (0.5 NM by default), no turn is
                    // drawn. A duplicated fix gives a zero-length leg, and the heading computed
                    // from it would be meaningless.
                    novo.Add(cur);
                    continue;
                }

                double turnDeg    = ViragemGraus(ant, cur, next);
                List<Location> arco;

                // ── Deep-turn path: hairpin lobe ──────────
                if (turnDeg > 135.0)
                {
                    // Lobe size in metres, capped at half the outbound leg or
                    // 4×raioNM (6 NM at default raioNM=1.5).
                    var maxLobeM = Math.Min(legNextNM * 0.5, 4.0 * raioNM) * 1852.0;
                    // Example: legNextNM = 8 and raioNM = 1.5 give min(4, 6) × 1852 = 7408 m.
                    // Hairpin points are added as returned, without the corner altitude being
                    // copied onto them.
                    var hairpin  = fplgen.GenerateHairpinTurn(ant, cur, next,
                                                              raioNM,
                                                              maxLobeM);
                    if (hairpin.Count > 0)
                    {
                        novo.AddRange(hairpin);
                        continue;   // skip the default-arc path below
                    }
                    // If the hairpin yielded nothing, fall through to the
                    // fly-by arc.
                }

                // ── Default path: smooth arc fly-by ───────────────────────
                arco = fplgen.GenerateFlyByArc(
                    ant, cur, next,
                    raioNM,
                    segmentos);

                // An empty arc keeps the sharp corner, so the route never loses a vertex.
                if (arco.Count == 0)
                {
                    novo.Add(cur);
                    continue;
                }

                foreach (var ap in arco)
                    novo.Add(new Location { Latitude = ap.Latitude, Longitude = ap.Longitude, Altitude = alt });
            }

            novo.Add(rota[^1]);
            return novo;
        }

        // ─── Map rendering ───────────────────────────────────────
        // Fetches terrain elevations for a list of coordinates from the server.
        // Returns a list with the same size as the input (0 for failed lookups).
        private async Task<List<int>> GetTerrainElevationsFtAsync(List<(double lat, double lon)> points)
        {
            // Failed or missing batches leave zeros, so the output index always matches the input
            // index. An empty input gives an empty list without any request.
            var result = points.Select(_ => 0).ToList();
            if (points.Count == 0) return result;
            // Points go out in batches of 50, which keeps each query string bounded. For example,
            // 120 points become requests at offsets 0, 50 and 100, the last with 20 points.
            const int batchSize = 50;
            for (int offset = 0; offset < points.Count; offset += batchSize)
            {
                var batch = points.Skip(offset).Take(batchSize).ToList();
                try
                {
                    // InvariantCulture forces '.' as the decimal separator. In a comma-decimal
                    // culture a comma inside a number would clash with the lat,lon separator.
                    var locStr = string.Join("|", batch.Select(p => $"{p.lat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{p.lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
                    var resp = await Http.GetAsync($"api/Terrain/elevations?locations={locStr}");
                    if (!resp.IsSuccessStatusCode)
                    {
                        System.Console.WriteLine($"[GetTerrainElevationsFtAsync] batch @{offset}: HTTP {(int)resp.StatusCode}");
                        continue;
                    }
                    var body = await resp.Content.ReadFromJsonAsync<OpenTopoDataResponse>();
                    if (body?.results == null) continue;
                    // Results are matched to points by position. The second bound stops a response
                    // longer than the batch from overwriting later points or running past the end.
                    for (int i = 0; i < body.results.Count && (offset + i) < result.Count; i++)
                        result[offset + i] = (int)Math.Round(body.results[i].elevation * 3.28084);
                }
                catch (Exception ex) { System.Console.WriteLine($"[GetTerrainElevationsFtAsync] batch @{offset}: {ex.Message}"); }
            }
            return result;
        }

        protected override async Task OnInitializedAsync()
        {
            // The SimBrief user is read from localStorage only when it has not already been set. A
            // failing JS call is ignored and leaves it empty.
            if (_simbriefUser.Length == 0)
            {
                try
                {
                    var savedUser = await JS.InvokeAsync<string?>("localStorage.getItem", SimBriefUserKey);
                    _simbriefUser = (savedUser ?? "").Trim();
                }
                catch { }
            }
            _ofpCollapsed = false;
            // The page defaults to IFR and writes the choice back to the shared state, so other
            // components see the same rules.
            flightRules = string.IsNullOrWhiteSpace(FlightPlanState.FlightRules) ? "ifr" : FlightPlanState.FlightRules;
            FlightPlanState.FlightRules = flightRules;

            // Provider from local storage; default MapTiler.
            var mapProvider = await JS.InvokeAsync<string?>("localStorage.getItem", "mapProvider");
            var mapCfgUrl = string.IsNullOrEmpty(mapProvider) ? "api/config/mapconfig" : $"api/config/mapconfig?provider={mapProvider}";
            var cfgResp = await Http.GetFromJsonAsync<MapConfigResponse>(mapCfgUrl);
            azureMapsKey = cfgResp?.Key ?? string.Empty;
            _mapProvider = cfgResp?.Provider ?? "MapTiler";
            // A stored "Bing" provider is mapped to MapTiler.
            if (_mapProvider.Equals("Bing", StringComparison.OrdinalIgnoreCase)) _mapProvider = "MapTiler"; // legacy

            FlightPlanState.OnChange += OnFlightPlanStateChanged;
            // This is called once directly so the page picks up the existing state and does not
            // wait for the first change event.
            OnFlightPlanStateChanged();
        }

        /// <summary>
        /// This method is async void because it is an event handler. An exception thrown after an
        /// await is not caught by the caller.
        /// </summary>
        private async void OnFlightPlanStateChanged()
        {
            if (!string.IsNullOrEmpty(FlightPlanState.FlightRules))
            {
                flightRules = FlightPlanState.FlightRules;
                bottomDrawerOpen = true;

                // Transfer IFR unlock state to page component
                _ifrUnlocked = FlightPlanState.IfrUnlocked;
            }

            // The change flags must be computed before the fields are overwritten just below.
            // Otherwise they would always be false.
            var depChanged = flightPlanDep != FlightPlanState.DepartureIcao;
            var arrChanged = flightPlanArr != FlightPlanState.ArrivalIcao;

            flightPlanDep = FlightPlanState.DepartureIcao;
            flightPlanArr = FlightPlanState.ArrivalIcao;

            var ofpDepartureRunway = FlightPlanState.DepartureRunway;
            var selectedArrRunway  = FlightPlanState.ArrivalRunway;

            // When DEP/ARR changed, load its runways and select one;
            // otherwise take the runway from the state as it is.
            if (depChanged && !string.IsNullOrWhiteSpace(flightPlanDep))
            {
                // Runways are reloaded only when the airport actually changed to a non-blank code.
                // Otherwise the state's runway is copied straight across.
                await LoadDepartureRunwaysAndSelect(ofpDepartureRunway);
            }
            else
            {
                flightPlanDepRunway = ofpDepartureRunway;
            }

            if (arrChanged && !string.IsNullOrWhiteSpace(flightPlanArr))
            {
                await LoadArrivalRunwaysAndSelect(selectedArrRunway);
            }
            else
            {
                flightPlanArrRunway = selectedArrRunway;
            }

            // Re-fit the map to the endpoint airports once it is ready.
            if (_mapReadyForEndpointFit)
                await DrawAndFitEndpointAirportsAsync();

            StateHasChanged();
        }

        // Get SID exit fix (last fix) for map centering
        private (string Name, double Latitude, double Longitude)? GetSidExitFix()
        {
            if (string.IsNullOrEmpty(selectedSidProc))
                return null;

            if (_sidTransitions == null || _sidTransitions.Count == 0)
                return null;

            // When no transition is chosen and the SID has more than one,
            // there is no single exit fix.
            if (string.IsNullOrEmpty(selectedSidTransit))
            {
                // Only non-empty transition names are counted. A SID with a single named
                // transition, or with none, still yields an exit fix.
                var distinctMyTransitions = _sidTransitions
                    .Where(t => string.Equals(t.Proc, selectedSidProc, StringComparison.OrdinalIgnoreCase))
                    .Select(t => t.MyTransition)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(tr => !string.IsNullOrEmpty(tr))
                    .ToList();
                if (distinctMyTransitions.Count > 1)
                    return null;
            }

            // When no transition is selected and the check above passed, every leg of the
            // procedure is ordered by sequence, and the last one is the exit.
            var transitions = _sidTransitions
                .Where(t => string.Equals(t.Proc, selectedSidProc, StringComparison.OrdinalIgnoreCase))
                .Where(t => string.IsNullOrEmpty(selectedSidTransit) ||
                            string.Equals(t.MyTransition, selectedSidTransit, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.SequenceNumber)
                .ToList();

            if (transitions.Count == 0)
                return null;

            var exitFix = transitions.Last();
            return (exitFix.Waypoint, exitFix.Latitude, exitFix.Longitude);
        }

        // Get STAR entry fix (first fix) for map centering
        private (string Name, double Latitude, double Longitude)? GetStarEntryFix()
        {
            if (string.IsNullOrEmpty(selectedStarProc))
                return null;

            if (_starTransitions == null || _starTransitions.Count == 0)
                return null;

            // Unlike the SID lookup, there is no check here for several transitions when none is
            // selected. The lowest sequence number across all legs is taken as the entry fix.
            var transitions = _starTransitions
                .Where(t => string.Equals(t.Proc, selectedStarProc, StringComparison.OrdinalIgnoreCase))
                .Where(t => string.IsNullOrEmpty(selectedStarTransit) ||
                            string.Equals(t.MyTransition, selectedStarTransit, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.SequenceNumber)
                .ToList();

            if (transitions.Count == 0)
                return null;

            var entryFix = transitions.First();
            return (entryFix.Waypoint, entryFix.Latitude, entryFix.Longitude);
        }

        // ─── Map rendering ───────────────────────────────────────
        private async Task CenterOnDepartureAirport()
        {
            await CenterOnAirportAsync(flightPlanDep, "departure");
        }

        private async Task CenterOnArrivalAirport()
        {
            await CenterOnAirportAsync(flightPlanArr, "arrival");
        }

        private async Task CenterOnAirportAsync(string? icao, string label)
        {
            if (string.IsNullOrWhiteSpace(icao))
            {
                Snackbar.Add($"No {label} airport set.", Severity.Warning);
                return;
            }

            try
            {
                var info = await Http.GetFromJsonAsync<AirportLocationInfo?>(
                    $"api/AirportInfo/{icao.Trim().ToUpperInvariant()}");
                if (info is null)
                {
                    Snackbar.Add($"Could not fetch {label} airport '{icao}'.", Severity.Warning);
                    return;
                }
                // The third argument is passed to centerMap as 12.
                await JS.InvokeVoidAsync("centerMap", info.Latitude, info.Longitude, 12);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CenterOnAirportAsync] Error: {ex.Message}");
                Snackbar.Add($"Error centering on {label}: {ex.Message}", Severity.Error);
            }
        }

        // Zoom/pan the map to show both endpoint airports with padding.
        // Fetches lat/lon per airport from /api/AirportInfo, then hands the
        // bbox to window.fitMapToBounds.
        private async Task FitMapToEndpointAirportsFP()
        {
            if (string.IsNullOrWhiteSpace(flightPlanDep) || string.IsNullOrWhiteSpace(flightPlanArr))
            {
                Snackbar.Add("Set both departure and arrival ICAOs first.", Severity.Warning);
                return;
            }
            try
            {
                var depInfo = await Http.GetFromJsonAsync<AirportLocationInfo?>(
                    $"api/AirportInfo/{flightPlanDep.Trim().ToUpperInvariant()}");
                var arrInfo = await Http.GetFromJsonAsync<AirportLocationInfo?>(
                    $"api/AirportInfo/{flightPlanArr.Trim().ToUpperInvariant()}");
                // Both airports are fetched before this check. If either one is missing, the map
                // is left unchanged.
                if (depInfo is null || arrInfo is null)
                {
                    Snackbar.Add("Could not fetch airport coordinates.", Severity.Warning);
                    return;
                }

                double minLat = Math.Min(depInfo.Latitude, arrInfo.Latitude);
                double maxLat = Math.Max(depInfo.Latitude, arrInfo.Latitude);
                double minLon = Math.Min(depInfo.Longitude, arrInfo.Longitude);
                double maxLon = Math.Max(depInfo.Longitude, arrInfo.Longitude);

                // Pad by 0.05° if endpoints are nearly colocated, so fitBounds
                // doesn't collapse to a zero-sized box and zoom to max.
                if (Math.Abs(maxLat - minLat) < 1e-6 && Math.Abs(maxLon - minLon) < 1e-6)
                {
                    minLat -= 0.05; maxLat += 0.05; minLon -= 0.05; maxLon += 0.05;
                }

                // The final argument, 80, is passed to fitMapToBounds as padding. The bool result
                // is not used.
                await JS.InvokeAsync<bool>("fitMapToBounds", minLat, minLon, maxLat, maxLon, 80);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FitMapToEndpointAirportsFP] Error: {ex.Message}");
                Snackbar.Add($"Error fitting map: {ex.Message}", Severity.Error);
            }
        }
    }
}
