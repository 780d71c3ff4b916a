/*
 * Builds and maintains the flight plan's route text and drives the page's map through JS interop.
 * The route box is filled from the chosen SID, STAR and approach fixes. Runway lists load when the
 * airport fields lose focus. The first render sets up the map, draws the endpoint airports and any
 * pending route, and registers the component for script callbacks. Sectional and radar overlays,
 * zoom controls and airport markers are also driven through script calls, with sectional settings
 * kept in MapState. Bookkeeping fields (_boxAutoText, _boxArrivalFixes, _boxDepartureFixes)
 * remember what the box last received automatically, so a later pass can tell automatic text from
 * the user's own words and replace only the former.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Pages
{
public partial class FlightPlans
{
    /// <summary>
    /// Rebuilds the route box from the current procedure choices. It gathers STAR and approach
    /// fixes into an arrival list and SID fixes into a departure list, then either writes a fresh
    /// route string or splices the new fixes into text the user has edited. It leaves the box alone
    /// when the route came from a briefing.
    /// </summary>
    private async Task AutoFillFlightPlanBoxAsync()
    {
        // A SimBrief briefing supplies its own route — never overwrite it with a chart transition list
        if (_lastSimBriefResponse != null && _lastRouteSource == "Simbrief") return;

        // A procedure only contributes fixes when IsProcSelectionComplete accepts it together with
        // its transition against the known transition names.
        bool sidChosen = IsProcSelectionComplete(selectedSidProc, selectedSidTransit, SidTransitNames);
        bool starChosen = IsProcSelectionComplete(selectedStarProc, selectedStarTransit, StarTransitNames);
        // The approach also counts as chosen when the common IAC option is set and a procedure
        // name exists, even without a transition.
        bool appChosen = IsProcSelectionComplete(selectedAppProc, selectedIacTransit, IacTransitNames)
                       || (_iacCommonChosen && !string.IsNullOrWhiteSpace(selectedAppProc));

        // A procedure picked without its transition gets no fixes — say so instead of a silently emptied box
        HintTransitMissing("SID", selectedSidProc, selectedSidTransit, SidTransitNames, "SID Transit");
        HintTransitMissing("STAR", selectedStarProc, selectedStarTransit, StarTransitNames, "STAR Transit");
        // With the common IAC option set, no transition is needed, so no hint is shown for the
        // approach.
        if (!_iacCommonChosen) HintTransitMissing("Approach", selectedAppProc, selectedIacTransit, IacTransitNames, "IAC Transition");

        Console.WriteLine($"[SidApp] chosen: SID {selectedSidProc}/{selectedSidTransit} {(sidChosen ? "in" : "out")}, " +
            $"STAR {selectedStarProc}/{selectedStarTransit} {(starChosen ? "in" : "out")}, " +
            $"App {selectedAppProc}/{selectedIacTransit} {(appChosen ? "in" : "out")}, Arr runway '{flightPlanArrRunway}'");

        // Chart fixes: the STAR transition, plus the approach fixes
        List<string> starFixes = starChosen ? ProcFixesQuiet(_starTransitions, selectedStarProc, selectedStarTransit) ?? new() : new();

        List<string> iapFixes = new();
        // Approach fixes come from the server, not from local transition data. A failure is only
        // logged and leaves the list empty, so the route still builds from the STAR fixes alone.
        if (appChosen)
        {
            try
            {
                var afx = await RouteGenEndpoints.GetApproachFixesAsync(Http, ArrivalIcao, selectedAppProc, selectedIacTransit);
                // Only the first tuple element, the fix identifier, is kept.
                iapFixes = afx.Select(f => f.Item1).ToList();
            }
            catch (Exception ex) { Console.WriteLine($"[SidApp] approach fixes not read: {ex.Message}"); }
        }

        // DME fixes of the approach are stripped — SimBrief cannot place them
        int iapBefore = iapFixes.Count;
        iapFixes = RouteString.WithoutNavaidNamedFixes(iapFixes);
        // The difference is used only for the log line below.
        int iapDmeRemoved = iapBefore - iapFixes.Count;
        if (iapDmeRemoved > 0)
            Console.WriteLine($"[SidApp] {iapDmeRemoved} DME fix(es) of the approach left out of the route (SimBrief does not know them)");

        string arr = (flightPlanArr ?? "").Trim().ToUpperInvariant();
        // STAR fixes come first, then approach fixes. Each is trimmed and uppercased, and the list
        // drops empty names, the arrival airport itself, names starting with a digit and runway
        // names such as RW27. Distinct keeps the first occurrence, so STAR [ABC, DEF] plus
        // approach [DEF, RW09, GHI] gives [ABC, DEF, GHI].
        var arrival = starFixes.Concat(iapFixes)
            .Select(f => (f ?? "").Trim().ToUpperInvariant())
            .Where(f => f.Length > 0 && f != arr && !char.IsDigit(f[0]) && !Regex.IsMatch(f, "^RW\\d"))
            .Distinct().ToList();

        string dep = (flightPlanDep ?? "").Trim().ToUpperInvariant();
        // The departure list is filtered the same way against the departure airport.
        var departure = (sidChosen ? ProcFixesQuiet(_sidTransitions, selectedSidProc, selectedSidTransit) ?? new() : new())
            .Select(f => (f ?? "").Trim().ToUpperInvariant())
            .Where(f => f.Length > 0 && f != dep && !char.IsDigit(f[0]) && !Regex.IsMatch(f, "^RW\\d"))
            .Distinct().ToList();
        // With nothing chosen, the box is cleared only if it still holds exactly the last
        // automatic text; text the user changed is kept.
        if (arrival.Count == 0 && departure.Count == 0)
        {
            // An empty _boxAutoText means nothing was written automatically, so there is nothing
            // to take back.
            if (_boxAutoText.Length > 0 && ((_geoRefLocalities ?? "").Trim() == _boxAutoText))
            {
                _geoRefLocalities = ""; _boxAutoText = ""; _boxArrivalFixes = new(); _boxDepartureFixes = new();
                Console.WriteLine("[SidApp] auto: no SID / STAR / approach with its transition chosen - box emptied");
                StateHasChanged();
            }
            return;
        }

        // Runways go with the airport names for SimBrief
        string? arrRwyBare = NormalizeRunwayForSimBrief(flightPlanArrRunway);
        // A null result means no runway is attached to that airport in the route string.
        string? depRwyBare = NormalizeRunwayForSimBrief(flightPlanDepRunway);
        // A SID transition named after a runway stands in for the departure runway when none was
        // selected.
        if (depRwyBare == null && selectedSidTransit.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            depRwyBare = selectedSidTransit; // a runway transit of the SID names it as departure runway

        string fromBox = (_geoRefLocalities ?? "").Trim();
        // An empty box, or one unchanged since the last automatic fill, is regenerated whole;
        // anything else goes through the merge below.
        if (fromBox.Length == 0 || fromBox == _boxAutoText)
        {
            _geoRefLocalities = RouteString.SidStarApproach(departure, arrival, null,
                flightPlanDep, depRwyBare, arr, arrRwyBare);
        }
        else
        {
            // Replacement in place: the automatic elements out, the current chosen ones in.
            var boxWords = fromBox.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !_boxArrivalFixes.Contains(w) && !_boxDepartureFixes.Contains(w)).ToList();
            // D keeps the arrival word already in the box (the last one whose FixIdent is the
            // arrival airport), so a runway suffix the user typed survives. Only when there is
            // none is it built as airport or airport/runway. O does the same with the first
            // departure word.
            string D = boxWords.LastOrDefault(w => FixIdent(w) == arr) ?? (arrRwyBare != null ? arr + "/" + arrRwyBare : arr);
            string O = boxWords.FirstOrDefault(w => dep.Length > 0 && FixIdent(w) == dep) ?? (depRwyBare != null && dep.Length > 0 ? dep + "/" + depRwyBare : dep);

            // oi is the departure airport's index, or -1 when absent. ei marks where the arrival
            // part starts: the first new arrival fix, else the last arrival-airport word, else the
            // end of the list.
            int oi = boxWords.FindIndex(w => dep.Length > 0 && FixIdent(w) == dep);
            int ei = arrival.Count > 0 ? boxWords.FindIndex(w => w == arrival[0]) : -1;
            if (ei < 0) ei = boxWords.FindLastIndex(w => FixIdent(w) == arr);
            if (ei < 0) ei = boxWords.Count;
            // The words strictly between oi and ei form the user's middle route. With oi = -1 the
            // skip starts at 0, and Math.Max stops a negative count when ei is not after oi.
            // Example: departure at index 0 and arrival airport at index 3 keep indexes 1 and 2,
            // minus any word that is now a departure fix or the arrival airport.
            var middle = boxWords.Skip(oi + 1).Take(Math.Max(0, ei - oi - 1))
                .Where(w => !departure.Contains(w) && FixIdent(w) != arr).ToList();

            var parts = new List<string>();
            if (O.Length > 0) parts.Add(O);
            parts.AddRange(departure); parts.AddRange(middle);
            // Arrival fixes already placed by the departure or middle part are not repeated.
            parts.AddRange(arrival.Where(f => !parts.Contains(f)));
            if (D.Length > 0) parts.Add(D);
            _geoRefLocalities = string.Join(" ", parts);
        }
        // These three fields let the next call strip exactly what this call inserted and recognise
        // untouched automatic text.
        _boxArrivalFixes = arrival; _boxDepartureFixes = departure;
        _boxAutoText = _geoRefLocalities;
        Console.WriteLine($"[SidApp] auto {selectedStarProc}/{selectedStarTransit} + {selectedAppProc}/{selectedIacTransit}: {_geoRefLocalities}");
        StateHasChanged();
    }

    /// <summary>
    /// Runs when the departure field loses focus. An empty field clears the runway list. Otherwise
    /// the runways are loaded, the AllApproaches entry is put first if missing, and it becomes the
    /// selected runway. The result is then pushed to FlightPlanState.
    /// </summary>
    private async Task OnFlightPlanDepLostFocus()
    {
        await RecordFlightPlansDemoAsync("DepartureAirport", "Departure airport", "Blur", flightPlanDep);
        if (string.IsNullOrWhiteSpace(flightPlanDep))
        {
            FlightPlanDepartureRunways.Clear();
            StateHasChanged();
            return;
        }

        try
        {
            FlightPlanDepartureRunways = await UtilsSvc.lerunways(flightPlanDep.Trim(), Navigation.BaseUri);
            // With no runways found, the previously selected runway is kept and still passed to
            // FlightPlanState.
            if (FlightPlanDepartureRunways == null || FlightPlanDepartureRunways.Count == 0)
            {
                Snackbar.Add($"No runways found for {flightPlanDep}", Severity.Info);
                FlightPlanDepartureRunways = new List<string>();
            }
            else
            {
                Snackbar.Add($"Loaded {FlightPlanDepartureRunways.Count} runway(s) for {flightPlanDep}", Severity.Success);
                if (!FlightPlanDepartureRunways.Contains(AllApproaches))
                    FlightPlanDepartureRunways.Insert(0, AllApproaches);
                // Default to the first runway in the list (ALL)
                flightPlanDepRunway = FlightPlanDepartureRunways[0];
            }
            FlightPlanState.SetDeparture(flightPlanDep.Trim(), flightPlanDepRunway);
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // On failure FlightPlanState is not updated and the list is reset so bindings never
            // see null.
            Snackbar.Add($"Failed to load runways for {flightPlanDep}", Severity.Warning);
            Console.WriteLine(ex);
            // Ensure list is initialized even on error
            FlightPlanDepartureRunways = new List<string>();
        }
    }

    /// <summary>
    /// Mirror of the departure handler for the arrival field, feeding FlightPlanArrivalRunways and
    /// FlightPlanState.SetArrival.
    /// </summary>
    private async Task OnFlightPlanArrLostFocus()
    {
        await RecordFlightPlansDemoAsync("ArrivalAirport", "Arrival airport", "Blur", flightPlanArr);
        if (string.IsNullOrWhiteSpace(flightPlanArr))
        {
            FlightPlanArrivalRunways.Clear();
            StateHasChanged();
            return;
        }

        try
        {
            FlightPlanArrivalRunways = await UtilsSvc.lerunways(flightPlanArr.Trim(), Navigation.BaseUri);
            if (FlightPlanArrivalRunways == null || FlightPlanArrivalRunways.Count == 0)
            {
                Snackbar.Add($"No runways found for {flightPlanArr}", Severity.Info);
                FlightPlanArrivalRunways = new List<string>();
            }
            else
            {
                Snackbar.Add($"Loaded {FlightPlanArrivalRunways.Count} runway(s) for {flightPlanArr}", Severity.Success);
                if (!FlightPlanArrivalRunways.Contains(AllApproaches))
                    FlightPlanArrivalRunways.Insert(0, AllApproaches);
                // Default to the first runway in the list (ALL)
                flightPlanArrRunway = FlightPlanArrivalRunways[0];
            }
            FlightPlanState.SetArrival(flightPlanArr.Trim(), flightPlanArrRunway);
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to load runways for {flightPlanArr}", Severity.Warning);
            Console.WriteLine(ex);
            // Ensure list is initialized even on error
            FlightPlanArrivalRunways = new List<string>();
        }
    }
    /// <summary>
    /// The IFR suggestion check sits outside the _initialized guard and depends only on
    /// firstRender. Map setup, endpoint drawing, pending-route drawing, callback registration and
    /// chart setup run once, in that order, guarded by _initialized.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {        
        // IFR flight without a pending route: show the IFR sequence suggestion
        if (firstRender && string.Equals(flightRules, "ifr", StringComparison.OrdinalIgnoreCase)
            && FlightPlanState.PendingRoute == null)
        {
            ShowIfrSequenceSuggestion();
            StateHasChanged();
        }

        Console.WriteLine($"[OnAfterRenderAsync] Called - firstRender: {firstRender}, _initialized: {_initialized}");
        if (firstRender && !_initialized)
        {
            Console.WriteLine("[OnAfterRenderAsync] Entering initialization block");
            // The window size from the script is kept in screenW and screenH.
            var size = await JS.InvokeAsync<ScreenSize>("blazorSizing.getWindowSize");
            screenW = size.width;
            screenH = size.height;
            _initialized = true;

            // Load map
            Console.WriteLine($"[OnAfterRenderAsync] UseExternalMap: {UseExternalMap}, mapKey: '{azureMapsKey}', provider: '{_mapProvider}'");
            // Three cases: an own map with a key is created and then drawn on, an own map without
            // a key only warns, and an external workspace map is drawn on directly.
            if (!UseExternalMap && !string.IsNullOrWhiteSpace(azureMapsKey))
            {
                Console.WriteLine("[FlightPlans] Initializing map...");
                await JS.InvokeVoidAsync("initializeMapWhenReady", azureMapsKey, _mapProvider);
                await JS.InvokeVoidAsync("setMapMouseScrollEnabled", false);
                // The ready flag is raised before the endpoint airports are drawn in both map
                // cases; without a key it stays unset.
                _mapReadyForEndpointFit = true;
                await DrawAndFitEndpointAirportsAsync();
            }
            else if (!UseExternalMap)
            {
                Console.WriteLine("[OnAfterRenderAsync] Map key is null or empty");
                Snackbar.Add("Map key not found. Add one to configuration.", Severity.Warning);
            }
            else
            {
                Console.WriteLine("[OnAfterRenderAsync] UseExternalMap is true - using workspace map");
                _mapReadyForEndpointFit = true;
                await DrawAndFitEndpointAirportsAsync();
            }

            // Draw any route selected elsewhere now that endpoint airports are already in the map.
            await DrawPendingRouteAsync();

            // Register JS→.NET callbacks (DotNetObjectReference). The registration function may not
            // be loaded yet, so it is polled for up to 30 attempts before giving up.
            Console.WriteLine("[FlightPlans] Registering component for callbacks...");
            // One reference to this component is created and handed to the script so it can call
            // back into .NET.
            var dotNetRef = DotNetObjectReference.Create(this);
            bool registered = false;
            // At most 30 tries with a 100 ms pause after each failed one, about three seconds in
            // all; a success breaks out before the pause.
            for (int attempt = 0; attempt < 30 && !registered; attempt++)
            {
                try
                {
                    // The eval call only tests whether the registration function exists yet, so
                    // calling it early cannot throw.
                    var ready = await JS.InvokeAsync<bool>("eval",
                        "typeof window.registerFlightPlansComponent === 'function'");
                    if (ready)
                    {
                        await JS.InvokeVoidAsync("registerFlightPlansComponent", dotNetRef);
                        registered = true;
                        break;
                    }
                }
                catch (Exception ex) { Console.WriteLine($"[FlightPlans] register attempt {attempt} failed: {ex.Message}"); }
                await Task.Delay(100);
            }
            if (!registered)
                Console.WriteLine("[FlightPlans] WARNING: registerFlightPlansComponent never became available — waypoint click callbacks will not fire");
            else
                Console.WriteLine("[FlightPlans] Component registration complete");

            // Initialize chart
            try
            {
                // Chart setup errors are ignored, so a missing script function does not stop the
                // rest of the page.
                await JS.InvokeVoidAsync("initializeChart");
            }
            catch { }
        }
        else
        {
            Console.WriteLine("[OnAfterRenderAsync] Skipping initialization - not firstRender or already initialized");
        }
    }
    // ── Zoom sync ─────────────────────────────────────────────────────────────

    // Sends the current zoom level to the map.
    private async Task SetZoom()
    {
        await JS.InvokeVoidAsync("setMapZoom", zoomLevel);
    }

    // ── Sectional ─────────────────────────────────────────────────────────────
    // Sectional chart tiles shown over the map. The state lives in MapState so the
    // other pages can keep drawing the chart as it was.
    private bool _sectionalOn
    {
        // These properties forward to MapState, so the overlay state is shared rather than held by
        // this component.
        get => MapState.SectionalOn;
        set => MapState.SectionalOn = value;
    }
    private double _sectionalOpacity
    {
        get => MapState.SectionalOpacity;
        set => MapState.SectionalOpacity = value;
    }
    private string _sectionalInfo
    {
        get => MapState.SectionalInfo;
        set => MapState.SectionalInfo = value;
    }

    /// <summary>
    /// Turning off removes the layer, ignoring script errors, and clears the info text. Turning on
    /// lists the charts from the server, adds one tile layer covering all of them, and warns about
    /// expired editions.
    /// </summary>
    private async Task ToggleSectional()
    {
        if (_sectionalOn)
        {
            try { await JS.InvokeVoidAsync("removeSectionalLayer"); } catch { }
            _sectionalOn = false;
            _sectionalInfo = "";
            return;
        }

        List<SectionalChartDto> charts;
        try
        {
            Snackbar.Add("Loading the VFR Sectional charts...", Severity.Info);
            string json = await Http.GetStringAsync("api/Sectional/list");
            charts = JsonConvert.DeserializeObject<List<SectionalChartDto>>(json) ?? new();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Sectional charts not read: " + ex.Message, Severity.Error);
            return;
        }
        if (charts.Count == 0)
        {
            Snackbar.Add("No Sectional chart found. Put the FAA GeoTIFF (.tif + .tfw + .htm) in SFMFiles\\Sections.", Severity.Warning);
            return;
        }

        // The bounds span all charts: [[min West, min South], [max East, max North]]. Charts with
        // West -100 and -95 and East -90 and -85 give a box from -100 to -85.
        double[][] bbox = {
            new[] { charts.Min(c => c.West),  charts.Min(c => c.South) },
            new[] { charts.Max(c => c.East),  charts.Max(c => c.North) }
        };
        bool ok = false;
        try
        {
            // The script returns whether the layer was added; an exception leaves ok false and
            // leads to the error message below.
            ok = await JS.InvokeAsync<bool>("addSectionalLayer",
                "/api/Sectional/tiles/{z}/{x}/{y}.png", bbox, _sectionalOpacity, true);
        }
        catch (Exception ex) { Console.WriteLine("[Sectional] " + ex.Message); }

        if (!ok)
        {
            Snackbar.Add("The Sectional layer could not be added to the map.", Severity.Error);
            return;
        }

        _sectionalOn = true;
        // The info line shows each chart name without " SEC" together with its edition and expiry.
        _sectionalInfo = string.Join(", ", charts.Select(c => $"{c.Name.Replace(" SEC", "")} {c.Edition}–{c.Expires}"));
        Console.WriteLine("[Sectional] on: " + string.Join(", ",
            charts.Select(c => $"{c.Name} {(c.Clipped ? "clipped" : "whole")} {c.West},{c.South} {c.East},{c.North}")));
        // Expiry strings that do not parse with the invariant culture are never counted as
        // expired.
        var expired = charts.Where(c => DateTime.TryParse(c.Expires, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var exp) && exp < DateTime.Today).ToList();
        if (expired.Count > 0)
            Snackbar.Add("Expired: " + string.Join(", ", expired.Select(c => c.Name)) + " - download the current edition from the FAA (56-day cycle).", Severity.Warning);
    }
    private double SectionalOpacity
    {
        get => _sectionalOpacity;
        set
        {
            // The value is clamped to [0, 1], so 1.4 becomes 1, before it is stored and sent to a
            // visible layer.
            _sectionalOpacity = Math.Clamp(value, 0, 1);
            if (_sectionalOn)
                JS.InvokeVoidAsync("setSectionalOpacity", _sectionalOpacity);
        }
    }
    /// <summary>
    /// Turning on asks the script to add the radar layer. The returned Unix time of the frame marks
    /// success, and null means no radar was available. Turning off removes the layer and clears the
    /// frame time.
    /// </summary>
    private async Task ToggleRadar()
    {
        await RecordFlightPlansDemoAsync("Radar", "Radar", "Click", _radarOn ? "Off" : "On");
        if (!_radarOn)
        {
            try
            {
                long? unix = await JS.InvokeAsync<long?>("addRainviewerLayer", _radarOpacity);
                if (unix.HasValue) { _radarOn = true; _radarFrameUnix = unix; }
                else
                {
                    Snackbar.Add("Radar unavailable.", Severity.Warning);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Radar error: " + ex.Message, Severity.Error);
            }
        }
        else
        {
            await JS.InvokeVoidAsync("removeRainviewerLayer");
            _radarOn = false; _radarFrameUnix = null;
        }
    }

    private string RadarFrameLocalTime
    {
        get
        {
            if (!_radarFrameUnix.HasValue) return "";
            // Unix seconds are converted to the browser's local time and shown as HH:mm, or as an
            // empty string before any frame is known.
            var dt = DateTimeOffset.FromUnixTimeSeconds(_radarFrameUnix.Value).LocalDateTime;
            return dt.ToString("HH:mm");
        }
    }

    private double RadarOpacity
    {
        get => _radarOpacity;
        set
        {
            // The opacity is clamped to [0, 1] before it is recorded and applied.
            _radarOpacity = Math.Clamp(value, 0, 1);
            RecordFlightPlansDemoAsync("RadarOpacity", "Radar opacity", "Change", _radarOpacity.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (_radarOn)
                JS.InvokeVoidAsync("setRainviewerOpacity", _radarOpacity);
        }
    }

    private async Task ZoomIn()
    {
        await RecordFlightPlansDemoAsync("ZoomIn", "Zoom in", "Click", null);
        // Read the map's zoom first so the step starts from the map's current value.
        zoomLevel = await ReadMapZoomAsync();

        // Whole steps start from a rounded zoom: 7.4 with step 1 becomes 8, while step 0.25 gives
        // 7.65. Rounding to six decimals keeps fractional steps from drifting, and 22 is the upper
        // limit.
        double step = CurrentZoomStep;
        // whole steps start from a whole zoom level
        double current = step >= 1 ? Math.Round(zoomLevel) : zoomLevel;
        zoomLevel = Math.Min(22, Math.Round(current + step, 6));
        await SetZoom();
    }

    private async Task ZoomOut()
    {
        await RecordFlightPlansDemoAsync("ZoomOut", "Zoom out", "Click", null);
        zoomLevel = await ReadMapZoomAsync();

        double step = CurrentZoomStep;
        double current = step >= 1 ? Math.Round(zoomLevel) : zoomLevel;
        // Same stepping downward, with a floor of 1.
        zoomLevel = Math.Max(1, Math.Round(current - step, 6));
        await SetZoom();
    }

    private async Task<double> ReadMapZoomAsync()
    {
        // If the map cannot be read, the last known zoomLevel is used so the zoom buttons still
        // step from a value.
        try { return await JS.InvokeAsync<double>("getMapZoom"); }
        catch { return zoomLevel; }
    }

    private async Task SetSavedZoom()
    {
        await RecordFlightPlansDemoAsync("SetSavedZoom", "Set saved zoom", "Click", null);
        zoomLevel = await ReadMapZoomAsync();
        // The anchor holds the map's actual zoom, not a stale local value.
        _savedZoom = zoomLevel;
        Snackbar.Add($"Zoom anchor saved at {zoomLevel:F2}.", Severity.Info);
    }

    private void GetSavedZoom()
    {
        _ = RecordFlightPlansDemoAsync("GetSavedZoom", "Get saved zoom", "Click", null);
        if (!_savedZoom.HasValue)
        {
            Snackbar.Add("No zoom anchor stored — press Set Zoom first.", Severity.Warning);
            return;
        }
        // The stored anchor is applied without awaiting the script call.
        zoomLevel = _savedZoom.Value;
        _ = SetZoom();
    }
    private async Task CenterOnAircraft()
    {
    }
    /// <summary>
    /// Draws one marker per airport in AirportState after clearing existing markers and airport
    /// polylines. Airports at exactly (0, 0) or with NaN coordinates are skipped and counted.
    /// </summary>
    private async Task LoadAirport()
    {
        await RecordFlightPlansDemoAsync("LoadAirport", "Load airport markers", "Click", null);
        if (AirportState.Airports.Count == 0)
        {
            Snackbar.Add("No airports loaded yet. Please load them on the Setup page first.", Severity.Warning);
            return;
        }

        try
        {
            Console.WriteLine("LoadAirport - Clearing existing airport markers");
            await JS.InvokeVoidAsync("clearAirportMarkers");
            await JS.InvokeVoidAsync("deletePolylinesPrefix", "airport");

            int validCount = 0;
            int skippedCount = 0;

            foreach (var airport in AirportState.Airports)
            {
                if ((airport._latitude == 0 && airport._longitude == 0) ||
                    double.IsNaN(airport._latitude) || double.IsNaN(airport._longitude))
                {
                    skippedCount++;
                    continue;
                }

                // Extract runway heading for landing direction arrow (22 = 220, 04 = 40, 36 = 360)
                double landingDirection = 0;
                // The heading comes from the leading digits of the runway ident: "RW22L" becomes
                // "22L", then 22, then 220. An ident with no leading digits leaves 0.
                if (!string.IsNullOrEmpty(airport._runwident))
                {
                    string runwayStr = airport._runwident.Trim().ToUpper();
                    if (runwayStr.StartsWith("RW"))
                        runwayStr = runwayStr.Substring(2);
                    if (int.TryParse(new string(runwayStr.TakeWhile(char.IsDigit).ToArray()), out int headingDeg))
                        landingDirection = headingDeg * 10;
                }

                // The runway length is passed as text and a missing country as an empty string.
                await JS.InvokeVoidAsync("drawAirportMarker",
                    airport._latitude, airport._longitude, airport._ident, airport._altitude,
                    airport._length.ToString(), airport._iso_country ?? "", "airp", landingDirection);
                validCount++;
            }

            Snackbar.Add($"Loaded {validCount} airports on the map (skipped {skippedCount} with invalid coordinates)", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Error loading airports: " + ex.Message, Severity.Error);
        }
    }
}
}
