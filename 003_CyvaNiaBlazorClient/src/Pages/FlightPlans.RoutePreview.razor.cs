/*
 * Code-behind for the flight-plan map page: property setters mirror UI choices into page state,
 * record each change through RecordFlightPlansDemoAsync and push layer or scroll settings to the
 * map through JS interop. Event routes are filled by choosing a SID from the route's first fix, a
 * STAR from its last fix, an optional approach, and then an enroute line. IFR routes are previewed
 * from stored waypoints or from /api/Routes/expand. The enroute line and the preview share the
 * polyline id "ifr_route_preview" and the pin tag "ifrroute", so whichever is drawn last replaces
 * the other. Airport-row clicks and map double-clicks build the VFR plan: departure first, then
 * arrival, then waypoints.
 */
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using brilaRen.Shared;
using SimBriefResponse = CyvaNia.Shared.SimBriefResponse;


namespace CyvaNiaBlazorClient.Pages
{
    /// <summary>
    /// Code-behind for the Flight Plans page.
    /// </summary>
    public partial class FlightPlans
    {
        string ChartType
        {
            get => chartType;
            set
            {
                // The equality guard records only real changes. The returned task is discarded, so
                // the setter does not wait for the recording to finish.
                if (chartType == value)
                    return;

                chartType = value;
                _ = RecordFlightPlansDemoAsync(nameof(ChartType), "Chart type", "Change", value);
            }
        }

        bool LayerHidden(string layer) => FlightPlanState.HiddenMapLayers.Contains(layer);

        /// <summary>
        /// HiddenMapLayers is the shared set that LayerHidden reads. The map call passes the
        /// opposite flag (visible = !hidden). Neither the recording nor the JS call is awaited.
        /// </summary>
        void SetLayerHidden(string layer, string key, string label, bool hidden)
        {
            if (hidden)
                FlightPlanState.HiddenMapLayers.Add(layer);
            else
                FlightPlanState.HiddenMapLayers.Remove(layer);

            _ = RecordFlightPlansDemoAsync(key, label, "Change", hidden ? "Hidden" : "Visible");
            _ = JS.InvokeVoidAsync("toggleLayerVisibility", layer, !hidden);
        }

        bool layerSidVisible { get => LayerHidden("SID");  set => SetLayerHidden("SID", "LayerSid", "SID layer", value); }
        bool layerStarVisible { get => LayerHidden("STAR"); set => SetLayerHidden("STAR", "LayerStar", "STAR layer", value); }
        bool layerIapVisible { get => LayerHidden("IAP");  set => SetLayerHidden("IAP", "LayerIap", "IAP layer", value); }
        bool layerAirwaysVisible { get => LayerHidden("airways"); set => SetLayerHidden("airways", "LayerAirways", "Airways layer", value); }
        bool layerNavaidVisible { get => LayerHidden("navaid");  set => SetLayerHidden("navaid", "LayerNavaid", "Navaids layer", value); }

        string NavMode
        {
            get => navMode;
            set
            {
                if (navMode == value)
                    return;

                navMode = value;
                _ = RecordFlightPlansDemoAsync(nameof(NavMode), "Navigation mode", "Change", value);
            }
        }

        bool HideItems
        {
            get => hideItems;
            set
            {
                if (hideItems == value)
                    return;

                hideItems = value;
                _ = RecordFlightPlansDemoAsync(nameof(HideItems), "Hide", "Change", value.ToString());
            }
        }

        bool DeleteItems
        {
            get => deleteItems;
            set
            {
                if (deleteItems == value)
                    return;

                deleteItems = value;
                _ = RecordFlightPlansDemoAsync(nameof(DeleteItems), "Delete", "Change", value.ToString());
            }
        }

