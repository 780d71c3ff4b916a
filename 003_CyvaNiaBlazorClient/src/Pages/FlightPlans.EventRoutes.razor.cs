using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Linq;
using brilaRen.Shared;
using Newtonsoft.Json;
using MudBlazor;
using CyvaNia.Shared;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans
    {
        /// <summary>
        /// True when a plan loaded by a ride has been completed as a VFR plan: Save then updates
        /// that same plan.
        /// </summary>
        private bool EditingLoadedVfrPlan =>
            !string.IsNullOrWhiteSpace(_loadedRideBaseName) && _vfrPlanCompleted
            && string.Equals(flightRules, "vfr", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Demo only: the flight plan box takes the unfolded points of the procedure the student
        /// clicked on the map, between a departure and an arrival read from the airport database.
        /// Nothing is saved.
        /// </summary>
        private async Task LoadDemoVirtualFlightPlanAsync()
        {
            // Codes are trimmed and upper-cased, so an empty or whitespace code stops the demo
            // here.
            var demoDep = (flightPlanDep ?? "").Trim().ToUpperInvariant();
            var demoArr = (flightPlanArr ?? "").Trim().ToUpperInvariant();
            if (demoDep.Length == 0 || demoArr.Length == 0)
            {
                Snackbar.Add("Set Dep and Arr first (they come from Setup).", Severity.Warning);
                return;
            }
            List<UnfoldedPointDto> unfolded;
            try
            {
                // A null reply from the map script is treated as an empty list.
                unfolded = await JS.InvokeAsync<List<UnfoldedPointDto>>("getUnfoldedProcedurePoints") ?? new();
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not read the unfolded points: {ex.Message}", Severity.Error);
                return;
            }
            if (unfolded.Count == 0)
            {
                Snackbar.Add("Click a procedure polyline or marker first, so its points are unfolded.", Severity.Warning);
                return;
            }
            // Order by procedure layer, then by the order in which the points were unfolded.
            var ordered = unfolded
                .Select((p, i) => new { p, i })
                .OrderBy(x => LayerOrder(x.p.Layer))
                .ThenBy(x => x.i)
                .Select(x => x.p)
                .ToList();
            // A failed request throws instead of returning null, and that exception is not caught
            // in this method.
            var depInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{demoDep}");
            var arrInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{demoArr}");
            if (depInfo == null || arrInfo == null)
            {
                Snackbar.Add($"Could not fetch the coordinates of {demoDep}/{demoArr}.", Severity.Warning);
                return;
            }

            List<PlaceMark> marks = new()
            {
                new PlaceMark { Name = demoDep, Latitude = depInfo.Latitude, Longitude = depInfo.Longitude, Altitude = 0, ordem = 0, origem = "demo", tipo = "dep", Runway = flightPlanDepRunway }
            };
            // Consecutive points that are the same fix are kept once.
            string lastIdent = null;
            foreach (var p in ordered)
            {
                // The comparison ignores case; a non-consecutive repeat of a fix is kept.
                if (string.Equals(p.Ident, lastIdent, StringComparison.OrdinalIgnoreCase)) continue;
                lastIdent = p.Ident;
                // ordem is the position the point takes in the list, so departure is 0 and the
                // marks stay in order.
                marks.Add(new PlaceMark { Name = p.Ident, Latitude = p.Lat, Longitude = p.Lon, Altitude = p.Altitude, ordem = marks.Count, origem = "demo", tipo = "" });
            }
            marks.Add(new PlaceMark { Name = demoArr, Latitude = arrInfo.Latitude, Longitude = arrInfo.Longitude, Altitude = 0, ordem = marks.Count, origem = "demo", tipo = "arr" });
            // Each mark gets the distance from the previous one; departure has none.
            for (int i = 1; i < marks.Count; i++)
            {
                marks[i].distance = UtilsSvc.Haversine(marks[i - 1].Latitude, marks[i - 1].Longitude, marks[i].Latitude, marks[i].Longitude);
            }

            PlaceMarkState.SetPlaceMarks(marks);
            // The count excludes departure and arrival.
            Snackbar.Add($"Demo flight plan: {demoDep} → {demoArr} with {marks.Count - 2} points (nothing was saved).", Severity.Success);
        }

        private async Task SaveAllAsync()
        {
            // Reentry guard: a second click while a save is running returns at once; the finally
            // block always clears the flag, even on the early returns.
            if (_savingPlan) return;
            _savingPlan = true;
            try
            {
                // "ForDemo" is matched after trimming and ignoring case.
                if (string.Equals((riderValue ?? "").Trim(), "ForDemo", StringComparison.OrdinalIgnoreCase))
                {
                    // Demo: nothing is saved, the clicked procedure becomes the flight plan box
                    // (see LoadDemoVirtualFlightPlanAsync).
                    await LoadDemoVirtualFlightPlanAsync();
                    return;
                }
                var ordered = PlaceMarkState.PlaceMarks.OrderBy(p => p.ordem).ToList();
                // A list with fewer than two marks has no departure/arrival pair.
                if (ordered.Count < 2)
                {
                    Snackbar.Add("Need at least departure and arrival to save a flight plan.", Severity.Warning);
                    return;
                }
                // A generated route with at least one real fix between Dep and Arr is saved as a
                // route.
                if (!string.IsNullOrEmpty(_lastRouteSource)
                    && ordered.Skip(1).Take(ordered.Count - 2).Any(p =>
                        p.tipo != "terrain" && !IsNonFixNavlogPoint(p)))
                {
                    await SaveCurrentRouteAsync();
                    return;
                }
                Snackbar.Add("Only a generated route (SimBrief, Gen Route, overlay or VFR plan) with at least one real fix can be saved to the database.", Severity.Info);
                return;
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not complete save: {ex.Message}", Severity.Error);
            }
            finally { _savingPlan = false; }
        }

        /// <summary>
        /// 'Save' in the flight plan box for a VFR plan loaded by a ride and completed.
        /// </summary>
        private async Task SaveEditedAsync()
        {
            // Runs only for a ride-loaded plan completed as VFR, and never while another save is
            // running.
            if (_savingPlan || !EditingLoadedVfrPlan) return;
            _savingPlan = true;
            try
            {
                await SaveSimbriefFlightPlan(true);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not save the edited plan: {ex.Message}", Severity.Error);
            }
            finally
            {
                _savingPlan = false;
            }
        }

        /// <summary>
        /// Saves the generated route (SimBrief, Gen Route, VFR or an overlay) to the server as a
        /// route. In a ForDemo ride the plan never leaves the browser (see
        /// LoadDemoVirtualFlightPlanAsync).
        /// </summary>
        private async Task SaveCurrentRouteAsync()
        {
            if (string.Equals((riderValue ?? "").Trim(), "ForDemo", StringComparison.OrdinalIgnoreCase))
            {
                await LoadDemoVirtualFlightPlanAsync();
                return;
            }

            // Demo record of the click that triggered the save.
            await RecordFlightPlansDemoAsync("SaveRoute", "Save route", "Click", _lastRouteSource);

            if (string.IsNullOrEmpty(_lastRouteSource))
            {
                Snackbar.Add("Generate a route first (SimBrief, Gen Route, VFR or Ovrl).", Severity.Warning);
                return;
            }
            var ordered = PlaceMarkState.PlaceMarks.OrderBy(p => p.ordem).ToList();
            // Three is the minimum: departure, arrival and one waypoint between them.
            if (ordered.Count < 3)
            {
                Snackbar.Add("The route needs a departure, an arrival and at least one waypoint.", Severity.Warning);
                return;
            }
            var dep = (ordered[0].Name ?? "").Trim().ToUpper();
            var arr = (ordered[^1].Name ?? "").Trim().ToUpper();
            var waypointMarks = ordered.Skip(1).Take(ordered.Count - 2)
                .Where(p => p.tipo != "terrain" && !IsNonFixNavlogPoint(p)).ToList();
            if (waypointMarks.Count == 0)
            {
                Snackbar.Add("The route has no waypoints between departure and arrival.", Severity.Warning);
                return;
            }
            // The route string is the waypoint names joined by spaces, e.g. "ABC DEF GHI".
            var route = string.Join(' ', waypointMarks.Select(p => p.Name.Trim()));
            // The saved altitude is the highest waypoint altitude, truncated, e.g. 3500.7 becomes
            // "3500"; when it is zero or below, an empty string is sent.
            var maxAltitude = waypointMarks.Max(p => p.Altitude);
            var saved = new SaveRouteRequest
            {
                Dep = dep,
                Arr = arr,
                Source = _lastRouteSource,
                Route = route,
                Altitude = maxAltitude > 0 ? ((int)maxAltitude).ToString() : "",
                // SimBrief only: the aircraft type of the SimBrief plan.
                Aircraft = _lastRouteSource == "Simbrief" ? (simbriefAircraftType ?? "").Trim().ToUpperInvariant() : "",
                WaypointsJson = JsonConvert.SerializeObject(waypointMarks.Select(p => new RouteWaypoint
                {
                    Ident = p.Name.Trim(),
                    Lat = p.Latitude,
                    Lon = p.Longitude
                }).ToList())
            };
            try
            {
                var response = await Http.PostAsJsonAsync("api/Routes/saved", saved);
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Route saved: {dep} → {arr} ({_lastRouteSource})", Severity.Success);
                    // The IFR routes list is refreshed only when the saved pair matches the
                    // current Dep/Arr and the rules are IFR.
                    if (string.Equals(dep, (flightPlanDep ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(arr, (flightPlanArr ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(flightRules, "ifr", StringComparison.OrdinalIgnoreCase))
                    {
                        await FetchIfrRoutesAsync();
                    }
                }
                else
                {
                    Snackbar.Add($"Could not save the route: {(int)response.StatusCode}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Could not save the route: {ex.Message}", Severity.Error);
            }
        }

        private Task OnIfrRouteRowClick(TableRowClickEventArgs<MyRoute> args)
        {
            return DrawIfrRoutePreviewAsync(args?.Item);
        }

        /// <summary>
        /// A route pick (an ATC event or an IFR routes row) was handed over: complete the flight
        /// plan to that route, then build its legs on the map.
        /// </summary>
        private async Task DrawPendingRouteAsync()
        {
            var pending = FlightPlanState.PendingRoute;
            if (pending == null)
                return;

            // Cleared before anything is awaited, so the same route is not drawn twice.
            FlightPlanState.PendingRoute = null;

            // The picked route goes to the top of the IFR routes list (dedup by route).
            _ifrRoutes.RemoveAll(x => x.Route == pending.Route);
            _ifrRoutes.Insert(0, pending);
            bottomDrawerOpen = true;

            Console.WriteLine($"[FlightPlans] route from {pending.Source}: {pending.Deparr} {pending.Route}");
            var deparrPair = (pending.Deparr ?? "").Split('-',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Deparr must split into exactly two codes, e.g. "ABCD-EFGH".
            if (deparrPair.Length != 2)
            {
                // Without a departure-arrival pair the route is only previewed.
                await DrawIfrRoutePreviewAsync(pending);
                return;
            }
            var dep = deparrPair[0].ToUpperInvariant();
            var arr = deparrPair[1].ToUpperInvariant();
            // Waits up to 40 × 200 ms (about 8 seconds) for the page to take on this
            // departure/arrival and load both runway lists; after that it goes on regardless and
            // sets the pair itself.
            for (var i = 0; i < 40 && (flightPlanDep != dep || flightPlanArr != arr
                || FlightPlanDepartureRunways.Count == 0 || FlightPlanArrivalRunways.Count == 0); i++)
                await Task.Delay(200);
            flightPlanDep = dep;
            flightPlanArr = arr;
            _ifrUnlocked = true;
            FlightPlanState.IfrUnlocked = true;

            // Route tokens are the 2 to 5 letter words other than dep, arr, DCT, SID and STAR;
            // words with digits (airways, runways) never match, so the first and last tokens are
            // the route's outer named fixes.
            var tokens = Regex.Matches(pending.Route.ToUpperInvariant(), @"\b[A-Z]{2,5}\b")
                .Select(m => m.Value)
                .Where(t => t != dep && t != arr && t != "DCT" && t != "SID" && t != "STAR")
                .ToList();
            // With no named fix in the route there is nothing to build procedures from, so it is
            // only previewed.
            if (tokens.Count == 0)
            {
                await DrawIfrRoutePreviewAsync(pending);
                return;
            }
            var first = tokens[0];
            var last = tokens[tokens.Count - 1];

            // An event pick may carry its runway pair; otherwise the runways in use are asked
            // from the network's ATIS.
            string depRuw = FlightPlanState.PendingDepRunway;
            string wantDep = !string.IsNullOrEmpty(depRuw) ? depRuw : null;
            string arrRuw = FlightPlanState.PendingArrRunway;
            string wantArr = !string.IsNullOrEmpty(arrRuw) ? arrRuw : null;
            var wantApp = FlightPlanState.PendingApproach ?? "";
            // The pending runways and approach are cleared once read, so a later pick does not
            // inherit them.
            FlightPlanState.PendingDepRunway = FlightPlanState.PendingArrRunway = FlightPlanState.PendingApproach = "";
            if (wantDep == null || wantArr == null)
            {
                // The network name is the first word of the route's Source; an empty Source gives
                // an empty network.
                var networkForAtis = (pending.Source ?? "").Split(' ')[0];
                try
                {
                    var inUse = await Http.GetFromJsonAsync<List<RunwayInUseDto>>(
                        $"api/Events/runways-in-use?network={Uri.EscapeDataString(networkForAtis)}&airports={dep},{arr}") ?? new();
                    if (wantDep == null)
                    {
                        var r = inUse.FirstOrDefault(x => x.Icao == dep)?.Departure;
                        // ATIS runways come as bare designators and are prefixed "RW" to match the
                        // entries of the runway lists, e.g. "09L" becomes "RW09L".
                        wantDep = (r != null && r.Length > 0) ? "RW" + r : null;
                    }
                    if (wantArr == null)
                    {
                        var r = inUse.FirstOrDefault(x => x.Icao == arr)?.Arrival;
                        wantArr = (r != null && r.Length > 0) ? "RW" + r : null;
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[FlightPlans] ATIS runways unavailable: {ex.Message}"); }
            }
            await ClearProcedureLayersAsync();
            var depRwy = "";
            var arrRwy = "";
            try
            {
                FlightPlanDepartureRunways = await UtilsSvc.lerunways(dep, Navigation.BaseUri);
                // The AllApproaches entry is kept at the head of each runway list, inserted once
                // even if lerunways already returns it.
                if (!FlightPlanDepartureRunways.Contains(AllApproaches)) FlightPlanDepartureRunways.Insert(0, AllApproaches);
                FlightPlanArrivalRunways = await UtilsSvc.lerunways(arr, Navigation.BaseUri);
                if (!FlightPlanArrivalRunways.Contains(AllApproaches)) FlightPlanArrivalRunways.Insert(0, AllApproaches);
                // A wanted runway is applied only if the airport's list holds it; otherwise the
                // runway stays empty and the route string falls back to the wanted value below.
                if (wantDep != null && FlightPlanDepartureRunways.Contains(wantDep))
                {
                    depRwy = wantDep;
                    await OnDepRunwayChanged(depRwy, false);
                }
                if (wantArr != null && FlightPlanArrivalRunways.Contains(wantArr))
                {
                    arrRwy = wantArr;
                    await OnArrRunwayChanged(arrRwy, false);
                }
            }
            catch (Exception setEx) { Console.WriteLine($"[FlightPlans] event route runways: {setEx.Message}"); }

            // Canonical route string of the event route, used to fill the flight plan box.
            _geoRefLocalities = RouteString.EventRoute(pending.Route, dep,
                depRwy.Length > 0 ? depRwy : wantDep, arr,
                arrRwy.Length > 0 ? arrRwy : wantArr);
            await InvokeAsync(StateHasChanged);

            // If the latest SimBrief OFP already is this flight, load it instead of generating a
            // new one.
            bool noSimbriefUser = false;
            if (FeatureGate.IsEnabled(Feature.SimbriefLoad))
            try
            {
                var latestResp = await Http.GetAsync(SimBriefLatestUrl);
                var latest = latestResp.IsSuccessStatusCode
                    ? await latestResp.Content.ReadFromJsonAsync<SimBriefResponse>()
                    : null;
                // A "NO_SIMBRIEF_USER" reply also rules out the SimBrief generation step further
                // down.
                noSimbriefUser = latest?.Message == "NO_SIMBRIEF_USER";
                if (latest != null && latest.Success && latest.Waypoints.Count > 0
                    && OfpIsThisFlight(latest, dep, arr, depRwy, arrRwy))
                {
                    // When the quota is not granted the OFP is not loaded and the flow goes on to
                    // generation or to the procedure fallback.
                    if (await License.ConsumeQuotaAsync(Feature.SimbriefLoad))
                    {
                    FlightPlanState.SimBriefOfp = latest.Ofp;
                    WarnIfOfpAircraftDiffers(latest.Ofp);
                    Console.WriteLine($"[FlightPlans] event route: the latest SimBrief OFP is this flight ({latest.Origin} {latest.depRunway} -> {latest.Destination} {latest.arrRunway})");
                    Snackbar.Add($"{dep} → {arr}: your latest SimBrief plan is this flight - loaded.", Severity.Success);
                    await DrawSimBriefRoute(latest);
                    await ContinueEventAfterRouteAsync(wantApp);
                    await InvokeAsync(StateHasChanged);
                    // Returning here skips the generation and fallback steps below.
                    return; // the OFP is the flight plan (an incompatible aircraft type only warns)
                    }
                }
                else Console.WriteLine($"[FlightPlans] event route: the latest SimBrief OFP is {latest?.Origin} {latest?.depRunway} -> {latest?.Destination} {latest?.arrRunway}, not this flight");
            }
            catch (Exception ofpEx)
            {
                Console.WriteLine($"[FlightPlans] event route SB Latest: {ofpEx.Message}");
            }

            // No OFP of this route: a SimBrief generation from the route string fills the flight
            // plan.
            if (FeatureGate.IsEnabled(Feature.SimbriefGeneration) && !noSimbriefUser)
            {
                // The approach is parked for the generation step, which runs asynchronously and
                // picks it up later.
                _pendingEventApproach = wantApp;
                await GenerateSimBriefCoreAsync(pending.Route, true, true, true);
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Fallback: procedures from the route's own departure/arrival tokens onto the
            // wanted runways, and the approach named by the event.
            await FillProceduresFromRouteAsync(pending, dep, arr, first, last, wantDep, wantArr, wantApp);
        }

        /// <summary>
        /// Once the flight plan holds an event's route, move the flight on: pick the named
        /// approach (and its transition) or go straight to finishing the plan.
        /// </summary>
        private async Task ContinueEventAfterRouteAsync(string approach)
        {
            await SelectEventApproachAsync(approach);
            // If the approach was not found or could not be selected, the plan is finished without
            // one.
            if (string.IsNullOrWhiteSpace(approach) || selectedAppProc != approach)
            {
                await FinishEventPlanAsync();
                return;
            }
            // An approach with several transitions needs the student to pick one.
            if (IacTransitNames.Count > 1)
            {
                _eventAwaitingTransition = true;
                Snackbar.Add($"Choose the transition of {approach} in the IAC Transition selector: a new PLN is then saved and loaded.",
                    Severity.Info, c => c.RequireInteraction = true);
                return;
            }
            // With a single transition it is chosen on its own; the flag stays set so the
            // transition handler can finish the event.
            if (IacTransitNames.Count == 1)
            {
                _eventAwaitingTransition = true;
                await OnIacTransitChanged(IacTransitNames[0]);
                return;
            }
            // No transition list at all: the common trunk is the approach.
            await FinishEventPlanAsync();
        }

        /// <summary>
        /// The common-trunk approach picked (by button or by map click): drop any transition
        /// choice, clear the approach layers and finish the plan.
        /// </summary>
        private async Task EventCommonTrunkChosenAsync(bool fromMapClick)
        {
            _eventAwaitingTransition = false;
            selectedIacTransit = "";
            FlightPlanState.SelectedApproachTransition = "";
            Console.WriteLine($"[FlightPlans] event route: {selectedAppProc} without a transition (common trunk)");
            try
            {
                await JS.InvokeVoidAsync("removePolylinesByLayer", "iap");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_iap_");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_");
            }
            catch { }
            // After a map click the finish runs 1.5 s later without being awaited, so the click
            // handler returns first.
            if (fromMapClick)
                _ = InvokeAsync(async () =>
                {
                    await Task.Delay(1500);
                    await FinishEventPlanAsync();
                });
            else
                await FinishEventPlanAsync();
        }

        /// <summary>
        /// End of the event-route build: redraw the SimBrief base route, load the newest PLN and,
        /// when requested, reopen SimBrief with the approach.
        /// </summary>
        private async Task FinishEventPlanAsync()
        {
            if (_lastSimBriefResponse != null)
                await DrawSimBriefRoute(_lastSimBriefResponse);
            await LoadLatestPlnAsync();
            if (_reopenSimBriefAfterEvent)
            {
                _reopenSimBriefAfterEvent = false;
                await ReopenSimBriefWithApproachAsync();
            }
        }

        /// <summary>
        /// Reopens the SimBrief panel with the route plus the chosen approach, unless the OFP
        /// already holds the approach. Switched off by AutoReopenSimBrief.
        /// </summary>
        private async Task ReopenSimBriefWithApproachAsync()
        {
            if (!AutoReopenSimBrief)
            {
                Console.WriteLine($"[SimBrief] no automatic reopen with the approach (off since 21 Nov); Flight Plan box: {_geoRefLocalities}");
                return;
            }
            if (string.IsNullOrWhiteSpace(selectedAppProc) || string.IsNullOrWhiteSpace(_geoRefLocalities))
                return;
            // OFP route tokens are cut at '/', so "FIX/N0450F350" compares as "FIX".
            var ofpRoute = (_lastSimBriefResponse?.Ofp?.Route ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Split('/')[0])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // If any approach point already appears in the OFP route, SimBrief is not reopened.
            if (PlaceMarkState.PlaceMarks.Any(p => p.origem == "iap" && ofpRoute.Contains(p.Name ?? "")))
                return; // already with the approach
            Console.WriteLine($"[SimBrief] reopened with the route + approach: {_geoRefLocalities}");
            Snackbar.Add("SimBrief opens again with the route and the approach: validate it there, correct it and Generate.",
                Severity.Info);
            await GenerateSimBriefCoreAsync(_geoRefLocalities, null, false, true);
        }

        /// <summary>
        /// Clear All but keep the SimBrief OFP and the flight plan box, then load the newest PLN.
        /// </summary>
        private async Task ClearAllAndLoadLatestPlnAsync()
        {
            // Clearing the map resets these fields, so they are captured beforehand and put back
            // once the newest PLN has loaded.
            var ofp = FlightPlanState.SimBriefOfp;
            var response = _lastSimBriefResponse;
            var source = _lastRouteSource;
            var box = _geoRefLocalities;
            var boxAuto = _boxAutoText;
            var boxArrival = _boxArrivalFixes;
            await ClearAllPolylines();
            await LoadLatestPlnAsync();
            FlightPlanState.SimBriefOfp = ofp;
            // The kept OFP is checked again against the aircraft once the PLN has loaded.
            WarnIfOfpAircraftDiffers(ofp);
            _lastSimBriefResponse = response;
            _lastRouteSource = source;
            _geoRefLocalities = box;
            _boxAutoText = boxAuto;
            _boxArrivalFixes = boxArrival;
            Console.WriteLine("[FlightPlans] SimBrief: Clear All + Load of the newest PLN done by itself (OFP kept)");
            await InvokeAsync(StateHasChanged);
        }

        private async Task LoadLatestPlnAsync()
        {
            try
            {
                var resp = await Http.GetAsync("api/Utility/latest-pln");
                var dto = resp.IsSuccessStatusCode
                    ? await resp.Content.ReadFromJsonAsync<LatestPlnDto>()
                    : null;
                if (dto == null || string.IsNullOrWhiteSpace(dto.Content))
                {
                    Snackbar.Add("No PLN found in the Rides folder to load.", Severity.Warning);
                    return;
                }
                // filePathG is only set when the content is not empty.
                filePathG = dto.Filename;
                Console.WriteLine($"[FlightPlans] event route: Load of the newest PLN {dto.Filename} ({dto.SavedAt:dd/MM HH:mm})");
                LoadPlnFromContent(dto.Content);
                Snackbar.Add($"Loaded the newest plan: {dto.Filename} ({dto.SavedAt:dd/MM HH:mm}).", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Load of the newest PLN failed: {ex.Message}", Severity.Error);
            }
        }
    }
}
