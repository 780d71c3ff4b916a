/*
 * Holds part of the flight-plan page: SimBrief helpers, procedure pickers, bottom-drawer sizing
 * and the "overl" flow that turns double-clicks on an uploaded route image into a flight plan.
 * SimBriefTypeOf maps the installed airframe folder to an ICAO type, which simbriefAircraftType
 * and WarnIfOfpAircraftDiffers both use. In the overlay flow, OnOverlayImageSelected renders the
 * image and hands JS a DotNetObjectReference. JS then calls OnImageRouteDblClick for each traced
 * point, and each point is mirrored into PlaceMarkState so the normal save path sees it.
 * EndOverlayPlanAsync appends the arrival and saves, and ClearOverlayPlan resets both the C#
 * fields and the JS layers before a new trace.
 */
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;

namespace CyvaNiaBlazorClient.Pages
{
    [Route("/flight-plans")]
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        // ==================FlightPlan===========================
        // ----- Preview do traçado IFR antes do (demorado) download do OpenSky -----
        private async Task PreviewOpenSkyAsync(List<PlaceMark> points)
        {
            // Only the two coordinates of each point are sent to JS, not the whole PlaceMark.
            var pts = points.Select(p => new { p.Latitude, p.Longitude }).ToList();
            // The fixed name "fr24_preview" identifies this preview line in the JS polyline calls;
            // the other arguments are passed through unchanged.
            await JS.InvokeVoidAsync("drawNamedPolyline", "fr24_preview", pts, "#E65100", 2, false, 1.0, "opensky");
        }

