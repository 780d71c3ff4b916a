/*
 * Drives the flight-plan page's route-source tools: drawer toggles, image georeferencing,
 * switching flight rules, loading IFR routes, searching fr24 flights and previewing their tracks,
 * and starting plan building. Most handlers share the page's fields (flightPlanDep/flightPlanArr,
 * completeFP, the _fr24* and _ifr* fields) with the rest of the partial class and with
 * FlightPlanState. A handler usually sets a busy flag, calls StateHasChanged, calls an api/
 * endpoint through Http, then draws through JS interop. It resets the flag in a finally block.
 * Errors go to the Snackbar and the console rather than being thrown. The completeFP text set here
 * (VFR prefill, IFR route pick) is what MakePlanFromRouteLineAsync later builds from.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Net.Http.Json;
using Microsoft.JSInterop;
using brilaRen.Shared;
using CyvaNia.Shared;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Each drawer toggle flips its flag and records the new state as "Open" or "Close" through
        /// RecordFlightPlansDemoAsync; the task is not awaited, so the method stays synchronous.
        /// </summary>
        private void ToggleTopDrawer()
        {
            topDrawerOpen = !topDrawerOpen;
            RecordFlightPlansDemoAsync("TopDrawer", "Top drawer", topDrawerOpen ? "Open" : "Close");
        }

        private void ToggleLeftDrawer()
        {
            leftDrawerOpen = !leftDrawerOpen;
            RecordFlightPlansDemoAsync("LeftDrawer", "Left drawer", leftDrawerOpen ? "Open" : "Close");
        }

        private void ToggleRightDrawer()
        {
            rightDrawerOpen = !rightDrawerOpen;
            RecordFlightPlansDemoAsync("RightDrawer", "Right drawer", rightDrawerOpen ? "Open" : "Close");
        }

        private void ToggleBottomDrawer()
        {
            bottomDrawerOpen = !bottomDrawerOpen;
            RecordFlightPlansDemoAsync("BottomDrawer", "Bottom drawer", bottomDrawerOpen ? "Open" : "Close");
        }

        /// <summary>
        /// Sends the loaded overlay image and the departure airport's coordinates to
        /// api/Geo/image-locate, then draws each returned locality as a badge with a dashed line
        /// from the departure airport. It stops with a warning if there is no image, no Dep ICAO or
        /// no coordinates.
        /// </summary>
        private async Task GeoRefOverlayImageAsync()
        {
            await RecordFlightPlansDemoAsync("GeoRefOverlayImage", "GeoRef overlay image", "Click");
            // _overlayImageDataUrl must already hold a data URL; the non-crop branch below splits
            // it at the first comma.
            if (string.IsNullOrEmpty(_overlayImageDataUrl))
            {
                Snackbar.Add("Load an image first.", Severity.Warning);
                return;
            }
            var dep = (flightPlanDep ?? "").Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(dep))
            {
                Snackbar.Add("Set Dep ICAO before GeoRef.", Severity.Warning);
                return;
            }
            // _geoRefBusy stays true for the whole request; the finally block clears it even on an
            // early return or an exception.
            _geoRefBusy = true;
            StateHasChanged();
            try
            {
                var airport = await Http.GetFromJsonAsync<AirportLocationInfo>("api/AirportInfo/" + dep);
                // A (0,0) result is treated the same as a missing airport, so an airport stored
                // without coordinates is rejected here.
                if (airport == null || (airport.Latitude == 0 && airport.Longitude == 0))
                {
                    Snackbar.Add("Couldn't find coords for " + dep + ".", Severity.Warning);
                    return;
                }

                string base64, mimeType;
                // With a user-drawn rectangle, only the cropped area is sent and the MIME type is
                // fixed to image/jpeg. Otherwise the whole data URL is split.
                if (_hasImgRect)
                {
                    // Crop user-selected rectangle from the DISPLAYED image
                    var cropped = await JS.InvokeAsync<string>("cropImageToRect",
                        OverlayImgId, _imgRectX1, _imgRectY1, _imgRectX2, _imgRectY2);
                    if (string.IsNullOrEmpty(cropped)) { Snackbar.Add("Crop failed — redraw the rectangle.", Severity.Warning); return; }
                    base64 = cropped; mimeType = "image/jpeg";
                }
                else
                {
                    // Example: "data:image/png;base64,AAAA" gives mimeType "image/png" and base64
                    // "AAAA". If there is no comma the method returns silently, with no message.
                    var commIdx = _overlayImageDataUrl.IndexOf(',');
                    if (commIdx < 0) return;
                    var m = Regex.Match(_overlayImageDataUrl, @"data:([^;]+);");
                    mimeType = m.Success ? m.Groups[1].Value : "image/jpeg";
                    base64 = _overlayImageDataUrl[(commIdx + 1)..];
                }

                // The anonymous object's property names become the JSON field names the endpoint
                // receives, so renaming these variables changes the request body.
                var payload = new { imageBase64 = base64, mimeType, depLat = airport.Latitude, depLon = airport.Longitude };
                var json = JsonConvert.SerializeObject(payload);
                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync("api/Geo/image-locate", content);
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("GeoRef request failed.", Severity.Error);
                    return;
                }
                var raw = await resp.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ImageLocateResult>(raw);
                // No result, Found false, or an empty Matches list all clear the localities text,
                // so a stale list from an earlier run is not kept.
                if (result == null || !result.Found || result.Matches.Count == 0)
                {
                    _geoRefLocalities = "";
                    Snackbar.Add("No localities found within 200 km of departure.", Severity.Warning);
                    return;
                }
                // Example: matches "A" at 12.4 km and "B" at 57.6 km give "A (12 km), B (58 km)";
                // F0 rounds to whole kilometres.
                _geoRefLocalities = string.Join(", ", result.Matches.Select(m => $"{m.Name} ({m.DistanceKm:F0} km)"));
                Snackbar.Add($"Located: {result.LocalityName} ({result.DistanceKm:F0} km from {dep})", Severity.Success);

                // Earlier georef lines and pins are removed by prefix first, so repeated runs do
                // not pile up drawings; the per-match ids below use the same prefixes.
                await JS.InvokeVoidAsync("deletePolylinesPrefix", "georef_");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "georef_loc");

                foreach (var m in result.Matches)
                {
                    await JS.InvokeVoidAsync("drawWaypointBadge", $"{m.Name} {m.DistanceKm:F0}km", m.Latitude, m.Longitude, "#FFD700", "georef_loc", $"{m.Name} — {m.DistanceKm:F0} km from {dep}", "georef_loc_" + m.Name, "black");
                    var seg = new List<PolylineLocation>
                    {
                        new PolylineLocation(airport.Latitude, airport.Longitude),
                        new PolylineLocation(m.Latitude, m.Longitude)
                    };
                    await NovaPolylineLocs(seg, "georef_" + m.Name, "#FFD700", 2, isDashed: true, origem: "georef_loc");
                }

                await JS.InvokeVoidAsync("centerMap", result.Latitude, result.Longitude, 10);
                await DrawAndFitEndpointAirportsAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add("GeoRef error: " + ex.Message, Severity.Error);
                Console.WriteLine($"[GeoRef] {ex}");
            }
            finally
            {
                _geoRefBusy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Clamps to the range 0 to 1 and rerenders: setting 1.4 stores 1, and setting -0.2 stores
        /// 0.
        /// </summary>
        private double OverlayOpacity
        {
            get => _overlayOpacity;
            set { _overlayOpacity = Math.Clamp(value, 0, 1); StateHasChanged(); }
        }

        /// <summary>
        /// Stores the new rule on the page and in FlightPlanState, and opens the bottom drawer.
        /// Then it runs the rule's source: the IFR route list, the fr24 search, or the VFR prefill.
        /// Any rule other than ifr locks IFR again.
        /// </summary>
        private async Task OnFlightRulesChanged(string value)
        {
            await RecordFlightPlansDemoAsync("FlightRules", "Flight rules", "Change", value);
            flightRules = value;
            FlightPlanState.FlightRules = value;
            bottomDrawerOpen = true;

            if (string.Equals(value, "ifr", StringComparison.OrdinalIgnoreCase))
            {
                // The IFR suggestion is shown only while IFR is still locked, but the route fetch
                // runs on every switch to ifr.
                if (!_ifrUnlocked)
                    ShowIfrSequenceSuggestion();

                await FetchIfrRoutesAsync();
            }
            else if (string.Equals(value, "fr24", StringComparison.OrdinalIgnoreCase))
            {
                _ifrUnlocked = false;
                FlightPlanState.IfrUnlocked = false;

                // Auto-fill ICAO pair route so search is immediately ready
                var depIcao = (flightPlanDep ?? "").Trim().ToUpper();
                var arrIcao = (flightPlanArr ?? "").Trim().ToUpper();
                // Example: Dep " kstl" and Arr "kord" give "KSTL-KORD". If either is empty, the
                // previous _fr24SearchRoute is kept.
                if (!string.IsNullOrEmpty(depIcao) && !string.IsNullOrEmpty(arrIcao))
                    _fr24SearchRoute = $"{depIcao}-{arrIcao}";

                await SearchFr24FlightsAsync();
            }
            else
            {
                _ifrUnlocked = false;
                FlightPlanState.IfrUnlocked = false;
            }

            // "vfr" has already passed through the else branch above, which relocks IFR, before
            // the prefill runs.
            if (string.Equals(value, "vfr", StringComparison.OrdinalIgnoreCase))
            {
                await PrefillVfrAirportsAsync();
            }
        }
        /// <summary>
        /// Builds departure and arrival place marks from the loaded airport list and renders a VFR
        /// plan from the "DEP-ARR" text. It returns at once when both marks already exist, so
        /// existing marks are not rebuilt.
        /// </summary>
        private async Task PrefillVfrAirportsAsync()
        {
            _vfrAirportWarning = null;
            if (_departurePlaceMark != null && _arrivalPlaceMark != null) return;

            var depUp = (flightPlanDep ?? "").Trim().ToUpperInvariant();
            var arrUp = (flightPlanArr ?? "").Trim().ToUpperInvariant();

            depAirportGeo = depUp;
            arrAirportGeo = arrUp;
            searchstringDep = "";
            // Find airport in the loaded list (airports already filtered by aircraft type / purpose)
            var depAirport = FindAirportRunway(depUp, flightPlanDepRunway);
            var arrAirport = FindAirportRunway(arrUp, flightPlanArrRunway);

            // If either airport is missing, show a warning and stop
            var missing = new List<string>();
            // A missing blank ICAO is reported as "departure" or "arrival"; a missing typed ICAO
            // is reported as that code, e.g. "Airports not loaded: KXYZ, arrival."
            if (depAirport == null) missing.Add(string.IsNullOrEmpty(depUp) ? "departure" : depUp);
            if (arrAirport == null) missing.Add(string.IsNullOrEmpty(arrUp) ? "arrival" : arrUp);
            if (missing.Count > 0)
            {
                _vfrAirportWarning = "Airports not loaded: " + string.Join(", ", missing)
                    + ". Go to Setup and check the selected airports, aircraft type and minimum runway length. "
                    + "For a small aircraft, select Small Airplane (GA); the Airliner / 2200 m filter may exclude smaller airports. "
                    + "Then return to Flight Plans and select VFR again.";
                return;
            }

            // Only a missing mark is created, so a mark set earlier keeps its data; only the
            // departure one is passed to AddDepAirp here.
            if (_departurePlaceMark == null)
            {
                _departurePlaceMark = CreatePlaceMarkFromAirport(depAirport, depAirport._runwident, "dep");
                AddDepAirp(_departurePlaceMark);
            }

            if (_arrivalPlaceMark == null)
            {
                _arrivalPlaceMark = CreatePlaceMarkFromAirport(arrAirport, arrAirport._runwident, "arr");
                _arrivalPlaceMark.ordem = 99;
                // The arrival runway field takes the runway chosen by FindAirportRunway, or ""
                // when it has none.
                flightPlanArrRunway = arrAirport._runwident ?? "";
            }

            arrAirportGeo = arrUp;

            // VFR load 1 (PREFILL): Dep ICAO and Arr ICAO only → buildVfrPlan
            completeFP = depUp + "-" + arrUp;
            selectedFlightPoint = "Waypoint";
            searchstringDep = "";
            await RenderVfrPlanAsync();
        }
        /// <summary>
        /// Loads the clicked flight's track for the search day, records its duration and an
        /// estimated landing heading, and stores the airborne part in Fr24TrackState. It then draws
        /// the track as the "fr24_preview" line.
        /// </summary>
        private async Task OnFr24FlightRowClick(TableRowClickEventArgs<Fr24FlightSummaryDto> args)
        {
            var flight = args?.Item;
            if (flight == null || string.IsNullOrEmpty(flight.Fr24Id)) return;

            _fr24SelectedFlight = flight;
            _fr24ApproachInfo = "Loading track…";
            StateHasChanged();

            try
            {
                // Without a chosen date, today's UTC date is used. The query covers that whole UTC
                // day, 00:00:00Z to 23:59:59Z.
                var date = (_fr24SearchDate ?? DateTime.UtcNow.Date).Date;
                var from = $"{date:yyyy-MM-dd}T00:00:00Z";
                var to = $"{date:yyyy-MM-dd}T23:59:59Z";
                var url = $"api/fr24/route-track?route={Uri.EscapeDataString(_fr24SearchRoute)}&fromUtc={Uri.EscapeDataString(from)}&toUtc={Uri.EscapeDataString(to)}&flightId={Uri.EscapeDataString(flight.Fr24Id)}";
                var track = await Http.GetFromJsonAsync<List<TrackPointDto>>(url);

                if (track == null || track.Count < 2)
                {
                    _fr24ApproachInfo = "Track too short.";
                    StateHasChanged();
                    return;
                }
                _fr24RawTrack = track;

                // Flight duration from the full track
                var durationSec = track[^1].TimestampUnix - track[0].TimestampUnix;
                if (durationSec > 0)
                {
                    var ts = TimeSpan.FromSeconds(durationSec);
                    _fr24DurationMap[flight.Callsign] = $"{(int)ts.TotalHours}h{ts.Minutes:00}m";
                }

                // Trim: remove taxi/approach/landing tail (<=100 ft), keep last ~15 airborne pts
                var trimEnd = track.Count - 1;
                while (trimEnd > 0 && track[trimEnd].AltitudeFt.GetValueOrDefault() <= 100) trimEnd--;
                // Example: 50 points whose last three are at or below 100 ft give trimEnd 46 and
                // trimStart 31. The heading is measured from point 31 to point 46.
                var trimStart = Math.Max(0, trimEnd - 15);
                var p1 = track[trimStart]; var p2 = track[trimEnd];
                // The longitude change is scaled by cos(latitude) before Atan2, and adding 360
                // then taking modulo 360 maps the result to 0–359. A track due east gives 90, and
                // due west gives (int)-90+360 = 270.
                var hdg = ((int)(Math.Atan2((p2.Lon - p1.Lon) * Math.Cos(p1.Lat * Math.PI / 180), p2.Lat - p1.Lat) * 180.0 / Math.PI) + 360) % 360;
                // The runway number is the heading rounded to tens: 90 gives RW09, 274 gives RW27,
                // and 2 or 355 round to 0 or 36, both shown as RW36.
                var rw = (hdg + 5) / 10; if (rw == 0) rw = 36;
                var badge = $"{hdg}° RW{rw:00}";
                _fr24HeadingMap[flight.Callsign] = badge;
                _fr24ApproachInfo = $"Hdg ~{badge}  ({track.Count} pts)";

                var rawMarks = track.Select(p => new PlaceMark
                {
                    Latitude = p.Lat, Longitude = p.Lon,
                    Altitude = p.AltitudeFt ?? 0, SpeedKt = p.SpeedKt ?? 0,
                    timestamp = (int)p.TimestampUnix
                }).ToList();

                // Trim to airborne only: strip ground/taxi points (alt <= 100 ft)
                int airStart = 0;
                while (airStart < trimEnd && track[airStart].AltitudeFt.GetValueOrDefault() <= 100) airStart++;
                var marks = rawMarks.Skip(airStart).Take(trimEnd - airStart + 1).ToList();
                // The airborne slice replaces the full track only if it keeps two or more points;
                // otherwise the untrimmed marks are stored and drawn.
                if (marks.Count >= 2) rawMarks = marks;
                Fr24TrackState.Set(rawMarks, _fr24SearchRoute, flight.Flight);

                var path = rawMarks.Select(p => new { p.Latitude, p.Longitude }).ToList();
                await JS.InvokeVoidAsync("drawNamedPolyline", "fr24_preview", (object)path, "#E65100", 2, false, 1.0, "fr24");
            }
            catch (Exception ex)
            {
                _fr24ApproachInfo = "Error: " + ex.Message;
                Console.WriteLine("[FlightPlans] FR24 track load failed: " + ex.Message);
            }
            StateHasChanged();
        }

        /// <summary>
        /// Writes the last loaded raw track, untrimmed, as a UTC CSV with one row per point and
        /// downloads it through JS. It does nothing if fewer than two points are loaded.
        /// </summary>
        private async Task SaveFr24CsvAsync()
        {
            if (_fr24RawTrack == null || _fr24RawTrack.Count < 2) return;
            try
            {
                var sb = "datetime_utc,epoch,lat,lon,alt_ft,gs_kt,heading_deg" + Environment.NewLine;
                foreach (var p in _fr24RawTrack)
                {
                    var dt = DateTimeOffset.FromUnixTimeSeconds(p.TimestampUnix).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // Null altitude, speed or heading values become empty fields, because
                    // interpolating a null writes nothing.
                    sb += $"{dt},{p.TimestampUnix},{p.Lat},{p.Lon},{p.AltitudeFt},{p.SpeedKt},{p.HeadingDeg}{Environment.NewLine}";
                }
                var rawId = _fr24SelectedFlight?.Fr24Id ?? _fr24SelectedFlight?.Flight ?? "FR24";
                // The file name falls back from Fr24Id to Flight to "FR24"; a null search date
                // leaves an empty date segment, e.g. "FR24_KSTL-KORD__abc.csv", and any "/" is
                // replaced with "_".
                var fileName = $"FR24_{_fr24SearchRoute}_{_fr24SearchDate:yyyyMMdd}_{rawId}.csv".Replace("/", "_");
                var bytes = System.Text.Encoding.UTF8.GetBytes(sb);
                await JS.InvokeVoidAsync("downloadCsvFile", fileName, true, Convert.ToBase64String(bytes));
                Snackbar.Add($"CSV saved: {fileName}", Severity.Normal);
            }
            catch (Exception ex)
            {
                Snackbar.Add("CSV error: " + ex.Message, Severity.Error);
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// When ShowIfrSequenceWindow is off, IFR is unlocked at once with no dialog. Otherwise the
        /// dialog opens and a fresh token starts a 10-second auto-close, and cancelling the
        /// previous token stops the previous timer from closing this dialog.
        /// </summary>
        private void ShowIfrSequenceSuggestion()
        {
            if (!ShowIfrSequenceWindow)
            {
                _ifrSuggestionTimer?.Cancel();
                _showIfrSequenceDialog = false;
                _ifrUnlocked = true; FlightPlanState.IfrUnlocked = true;
                return;
            }

            _ifrSuggestionTimer?.Cancel();
            _ifrSuggestionTimer?.Dispose();
            _ifrSuggestionTimer = new CancellationTokenSource();
            _showIfrSequenceDialog = true;
            _ = CloseIfrSuggestionAfterDelayAsync(_ifrSuggestionTimer.Token);
        }

        /// <summary>
        /// Runs the close through InvokeAsync so the state change happens on the renderer's
        /// context. It unlocks IFR only if the rule is still ifr when the delay ends.
        /// </summary>
        private async Task CloseIfrSuggestionAfterDelayAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
                await InvokeAsync(() =>
                {
                    // Checked again inside the callback, because a cancellation can land after the
                    // delay has finished but before this runs.
                    if (cancellationToken.IsCancellationRequested) return;
                    _showIfrSequenceDialog = false;
                    if (string.Equals(flightRules, "ifr", StringComparison.OrdinalIgnoreCase))
                    { _ifrUnlocked = true; FlightPlanState.IfrUnlocked = true; }
                    StateHasChanged();
                });
            }
            catch (OperationCanceledException) { /* user closed early */ }
        }

        /// <summary>
        /// Closing by hand cancels the pending auto-close and unlocks IFR straight away.
        /// </summary>
        private void ConfirmIfrSequence()
        {
            _ifrSuggestionTimer?.Cancel();
            _ = RecordFlightPlansDemoAsync("ConfirmIfrSequence", "Confirm IFR sequence", "Click");
            _showIfrSequenceDialog = false;
            _ifrUnlocked = true;
            FlightPlanState.IfrUnlocked = true;
        }

        /// <summary>
        /// Replaces _ifrRoutes with the list for the current pair; the list is cleared first, so a
        /// failed or null response leaves it empty. The Geo ICAO fields are used only when the
        /// flight-plan field is null, not when it is merely blank.
        /// </summary>
        private async Task FetchIfrRoutesAsync()
        {
            _ifrRoutes.Clear();

            var dep = (flightPlanDep ?? depAirportGeo ?? "").Trim().ToUpper();
            var arr = (flightPlanArr ?? arrAirportGeo ?? "").Trim().ToUpper();

            if (string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr))
            {
                Snackbar.Add("Set Dep and Arr ICAOs first.", Severity.Warning);
                return;
            }

            _ifrRoutesLoading = true;
            StateHasChanged();

            try
            {
                var url = $"api/Routes/ifr?dep={Uri.EscapeDataString(dep)}&arr={Uri.EscapeDataString(arr)}";
                var list = await Http.GetFromJsonAsync<List<MyRoute>>(url);
                if (list != null)
                    _ifrRoutes = list;
                Console.WriteLine($"[FlightPlans] IFR routes loaded: {_ifrRoutes.Count}");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FlightPlans] IFR routes fetch failed: " + ex.Message);
                Snackbar.Add("Failed to load IFR routes: " + ex.Message, Severity.Error);
            }
            finally
            {
                _ifrRoutesLoading = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// A new search clears the flight list, the selection, the approach text and both
        /// per-callsign maps before asking api/fr24/flight-summary for up to 6 flights on the
        /// chosen UTC day.
        /// </summary>
        private async Task SearchFr24FlightsAsync()
        {
            if (string.IsNullOrWhiteSpace(_fr24SearchRoute))
            {
                Snackbar.Add("Enter a route (e.g. KSTL-KORD).", Severity.Warning);
                return;
            }

            _fr24Flights.Clear();
            _fr24SelectedFlight = null;
            _fr24ApproachInfo = "";
            _fr24HeadingMap.Clear();
            _fr24DurationMap.Clear();
            _fr24Loading = true;
            StateHasChanged();

            try
            {
                var date = (_fr24SearchDate ?? DateTime.UtcNow.Date).Date;
                var from = $"{date:yyyy-MM-dd}T00:00:00Z";
                var to = $"{date:yyyy-MM-dd}T23:59:59Z";
                var url =
                    $"api/fr24/flight-summary?route={Uri.EscapeDataString(_fr24SearchRoute)}" +
                    $"&fromUtc={Uri.EscapeDataString(from)}" +
                    $"&toUtc={Uri.EscapeDataString(to)}" +
                    "&limit=6";

                var list = await Http.GetFromJsonAsync<List<Fr24FlightSummaryDto>>(url);
                if (list != null)
                    _fr24Flights = list;

                if (_fr24Flights.Count == 0)
                    Snackbar.Add("No flights found for this route/date.", Severity.Info);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FlightPlans] FR24 search failed: " + ex.Message);
                Snackbar.Add("FR24 search error: " + ex.Message, Severity.Error);
            }
            finally
            {
                _fr24Loading = false;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Sets completeFP to the route wrapped in the Dep and Arr ICAOs, e.g. "SWFM W64 SWFP", or
        /// to the route alone if either ICAO is blank. It then draws only a preview of that route.
        /// </summary>
        private async Task UseThisRoute(MyRoute r)
        {
            if (r == null) return;
            _ = RecordFlightPlansDemoAsync("IfrRoute", "Use IFR route", "RowClick", r.Route);
            // ICAO-wrapped flight-plan text (e.g. "SWFM W64 SWFP") drives the map
            var dep = (flightPlanDep ?? "").Trim().ToUpper();
            var arr = (flightPlanArr ?? "").Trim().ToUpper();
            completeFP = string.IsNullOrWhiteSpace(dep) || string.IsNullOrWhiteSpace(arr)
                ? r.Route
                : $"{dep} {r.Route} {arr}";

            // Preview the clicked saved route (MAKE PLAN shows the full list path)
            await DrawIfrRoutePreviewAsync(r);
        }
        /// <summary>
        /// Returns true for points that are not route fixes: an empty name, an airport (tipo
        /// "apt"), or the top-of-climb and top-of-descent markers in long or short form. Name
        /// matches ignore case and surrounding spaces.
        /// </summary>
        private static bool IsNonFixNavlogPoint(PlaceMark p)
        {
            var n = (p.Name ?? "").Trim();
            if (n.Length == 0) return true;
            if (string.Equals(p.tipo, "apt", StringComparison.OrdinalIgnoreCase)) return true;
            return n.Equals("TOP OF CLIMB", StringComparison.OrdinalIgnoreCase)
                || n.Equals("TOP OF DESCENT", StringComparison.OrdinalIgnoreCase)
                || n.Equals("TOC", StringComparison.OrdinalIgnoreCase)
                || n.Equals("TOD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Routes with Id zero or below are skipped without a request. The row leaves _ifrRoutes
        /// only after the server reports success, so on failure the list still shows it.
        /// </summary>
        private async Task DeleteSavedRouteAsync(MyRoute r)
        {
            if (r == null || r.Id <= 0) return;
            try
            {
                var resp = await Http.DeleteAsync($"api/Routes/saved/{r.Id}");
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Could not delete the route: {(int)resp.StatusCode}", Severity.Error);
                    return;
                }
                _ifrRoutes.Remove(r);
                Snackbar.Add("Route deleted.", Severity.Success);
                StateHasChanged();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Could not delete the route: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Builds from completeFP, the text set by UseThisRoute and the VFR prefill, with
        /// fromFlightPlanBox false.
        /// </summary>
        private Task MakePlanFromRouteLineAsync() => MakePlanFromTextAsync(completeFP, false);

        // Make Plan: uses the TEXT shown in the Flight Plan box (route builder / FR24 etc).
        private Task MakePlanFromFlightPlanBoxAsync() => MakePlanFromTextAsync(_geoRefLocalities, fromFlightPlanBox: true);

        // Save PLN: same FP text as MAKE PLAN, but writes the .pln file (still builds the plan).
        private Task SavePlnFromFlightPlanBoxAsync() => MakePlanFromTextAsync(_geoRefLocalities, fromFlightPlanBox: true, savePln: true);
    }

}