        /// <summary>
        /// Event-lane entry: given an approach name, load the arrival runway's approach
        /// procedures if the approach isn't listed yet, then select and draw it.
        /// An unknown approach is only logged.
        /// </summary>
        private async Task SelectEventApproachAsync(string approach)
        {
            // Without an arrival airport there is nothing to load procedures for.
            if (string.IsNullOrWhiteSpace(approach) || string.IsNullOrWhiteSpace(flightPlanArr))
                return;

            // Procedures are fetched only when the approach is missing and an arrival runway is
            // known to fetch them for. The list is then checked again, because the load may still
            // not contain the approach.
            if (!AppProcNames.Contains(approach) && !string.IsNullOrWhiteSpace(flightPlanArrRunway))
                await LoadApproachProcedures(flightPlanArr, flightPlanArrRunway);

            if (AppProcNames.Contains(approach))
            {
                await OnAppProcChanged(approach); // the same path a select from the dropdown takes
                Console.WriteLine($"[FlightPlans] event route: approach {approach} selected");
            }
            else
                Console.WriteLine($"[FlightPlans] event route: approach {approach} not in the list of {flightPlanArr} {flightPlanArrRunway}");

            // The caller may run outside the renderer's context, so the re-render goes through
            // InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }

        // An OFP only belongs to this flight when the airports match and, where
        // given, the departure/arrival runways match too.
        private static bool OfpIsThisFlight(SimBriefResponse ofp, string dep, string arr, string depRwy, string arrRwy)
        {
            // Airports are trimmed and compared without regard to case, so an Origin of " sbgr "
            // matches "SBGR". depRwy and arrRwy must not be null, since their Length is read. An
            // empty runway skips that check.
            if (!string.Equals(ofp.Origin?.Trim(), dep, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(ofp.Destination?.Trim(), arr, StringComparison.OrdinalIgnoreCase)) return false;
            if (depRwy.Length > 0 && StripRw(ofp.depRunway) != StripRw(depRwy)) return false;
            if (arrRwy.Length > 0 && StripRw(ofp.arrRunway) != StripRw(arrRwy)) return false;
            return true;
        }

        // SID/STAR/approach lines and their pins, whatever a previous route drew.
        // Prefix deletes too: transit-fix pins are named "transitnav_<layer>_<fix>".
        private async Task ClearProcedureLayersAsync()
        {
            try
            {
                // A single try wraps the whole loop, so an exception on one layer logs it and
                // leaves any later layers in the list uncleared.
                foreach (var layer in new[] { "sid", "star", "iap" })
                {
                    await JS.InvokeVoidAsync("removePolylinesByLayer", layer);
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", layer);
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", $"transitnav_{layer}_");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", $"polywp_{layer}_");
                }
            }
            catch (Exception ex) { Console.WriteLine("[FlightPlans] clear procedure layers: " + ex.Message); }
        }

        /// <summary>
        /// Fills the SID, STAR and approach for an event route from the procedure data,
        /// then draws the route's enroute line.
        /// </summary>
        private async Task FillProceduresFromRouteAsync(MyRoute r, string dep, string arr, string first, string last, string wantDep, string wantArr, string wantApp)
        {
            // Each successful step appends a phrase here, and the phrases are joined into the
            // final log line and snackbar.
            var summary = new List<string>();
            // The SID and STAR parts sit in separate try blocks, so a failure in one still lets
            // the other run and the enroute line be drawn.
            try
            {
                var sidList = await UtilsSvc.leSIDProcedures(Http, dep, AllApproaches);
                // Only SID rows whose waypoint is the route's first fix are kept. They are reduced
                // to distinct (procedure, transition) pairs, where the transition holds a runway
                // ident.
                var sids = sidList.Where(t => string.Equals(t.Waypoint, first, StringComparison.OrdinalIgnoreCase)).Select(t => (t.Proc, t.MyTransition)).Distinct().ToList();
                // The runway asked for wins; otherwise the first runway one of the SIDs to the route's first fix leaves from.
                string depRwy = wantDep != null && FlightPlanDepartureRunways.Contains(wantDep)
                    ? wantDep
                    : (sids.Select(s => s.MyTransition).FirstOrDefault(FlightPlanDepartureRunways.Contains) ?? "");
                // An empty depRwy means neither the requested runway nor any SID runway is a known
                // departure runway, so nothing is selected for departure.
                if (depRwy.Length > 0)
                {
                    // The runway change runs first so that _sidTransitions is filled for this
                    // runway before it is filtered below.
                    await OnDepRunwayChanged(depRwy, false);
                    var sid = sids.FirstOrDefault(s => string.Equals(s.MyTransition, depRwy, StringComparison.OrdinalIgnoreCase));
                    // FirstOrDefault on a value tuple yields a default tuple, so a null Proc means
                    // no SID serves this runway.
                    if (sid.Proc != null)
                    {
                        selectedSidProc = sid.Proc;
                        SidTransitNames = _sidTransitions.Where(t => t.Proc == sid.Proc).Select(t => t.MyTransition).Distinct().OrderBy(t => t).ToList();
                        if (SidTransitNames.Contains(sid.MyTransition)) selectedSidTransit = sid.MyTransition;
                        await DrawLoadedSidProceduresAsync(_sidTransitions.Where(t => t.Proc == sid.Proc).ToList());
                        summary.Add($"{depRwy} SID {sid.Proc}");
                    }
                    else
                        summary.Add($"{depRwy}: no SID to {first} from it in SFM's data");
                }
            }
            catch (Exception ex) { Console.WriteLine("[FlightPlans] event route SID: " + ex.Message); }

            // The STARs are looked up by the route's last fix, the arrival they serve.
            try
            {
                var by = await Http.GetFromJsonAsync<StarsByFixDto>($"api/PROC/StarsByFix/{Uri.EscapeDataString(arr)}/{Uri.EscapeDataString(last)}");
                // Each entry is a comma-separated "procedure,transition" string. Entries with
                // fewer than two parts are dropped, so "ABC1A, 09L" becomes ("ABC1A", "09L"). A
                // null response gives an empty list.
                var starsMatching = (by?.Data ?? new List<string>()).Select(x => x.Split(',')).Where(p => p.Length > 1).Select(p => (Proc: p[0].Trim(), MyTransition: p[1].Trim())).Distinct().ToList();
                string arrRwy = wantArr != null && FlightPlanArrivalRunways.Contains(wantArr)
                    ? wantArr
                    : (starsMatching.Select(s => s.MyTransition).FirstOrDefault(FlightPlanArrivalRunways.Contains) ?? "");
                if (arrRwy.Length > 0)
                {
                    // As with the SID, the runway change fills _starTransitions before it is
                    // filtered.
                    await OnArrRunwayChanged(arrRwy, false);
                    var star = starsMatching.FirstOrDefault(s => string.Equals(s.MyTransition, arrRwy, StringComparison.OrdinalIgnoreCase));
                    if (star.Proc != null)
                    {
                        selectedStarProc = star.Proc;
                        StarTransitNames = _starTransitions.Where(t => t.Proc == star.Proc).Select(t => t.MyTransition).Distinct().OrderBy(t => t).ToList();
                        if (StarTransitNames.Contains(last)) selectedStarTransit = last; // the route's entry fix joins the STAR transitions
                        await DrawLoadedStarProceduresAsync(_starTransitions.Where(t => t.Proc == star.Proc).ToList());
                        summary.Add($"{arrRwy} STAR {star.Proc}");
                    }
                    else
                        summary.Add($"{arrRwy}: no STAR from {last} to it in SFM's data");

                    // The approach is tried only after an arrival runway is chosen, because
                    // AppProcNames reflects that runway. wantApp must not be null.
                    if (wantApp.Length > 0 && AppProcNames.Contains(wantApp))
                    {
                        await OnAppProcChanged(wantApp);
                        summary.Add($"approach {wantApp}");
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine("[FlightPlans] event route STAR/approach: " + ex.Message); }

            await DrawEnrouteLineAsync(dep, arr, r.Route);

            Console.WriteLine("[FlightPlans] event route filled from SFM's data: " + string.Join("; ", summary));
            // The snackbar stays visible for 15000 ms so the filled-in summary can be read.
            Snackbar.Add($"{dep} → {arr}: {string.Join(" · ", summary)}.", Severity.Info, o => o.VisibleStateDuration = 15000);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Draws the route's enroute line in magenta through the named fixes
        /// /api/Routes/expand resolves it to.
        /// </summary>
        private async Task DrawEnrouteLineAsync(string dep, string arr, string route)
        {
            try
            {
                var req = new ExpandRouteRequest { Dep = dep, Arr = arr, Route = route };
                var resp = await Http.PostAsJsonAsync("api/Routes/expand", req);
                // A failed expansion returns silently. Only an exception reaches the log.
                if (!resp.IsSuccessStatusCode) return;

                var wps = (await resp.Content.ReadFromJsonAsync<List<RouteWaypoint>>())
                          ?? new List<RouteWaypoint>();
                // Points at exactly (0, 0) or without an ident are dropped. At least two must
                // remain to draw a line.
                var named = wps.Where(w => (w.Lat != 0 || w.Lon != 0) && !string.IsNullOrWhiteSpace(w.Ident)).ToList();
                if (named.Count < 2) return;

                // Uses the same polyline id and pin tag as DrawIfrRoutePreviewAsync, so this line
                // replaces any earlier preview.
                await JS.InvokeVoidAsync("removePolyline", "ifr_route_preview");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "ifrroute");
                await NovaPolylineLocs(
                    named.Select(w => new PolylineLocation(w.Lat, w.Lon)).ToList(),
                    "ifr_route_preview", "#FF00FF", 3, false, "ifrroute");
            }
            catch (Exception ex) { Console.WriteLine("[FlightPlans] en-route line: " + ex.Message); }
        }

        private async Task DrawIfrRoutePreviewAsync(MyRoute r)
        {
            // Needs a route string even when WaypointsJson is present.
            if (r == null || string.IsNullOrWhiteSpace(r.Route))
                return;

            // Use the current departure/arrival; where either is empty, fall back
            // to the route's own Deparr pair.
            var dep = (flightPlanDep ?? "").Trim().ToUpper();
            var arr = (flightPlanArr ?? "").Trim().ToUpper();
            // Deparr is expected as "DEP-ARR". With flightPlanDep empty and Deparr "SBGR-SBRJ",
            // dep becomes "SBGR". Any pair that does not split into exactly two parts is ignored.
            var pair = (r.Deparr ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (pair.Length == 2)
            {
                if (dep.Length == 0) dep = pair[0].ToUpper();
                if (arr.Length == 0) arr = pair[1].ToUpper();
            }

            try
            {
                List<RouteWaypoint> waypoints;

                // A route that carries its own waypoint list is drawn from it;
                // otherwise the server expands the route string.
                if (!string.IsNullOrWhiteSpace(r.WaypointsJson))
                {
                    // Stored waypoints skip the server call, and dep/arr are then used only for
                    // the airport endpoints below.
                    waypoints = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RouteWaypoint>>(r.WaypointsJson)
                                ?? new List<RouteWaypoint>();
                }
                else
                {
                    var request = new ExpandRouteRequest { Dep = dep, Arr = arr, Route = r.Route };
                    var resp = await Http.PostAsJsonAsync("api/Routes/expand", request);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var errBody = await resp.Content.ReadAsStringAsync();
                        Console.WriteLine($"[FlightPlans] /api/Routes/expand failed: {resp.StatusCode} {errBody}");
                        Snackbar.Add($"Route expansion failed: {resp.StatusCode}", Severity.Error);
                        return;
                    }
                    waypoints = await resp.Content.ReadFromJsonAsync<List<RouteWaypoint>>() ?? new List<RouteWaypoint>();
                }
                Console.WriteLine($"[FlightPlans] Route expanded to {waypoints.Count} waypoints.");

                // The same (0, 0) and missing-ident filter as the enroute line. The filtered list
                // also drives the label pins.
                var validWaypoints = waypoints.Where(w => (w.Lat != 0 || w.Lon != 0) && !string.IsNullOrWhiteSpace(w.Ident)).ToList();
                var locs = validWaypoints.Select(w => new PolylineLocation(w.Lat, w.Lon)).ToList();

                // Prepend departure airport and append arrival airport to the route line.
                try
                {
                    if (!string.IsNullOrWhiteSpace(dep))
                    {
                        var depInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{dep}");
                        // An airport at (0, 0) is treated as unknown and not added to the line.
                        if (depInfo != null && (depInfo.Latitude != 0 || depInfo.Longitude != 0))
                            locs.Insert(0, new PolylineLocation(depInfo.Latitude, depInfo.Longitude));
                    }
                    if (!string.IsNullOrWhiteSpace(arr))
                    {
                        var arrInfo = await Http.GetFromJsonAsync<AirportLocationInfo>($"api/AirportInfo/{arr}");
                        if (arrInfo != null && (arrInfo.Latitude != 0 || arrInfo.Longitude != 0))
                            locs.Add(new PolylineLocation(arrInfo.Latitude, arrInfo.Longitude));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[FlightPlans] Airport lookup failed for IFR preview: {ex.Message}");
                }

                // The count includes any airport endpoints, so a single waypoint between two found
                // airports still draws.
                if (locs.Count < 2)
                {
                    Snackbar.Add("Expanded route has fewer than 2 points — nothing to draw.", Severity.Warning);
                    return;
                }

                // Clear any previous preview.
                await JS.InvokeVoidAsync("removePolyline", "ifr_route_preview");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "ifrroute");

                // A label pin at every named, positioned waypoint, showing the fix
                // name and, where known, its airway.
                foreach (var v in validWaypoints)
                {
                    // The label reads just the ident, or the ident with a second line "Via:
                    // <airway>" when an airway is set.
                    var airwayName = string.IsNullOrWhiteSpace(v.Airway) ? v.Ident : $"{v.Ident}\nVia: {v.Airway}";
                    await customlabelstyleBadge(v.Ident, new Location { Latitude = v.Lat, Longitude = v.Lon }, "#FF00FF", airwayName, "ifrroute", $"ifrroute_{v.Ident}");
                }

                // The route line in magenta.
                await NovaPolylineLocs(locs, "ifr_route_preview", "#FF00FF", 4, false, "ifrroute");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FlightPlans] OnIfrRouteRowClick error: {ex.Message}");
                Snackbar.Add("Error drawing route: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// With scroll zoom on, the step is 0.05 for flight rules "overl" (matched without regard
        /// to case) and 1 otherwise. With it off, the step is 0.1.
        /// </summary>
        double CurrentZoomStep => _mouseScrollEnabled ? (string.Equals(flightRules, "overl", StringComparison.OrdinalIgnoreCase) ? 0.05d : 1d) : 0.1d;

        async Task SetMouseScrollEnabledAsync(bool enabled)
        {
            // The change is recorded before the field is set and the map is told.
            await RecordFlightPlansDemoAsync("MouseScrollZoom", "Mouse scroll zoom", "Change", enabled.ToString());
            _mouseScrollEnabled = enabled;
            await JS.InvokeVoidAsync("setMapMouseScrollEnabled", enabled);
        }
        string depAirportGeo
        {
            get => _depAirportGeo;
            set
            {
                // Null is stored as empty. The value is also written to searchstringDep, which
                // FilteredAirports filters on.
                _depAirportGeo = value ?? string.Empty;
                searchstringDep = _depAirportGeo;
            }
        }

        string arrAirportGeo
        {
            get => _arrAirportGeo;
            set
            {
                // Null is stored as empty before the value is kept.
                _arrAirportGeo = value ?? string.Empty;
                searchstringDep = _arrAirportGeo;
            }
        }

        string SelectedFlightPoint
        {
            get => selectedFlightPoint;
            set
            {
                if (selectedFlightPoint == value)
                    return;

                selectedFlightPoint = value;
                _ = RecordFlightPlansDemoAsync("FlightPointType", "Flight point type", "Change", value);
            }
        }

        List<PlaceMark> VfrPlaceMarks => PlaceMarkState.PlaceMarks;

        [Parameter]
        public bool UseExternalMap { get; set; }

        /// <summary>
        /// Lazy: the query runs again on each enumeration. Rows that are null or lack an ident are
        /// never listed.
        /// </summary>
        IEnumerable<LGravaNavRunw> FilteredAirports
        {
            get
            {
                var airports = AirportState.Airports.Where(a => a != null && !string.IsNullOrWhiteSpace(a._ident));
                if (string.IsNullOrWhiteSpace(searchstringDep))
                    return airports;

                // A case-insensitive substring match on ident or name, so a filter of " Sbg "
                // matches ident "SBGR".
                var filter = searchstringDep.Trim().ToLowerInvariant();
                return airports.Where(a =>
                    (a._ident ?? string.Empty).ToLowerInvariant().Contains(filter) ||
                    (a._nome ?? string.Empty).ToLowerInvariant().Contains(filter));
            }
        }

        /// <summary>
        /// Resets the VFR plan to a single placemark: _departurePlaceMark, with order 0. It also
        /// clears completion, edit mode, fixed-altitude points and the loaded ride name, then
        /// notifies PlaceMarkState. _departurePlaceMark must already be set.
        /// </summary>
        public void AddDepAirp(PlaceMark placeMark)
        {
            _departurePlaceMark!.ordem = 0;
            depAirportGeo = DepartureIcao ?? string.Empty;
            flightPlanDep = DepartureIcao ?? string.Empty;
            flightPlanDepRunway = flightPlanDepRunway ?? string.Empty;
            completeFP = depAirportGeo ?? "";
            VfrPlaceMarks.Clear();
            _vfrPlanCompleted = false;
            _vfrEditEnabled = false;
            _vfrFixedAltitudePoints.Clear();
            _loadedRideBaseName = null; // a fresh route is not the ride that was loaded
            VfrPlaceMarks.Add(_departurePlaceMark);
            PlaceMarkState.NotifyChanged();
        }

        /// <summary>
        /// Successive clicks set the departure first, then the arrival, and any later click
        /// replaces the arrival.
        /// </summary>
        async Task OnAirportRowClick(TableRowClickEventArgs<LGravaNavRunw> args)
        {
            if (args.Item == null)
                return;

            await RecordFlightPlansDemoAsync("AirportGrid", "Airport row", "RowClick", args.Item._ident);

            _selectedAirport = args.Item;
#pragma warning disable CS8604

            if (_departurePlaceMark == null)
            {
                var runwayIdent = args.Item._runwident;
                _departurePlaceMark = CreatePlaceMarkFromAirport(args.Item, runwayIdent, "dep");
                _departurePlaceMark.ordem = 0;
                AddDepAirp(_departurePlaceMark);

                // Assigns the backing field rather than SelectedFlightPoint, so this switch is not
                // recorded.
                selectedFlightPoint = "Arrival";
                searchstringDep = "";
            }
            else if (_arrivalPlaceMark == null)
            {
                var runwayIdent = args.Item._runwident;
                _arrivalPlaceMark = CreatePlaceMarkFromAirport(args.Item, runwayIdent, "arr");
                // Order 99 places the arrival after the waypoints, which are numbered between the
                // departure's 0 and 99.
                _arrivalPlaceMark.ordem = 99;
                arrAirportGeo = args.Item._ident ?? string.Empty;
                flightPlanArr = args.Item._ident ?? string.Empty;
                // Add the arrival locations as well
                _lat = args.Item._latitude;
                _lon = args.Item._longitude;
                _alt = args.Item._altitude;
                flightPlanArrRunway = args.Item._runwident ?? string.Empty;
                // completeFP becomes "DEP-ARR", for example "SBGR-SBRJ".
                completeFP = depAirportGeo + "-" + arrAirportGeo;

                selectedFlightPoint = "Waypoint";
                searchstringDep = "";
            }
            else
            {
                var runwayIdent = args.Item._runwident;
                _arrivalPlaceMark = CreatePlaceMarkFromAirport(args.Item, runwayIdent, "arr");
                _arrivalPlaceMark.ordem = 99;
                arrAirportGeo = args.Item._ident ?? string.Empty;
                flightPlanArr = args.Item._ident ?? string.Empty;
                // Add the arrival locations as well
                _lat = args.Item._latitude;
                _lon = args.Item._longitude;
                _alt = args.Item._altitude;
                flightPlanArrRunway = args.Item._runwident ?? string.Empty;
                completeFP = depAirportGeo + "-" + arrAirportGeo;
            }
#pragma warning restore CS8604

            await RenderVfrPlanAsync();
            StateHasChanged();
        }

        /// <summary>
        /// Called from JavaScript. A waypoint is added only when both departure and arrival exist
        /// and the plan is not marked completed.
        /// </summary>
        [JSInvokable]
        public async Task MyMapMouseDoubleClick(double latitude, double longitude)
        {
            if (_departurePlaceMark == null || _arrivalPlaceMark == null)
                return;

            if (_vfrPlanCompleted)
                return;

            // The counter is padded to two digits, so 7 gives "WP07" and 123 gives "WP123".
            var defaultName = $"WP{_vfrWaypointCounter:00}";
            var userName = await AskVfrWaypointNameAsync(defaultName);

            AddVfrWaypoint(latitude, longitude, userName);
            await RenderVfrPlanAsync();
            StateHasChanged();
        }
    }
}