        private bool _openSkyDialogVisible;
        private double _lat;
        private double _lon;
        private double _alt;
        private bool leftDrawerOpen;
        private bool topDrawerOpen;
        private bool rightDrawerOpen;
        private bool bottomDrawerOpen;
        /// <summary>
        /// localStorage key for the SimBrief user; the key below is the one ToggleOfpPanelAsync
        /// writes.
        /// </summary>
        private const string SimBriefUserKey = "sfm.simbrief.user";
        private const string OfpCollapsedKey = "sfm.ofpPanel.collapsed";
        private bool _ofpCollapsed;
        private bool _starHasVectorHandoff;
        private bool _mapReadyForEndpointFit;
        private int _starDrawGen;
        private bool _ifrUnlocked;
        private bool _showIfrSequenceDialog;
        /// <summary>
        /// Not used anywhere in this code.
        /// </summary>
        private CancellationTokenSource? _ifrSuggestionTimer;
        private bool _ifrRoutesLoading;
        private bool _fr24Loading;
        private Fr24FlightSummaryDto? _fr24SelectedFlight;
        private List<TrackPointDto>? _fr24RawTrack;
        /// <summary>
        /// One reference shared by both image gestures, created lazily by whichever starts first,
        /// so JS can call OnImageRouteDblClick and OnImageRectDefined on this instance.
        /// </summary>
        private DotNetObjectReference<FlightPlans>? _routeTracingRef;
        private PlaceMark? _overlayDep;
        private PlaceMark? _overlayArr;
        /// <summary>
        /// Set by EndOverlayPlanAsync and cleared only by ClearOverlayPlan; while true,
        /// double-clicks add no waypoints and End returns at once.
        /// </summary>
        private bool _overlayEnded;
        private bool _geoRefBusy;
        private bool _hasImgRect;
        /// <summary>
        /// Rectangle corners exactly as JS reports them to OnImageRectDefined; they are only
        /// meaningful while _hasImgRect is true.
        /// </summary>
        private double _imgRectX1;
        private double _imgRectY1;
        private double _imgRectX2;
        private double _imgRectY2;
        /// <summary>
        /// The image element id, polyline name and marker layer below are also used to find and
        /// remove the overlay in JS, so renaming one means every call that uses it must agree.
        /// </summary>
        private const string OverlayImgId = "fp-overl-img";
        private const string OverlayPolylineName = "overl_route";
        private const string OverlayMarkerLayer = "overlroute";
        private string? _vfrAirportWarning;
        private bool _savingPlan;
        private SimBriefResponse? _lastSimBriefResponse;
        private bool _eventAwaitingTransition;
        private bool _reopenSimBriefAfterEvent;
        private bool highRoute;
        private bool lowRoute;
        private bool showHeatmap;
        private bool hideItems;
        private bool deleteItems;
        private bool _mouseScrollEnabled;
        /// <summary>
        /// Snapshot of the map zoom taken when the first overlay waypoint is placed.
        /// </summary>
        private double? _savedZoom;
        private bool airportSmallRunways;
        private int airportMeters;
        private double screenW;
        private double screenH;
        private LGravaNavRunw? _selectedAirport;
        private PlaceMark? _departurePlaceMark;
        private PlaceMark? _arrivalPlaceMark;
        private bool _vfrPlanCompleted;
        private bool _vfrEditEnabled;
        private string? _loadedRideBaseName;
        private const string quote = "\"";
        private bool _initialized;
        private bool _vfrAirspaceNoticeShown;
        private bool _ivaoBusy;
        private const string AllApproaches = "ALL";
        private bool _allApproachesShownField;
        private bool _allShowsEventStars;
        private bool _iacTransitFromMapClick;
        private const string CommonTrunkItem = "Common";
        private bool _iacCommonChosen;
        private bool _showLegs;
        private bool _fixProcsBusy;
        private bool _fixProcsOpen;
        private bool _radarOn;
        private long? _radarFrameUnix;
        private const bool ShowSimPlanTest = false;
        private const string DescentRateTagPrefix = "fp_vsrate_";
        private const double DescentRateDefaultKt = 250.0;
        private const double DescentAboveFl100Kt = 280.0;
        private const double TooSteepFpm = 4000.0;
        private const double TooSteepFtPerNm = 580.0;
        /// <summary>
        /// A 3° path descends about 318.4 ft per nm: tan 3° ≈ 0.0524, times 6076 ft in a nautical
        /// mile.
        /// </summary>
        private const double FtPerNm3Deg = 318.4;
        private const string ThreeDegTodName = "T/D 3°";
        // ==================FlightPlan===========================
        [Inject] public HttpClient Http { get; set; } = default!;
        [Inject] public MapState MapState { get; set; } = default!;
        [Inject] public IDialogService Dialogs { get; set; } = default!;
        [Inject] public IJSRuntime JS { get; set; } = default!;
        [Inject] public ISnackbar Snackbar { get; set; } = default!;
        [Inject] public AirportState AirportState { get; set; } = default!;
        [Inject] public Utils UtilsSvc { get; set; } = default!;
        [Inject] public CyvaNiaBlazorClient.Services.FlightPlanState FlightPlanState { get; set; } = default!;
        [Inject] public PlaceMarkState PlaceMarkState { get; set; } = default!;
        [Inject] public FlightPathViewState FlightPathView { get; set; } = default!;
        [Inject] public SetupState SetupSvc { get; set; } = default!;
        [Inject] public DemoRecorderService DemoRecorder { get; set; } = default!;
        [Inject] public Fr24TrackState Fr24TrackState { get; set; } = default!;
        [Inject] public IFeatureGate FeatureGate { get; set; } = default!;
        [Inject] public LicenseService License { get; set; } = default!;
        [Inject] public ChartGeorefClientService ChartGeoref { get; set; } = default!;

        /// <summary>
        /// Recording is best-effort: any exception is logged to the console, so the UI handler that
        /// awaits this always carries on.
        /// </summary>
        private async Task RecordFlightPlansDemoAsync(string controlName, string controlText, string action = "Click", string? notes = null)
        {
            try
            {
                await DemoRecorder.RecordAsync("FlightPlans", controlName, controlText, action, null, notes);
            }
            catch (Exception demoFail)
            {
                Console.WriteLine($"[DemoRecorder] FlightPlans step not recorded: {demoFail.Message}");
            }
        }

