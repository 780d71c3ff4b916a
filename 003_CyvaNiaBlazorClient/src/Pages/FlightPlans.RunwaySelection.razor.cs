/*
 * Handles runway choice for the flight plan page and the procedures that depend on it. It loads
 * runway lists for both endpoints and reloads SID, STAR, approach and holding data when a runway
 * changes. It clears or filters the matching map layers through JavaScript, and it turns airport
 * icons to the runway's true bearing. The one-argument runway handlers record a demo event and
 * then call the two-argument overloads with drawing on, while the runway-list loaders call those
 * overloads with drawing off. Selections feed the Flight Plan box: a SimBrief plan gets the OFP
 * route plus approach fixes, and anything else goes through AutoFillFlightPlanBoxAsync. State
 * lives in component fields (selections, cached transition lists, the last fit key,
 * _geoRefLocalities) and in the ConventionalFilter flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using brilaRen.Shared;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        // Builds the Flight Plan box from a SimBrief result plus the GeoRef fixes of the selected
        // instrument approach, in route order. When the OFP has no STAR, the last STAR fix on the
        // map leads the approach fixes; with a STAR, a leading approach fix equal to it is dropped.
        private void SetFlightPlanBoxFromSimBrief(SimBriefResponse r, IEnumerable<string>? approachFixes)
        {
            // GeoRef needs the runway chosen for the selected procedure.
            string? geoRefRunway = NormalizeRunwayForSimBrief(flightPlanArrRunway);
            // With no runway selected, an approach name such as "VM Charlie 18L" carries the runway.
            if (geoRefRunway == null && !string.IsNullOrWhiteSpace(selectedAppProc))
            {
                // Only the first match is used: a two-digit group with an optional L, R or C
                // suffix, so "ILS 09 Z" yields "09". A name with no two-digit group leaves the
                // runway null, and the OFP arrival runway is then used further down.
                Match runwayInName = Regex.Match(selectedAppProc, @"\d{2}[LRC]?");
                if (runwayInName.Success)
                    geoRefRunway = runwayInName.Value;
            }

            // Any non-blank STAR identifier in the OFP counts as a STAR; a null OFP counts as
            // none.
            bool hasStar = !string.IsNullOrWhiteSpace(r.Ofp?.StarIdent);

            // The STAR end is the placemark tagged "star" with the highest order value, read from
            // placemark state at call time. It is null when there are no STAR placemarks, and a
            // null STAR end adds nothing and skips nothing.
            string? starEnd = PlaceMarkState.PlaceMarks.Where(p => p.origem == "star").OrderBy(p => p.ordem).LastOrDefault()?.Name;

            // The transition fix: the STAR end, used only when the OFP has no STAR.
            string? starTransitionFix = hasStar ? null : starEnd;

            // Drop the STAR end when it doubles as the fix the approach already carries.
            IEnumerable<string> localities = new[] { starTransitionFix }
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Concat(approachFixes.SkipWhile(f => hasStar && string.Equals(f, starEnd, StringComparison.OrdinalIgnoreCase)));

            // Example: with no OFP STAR, a STAR end of "ABC" and approach fixes "XYZ", "FF", the
            // localities are ABC, XYZ, FF. With an OFP STAR and fixes "abc", "ABC", "FF", only FF
            // remains, because SkipWhile drops every leading case-insensitive match, not just one.
            // The runway picked above overrides the OFP arrival runway, and the result replaces
            // _geoRefLocalities.
            _geoRefLocalities = brilaRen.Shared.RouteString.WithApproach(r.Ofp?.Route, r.Ofp?.AtcRoute,
                r.Ofp?.SidIdent, r.Ofp?.StarIdent, localities,
                r.Origin, r.depRunway, r.Destination, geoRefRunway ?? r.arrRunway);
        }

        // Adds the selected approach to the Flight Plan box of the last SimBrief plan;
        // any other route source refills the box from scratch.
        private async Task AddApproachToFlightPlanBoxAsync()
        {
            // Reading the field once keeps the same response across the await below, even if the
            // field is replaced meanwhile.
            SimBriefResponse? r = _lastSimBriefResponse;
            // The source check is an exact, case-sensitive comparison with "Simbrief". Any other
            // value, or no cached response, hands the whole job to AutoFillFlightPlanBoxAsync.
            if (r is null || _lastRouteSource != "Simbrief")
            {
                await AutoFillFlightPlanBoxAsync();
                return;
            }

            // With no approach selected, the box is left as it is; nothing is cleared.
            if (string.IsNullOrWhiteSpace(selectedAppProc))
                return;

            try
            {
                // Each returned fix is a tuple whose first item is the fix name, and only the
                // names reach the box. A failed request lands in the catch, which only logs, so
                // the box keeps its previous contents.
                var approachFixes = await brilaRen.Shared.RouteGenEndpoints.GetApproachFixesAsync(Http, ArrivalIcao, selectedAppProc, selectedIacTransit);
                SetFlightPlanBoxFromSimBrief(r, approachFixes.Select(f => f.Item1));
                Console.WriteLine($"[SimBrief] Flight Plan box with {selectedAppProc}/{selectedIacTransit}: {_geoRefLocalities}");
                // Re-render so the box shows the new _geoRefLocalities.
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SimBrief] approach fixes for the Flight Plan box not read: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the airport row for an endpoint. A row must match the ICAO case-insensitively and
        /// have finite coordinates that are not both zero. A row whose runway matches after
        /// StripRunwayPrefix wins; otherwise the first valid row for the ICAO is used, or null when
        /// none qualifies. The query is deferred, so AirportState.Airports can be enumerated twice.
        /// </summary>
        private LGravaNavRunw FindEndpointAirport(string icao, string runway)
        {
            var airports = AirportState.Airports
                .Where(a => a != null
                    && string.Equals(a._ident, icao, StringComparison.OrdinalIgnoreCase)
                    && double.IsFinite(a._latitude)
                    && double.IsFinite(a._longitude)
                    && (a._latitude != 0 || a._longitude != 0));

            string selectedRunway = StripRunwayPrefix(runway);
            return airports.FirstOrDefault(a => StripRunwayPrefix(a._runwident) == selectedRunway)
                ?? airports.FirstOrDefault();
        }

        // Draws both endpoints and fits the map to their actual web-map coordinates.
        private async Task DrawAndFitEndpointAirportsAsync()
        {
            // Both endpoints are required; a blank one skips drawing and fitting entirely.
            if (string.IsNullOrWhiteSpace(flightPlanDep) || string.IsNullOrWhiteSpace(flightPlanArr))
                return;

            // The key records which airports and runways were last fitted. It is stored only after
            // a successful fit, so an unchanged plan returns here without redrawing, while a
            // failed fit is tried again on the next call.
            string fitKey = $"{flightPlanDep}|{flightPlanDepRunway}|{flightPlanArr}|{flightPlanArrRunway}";
            if (string.Equals(_lastEndpointFitKey, fitKey, StringComparison.OrdinalIgnoreCase))
                return;

            // Old endpoint markers are cleared before coordinates are resolved, so if either
            // lookup fails no endpoint markers remain. Any JS error from the clear is ignored.
            try { await JS.InvokeVoidAsync("clearEndpointAirportMarkers"); } catch { }

            var departure = FindEndpointAirport(flightPlanDep, flightPlanDepRunway);
            var arrival = FindEndpointAirport(flightPlanArr, flightPlanArrRunway);
            // Coordinates come from ResolveAirportLocationAsync, given the ICAO and the row found
            // above, which may be null. A null result for either end aborts the fit.
            var departureCoordinates = await ResolveAirportLocationAsync(flightPlanDep, departure);
            var arrivalCoordinates = await ResolveAirportLocationAsync(flightPlanArr, arrival);

            if (departureCoordinates is null || arrivalCoordinates is null)
            {
                Console.WriteLine($"[FlightPlans] Cannot fit endpoints: dep={flightPlanDep}, arr={flightPlanArr}");
                return;
            }

            (string icao, LGravaNavRunw airport, (double lat, double lon) coordinates)[] endpoints =
            {
                (flightPlanDep.Trim().ToUpperInvariant(), departure, departureCoordinates.Value),
                (flightPlanArr.Trim().ToUpperInvariant(), arrival, arrivalCoordinates.Value)
            };

            // A marker uses the row's ident, altitude, length and country when a row was found.
            // Otherwise it uses the upper-cased ICAO, altitude 0, length "0" and an empty country.
            foreach (var endpoint in endpoints)
            {
                var airport = endpoint.airport;
                string runway = (airport?._runwident ?? string.Empty).Trim().ToUpperInvariant();
                if (runway.StartsWith("RW", StringComparison.Ordinal))
                    runway = runway[2..];
                // The marker heading is the runway number times ten, taken from the row's runway
                // ident. For example, "RW09L" becomes "09L", then digits 9, then heading 90; an
                // ident with no leading digits gives 0. This is the matched row's runway, which
                // can differ from the selected one when only the fallback row was found.
                double runwayNumber = int.TryParse(new string(runway.TakeWhile(char.IsDigit).ToArray()), out var n) ? n * 10 : 0;

                await JS.InvokeVoidAsync("drawAirportMarker",
                    endpoint.coordinates.lat,
                    endpoint.coordinates.lon,
                    airport?._ident ?? endpoint.icao,
                    airport?._altitude ?? 0,
                    airport?._length.ToString(CultureInfo.InvariantCulture) ?? "0",
                    airport?._iso_country ?? string.Empty,
                    "airp",
                    runwayNumber,
                    false,
                    true);
            }

            // The fit box is the latitude/longitude bounding rectangle of the two endpoints. For
            // example, (-23, -46) and (-22, -43) give a south-west corner of (-23, -46) and a
            // north-east corner of (-22, -43).
            double swLat = Math.Min(departureCoordinates.Value.Lat, arrivalCoordinates.Value.Lat);
            double neLat = Math.Max(departureCoordinates.Value.Lat, arrivalCoordinates.Value.Lat);
            double swLon = Math.Min(departureCoordinates.Value.Lon, arrivalCoordinates.Value.Lon);
            double neLon = Math.Max(departureCoordinates.Value.Lon, arrivalCoordinates.Value.Lon);

            // Endpoints within a millionth of a degree would give a zero-size box. The box is then
            // padded by 0.05 degrees on every side, making a 0.1-degree square.
            if (Math.Abs(neLat - swLat) < 0.000001 && Math.Abs(neLon - swLon) < 0.000001)
            {
                swLat -= 0.05; neLat += 0.05; swLon -= 0.05; neLon += 0.05;
            }

            // Retry until the map provider is ready; no fallback to pin centering.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    // fitMapToBounds returning false, or a "not a function" JSException, means
                    // wait 100 ms and try again. After up to 100 attempts, roughly ten seconds
                    // plus call time, the method gives up. Any other exception leaves the method.
                    if (await JS.InvokeAsync<bool>("fitMapToBounds", swLat, swLon, neLat, neLon, 80))
                    {
                        // After fitting, the zoom is read back and lowered by 0.7 to zoom out
                        // slightly, never below 1; for example, zoom 8 becomes 7.3.
                        zoomLevel = await ReadMapZoomAsync();
                        zoomLevel = Math.Max(1, zoomLevel - 0.7);
                        await JS.InvokeVoidAsync("setMapZoom", zoomLevel);
                        // This is the only place the fit key is stored, so only a completed fit
                        // suppresses later calls.
                        _lastEndpointFitKey = fitKey;
                        return;
                    }
                }
                catch (JSException js) when (js.Message.Contains("not a function", StringComparison.OrdinalIgnoreCase))
                { }

                await Task.Delay(100);
            }

            Console.WriteLine("[FlightPlans] Endpoint fit skipped: map provider not ready after 10 seconds.");
        }

        /// <summary>
        /// Loads the departure runway list and selects a runway. AllApproaches is put first when
        /// the list lacks it. The requested runway is kept only if it is in the list; otherwise
        /// index 0 is taken, which is AllApproaches whenever it was inserted. SIDs then load
        /// through OnDepRunwayChanged with drawing off, so no map layer changes and no demo event
        /// is recorded. A null or empty list, or any exception, leaves an empty list and the SID
        /// state untouched.
        /// </summary>
        private async Task LoadDepartureRunwaysAndSelect(string runwayToSelect)
        {
            try
            {
                FlightPlanDepartureRunways = await UtilsSvc.lerunways(flightPlanDep.Trim(), Navigation.BaseUri);
                if (FlightPlanDepartureRunways != null && FlightPlanDepartureRunways.Count > 0)
                {
                    if (!FlightPlanDepartureRunways.Contains(AllApproaches))
                        FlightPlanDepartureRunways.Insert(0, AllApproaches);
                    if (!string.IsNullOrWhiteSpace(runwayToSelect) && FlightPlanDepartureRunways.Contains(runwayToSelect))
                        flightPlanDepRunway = runwayToSelect;
                    else
                        flightPlanDepRunway = FlightPlanDepartureRunways[0];

                    await OnDepRunwayChanged(flightPlanDepRunway, false);
                }
                else
                {
                    FlightPlanDepartureRunways = new List<string>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FlightPlans] Error loading departure runways: " + ex.Message);
                FlightPlanDepartureRunways = new List<string>();
            }
        }

        /// <summary>
        /// Arrival counterpart of the departure loader, with the same AllApproaches insertion and
        /// selection rule. It then calls OnArrRunwayChanged with drawing off, which turns the icon
        /// and reloads STAR, approach and holding data but leaves map layers alone.
        /// </summary>
        private async Task LoadArrivalRunwaysAndSelect(string runwayToSelect)
        {
            try
            {
                FlightPlanArrivalRunways = await UtilsSvc.lerunways(flightPlanArr.Trim(), Navigation.BaseUri);
                if (FlightPlanArrivalRunways != null && FlightPlanArrivalRunways.Count > 0)
                {
                    if (!FlightPlanArrivalRunways.Contains(AllApproaches))
                        FlightPlanArrivalRunways.Insert(0, AllApproaches);
                    if (!string.IsNullOrWhiteSpace(runwayToSelect) && FlightPlanArrivalRunways.Contains(runwayToSelect))
                        flightPlanArrRunway = runwayToSelect;
                    else
                        flightPlanArrRunway = FlightPlanArrivalRunways[0];

                    await OnArrRunwayChanged(flightPlanArrRunway, false);
                }
                else
                {
                    FlightPlanArrivalRunways = new List<string>();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FlightPlans] Error loading arrival runways: " + ex.Message);
                FlightPlanArrivalRunways = new List<string>();
            }
        }

        // Turns an existing departure/arrival icon to the true bearing between the
        // endpoints of its runway; a number-x10 heading is the fallback
        // for runways with no known line.
        private async Task RotateAirportIconAsync(string icao, string runway)
        {
            // An "RW" prefix is dropped and only leading digits count, so "RW27R" gives 27. A
            // blank ICAO, no digits, or a number outside 1 to 36 leaves the icon as it is.
            string normalizedRunway = (runway ?? "").Trim().ToUpperInvariant();
            if (normalizedRunway.StartsWith("RW", StringComparison.Ordinal))
                normalizedRunway = normalizedRunway[2..];
            if (string.IsNullOrWhiteSpace(icao)
                || !int.TryParse(new string(normalizedRunway.TakeWhile(char.IsDigit).ToArray()), out int runwayNumber)
                || runwayNumber < 1 || runwayNumber > 36)
                return;

            string airportIcao = icao.Trim().ToUpperInvariant();
            try
            {
                // The runway line runs from this runway's threshold to the opposite end's
                // threshold. The bearing is therefore the direction along the selected runway, and
                // the line's midpoint is passed with it.
                var line = await RunwayLineAsync(airportIcao, normalizedRunway);
                if (line is not null)
                {
                    double angle = TrueBearingDeg(line.Value.lat1, line.Value.lon1,
                        line.Value.lat2, line.Value.lon2);
                    (double lat, double lon) centre = ((line.Value.lat1 + line.Value.lat2) / 2d,
                        (line.Value.lon1 + line.Value.lon2) / 2d);
                    await JS.InvokeAsync<int>("rotateAirportMarker", airportIcao, angle, centre.lat, centre.lon);
                }
                else
                {
                    // Without both thresholds, the heading is the runway number times ten (27
                    // gives 270), and no centre is sent.
                    await JS.InvokeAsync<int>("rotateAirportMarker", airportIcao, runwayNumber * 10);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including in the threshold lookup, is only logged; the icon keeps
                // its previous heading.
                Console.WriteLine("[Runway] airport icon not turned: " + ex.Message);
            }
        }

        // Initial true bearing (0 = north, clockwise) from (lat1,lon1) to (lat2,lon2).
        private static double TrueBearingDeg(double lat1, double lon1, double lat2, double lon2)
        {
            // Initial great-circle bearing. Angles are converted to radians and Atan2 gives -180
            // to 180 degrees; adding 360 and taking the remainder maps that into 0 up to 360.
            // Example: (0,0) to (0,1) gives x = 0 and y > 0, so 90 degrees, due east.
            double p1 = lat1 * Math.PI / 180d, p2 = lat2 * Math.PI / 180d;
            double dLon = (lon2 - lon1) * Math.PI / 180d;
            double y = Math.Sin(dLon) * Math.Cos(p2);
            double x = Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dLon);
            return ((Math.Atan2(y, x) * 180d / Math.PI) + 360d) % 360d;
        }

        /// <summary>
        /// UI entry point: records the change as a demo event, then runs the full runway change
        /// with map updates. The runway-list loaders bypass this and call the two-argument overload
        /// directly.
        /// </summary>
        private async Task OnDepRunwayChanged(string runway)
        {
            await RecordFlightPlansDemoAsync("DepartureRunway", "Departure runway", "Change", runway);

            await OnDepRunwayChanged(runway, true);
        }

        private async Task OnDepRunwayChanged(string runway, bool drawPolylines)
        {
            // The runway is stored and the SID selections and lists are reset before the blank
            // check, so even a blank runway clears the SID combos.
            flightPlanDepRunway = runway;
            // Reset SID selections when the departure runway changes
            selectedSidProc = "";
            selectedSidTransit = "";
            SidProcNames = new List<string>();
            SidTransitNames = new List<string>();

            // Load SID procedures for the selected departure airport and runway
            if (string.IsNullOrWhiteSpace(flightPlanDep) || string.IsNullOrWhiteSpace(runway))
                return;

            // The departure icon follows the selected runway.
            await RotateAirportIconAsync(flightPlanDep, runway);

            // An empty filter result removes the whole SID layer. Otherwise only SID polylines and
            // pins not matching the runway are removed, keeping those already drawn for it.
            string rwFilter = NormalizeRunwayForFilter(runway);

            if (drawPolylines)
                try
                {
                    // On the drawing path, transition and exit-waypoint pins with these prefixes
                    // are removed first, whatever the filter.
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_sid_");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_sid_");
                    if (string.IsNullOrEmpty(rwFilter))
                    {
                        await JS.InvokeVoidAsync("removePolylinesByLayer", "sid");
                        await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "sid");
                    }
                    else
                    {
                        await JS.InvokeVoidAsync("removePolylinesByLayerNotMatchingRunway", "sid", rwFilter);
                        await JS.InvokeVoidAsync("deletePinsNotMatchingRunway", "sid", rwFilter);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FlightPlans] Error clearing SID layer: " + ex.Message);
                }

            try
            {
                // The full transition list is kept in _sidTransitions; OnSidProcChanged and
                // ShowOfpProceduresInCombos build transition lists from it later. If loading
                // throws, the combos stay empty from the reset above and _sidTransitions keeps its
                // earlier value.
                _sidTransitions = await UtilsSvc.leSIDProcedures(Http, flightPlanDep, runway);
                SidProcNames = _sidTransitions.Select(t => t.Proc).Distinct().OrderBy(p => p).ToList();
                Console.WriteLine($"[FlightPlans] Loaded {SidProcNames.Count} SID procedures for {flightPlanDep} RW{runway}");

                if (drawPolylines)
                    await DrawLoadedSidProceduresAsync(_sidTransitions);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FlightPlans] Error loading SID procedures: " + ex.Message);
            }

            // Re-render for both the loaded and the failed case.
            StateHasChanged();
        }

        // After a SimBrief plan import: show the procedures the OFP identifiers address in the
        // combo boxes; nothing is drawn here.
        private void ShowOfpProceduresInCombos(SimBriefOfp ofp, string? sidExitFix, string? starEntryFix)
        {
            if (ofp is null) return;

            // Relies on the SID and STAR name lists and transition caches already loaded for the
            // current runways. An OFP ident matches trimmed and case-insensitively, so " abc1a "
            // selects "ABC1A". An ident not in a list leaves that combo's selection as it was.
            string sid = SidProcNames.FirstOrDefault(p => string.Equals(p, (ofp.SidIdent ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            if (sid.Length > 0)
            {
                selectedSidProc = sid;
                // The exact Proc comparison finds the transitions because sid is taken from names
                // built from the same cache. A transition is selected only when it equals the
                // given fix case-insensitively; otherwise it is blank.
                SidTransitNames = _sidTransitions.Where(t => t.Proc == sid).Select(t => t.MyTransition).Distinct().OrderBy(t => t).ToList();
                selectedSidTransit = SidTransitNames.FirstOrDefault(t => string.Equals(t, sidExitFix, StringComparison.OrdinalIgnoreCase)) ?? "";
            }

            // Same matching for the STAR; a null or blank OFP STAR matches no list entry.
            string star = StarProcNames.FirstOrDefault(p => string.Equals(p, (ofp.StarIdent ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
            if (star.Length > 0)
            {
                selectedStarProc = star;
                StarTransitNames = _starTransitions.Where(t => t.Proc == star).Select(t => t.MyTransition).Distinct().OrderBy(t => t).ToList();
                selectedStarTransit = StarTransitNames.FirstOrDefault(t => string.Equals(t, starEntryFix, StringComparison.OrdinalIgnoreCase)) ?? "";
            }

            Console.WriteLine($"[SimBrief] OFP SID '{ofp.SidIdent}' -> combo '{sid}' / '{selectedSidTransit}' ({SidProcNames.Count} in list); " +
                $"STAR '{ofp.StarIdent}' -> combo '{star}' / '{selectedStarTransit}' ({StarProcNames.Count} in list)");
        }

        /// <summary>
        /// The demo event is recorded before the state changes. A new procedure always clears the
        /// transition choice and rebuilds its list from the cached SID transitions.
        /// </summary>
        private async Task OnSidProcChanged(string proc)
        {
            await RecordFlightPlansDemoAsync("SidProcedure", "SID procedure", "Change", proc);

            selectedSidProc = proc;
            selectedSidTransit = "";
            SidTransitNames = _sidTransitions.Where(t => t.Proc == proc)
                .Select(t => t.MyTransition).Distinct().OrderBy(t => t).ToList();
            // Remove the leftover exit polyline from the previously selected SID.
            try
            {
                // JS failures in this call and the next are ignored, so the combo update and the
                // box refresh still happen.
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_sid_");
            }
            catch { }
            // Keep only the selected SID's layer; an empty selection matches none.
            try
            {
                await JS.InvokeVoidAsync("filterPolylinesByProc", "sid", proc ?? "");
            }
            catch { }
            // Re-render first so the new transition list appears before the box rebuild.
            StateHasChanged();
            await AutoFillFlightPlanBoxAsync();
        }

        // A SID exit transition changes the route line: re-inject the route.
        private async Task OnSidTransitChanged(string transit)
        {
            // The selection is stored before the demo record, so the box rebuild below sees the
            // new transition.
            selectedSidTransit = transit;
            await RecordFlightPlansDemoAsync("SidTransit", "SID transit", "Change", transit);
            await AutoFillFlightPlanBoxAsync();
        }

        // Conventional-only filter: RNAV approaches, STARs and airways are hidden.
        private bool conventionalOnly
        {
            // The component holds no copy; reads and writes go straight to
            // ConventionalFilter.ConventionalOnly.
            get => global::brilaRen.Shared.ConventionalFilter.ConventionalOnly;
            set
            {
                // Setting the same value returns early, so a repeated binding write records no
                // event and triggers no reload.
                if (global::brilaRen.Shared.ConventionalFilter.ConventionalOnly == value)
                    return;

                global::brilaRen.Shared.ConventionalFilter.ConventionalOnly = value;
                // A setter cannot await, so the demo record is discarded unawaited, and the reload
                // below is queued through InvokeAsync without waiting. The snackbar can therefore
                // show before the reload finishes.
                _ = RecordFlightPlansDemoAsync("ConventionalOnly", "Conventional only (no RNAV)",
                    "Change", value ? "On" : "Off");

                // Reload the arrival procedures for the current runway under the new filter.
                if (!string.IsNullOrWhiteSpace(flightPlanArr) && !string.IsNullOrWhiteSpace(flightPlanArrRunway))
                    InvokeAsync(async () =>
                    {
                        // The one-argument handler is used, so this reload also records an
                        // arrival-runway demo event, redraws the arrival layers and refills the
                        // Flight Plan box.
                        await OnArrRunwayChanged(flightPlanArrRunway);
                        StateHasChanged();
                    });

                Snackbar.Add(value
                    ? "Conventional only: RNAV approaches, RNAV STARs and RNAV airways are hidden (SIDs not filtered yet)."
                    : "All procedures and airways shown again.", Severity.Info);
            }
        }

        /// <summary>
        /// UI entry point: records the event, runs the full reload with map drawing, then refills
        /// the box once the new procedure lists exist.
        /// </summary>
        private async Task OnArrRunwayChanged(string runway)
        {
            await RecordFlightPlansDemoAsync("ArrivalRunway", "Arrival runway", "Change", runway);

            // Reload the arrival procedures and rebuild the plan for the new runway.
            await OnArrRunwayChanged(runway, true);
            await AutoFillFlightPlanBoxAsync();
        }

        private async Task OnArrRunwayChanged(string runway, bool drawPolylines)
        {
            // Load STAR procedures for the selected arrival airport and runway
            if (runway != null && runway != "")
            {
                // The icon is turned before the blank-airport check; with a blank airport,
                // RotateAirportIconAsync returns at once.
                await RotateAirportIconAsync(flightPlanArr, runway);

                string rwFilter = NormalizeRunwayForFilter(runway);
                // An approach is kept isolated when drawing, with an empty runway filter and an
                // approach selected. Its pins and layer are kept, and the approach list and
                // holding pattern are not reloaded.
                bool keepIsolatedApproach = drawPolylines && string.IsNullOrEmpty(rwFilter) && !string.IsNullOrWhiteSpace(selectedAppProc);

                // The runway is stored and the STAR state reset before the airport check, so a
                // blank arrival airport still clears the STAR combos.
                flightPlanArrRunway = runway;
                // Reset STAR selection when the arrival runway changes
                selectedStarProc = "";
                selectedStarTransit = "";
                StarProcNames = new List<string>();
                StarTransitNames = new List<string>();

                if (string.IsNullOrWhiteSpace(flightPlanArr) || string.IsNullOrWhiteSpace(runway))
                    return;

                if (drawPolylines)
                    try
                    {
                            await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_star_");
                            await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
                            if (!keepIsolatedApproach)
                            {
                                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_");
                                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_iap_");
                            }
                            if (string.IsNullOrEmpty(rwFilter))
                            {
                                await JS.InvokeVoidAsync("removePolylinesByLayer", "star");
                                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "star");
                                if (!keepIsolatedApproach)
                                {
                                    await JS.InvokeVoidAsync("removePolylinesByLayer", "iap");
                                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "iap");
                                }
                            }
                            else
                            {
                                // With a runway filter, STAR and approach items for other runways
                                // are removed and those for this runway kept. The approach layer
                                // is pruned even then, because isolation requires an empty filter.
                                await JS.InvokeVoidAsync("removePolylinesByLayerNotMatchingRunway", "star", rwFilter);
                                await JS.InvokeVoidAsync("deletePinsNotMatchingRunway", "star", rwFilter);
                                await JS.InvokeVoidAsync("removePolylinesByLayerNotMatchingRunway", "iap", rwFilter);
                                await JS.InvokeVoidAsync("deletePinsNotMatchingRunway", "iap", rwFilter);
                            }
                    }
                    catch (Exception) { }
                try
                {
                    // The STAR search uses the current departure and destination endpoints.
                    string[] originParts = MyGlobalsConn.airportorigin.Split(',');
                    string[] destinationParts = MyGlobalsConn.airportdestino.Split(',');
                    // Each endpoint string is comma-separated, with latitude and longitude as the
                    // second and third fields in invariant format. A shorter string or a bad
                    // number throws into the catch below, leaving the STAR combos empty from the
                    // reset.
                    double originLatitude = Convert.ToDouble(originParts[1], CultureInfo.InvariantCulture);
                    double originLongitude = Convert.ToDouble(originParts[2], CultureInfo.InvariantCulture);
                    double destinationLatitude = Convert.ToDouble(destinationParts[1], CultureInfo.InvariantCulture);
                    double destinationLongitude = Convert.ToDouble(destinationParts[2], CultureInfo.InvariantCulture);
                    var origin = new Location(originLatitude, originLongitude, 0);
                    var destination = new Location(destinationLatitude, destinationLongitude, 0);
                    // The full list is cached in _starTransitions for ShowOfpProceduresInCombos
                    // and later STAR selection.
                    _starTransitions = await UtilsSvc.leSTARProcedures(Http, flightPlanArr, runway, origin, destination);
                    StarProcNames = _starTransitions.Select(t => t.Proc).Distinct().OrderBy(p => p).ToList();
                    Console.WriteLine($"[FlightPlans] Loaded {StarProcNames.Count} STAR procedures for {flightPlanArr} RW{runway}");

                    if (drawPolylines)
                    {
                        // _starHasVectorHandoff is read right after the STARs are drawn. When it
                        // is set, the approach layer and pins are removed even if an approach was
                        // kept isolated.
                        await DrawLoadedStarProceduresAsync(_starTransitions);

                        // A STAR that hands off to vectors owns the arrival: the approach layer is cleared.
                        if (_starHasVectorHandoff)
                        {
                            try { await JS.InvokeVoidAsync("removePolylinesByLayer", "iap"); await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "iap"); } catch { }
                        }
                        else if (!keepIsolatedApproach && !string.IsNullOrEmpty(rwFilter))
                        {
                            // No STAR handoff and a runway chosen: load the IAP for this runway
                            await DrawIAPProcedure(null, null, null);
                        }

                        // Runs only on the drawing path, after the approach-layer decision.
                        await AutoSelectSingleStarAsync();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[FlightPlans] Error loading STAR procedures: " + ex.Message);
                }

                // This sits outside the STAR try, so approaches and the holding pattern reload
                // even when STAR loading fails, and also on the non-drawing path.
                if (!keepIsolatedApproach)
                {
                    await LoadApproachProcedures(flightPlanArr, runway);
                    await RefreshHoldingPatternAsync();
                }

                StateHasChanged();
            }
        }

        // Threshold of a runway end, from the airport's runway thresholds; null when unknown.
        private async Task<(double Lat, double Lon)?> RunwayThresholdAsync(string icao, string runway)
        {
            // Idents are compared after StripRw on both sides; the first matching threshold wins,
            // and null is returned when none matches.
            foreach (var (ident, end) in await ChartGeoref.GetRunwayThresholdsAsync(icao))
                if (StripRw(ident) == StripRw(runway)) return (end.Lat, end.Lon);
            return null;
        }

        // A runway from its threshold to the threshold of the opposite end (09L -> 27R); null when
        // either end is unknown.
        private async Task<(double lat1, double lon1, double lat2, double lon2)?> RunwayLineAsync(string icao, string runway)
        {
            // The opposite end comes from the runway number: (n + 17) % 36 + 1 maps 09 to 27, 27
            // to 09, 18 to 36 and 36 to 18. L and R swap, while C or no suffix stays, so 09L pairs
            // with 27R. A runway with no leading digits gives null.
            string rw = StripRw(runway);
            string digits = new string(rw.TakeWhile(char.IsDigit).ToArray());
            if (!int.TryParse(digits, out int n)) return null;
            string side = rw[digits.Length..] switch { "L" => "R", "R" => "L", var s => s };
            string opposite = $"{(n + 17) % 36 + 1:00}{side}";
            // Threshold idents become dictionary keys after StripRw. Two idents that strip to the
            // same key make ToDictionary throw, and RotateAirportIconAsync's catch logs that.
            var ends = (await ChartGeoref.GetRunwayThresholdsAsync(icao))
                .ToDictionary(kv => StripRw(kv.Key), kv => kv.Value);
            // Both ends must exist, and the line starts at the selected runway's own threshold.
            if (!ends.TryGetValue(rw, out var a) || !ends.TryGetValue(opposite, out var b)) return null;
            return (a.Lat, a.Lon, b.Lat, b.Lon);
        }
    }
}
