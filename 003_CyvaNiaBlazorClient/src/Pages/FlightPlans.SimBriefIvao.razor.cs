/*
 * Handles the flight-plan exchange with SimBrief and IVAO and two map helpers: a winds-aloft
 * summary for a route, and a drawing of every STAR at an airport. Generating a SimBrief plan opens
 * a popup on the SimBrief custom form. It then polls the latest-OFP endpoint every two seconds
 * until an OFP appears that differs from the one present before the request and matches the Setup
 * airports. That plan is stored in FlightPlanState.SimBriefOfp and drawn, and the flow may go on
 * to a pending event approach or reopen SimBrief. Loading the latest plan runs the same
 * store-and-draw steps without polling. The IVAO prefile reuses that stored OFP when its airports
 * agree with the Setup. IVAO loading needs the server-side sign-in, and _ivaoBusy stops
 * overlapping loads.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient;
using CyvaNiaBlazorClient.Services;
using brilaRen.Shared;
using brilaRen.Shared.AeronauticalNavigation;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using static brilaRen.Shared.AeronauticalNavigation.AirportStarMapRenderer;
using static CyvaNia.Shared.MyGlobalsConn;
using static CyvaNia.Shared.Utils;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Posts the waypoints with the cruise altitude and a fixed true airspeed, logs one line
        /// per returned leg and ends with a summary snackbar. Every failure is only logged, so
        /// callers never see an exception from here.
        /// </summary>
        private async Task ComputeAndShowWindsAsync(List<RouteWaypoint> waypoints)
        {
            // Fewer than two waypoints make no leg, so nothing is requested.
            if (waypoints == null || waypoints.Count < 2) return;
            try
            {
                // The cruise flight level is clamped to 10..600 and turned into feet: FL350 gives
                // 35000, FL5 gives 1000 and FL700 gives 60000.
                var cruiseFt = Math.Clamp(genRouteCruiseFl, 10, 600) * 100;
                // Every ground speed and ETA the server returns is based on this fixed 200 kt TAS.
                var tasKt = 200;
                var req = new WindsAlongRouteRequest { Waypoints = waypoints, CruiseFt = cruiseFt, TasKt = tasKt };
                var resp = await Http.PostAsJsonAsync("api/Weather/winds-along-route", req);
                if (!resp.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Winds] HTTP {(int)resp.StatusCode}");
                    return;
                }
                var body = await resp.Content.ReadFromJsonAsync<WindsAlongRouteResponse>();
                // A null body or an empty leg list ends the method with only a log line and no
                // snackbar.
                if (body?.Legs == null || body.Legs.Count == 0)
                {
                    Console.WriteLine("[Winds] empty response");
                    return;
                }

                Console.WriteLine($"[Winds] {body.PressureLevelHpa}hPa, TAS {tasKt} kt @ FL{cruiseFt / 100}, total {body.TotalDistanceNm:F0} NM");
                foreach (var l in body.Legs)
                {
                    // A positive component is a tailwind and a negative one a headwind, so -12
                    // prints "-12 head" and zero counts as "+0 tail".
                    var comp = l.WindComponentKt >= 0 ? $"+{l.WindComponentKt} tail" : $"{l.WindComponentKt} head";
                    Console.WriteLine(
                        $"[Winds] {l.FromIdent,-6} → {l.ToIdent,-6} " +
                        $"brg {l.BearingDegT:000}° {l.DistanceNm,5:F1} NM | " +
                        $"wind {l.WindDirDegT:000}°/{l.WindSpeedKt,2} kt → {comp,9} | " +
                        $"GS {l.GroundSpeedKt} kt, ETA {l.EtaMinutes} min");
                }

                // Splits the total minutes into hours and minutes: 135 gives 2 and 15, shown as
                // "2:15", and 65 shows as "1:05" through the :00 format.
                var hh = body.TotalEtaMinutes / 60;
                var mm = body.TotalEtaMinutes % 60;
                var avgComp = body.AvgWindComponentKt >= 0 ? $"+{body.AvgWindComponentKt} kt tail" : $"{body.AvgWindComponentKt} kt head";
                Snackbar.Add(
                    $"Winds aloft ({body.PressureLevelHpa} hPa): avg {avgComp}. " +
                    $"ETA {hh}:{mm:00} at TAS {tasKt}.",
                    Severity.Info);
            }
            catch (Exception ex)
            {
                // Catches network, status-free transport and JSON errors alike; the user sees
                // nothing in that case.
                Console.WriteLine($"[Winds] error: {ex.Message}");
            }
        }

        /// <summary>
        /// The plain button path: no route text, runways taken from FlightPlanState, quota consumed
        /// inside the core, SimBrief asked to pick the SID and STAR, and SimBrief reopened with the
        /// approach once the plan loads.
        /// </summary>
        private async Task GenerateSimBriefFlightPlanAsync()
            => await GenerateSimBriefCoreAsync(null, null, reopenWithApproach: true, findSidStar: true);

        /// <summary>Send the Flight Plan box (departure SID + cruise route + arrival + the
        /// chosen approach) to SimBrief — the same options/custom form route as "Generate SimBrief
        /// flight plan", with the route box as the route.</summary>
        private async Task SendFlightPlanBoxToSimBriefAsync()
        {
            // _geoRefLocalities holds the Flight Plan box text that becomes the SimBrief route.
            if (string.IsNullOrWhiteSpace(_geoRefLocalities))
            {
                Snackbar.Add("The Flight Plan box is empty: choose the STAR and the approach (and the SID) first.", Severity.Warning);
                return;
            }
            if (!FeatureGate.IsEnabled(Feature.GeneratePlanClick)) return;
            // The quota is consumed here because the core call below passes reopenWithApproach
            // false, which makes the core skip its own quota check.
            if (!await License.ConsumeQuotaAsync(Feature.GeneratePlanClick))
            {
                Snackbar.Add("Trial: SimBrief generation limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                return;
            }
            // find_sidstar is off because the box route already carries the SID and STAR, and the
            // null runway flag falls back to FlightPlanState.SendRunwaysToSimBrief.
            await GenerateSimBriefCoreAsync(_geoRefLocalities, null, false, false);
        }

        // reopenWithApproach: false skips the quota and the SimBrief reopen after the plan loads.
        private async Task GenerateSimBriefCoreAsync(string? route, bool? sendRunways, bool reopenWithApproach = true, bool findSidStar = true)
        {
            // The demo event is recorded before any validation, so clicks rejected by the checks
            // below are recorded too.
            await RecordFlightPlansDemoAsync("GenerateSimBrief", "Generate SimBrief flight plan", "Click", DepartureIcao + "/" + ArrivalIcao);
            try
            {
                // This check reads DepartureIcao and ArrivalIcao, while the URL and the plan match
                // below use flightPlanDep and flightPlanArr.
                if (string.IsNullOrWhiteSpace(DepartureIcao) || string.IsNullOrWhiteSpace(ArrivalIcao))
                {
                    Snackbar.Add("Please enter departure and arrival airports first", Severity.Warning);
                    return;
                }
                if (!FeatureGate.IsEnabled(Feature.GeneratePlanClick)) return;
                // The quota is consumed only on the reopenWithApproach path; the other caller has
                // already consumed it.
                if (reopenWithApproach && !await License.ConsumeQuotaAsync(Feature.GeneratePlanClick))
                {
                    Snackbar.Add("Trial: SimBrief generation limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                    return;
                }

                Console.WriteLine($"[SimBrief] Opening SimBrief popup for: {DepartureIcao} -> {ArrivalIcao}, type {simbriefAircraftType} ({(_simbriefTypeTyped.Length > 0 ? "typed" : "aircraft " + MyGlobalsConn.airlinername)})");
                Snackbar.Add("Opening SimBrief - please generate your flight plan", Severity.Info);
                // A blank type falls back to A320; otherwise " b738 " becomes "B738".
                var aircraftType = string.IsNullOrWhiteSpace(simbriefAircraftType) ? "A320" : simbriefAircraftType.Trim().ToUpperInvariant();
                var simbriefUrl = $"https://dispatch.simbrief.com/options/custom" +
                                  $"?orig={flightPlanDep}" +
                                  $"&dest={flightPlanArr}" +
                                  $"&type={Uri.EscapeDataString(aircraftType)}";

                // Runway defaults for the custom flight form. "Send Runways to SimBrief"
                // turns them off by omitting the parameters.
                if (sendRunways ?? FlightPlanState.SendRunwaysToSimBrief)
                {
                    // For example "RW27L" is sent as origrwy=27L; a blank or all-approaches choice
                    // adds no parameter.
                    var depRwy = NormalizeRunwayForSimBrief(flightPlanDepRunway);
                    if (!string.IsNullOrEmpty(depRwy)) simbriefUrl += "&origrwy=" + Uri.EscapeDataString(depRwy);
                    var arrRwy = NormalizeRunwayForSimBrief(flightPlanArrRunway);
                    if (!string.IsNullOrEmpty(arrRwy)) simbriefUrl += "&destrwy=" + Uri.EscapeDataString(arrRwy);
                }

                // find_sidstar asks SimBrief to select a SID and STAR itself.
                if (findSidStar)
                    simbriefUrl += "&find_sidstar=1";

                // The 'route' parameter carries the given route into SimBrief's form.
                if (!string.IsNullOrWhiteSpace(route))
                    simbriefUrl += "&route=" + Uri.EscapeDataString(route.Trim());

                // The openPopup JS helper returns false when the browser blocked the window; the
                // popup name "SimBrief" lets later opens reuse that same window.
                var opened = await JS.InvokeAsync<bool>("openPopup", simbriefUrl, "SimBrief", "width=1000,height=800");
                if (!opened)
                {
                    Snackbar.Add(
                        "The browser blocked the SimBrief window.",
                        Severity.Warning,
                        o =>
                        {
                            o.RequireInteraction = true;
                            o.Action = "Open SimBrief";
                            o.ActionColor = Color.Primary;
                            // The snackbar button reruns the whole core with the same arguments,
                            // so the demo event is recorded again and, on the reopenWithApproach
                            // path, another quota unit is consumed.
                            o.OnClick = _ => GenerateSimBriefCoreAsync(route, sendRunways, reopenWithApproach, findSidStar);
                        });
                    return;
                }

                Console.WriteLine("[SimBrief] Popup opened, starting polling for flight plan...");
                Snackbar.Add("Waiting for flight plan generation...", Severity.Info);

                // Identify which OFP is already the latest, so we wait for ANOTHER one
                // instead of reloading the old plan.
                string oldOfpId = "";
                // The fingerprint of the OFP already on SimBrief is taken before polling; any
                // failure leaves it empty, and then the first matching plan is accepted.
                try
                {
                    var pre = await Http.GetFromJsonAsync<SimBriefResponse>(SimBriefLatestUrl);
                    oldOfpId = OfpFingerprint(pre?.Ofp);
                }
                catch { /* no existing OFP */ }
                if (oldOfpId.Length > 0)
                    Console.WriteLine($"[SimBrief] latest OFP before generating: {oldOfpId} (waiting for another)");

                // 90 attempts with a 2 s delay each wait about three minutes, plus request time.
                var maxAttempts = 90;
                var attempt = 0;
                var planFound = false;

                // The loop ends when a plan is found, when a SimBrief user problem breaks out, or
                // when the attempts run out.
                while (attempt < maxAttempts && !planFound)
                {
                    attempt++;
                    await Task.Delay(2000);
                    Console.WriteLine($"[SimBrief] Polling attempt {attempt}/{maxAttempts}");

                    // Also try the regular Utils method
                    FlightPlanSB = await UtilsSvc.leSimbriefFP(Http);

                    try
                    {
                        // Each attempt fetches the latest OFP afresh and parses it as
                        // SimBriefResponse.
                        var response = await Http.GetAsync(SimBriefLatestUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            var simBriefData = await response.Content.ReadFromJsonAsync<SimBriefResponse>();
                            // NO_SIMBRIEF_USER, or any message containing "User" in any case, is
                            // reported and stops polling. planFound stays false, so the timeout
                            // snackbar below also appears.
                            if (simBriefData?.Message == "NO_SIMBRIEF_USER"
                                || simBriefData?.Message?.Contains("User", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                ReportSimBriefProblem(simBriefData);
                                break;
                            }
                            // Only a successful response with at least one waypoint is considered;
                            // anything else just waits for the next attempt.
                            if (simBriefData != null && simBriefData.Success && simBriefData.Waypoints.Count > 0)
                            {
                                // Skip the OFP that was already here before we asked for a new one.
                                if (oldOfpId.Length > 0 && OfpFingerprint(simBriefData.Ofp) == oldOfpId) { /* not refreshed yet; keep polling */ }
                                else if (simBriefData.Origin.Equals(flightPlanDep, StringComparison.OrdinalIgnoreCase)
                                    && simBriefData.Destination.Equals(flightPlanArr, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Setting planFound makes the while condition fail, so both
                                    // the continue below and the reopen branch end the loop after
                                    // this pass.
                                    planFound = true;
                                    FlightPlanState.SimBriefOfp = simBriefData.Ofp;
                                    WarnIfOfpAircraftDiffers(simBriefData.Ofp);

                                    Console.WriteLine($"[SimBrief] Flight plan found! {simBriefData.Waypoints.Count} waypoints");
                                    Snackbar.Add($"SimBrief flight plan loaded: {simBriefData.Waypoints.Count} waypoints!", Severity.Success);

                                    // automatically draws the route line
                                    await DrawSimBriefRoute(simBriefData);

                                    // Without a pending event approach, the map is cleared and the
                                    // latest PLN loaded; with one, that step is left to
                                    // ContinueEventAfterRouteAsync.
                                    if (_pendingEventApproach.Length == 0)
                                        await ClearAllAndLoadLatestPlnAsync();

                                    if (_pendingEventApproach.Length > 0)
                                    {
                                        // The pending approach is cleared before continuing, so it
                                        // runs once, and the reopen flag is handed on through
                                        // _reopenSimBriefAfterEvent.
                                        var ev = _pendingEventApproach;
                                        _pendingEventApproach = "";
                                        _reopenSimBriefAfterEvent = reopenWithApproach;
                                        await ContinueEventAfterRouteAsync(ev);
                                        continue;
                                    }
                                    else if (!reopenWithApproach)
                                        break; // nothing more to do
                                    else
                                        await ReopenSimBriefWithApproachAsync();
                                }
                                else
                                {
                                    // A plan for other airports is only logged, and polling goes
                                    // on in case the new plan has not arrived yet.
                                    Console.WriteLine($"[SimBrief] Found plan but airports don't match: {simBriefData.Origin}->{simBriefData.Destination} (expected {flightPlanDep}->{flightPlanArr})");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error in one attempt is logged and the next attempt still runs.
                        Console.WriteLine($"[SimBrief] Polling error: {ex.Message}");
                    }
                }

                if (!planFound)
                {
                    Console.WriteLine($"[SimBrief] Timeout: No flight plan found after {maxAttempts} attempts");
                    Snackbar.Add("Timeout waiting for SimBrief flight plan. Try the 'Load Latest' button.", Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the polling loop, such as the JS popup call or a failing
                // demo-record step.
                Console.WriteLine($"[SimBrief] Error: {ex.Message}");
                Snackbar.Add($"SimBrief error: {ex.Message}", Severity.Error);
            }
        }

        // Strips an "RW" prefix; a blank runway or "all approaches" means no runway.
        private static string? NormalizeRunwayForSimBrief(string? runway)
        {
            // The runway is trimmed and uppercased before comparing: " rw09 " becomes "09", a bare
            // "RW" becomes empty and so null, and the all-approaches marker gives null.
            var s = (runway ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(s) || s == AllApproaches) return null;
            if (s.StartsWith("RW")) s = s[2..];
            return string.IsNullOrEmpty(s) ? null : s;
        }

        // Loads every STAR of the airport and draws them all on the map.
        private async Task DrawAllStarsForAirportAsync(string icao)
        {
            List<RawStarRow>? rows;
            try
            {
                // A failed fetch or JSON parse is reported and nothing is drawn or deleted.
                rows = await Http.GetFromJsonAsync<List<RawStarRow>>($"api/PROC/GetAllStarsRaw/{icao}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DrawAllStarsForAirport] fetch failed: {ex.Message}");
                Snackbar.Add($"Failed to load STARs for {icao}: {ex.Message}", Severity.Error);
                return;
            }
            if (rows == null || rows.Count == 0)
            {
                Snackbar.Add($"No STARs found for {icao}", Severity.Info);
                return;
            }

            // Turns the raw STAR rows into STAR objects whose branches carry colour, thickness,
            // dash style and type.
            var allStarsMap = AirportStarMapRenderer.BuildAllAirportStars(icao, rows);

            Console.WriteLine($"[DrawAllStarsForAirport] Loaded {allStarsMap.Stars.Count} STARs for {allStarsMap.AirportIcao}.");

            // 1. Clean up the previous "all STARs" draw.
            await JS.InvokeVoidAsync("deletePolylinesPrefix", "allstars_");
            // Both the polylines and the pins share the "allstars_" prefix, so every element from
            // the previous call is removed before the redraw.
            await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "allstars_");

            // 2. Draw each STAR: every branch as its own polyline, plus a label
            // on the trailhead.
            foreach (var star in allStarsMap.Stars)
            {
                foreach (var branch in star.GetAllBranches())
                {
                    // A branch with fewer than two points cannot form a line and gets no label
                    // either.
                    if (branch.Waypoints.Count < 2) continue;
                    var locs = branch.Waypoints
                        .Select(wp => new PolylineLocation(wp.Latitude, wp.Longitude))
                        .ToList();
                    // The id keeps the "allstars_" prefix that the cleanup above relies on, and
                    // spaces and colons become underscores: star ABCD1A with branch "TR 1" gives
                    // allstars_ABCD1A_TR_1.
                    var uniq = ("allstars_" + star.StarName + "_" + branch.Name).Replace(" ", "_").Replace(":", "_");
                    // The line thickness is rounded to a whole number for the JS drawing call.
                    await NovaPolylineLocs(locs, uniq, branch.HexColor, (int)Math.Round(branch.LineThickness), branch.IsDashed, "allstars");

                    // Only enroute transitions get a label, placed on their first waypoint.
                    if (branch.Type == BranchType.EnrouteTransition)
                    {
                        var startWp = branch.Waypoints[0];

                        await JS.InvokeVoidAsync("drawWaypointLabel",
                            star.StarName + " (" + branch.Name + ")",
                            startWp.Latitude, startWp.Longitude,
                            "#141413", "allstars", star.StarName + " / " + branch.Name,
                            $"allstars_{star.StarName}_{branch.Name}_label",
                            branch.HexColor, 3);
                    }
                }
            }

            Snackbar.Add($"Drew {allStarsMap.Stars.Count} STARs for {icao}", Severity.Success);
        }
        // ? --------------------------------------------------- IVAO flight plan ---------------------------------------------

        private async Task LoadIvaoFlightPlanAsync()
        {
            // _ivaoBusy stops a second click from starting a parallel load; the finally block
            // always clears it.
            if (_ivaoBusy) return;
            _ivaoBusy = true;
            try
            {
                var status = await Http.GetFromJsonAsync<IvaoStatus>("api/Ivao/status");
                // A null status or a server without IVAO configured ends the load with a warning.
                if (status is null || !status.Configured)
                {
                    Snackbar.Add("IVAO is not set up in this installation (no IVAO client id).", Severity.Warning);
                    return;
                }
                if (!status.SignedIn)
                {
                    // Not signed in: start the authorization by sending the browser to the IVAO sign-in.
                    var login = await Http.GetFromJsonAsync<IvaoLoginUrl>("api/Ivao/login-url");
                    if (string.IsNullOrWhiteSpace(login?.Url))
                    {
                        Snackbar.Add("Could not start the IVAO sign-in.", Severity.Error);
                        return;
                    }
                    // forceLoad makes a full browser navigation away from the Blazor app to the
                    // IVAO sign-in page.
                    Navigation.NavigateTo(login.Url, forceLoad: true);
                    return;
                }

                // The name is shown as "Name (VID)", or the VID alone when no name came back.
                _ivaoSignedInAs = string.IsNullOrWhiteSpace(status.Name) ? status.Vid : $"{status.Name} ({status.Vid})";
                var response = await Http.GetAsync("api/Ivao/flightplan");
                // A 404 means there is no active IVAO plan, and any plan loaded earlier is
                // dropped.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    FlightPlanState.IvaoPlan = null;
                    Snackbar.Add("You have no active flight plan on IVAO. File one on IVAO and try again.", Severity.Info);
                    return;
                }
                // On 401 the server sign-in is cleared; the result of the logout post is not
                // checked.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Snackbar.Add("The IVAO sign-in expired. Click \"IVAO plan\" again to sign in.", Severity.Warning);
                    await Http.PostAsync("api/Ivao/logout", null);
                    return;
                }
                if (!response.IsSuccessStatusCode)
                {
                    Snackbar.Add("IVAO flight plan not loaded: " + await response.Content.ReadAsStringAsync(), Severity.Warning);
                    return;
                }

                var plan = await response.Content.ReadFromJsonAsync<IvaoFlightPlan>();
                // The plan is stored even when it parses as null, which replaces any earlier plan.
                FlightPlanState.IvaoPlan = plan;
                if (plan is null) return;

                Snackbar.Add($"IVAO plan {plan.Callsign}: {plan.DepartureIcao} → {plan.ArrivalIcao}, {plan.Level}.", Severity.Success);
                var dep = (flightPlanDep ?? "").Trim();
                var arr = (flightPlanArr ?? "").Trim();
                // Each side is compared only when the Setup field is filled; an empty side shows
                // as "?" and never triggers the warning on its own.
                if ((dep.Length > 0 && !string.Equals(dep, plan.DepartureIcao?.Trim(), StringComparison.OrdinalIgnoreCase))
                    || (arr.Length > 0 && !string.Equals(arr, plan.ArrivalIcao?.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    Snackbar.Add($"The IVAO plan is {plan.DepartureIcao} → {plan.ArrivalIcao}, but the Setup has {(dep.Length > 0 ? dep : "?")} → {(arr.Length > 0 ? arr : "?")}.", Severity.Warning, o => o.RequireInteraction = true);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("IVAO: " + ex.Message, Severity.Error);
            }
            finally
            {
                _ivaoBusy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Logout errors are swallowed, so the local sign-in name and stored plan are always
        /// cleared.
        /// </summary>
        private async Task SignOutIvaoAsync()
        {
            try { await Http.PostAsync("api/Ivao/logout", null); } catch { }
            _ivaoSignedInAs = "";
            FlightPlanState.IvaoPlan = null;
            Snackbar.Add("Signed out of IVAO on this computer.", Severity.Info);
        }
        /// <summary>
        /// Builds and opens an IVAO prefile link. The SimBrief OFP's own prefile URL is used when
        /// its airports agree with the Setup, where a blank Setup side accepts any airport.
        /// Otherwise a form is built from the placemarks, and without both airports nothing opens.
        /// </summary>
        private async Task PrefileOnIvaoAsync()
        {
            var dep = (flightPlanDep ?? "").Trim().ToUpperInvariant();
            var arr = (flightPlanArr ?? "").Trim().ToUpperInvariant();
            var ofp = FlightPlanState.SimBriefOfp;
            string url;
            if (ofp is not null
                && !string.IsNullOrWhiteSpace(ofp.IvaoPrefileUrl)
                && (dep.Length == 0 || string.Equals(dep, ofp.OriginIcao, StringComparison.OrdinalIgnoreCase))
                && (arr.Length == 0 || string.Equals(arr, ofp.DestinationIcao, StringComparison.OrdinalIgnoreCase)))
            {
                url = ofp.IvaoPrefileUrl!;
            }
            else if (dep.Length > 0 && arr.Length > 0)
            {
                // The departure time is set 30 minutes from now in UTC; as seconds since midnight,
                // 14:45:20 gives 53100, and seconds are dropped.
                var depTime = DateTime.UtcNow.AddMinutes(30);       // ETD window
                // The placemarks are sorted by ordem, and the first and last are dropped as the
                // airports. Fewer than three leaves no route, and terrain, non-fix navlog points,
                // SID/STAR/approach points and unnamed points are filtered out.
                var ordered = PlaceMarkState.PlaceMarks.OrderBy(p => p.ordem).ToList();
                var routePoints = ordered.Count < 3
                    ? new List<PlaceMark>()
                    : ordered.Skip(1).Take(ordered.Count - 2)
                        .Where(p => p.tipo != "terrain" && !IsNonFixNavlogPoint(p)
                                    && p.origem is not ("sid" or "star" or "iap")
                                    && !string.IsNullOrWhiteSpace(p.Name))
                        .ToList();
                var isVfr = string.Equals(FlightPlanState.FlightRules, "VFR", StringComparison.OrdinalIgnoreCase);
                // The level comes from the highest route point in feet divided by 100: 6500 gives
                // 65 and 34980 gives 350. With no points, VFR gets 0 and IFR gets the clamped
                // cruise flight level.
                double maxAltitude = routePoints.Count > 0 ? routePoints.Max(p => p.Altitude) : 0;
                var level = maxAltitude > 0 ? (int)Math.Round(maxAltitude / 100.0) : isVfr ? 0 : Math.Clamp(genRouteCruiseFl, 10, 600);
                var form = new Dictionary<string, object?>
                {
                    ["flightRules"] = isVfr ? "V" : "I",            // V = VFR, I = IFR
                    ["flightType"] = "S",                           // S = scheduled
                    ["aircraftNumber"] = 1,
                    ["departureId"] = dep,
                    ["departureTime"] = depTime.Hour * 3600 + depTime.Minute * 60,   // seconds since midnight UTC
                    ["arrivalId"] = arr,
                    ["remarks"] = $"DOF/{depTime:yyMMdd}",                  // date of flight
                };
                if (!string.IsNullOrWhiteSpace(simbriefAircraftType))
                    form["aircraftId"] = simbriefAircraftType.Trim().ToUpperInvariant();
                // A level of 0 leaves out both altitude fields.
                if (level > 0)
                {
                    // VFR below level 100 is sent as an altitude, so VFR 65 is "A" while IFR 65 is
                    // "F".
                    form["altitudeType"] = isVfr && level < 100 ? "A" : "F";   // A = altitude, F = flight level
                    form["altitude"] = level;
                }
                // Fix names are joined as "ABC DCT DEF"; with no usable fixes the route is just
                // "DCT".
                if (routePoints.Count > 0)
                    form["route"] = string.Join(" DCT ", routePoints.Select(p => p.Name.Trim().ToUpperInvariant()));
                else
                    form["route"] = "DCT";

                // The form is serialized to JSON, encoded as UTF-8 and then Base64, and
                // URL-escaped so that the '+', '/' and '=' characters survive in the query.
                url = "https://fpl.ivao.aero/flight-plans/create?flightPlan="
                      + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(form))));
                // Shown whenever an OFP exists but this fallback path was used instead of its URL.
                if (ofp is not null)
                    Snackbar.Add($"The SimBrief OFP is {ofp.OriginIcao} → {ofp.DestinationIcao}, not {dep} → {arr}: the IVAO form gets only the Setup airports.", Severity.Info);
            }
            else
            {
                Snackbar.Add("Choose the departure and arrival airports first (or load a SimBrief OFP).", Severity.Warning);
                return;
            }
            // Calls the browser's window.open with a new tab.
            await JS.InvokeVoidAsync("open", url, "_blank");
        }

        /// <summary>
        /// Loads the OFP currently latest on SimBrief once, without polling. After the demo record,
        /// feature gate and quota, it stores and draws the plan, warns about a Setup mismatch and
        /// reopens SimBrief with the approach.
        /// </summary>
        private async Task LoadLatestSimBriefPlanAsync()
        {
            await RecordFlightPlansDemoAsync("LoadLatestSimBrief", "Load latest SimBrief plan", "Click", null);
            if (!FeatureGate.IsEnabled(Feature.SimbriefLoad)) return;
            if (!await License.ConsumeQuotaAsync(Feature.SimbriefLoad))
            {
                Snackbar.Add("Trial: SimBrief load limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                return;
            }
            try
            {
                Console.WriteLine($"[SimBrief] Fetching latest flight plan...");
                Snackbar.Add("Loading latest SimBrief flight plan...", Severity.Info);
                
                var response = await Http.GetAsync(SimBriefLatestUrl);
                // The null check guards the response before its status is read.
                if (response == null)
                {
                    Snackbar.Add($"Failed to fetch SimBrief data: response is null", Severity.Error);
                    return;
                }
                if (!response.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Failed to fetch SimBrief data: {response.StatusCode}", Severity.Error);
                    return;
                }
                
                var simBriefData = await response.Content.ReadFromJsonAsync<SimBriefResponse>();
                // ReportSimBriefProblem returns true when it has reported a problem, and the load
                // stops there.
                if (ReportSimBriefProblem(simBriefData))
                    return;
                if (simBriefData != null)
                {
                    FlightPlanState.SimBriefOfp = simBriefData.Ofp;
                    WarnIfOfpAircraftDiffers(simBriefData.Ofp);

                    Console.WriteLine($"[SimBrief] Loaded {simBriefData.Waypoints.Count} waypoints from {simBriefData.Origin} to {simBriefData.Destination}");
                    Snackbar.Add($"Loaded SimBrief plan: {simBriefData.Origin} → {simBriefData.Destination} ({simBriefData.Waypoints.Count} waypoints)", Severity.Success);

                    var dep = (flightPlanDep ?? "").Trim();
                    var arr = (flightPlanArr ?? "").Trim();
                    // The mismatch only warns, and the plan is still stored, drawn and reopened.
                    if ((dep.Length > 0 && !string.Equals(dep, simBriefData.Origin?.Trim(), StringComparison.OrdinalIgnoreCase))
                        || (arr.Length > 0 && !string.Equals(arr, simBriefData.Destination?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        Snackbar.Add($"This SimBrief plan is {simBriefData.Origin} → {simBriefData.Destination}, but the Setup has {(dep.Length > 0 ? dep : "?")} → {(arr.Length > 0 ? arr : "?")}. It may be the plan of another flight.", Severity.Warning, o => o.RequireInteraction = true);
                    }
                    await DrawSimBriefRoute(simBriefData);

                    // Reopen SimBrief with the approach.
                    await ReopenSimBriefWithApproachAsync();
                    return;
                }
                
                // Reached only when the body parsed as null and no problem was reported.
                Snackbar.Add("No SimBrief flight plan found. Generate one first on SimBrief.com", Severity.Warning);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SimBrief] Error: {ex.Message}");
                Snackbar.Add($"Error loading SimBrief plan: {ex.Message}", Severity.Error);
            }
        }
    }
}