        // The SimBrief raw-data aircraft ICAO: the typed value when set, else the one
        // derived from the installed aircraft, else A320.
        private string simbriefAircraftType
        {
            get => _simbriefTypeTyped.Length > 0
                ? _simbriefTypeTyped
                : (SimBriefTypeOf(MyGlobalsConn.airlinername) ?? "A320");
            // Null becomes "" and whitespace is trimmed, so whitespace-only input falls back to
            // the derived type in the getter.
            set => _simbriefTypeTyped = (value ?? "").Trim();
        }
        //Warns on the FlightPlans page when the loaded OFP was made for a different
        // airframe than the installed one - fuel and weights will not match the flying model.
        private void WarnIfOfpAircraftDiffers(SimBriefOfp? ofp)
        {
            // Folds the NEO codes into their base family, so an A20N plan flown on an A320
            // airframe raises no warning.
            static string Family(string t) => t switch { "A20N" => "A320", "A21N" => "A321", "A19N" => "A319", _ => t };
            var ofpType = (ofp?.AircraftIcao ?? "").Trim().ToUpperInvariant();
            var ownType = SimBriefTypeOf(MyGlobalsConn.airlinername);
            // No warning if the OFP type is blank, the own type can't be derived, or both share a
            // family; e.g. OFP "B738" while the folder maps to "A320" goes on to warn.
            if (ofpType.Length == 0 || ownType == null || Family(ofpType) == Family(ownType)) return;
            Console.WriteLine($"[SimBrief] the OFP was made for a {ofpType}, the aircraft is {MyGlobalsConn.airlinername} ({ownType})");
            // RequireInteraction keeps the warning on screen until the user dismisses it.
            Snackbar.Add($"This SimBrief plan was made for a {ofpType} - you are flying a {ownType} ({MyGlobalsConn.airlinername}). " +
                         $"Fuel and weights won't match: generate a new plan for the {ownType}.",
                Severity.Warning,
                cfg => { cfg.RequireInteraction = true; });
        }

        //Maps the folder name of the installed airframe to its SimBrief raw-data ICAO
        // code; null if it cannot be derived, so the caller can fall back to a default.
        internal static string? SimBriefTypeOf(string folder)
        {
            // Null or blank folder names end up as "" and return null, leaving the fallback to the
            // caller.
            var f = (folder ?? "").Trim().ToUpperInvariant();
            if (f.Length == 0) return null;
            if (f.StartsWith("B737800") || f == "B738") return "B738";
            if (f.StartsWith("B737900")) return "B739";
            if (f.StartsWith("B737700")) return "B737";
            if (f.StartsWith("B777300")) return "B77W";
            if (f.StartsWith("B777200")) return "B772";
            // "10" is tested before "9", so a folder like "B787-10" gives B78X, "B7879" gives
            // B789, and any other B787 folder gives B788.
            if (f.StartsWith("B787"))
                return f.Contains("10") ? "B78X" : (f.Contains("9") ? "B789" : "B788");
            if (f.StartsWith("A380")) return "A388";
            // The first four characters are the type, e.g. "A321NEO" becomes "A321".
            if (f.StartsWith("A320") || f.StartsWith("A321") || f.StartsWith("A319"))
                return f.Substring(0, 4);
            if (f.StartsWith("C172")) return "C172";
            // plausible raw ICAO already (4 letters/digits, e.g. CL60, E175)
            return f.Length <= 4 ? f : null;
        }

        private string _simbriefUser
        {
            // The username lives on the shared FlightPlanState, not on this component; the setter
            // trims it and maps null to "".
            get => FlightPlanState.SimBriefUser;
            set => FlightPlanState.SimBriefUser = (value ?? "").Trim();
        }

        private async Task ToggleOfpPanelAsync()
        {
            // The panel state flips first; a failed localStorage write is swallowed, so only
            // persistence is lost. The value is stored as "1" or "0".
            _ofpCollapsed = !_ofpCollapsed;
            try { await JS.InvokeVoidAsync("localStorage.setItem", OfpCollapsedKey, _ofpCollapsed ? "1" : "0"); }
            catch { }
        }

        /// <summary>
        /// Formats a value in thousands with one decimal: 12345 becomes "12.3"; zero or negative
        /// gives an empty string.
        /// </summary>
        private static string Thousands(double v) =>
            v > 0 ? (v / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) : "";

        // Endpoint the app uses to fetch the pilot's OWN (latest) SimBrief plan.
        private string SimBriefLatestUrl => _simbriefUser.Length > 0
            ? "api/SimBrief/latest?user=" + Uri.EscapeDataString(_simbriefUser)
            : "api/SimBrief/latest";

        // Shows a snackbar when the SimBrief fetch did not produce a plan (not configured,
        // wrong Pilot ID, unreachable). Returns true when the response should be ignored.
        private bool ReportSimBriefProblem(SimBriefResponse? r)
        {
            // Null, successful or message-less responses return false and are processed as usual;
            // only a failure that carries a message is reported.
            if (r == null || r.Success || string.IsNullOrWhiteSpace(r.Message)) return false;
            Snackbar.Add(
                r.Message == "NO_SIMBRIEF_USER"
                    ? "Set your SimBrief username or Pilot ID (next to the SimBrief buttons) to load your flight plans."
                    : "SimBrief: " + r.Message + " - check the SimBrief username or Pilot ID.",
                Severity.Warning,
                cfg => { cfg.RequireInteraction = true; });
            return true;
        }
        // ----- Procedure-selection dropdowns in the SimBrief button row.
        private string selectedSidProc
        {
            get => _selectedSidProc;
            // Null becomes "", and the value is pushed to FlightPlanState under its kind ("SID",
            // "STAR", "APP"); assigning the backing field directly would skip that sync.
            set { _selectedSidProc = value ?? ""; FlightPlanState.SetProcedure("SID", _selectedSidProc); }
        }
        private string selectedStarProc
        {
            get => _selectedStarProc;
            set { _selectedStarProc = value ?? ""; FlightPlanState.SetProcedure("STAR", _selectedStarProc); }
        }
        private string selectedAppProc
        {
            get => _selectedAppProc;
            set { _selectedAppProc = value ?? ""; FlightPlanState.SetProcedure("APP", _selectedAppProc); }
        }
        private bool _symbolViewEnabled => FlightPathView.Mode == "S";
        // Departure / Arrival ICAO + runway, aliases of the flight-plan fields.
        private string DepartureIcao => flightPlanDep;
        private string ArrivalIcao => flightPlanArr;
        private string DepartureRunway => flightPlanDepRunway;
        private string ArrivalRunway => flightPlanArrRunway;
        // Flight time shown for a fr24 route: the value joined by ident when known, else
        // the span between departure and arrival times; "—" when neither is available.
        private string Fr24Duration(Fr24FlightSummaryDto f)
        {
            // A duration already known for the callsign wins. Otherwise the times are parsed:
            // departure 10:00 and arrival 12:05 give "2h05m". A span that is zero, negative or
            // unparsable gives "—".
            if (_fr24DurationMap.TryGetValue(f.Callsign, out var d)) return d;
            if (DateTime.TryParse(f.DepTimeUtc, out var dep) && DateTime.TryParse(f.ArrTimeUtc, out var arr))
            {
                var span = arr - dep;
                if (span.TotalMinutes > 0) return $"{(int)span.TotalHours}h{span.Minutes:00}m";
            }
            return "—";
        }
        // Bottom drawer height — 62px for the overl instruction row, sized to the route
        // list for ifr / fr24.
        private string BottomDrawerHeight
        {
            get
            {
                if (string.Equals(flightRules, "overl", StringComparison.OrdinalIgnoreCase)) return "62px";
                if (string.Equals(flightRules, "ifr", StringComparison.OrdinalIgnoreCase))
                {
                    // The row count is clamped to 1..8 and one extra row is added for the header:
                    // 3 routes give (3+1)*28+32 = 144px, 0 routes give 88px, and 20 routes cap at
                    // 284px.
                    int visibleRows = Math.Min(Math.Max(_ifrRoutes.Count, 1), 8);
                    int loadingExtra = _ifrRoutesLoading ? 14 : 0;
                    return $"{(visibleRows + 1) * 28 + 32 + loadingExtra}px";
                }
                if (string.Equals(flightRules, "fr24", StringComparison.OrdinalIgnoreCase))
                {
                    // FR24 clamps to 1..6 rows with a larger fixed part: 10 flights give
                    // (6+1)*28+70 = 266px, plus 14 while loading.
                    int visibleRows = Math.Min(Math.Max(_fr24Flights.Count, 1), 6);
                    int loadingExtra = _fr24Loading ? 14 : 0;
                    return $"{(visibleRows + 1) * 28 + 70 + loadingExtra}px";
                }
                // Every other flight-rules mode gets a fixed height.
                return "310px";
            }
        }
        // ---------- ImgGeoRef: image upload + pixel→geo route tracing ----------
        private async Task OnOverlayImageSelected(InputFileChangeEventArgs e)
        {
            await RecordFlightPlansDemoAsync("LoadOverlayImage", "Load overlay image", "Click");
            var file = e.File;
            if (file == null) return;
            try
            {
                // A new image invalidates any rectangle drawn on the previous one.
                _hasImgRect = false;
                using var ms = new MemoryStream();
                // The read is capped at 25 MB; a larger file makes the stream throw, which lands
                // in the catch below as an error snackbar.
                await file.OpenReadStream(maxAllowedSize: 25 * 1024 * 1024).CopyToAsync(ms);
                var b64 = Convert.ToBase64String(ms.ToArray());
                // PNG is assumed when the browser reports no content type.
                var mime = string.IsNullOrEmpty(file.ContentType) ? "image/png" : file.ContentType;
                _overlayImageDataUrl = $"data:{mime};base64,{b64}";
                // The data URL has to render into the img element before JS can look it up by
                // OverlayImgId.
                StateHasChanged();
                // Wait a tick for the <img> to render into the DOM.
                await Task.Yield();
                _routeTracingRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("setupRouteTracingOverlay", OverlayImgId, _routeTracingRef);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Overl] image load failed: {ex.Message}");
                Snackbar.Add($"Failed to load image: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// JS calls this with the geographic position of each double-click on the traced image;
        /// each call adds one waypoint, draws its pin and redraws the route.
        /// </summary>
        [JSInvokable]
        public async Task OnImageRouteDblClick(double lat, double lon)
        {
            // If a previous plan was ended, ignore double-clicks until the user clicks
            // Clear — otherwise dbl-clicking past the airport would silently extend the
            // plan after the Save panel showed up.
            if (_overlayEnded)
            {
                Snackbar.Add("Plan ended. Press Clear to start a new one.", Severity.Info);
                return;
            }
            // First WP triggers a Dep ICAO lookup so _overlayDep is in scope when Save fires.
            if (_overlayWaypoints.Count == 0)
            {
                // Snapshot the current zoom.
                zoomLevel = await ReadMapZoomAsync();
                // This is the first point of a new trace, so the departure lookup below runs only
                // once per plan.
                _savedZoom = zoomLevel;
                // If the lookup fails or Dep is empty, no departure is added but the waypoint
                // still is.
                await TryAddOverlayDepAsync();
            }
            var wpIndex = _overlayWaypoints.Count + 1;
            // Names are padded to two digits (WP01, WP02 …); the 100th becomes WP100.
            var name = $"WP{wpIndex:D2}";
            _overlayWaypoints.Add(new OverlayWaypoint(name, lat, lon));
            // Mirror to PlaceMarks so the .pln save picks it up via the standard path.
            int ordem = _overlayWaypoints.Count;
            PlaceMarkState.PlaceMarks.Add(new PlaceMark
            {
                Name = name,
                Latitude = lat,
                Longitude = lon,
                Altitude = 0,
                ordem = ordem,
                origem = "overl",
                polyname = OverlayPolylineName,
            });
            // The list was changed in place, so listeners must be notified explicitly.
            PlaceMarkState.NotifyChanged();
            Console.WriteLine($"[Overl] Added {name} at ({lat:F5}, {lon:F5}) — wpCount={_overlayWaypoints.Count}");
            // Visible pin on the map (orange dot).
            await JS.InvokeVoidAsync("drawDotMarker", name, lat, lon, "#FFA500", OverlayMarkerLayer, "overlroute_" + name);
            // Auto-draw connecting polyline as soon as we have 2+ points.
            await RedrawOverlayPolylineAsync();
            StateHasChanged();
        }

        // Adds a Dep PlaceMark for the departure ICAO, with its coordinates looked up
        // through AirportInfo.
        private async Task TryAddOverlayDepAsync()
        {
            // Null and empty are handled alike: both stop here with a warning.
            var dep = (flightPlanDep ?? "").Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(dep))
            {
                Snackbar.Add("Set Dep ICAO before tracing — first WP will be used as departure.", Severity.Warning);
                return;
            }
            try
            {
                var info = await Http.GetFromJsonAsync<AirportLocationInfo>("api/AirportInfo/" + dep);
                // A 0,0 position is treated as "not found", the same as a null response.
                if (info == null || (info.Latitude == 0.0 && info.Longitude == 0.0))
                {
                    Console.WriteLine($"[Overl] Dep {dep}: AirportInfo returned no coords.");
                    return;
                }
                _overlayDep = new PlaceMark
                {
                    Name = dep,
                    Latitude = info.Latitude,
                    Longitude = info.Longitude,
                    Altitude = 0,
                    ordem = 0,
                    origem = "overl",
                    polyname = OverlayPolylineName,
                    tipo = "dep",
                };
                PlaceMarkState.PlaceMarks.Add(_overlayDep);
                PlaceMarkState.NotifyChanged();
                Console.WriteLine($"[Overl] Prepended Dep {dep} at ({info.Latitude:F4}, {info.Longitude:F4})");
            }
            catch (Exception ex)
            {
                // Lookup errors are only logged; tracing carries on without a departure point.
                Console.WriteLine($"[Overl] Dep lookup failed: {ex.Message}");
            }
        }

        private async Task EndOverlayPlanAsync()
        {
            await RecordFlightPlansDemoAsync("EndOverlayPlan", "End overlay flight plan", "Click");
            // With no waypoints the user is warned; a plan already ended returns silently.
            if (_overlayWaypoints.Count == 0)
            {
                Snackbar.Add("Trace at least one waypoint first.", Severity.Warning);
                return;
            }
            if (_overlayEnded) return;

            var arr = (flightPlanArr ?? "").Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(arr))
            {
                Snackbar.Add("Set Arr ICAO before ending the plan.", Severity.Warning);
                return;
            }
            try
            {
                // Unlike the departure lookup, missing coordinates here abort with a warning and
                // leave the plan open for another try.
                var info = await Http.GetFromJsonAsync<AirportLocationInfo>("api/AirportInfo/" + arr);
                if (info == null || (info.Latitude == 0.0 && info.Longitude == 0.0))
                {
                    Snackbar.Add($"Couldn't fetch coords for {arr}.", Severity.Warning);
                    return;
                }
                _overlayArr = new PlaceMark
                {
                    Name = arr,
                    Latitude = info.Latitude,
                    Longitude = info.Longitude,
                    Altitude = 0,
                    ordem = _overlayWaypoints.Count + 1,
                    origem = "overl",
                    polyname = OverlayPolylineName,
                    tipo = "arr",
                };
                PlaceMarkState.PlaceMarks.Add(_overlayArr);
                PlaceMarkState.NotifyChanged();
                // Both flags are set before the redraw and save, so the save sees the plan as
                // ended and tagged "Ovrl".
                _overlayEnded = true;
                _lastRouteSource = "Ovrl";

                await RedrawOverlayPolylineAsync();

                Snackbar.Add($"Plan ended: {_overlayDep?.Name ?? "?"} → {arr} with {_overlayWaypoints.Count} WPs.", Severity.Success);
                // No auto-zoom here: the map stays at the user's current level.
                StateHasChanged();
                // Auto-save immediately.
                await SaveSimbriefFlightPlan();
            }
            catch (Exception ex)
            {
                // Errors from the lookup or from the save both land here; once the arrival was
                // added, the plan stays ended and only Clear reopens it.
                Snackbar.Add($"End Plan error: {ex.Message}", Severity.Error);
            }
        }

        private async Task RedrawOverlayPolylineAsync()
        {
            // The route order is departure (if any), waypoints, then arrival (if any).
            var locs = new List<PolylineLocation>();
            if (_overlayDep != null) locs.Add(new PolylineLocation(_overlayDep.Latitude, _overlayDep.Longitude));
            locs.AddRange(_overlayWaypoints.Select(w => new PolylineLocation(w.Lat, w.Lon)));
            if (_overlayArr != null) locs.Add(new PolylineLocation(_overlayArr.Latitude, _overlayArr.Longitude));
            // With one waypoint and no departure there is nothing to draw; a departure plus one
            // waypoint already makes a two-point line.
            if (locs.Count < 2) return;

            // The old line is removed before drawing under the same name, so each call replaces it
            // instead of stacking copies.
            await JS.InvokeVoidAsync("removePolyline", OverlayPolylineName);
            await NovaPolylineLocs(locs, OverlayPolylineName, "#FF00FF", 4, false, OverlayMarkerLayer);
        }

        // Wipes the Overl plan and resets the UI to its post-pick empty state.
        private async Task ClearOverlayPlan()
        {
            await RecordFlightPlansDemoAsync("ClearOverlayPlan", "Clear overlay plan", "Click");
            _overlayWaypoints.Clear();
            _overlayDep = null;
            _overlayArr = null;
            _overlayEnded = false;
            _hasImgRect = false;
            _geoRefLocalities = "";
            // Removes every overlay PlaceMark at once: departure, arrival and waypoints share the
            // "overl" origin.
            PlaceMarkState.PlaceMarks.RemoveAll(p => p.origem == "overl");
            PlaceMarkState.NotifyChanged();
            _overlayImageDataUrl = "";
            // JS cleanup follows the C# reset: the tracing handlers, the rectangle, the route
            // line, the overlay pins and any georef lines and pins.
            await JS.InvokeVoidAsync("disposeRouteTracingOverlay");
            await JS.InvokeVoidAsync("clearImageRectOverlay");
            await JS.InvokeVoidAsync("removePolyline", OverlayPolylineName);
            await JS.InvokeVoidAsync("deletePinsbyTagPrefix", OverlayMarkerLayer);
            await JS.InvokeVoidAsync("deletePolylinesPrefix", "georef_");
            await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "georef_loc");
            StateHasChanged();
        }

        // JSInvokable called from JS when the user has drawn a rectangle.
        // Dispose comes from the ClearOverlayPlan handler.
        [JSInvokable]
        public Task OnImageRectDefined(double x1, double y1, double x2, double y2)
        {
            // Stores the corners exactly as reported and marks the rectangle as available.
            _imgRectX1 = x1;
            _imgRectY1 = y1;
            _imgRectX2 = x2;
            _imgRectY2 = y2;
            _hasImgRect = true;
            StateHasChanged();
            return Task.CompletedTask;
        }

        // Arms the rectangle-drag gesture on the overlay image. A fresh drag replaces any
        // previous rect (_hasImgRect is cleared here; OnImageRectDefined re-sets it).
        private async Task StartImageRectDrawAsync()
        {
            await RecordFlightPlansDemoAsync("StartImageRectDraw", "Select image rectangle", "Click");
            _hasImgRect = false;
            _routeTracingRef ??= DotNetObjectReference.Create(this);
            // Uses the same shared reference, so JS reports the finished drag through
            // OnImageRectDefined.
            await JS.InvokeVoidAsync("setupImageRectDraw", OverlayImgId, _routeTracingRef);
            StateHasChanged();
        }
    }
}
