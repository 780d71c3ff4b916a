/*
 * Drives the arrival side of the flight-plan page. It picks STARs and their transitions, including
 * from fixes clicked on the map, and loads and switches approach procedures for the arrival
 * runway. It can also show every approach at once, or just the procedures a stored event used
 * there, and it draws missed-approach holding patterns. Selections live in page fields and are
 * mirrored into FlightPlanState, while `_allApproachesShown` and `_allShowsEventStars` track what
 * the "ALL" view has put on the map. Map changes go through JS interop calls, and most of those
 * calls swallow their own failures so that one map error does not stop the rest of a selection
 * change.
 */
using System.Text.RegularExpressions;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using brilaRen.Shared;
using CyvaNia.Shared;
using Transition = CyvaNia.Shared.Transition;
using System.Text.Json;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : IAsyncDisposable
    {
        /// <summary>Copies the generated route text to the clipboard.</summary>
        private async Task CopyFlightPlanTextAsync()
        {
            // A blank route ends here with an info message, so the clipboard is never written with
            // empty text.
            if (string.IsNullOrWhiteSpace(_geoRefLocalities))
            {
                Snackbar.Add("Nothing to copy yet — run Gen Route first.", Severity.Info);
                return;
            }
            try
            {
                // If the browser's clipboard write rejects, for example for lack of permission,
                // the error comes back as an exception and is handled below.
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", _geoRefLocalities);
                Snackbar.Add("Route copied.", Severity.Success);
            }
            catch (Exception exc)
            {
                // The failure is logged and the user is told to copy by hand; nothing is rethrown
                // to the caller.
                Console.WriteLine("[CopyFlightPlanText] " + exc.Message);
                Snackbar.Add("Could not copy — select the text and press Ctrl+C.", Severity.Warning);
            }
        }

        /// <summary>Selects the STAR transition that starts at the given fix (a badge clicked on the map).
        /// When the fix is the entry of a single STAR, that STAR is selected first.</summary>
        private async Task<bool> TrySelectStarTransitionFromFixAsync(string fix)
        {
            // A null fix becomes an empty string, and a blank fix returns false without changing
            // any selection.
            fix = (fix ?? "").Trim();
            if (fix.Length == 0) return false;
            // First pass: with a STAR already chosen, the fix is looked up case-insensitively
            // among that STAR's transition names.
            if (!string.IsNullOrEmpty(selectedStarProc))
            {
                var inCombo = StarTransitNames.FirstOrDefault(t => string.Equals(t, fix, StringComparison.OrdinalIgnoreCase));
                if (inCombo != null)
                {
                    // The lookup ignores case but this check is ordinal, so a match that differs
                    // from the current transition only in case still runs the change handler.
                    if (!string.Equals(inCombo, selectedStarTransit, StringComparison.Ordinal))
                        await OnStarTransitChanged(inCombo);
                    Console.WriteLine("[PinClickedNear] STAR transition selected from badge → " + selectedStarProc + " / " + inCombo);
                    StateHasChanged();
                    // A failed unfold call is ignored, and the selection still counts as made.
                    try { await JS.InvokeVoidAsync("unfoldVisibleProcedure", "STAR", flightPlanArrRunway); } catch { }
                    return true;
                }
            }
            // Second pass: every loaded STAR transition row whose transition equals the fix is
            // found, and the distinct STAR names of those rows are collected.
            if (_starTransitions == null || _starTransitions.Count == 0) return false;
            var procs = _starTransitions
                .Where(t => string.Equals(t.MyTransition, fix, StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Proc)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (procs.Count == 0) return false;
            // If the already chosen STAR is one of them, it is kept and only the transition
            // changes.
            var proc = procs.FirstOrDefault(p => string.Equals(p, selectedStarProc, StringComparison.OrdinalIgnoreCase));
            if (proc == null)
            {
                // Example: a fix that begins STARs A and B, with neither selected, gives the
                // message "…(A, B) — pick the STAR first." and returns false.
                if (procs.Count > 1)
                {
                    Snackbar.Add(fix + " is the entry of several STARs (" + string.Join(", ", procs) + ") — pick the STAR first.", Severity.Info);
                    return false;
                }
                // The single STAR is matched to its spelling in the STAR combo list; if it is not
                // listed there, nothing is selected.
                proc = StarProcNames.FirstOrDefault(p => string.Equals(p, procs[0], StringComparison.OrdinalIgnoreCase));
                if (proc == null) return false;
                await OnStarProcChanged(proc);
            }
            // The transition is looked up in StarTransitNames after the STAR change has been
            // awaited. If the fix is absent, the method returns false, but a STAR switched above
            // stays selected.
            var transit = StarTransitNames.FirstOrDefault(t => string.Equals(t, fix, StringComparison.OrdinalIgnoreCase));
            if (transit == null) return false;
            await OnStarTransitChanged(transit);
            Console.WriteLine("[PinClickedNear] STAR transition selected from badge → " + proc + " / " + transit);
            StateHasChanged();
            try { await JS.InvokeVoidAsync("unfoldVisibleProcedure", "STAR", flightPlanArrRunway); } catch { }
            return true;
        }

        /// <summary>When the arrival has a single STAR and none is selected, selects it — and its transition
        /// when it has only one entry.</summary>
        private async Task AutoSelectSingleStarAsync()
        {
            // Nothing happens unless the arrival offers exactly one STAR and none is selected yet.
            if (StarProcNames.Count != 1 || !string.IsNullOrEmpty(selectedStarProc)) return;
            await OnStarProcChanged(StarProcNames[0]);
            // Only entry transitions are counted: blanks, the ALL value and names starting with
            // "RW" are left out.
            var entries = StarTransitNames
                .Where(t => !string.IsNullOrWhiteSpace(t)
                    && !t.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase)
                    && !t.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Example: transitions ["ALPHA", "RW27"] leave one entry, so ALPHA is selected.
            // ["ALPHA", "BRAVO"] select no transition and ask the user to pick one.
            if (entries.Count == 1)
                await OnStarTransitChanged(entries[0]);
            Snackbar.Add(entries.Count == 1
                ? $"Only one STAR available: {StarProcNames[0]} ({entries[0]}) selected."
                : "Only one STAR available: " + StarProcNames[0] + " selected — pick its transition.", Severity.Info);
        }

        /// <summary>Runway without the RW prefix and leading zeros; empty for none or ALL.</summary>
        private static string NormalizeRunwayForFilter(string runway)
        {
            // Examples: "RW09L" becomes "9L"; "10" stays "10"; "00" becomes "0", because the
            // pattern keeps one digit after the zeros. A blank runway or ALL gives "".
            if (string.IsNullOrWhiteSpace(runway) || runway.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase)) return "";
            return Regex.Replace(runway.StartsWith("RW", StringComparison.OrdinalIgnoreCase) ? runway.Substring(2) : runway, "^0+(\\d)", "$1");
        }

        private async Task LoadApproachProcedures(string icao, string runway)
        {
            try
            {
                // The approach selection and the ALL flag are reset before fetching, so a
                // selection from another runway does not survive the reload.
                selectedAppProc = "";
                FlightPlanState.SelectedApproachProc = "";
                _allApproachesShown = false;
                var list = await Http.GetFromJsonAsync<List<string>>("api/Transition/approach/by-runway/" + icao.Trim() + "/" + runway.Trim());
                // A null response becomes an empty list, so the combo always has a list to bind
                // to.
                AppProcNames = list ?? new List<string>();
                // In conventional-only mode, approaches that ConventionalFilter.IsRnavApproach
                // flags are dropped from the list.
                if (ConventionalFilter.ConventionalOnly)
                    AppProcNames = AppProcNames.Where(p => !ConventionalFilter.IsRnavApproach(p)).ToList();
                Console.WriteLine($"[FlightPlans] Loaded {AppProcNames.Count} approach procedures for {icao} RW{runway}");
            }
            catch (Exception e)
            {
                Console.WriteLine("[FlightPlans] Error loading approach procedures: " + e.Message);
                // Any fetch or parse failure leaves an empty approach list rather than the
                // previous runway's list.
                AppProcNames = new List<string>();
            }
        }

        private async Task OnAppProcChanged(string proc)
        {
            // The change is recorded before any branching, so choosing ALL is recorded too.
            await RecordFlightPlansDemoAsync("ApproachProcedure", "Approach procedure", "Change", proc);
            if (string.Equals(proc, AllApproaches, StringComparison.OrdinalIgnoreCase))
            {
                await ShowAllApproachesAsync();
                return;
            }
            // Whether ALL was showing is saved before the flag is cleared. Both the removal of
            // event STARs and the full iap layer wipe below depend on it.
            bool wasAll = _allApproachesShown;
            _allApproachesShown = false;
            if (wasAll) await ClearEventStarsAsync();
            selectedAppProc = proc;
            FlightPlanState.SelectedApproachProc = proc;
            // A new approach starts with no transition chosen and an empty transition list until
            // the fetch below fills it.
            selectedIacTransit = "";
            _iacCommonChosen = false;
            FlightPlanState.SelectedApproachTransition = "";
            IacTransitNames = new List<string>();
            // Each removal has its own try, so one failed call does not skip the others.
            try { await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_iap_"); } catch { }
            try { await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_"); } catch { }
            try { await JS.InvokeVoidAsync("removePolyline", "direct_to_iap"); } catch { }
            // Without an approach or an arrival airport the method stops after cleanup. Only a
            // cleared approach also wipes the iap layer and refreshes symbols and holding; a set
            // approach with no arrival just returns.
            if (string.IsNullOrWhiteSpace(proc) || string.IsNullOrWhiteSpace(flightPlanArr))
            {
                try { await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_"); } catch { }
                if (string.IsNullOrWhiteSpace(proc))
                {
                    try
                    {
                        await JS.InvokeVoidAsync("removePolylinesByLayer", "iap");
                        await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "iap");
                    }
                    catch { }
                    await RefreshApproachSymbolsAsync();
                    await RefreshHoldingPatternAsync();
                    Console.WriteLine("[FlightPlans] App Proc: Empty" + (wasAll ? " (the ALL approaches cleared)" : ""));
                    StateHasChanged();
                }
                return;
            }
            // Leaving the ALL view, the whole iap layer is wiped, because it holds lines for every
            // approach rather than only this one.
            if (wasAll)
            {
                try
                {
                    await JS.InvokeVoidAsync("removePolylinesByLayer", "iap");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "iap");
                }
                catch { }
            }
            try
            {
                // Transitions are fetched per airport and approach; a failure leaves an empty
                // list, and the approach is still drawn below.
                var transits = await Http.GetFromJsonAsync<List<string>>("api/Transition/approach/transitions/" + flightPlanArr.Trim() + "/" + proc);
                IacTransitNames = transits ?? new List<string>();
                Console.WriteLine($"[FlightPlans] Loaded {IacTransitNames.Count} IAC transitions for {flightPlanArr} {proc}");
            }
            catch (Exception exc)
            {
                Console.WriteLine("[FlightPlans] Error loading IAC transitions: " + exc.Message);
                IacTransitNames = new List<string>();
            }
            // The order matters: the approach is added to the plan box and drawn, the iap layer is
            // filtered to it, and the map is fitted. Only then do symbols and holding refresh, and
            // the holding refresh reads the selectedAppProc set above.
            await AddApproachToFlightPlanBoxAsync();
            await DrawIAPProcedure(proc, null, null);
            try { await JS.InvokeVoidAsync("filterPolylinesByProc", "iap", proc ?? ""); } catch { }
            try { await JS.InvokeVoidAsync("fitMapToVisibleLayer", "iap"); } catch { }
            await RefreshApproachSymbolsAsync();
            await RefreshHoldingPatternAsync();
            StateHasChanged();
        }

        /// <summary>True while ALL approaches are shown; a change is passed on to the map script.</summary>
        private bool _allApproachesShown
        {
            get => _allApproachesShownField;
            set
            {
                // Setting the same value again does nothing, so the map script only hears about
                // real changes. The call is fire-and-forget, and its task swallows errors, so the
                // discarded task does not fault.
                if (_allApproachesShownField == value) return;
                _allApproachesShownField = value;
                _ = SetIapAllApproachesFlagAsync(value);
            }
        }

        private async Task SetIapAllApproachesFlagAsync(bool on)
        {
            try { await JS.InvokeVoidAsync("setIapAllApproaches", on); } catch { }
        }

        /// <summary>
        /// The approach combo shows ALL while the ALL view is on, and otherwise the chosen
        /// approach.
        /// </summary>
        private string AppProcComboValue => _allApproachesShown ? AllApproaches : selectedAppProc;

        /// <summary>Draws the arrival's STARs whose names are listed (the event's STARs).</summary>
        private async Task DrawEventStarsAsync(List<string> names)
        {
            try
            {
                Location origin, destination;
                try
                {
                    // Airport strings are split on commas, and fields 1 and 2 are parsed with
                    // invariant culture. A parse or index failure puts both points at 0,0.
                    var orig = MyGlobalsConn.airportorigin.Split(',');
                    var dest = MyGlobalsConn.airportdestino.Split(',');
                    origin = new Location(Convert.ToDouble(orig[1], System.Globalization.CultureInfo.InvariantCulture), Convert.ToDouble(orig[2], System.Globalization.CultureInfo.InvariantCulture), 0);
                    destination = new Location(Convert.ToDouble(dest[1], System.Globalization.CultureInfo.InvariantCulture), Convert.ToDouble(dest[2], System.Globalization.CultureInfo.InvariantCulture), 0);
                }
                catch
                {
                    destination = new Location(0d, 0d, 0);
                    origin = destination;
                }
                // All STAR rows of the arrival are loaded with ALL as the runway and then kept
                // only when their procedure is in the given names, ignoring case. A null result
                // counts as empty.
                var all = await UtilsSvc.leSTARProcedures(Http, flightPlanArr, AllApproaches, origin, destination);
                var rows = (all ?? new List<Transition>())
                    .Where(t => names.Contains(t.Proc ?? "", StringComparer.OrdinalIgnoreCase))
                    .ToList();
                Console.WriteLine($"[FlightPlans] App Proc ALL (event): STARs {string.Join(", ", names)} -> {rows.Count} row(s) of {all?.Count ?? 0}");
                await DrawLoadedStarProceduresAsync(rows);
            }
            catch (Exception exc)
            {
                // A failure is only logged, so the caller goes on and still marks event STARs as
                // shown.
                Console.WriteLine("[FlightPlans] App Proc ALL (event): STARs not drawn: " + exc.Message);
            }
        }

        private async Task ClearEventStarsAsync()
        {
            // This only acts when the ALL view drew event STARs. The flag is cleared before the
            // removal calls, so later calls do nothing even if the map calls fail.
            if (!_allShowsEventStars) return;
            _allShowsEventStars = false;
            try
            {
                await JS.InvokeVoidAsync("removePolylinesByLayer", "star");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "star");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_star_");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
            }
            catch { }
        }

        /// <summary>Shows ALL approaches of the arrival airport — or, when the stored event used procedures
        /// there, the event's approaches and STARs.</summary>
        private async Task ShowAllApproachesAsync()
        {
            // Selection state is cleared and ALL is switched on before the airport check. Without
            // an arrival, the combo still shows ALL alongside the warning.
            selectedAppProc = "";
            FlightPlanState.SelectedApproachProc = "";
            selectedIacTransit = "";
            _iacCommonChosen = false;
            FlightPlanState.SelectedApproachTransition = "";
            IacTransitNames = new List<string>();
            _allApproachesShown = true;
            if (string.IsNullOrWhiteSpace(flightPlanArr))
            {
                Snackbar.Add("Choose the arrival airport first.", Severity.Warning);
                StateHasChanged();
                return;
            }
            // These removals share one try, so the first failed call skips the ones after it.
            try
            {
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_iap_");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_");
                await JS.InvokeVoidAsync("removePolyline", "direct_to_iap");
                await JS.InvokeVoidAsync("removePolylinesByLayer", "iap");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "iap");
            }
            catch { }
            // The first event record whose ICAO matches the arrival is used. With none, both lists
            // below are empty and the full-airport branch runs.
            var ev = FlightPlanState.EventUsed?.FirstOrDefault(IsArrivalEventUsed);
            var evApps = EventProceduresAtArrival(ev, "IAP");
            var evStars = EventProceduresAtArrival(ev, "STAR");
            // Example: an event that used approach X and no STARs draws only X, unfolds the iap
            // lines and fits the map to the iap layer.
            if (evApps.Count + evStars.Count > 0)
            {
                Console.WriteLine($"[FlightPlans] App Proc: ALL - the event's procedures at {flightPlanArr}: APP {string.Join(", ", evApps)} | STAR {string.Join(", ", evStars)}");
                if (evApps.Count > 0)
                    await DrawIAPProcedure(null, AllApproaches, evApps);
                if (evStars.Count > 0)
                {
                    // The STAR layer is cleared before the event STARs are drawn. The flag is set
                    // afterwards so that ClearEventStarsAsync later removes them when ALL is left.
                    try
                    {
                        await JS.InvokeVoidAsync("removePolylinesByLayer", "star");
                        await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "star");
                        await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_star_");
                        await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
                    }
                    catch { }
                    await DrawEventStarsAsync(evStars);
                    _allShowsEventStars = true;
                }
                try
                {
                    await JS.InvokeVoidAsync("filterPolylinesByProc", "iap", "");
                    if (evStars.Count > 0)
                        await JS.InvokeVoidAsync("filterPolylinesByProc", "star", "");
                    // A runway set to ALL, or null, is passed to the unfold calls as "".
                    string rwy = string.Equals(flightPlanArrRunway, AllApproaches, StringComparison.OrdinalIgnoreCase) ? "" : flightPlanArrRunway ?? "";
                    // The counts returned by the unfold calls are used only in the log line.
                    int iapLines = await JS.InvokeAsync<int>("unfoldVisibleProcedures", "iap", rwy);
                    int starLines = evStars.Count > 0 ? await JS.InvokeAsync<int>("unfoldVisibleProcedures", "star", rwy) : 0;
                    Console.WriteLine($"[FlightPlans] App Proc ALL (event): {iapLines} approach line(s), {starLines} STAR line(s) unfolded");
                    await JS.InvokeAsync<int>("styleAllIapLines");
                    // The map is fitted to the STARs when they were drawn, otherwise to the
                    // approaches.
                    await JS.InvokeVoidAsync("fitMapToVisibleLayer", evStars.Count > 0 ? "star" : "iap");
                }
                catch { }
                Snackbar.Add($"The event's procedures at {flightPlanArr}: {evApps.Count} approach(es), {evStars.Count} STAR(s)", Severity.Info);
            }
            else
            {
                Console.WriteLine("[FlightPlans] App Proc: ALL - every approach of " + flightPlanArr + " (all runways)");
                // With no event procedures, every approach of the airport is drawn across all
                // runways.
                await DrawIAPProcedure(null, AllApproaches, null);
                try { await JS.InvokeVoidAsync("filterPolylinesByProc", "iap", ""); } catch { }
                try { await JS.InvokeAsync<int>("styleAllIapLines"); } catch { }
                try { await JS.InvokeVoidAsync("fitMapToVisibleLayer", "iap"); } catch { }
            }
            // Both branches refresh symbols and holding. selectedAppProc is empty here, so the
            // holding comes from the runway's approaches.
            await RefreshApproachSymbolsAsync();
            await RefreshHoldingPatternAsync();
            StateHasChanged();
        }

        /// <summary>Draws the missed-approach holding of the chosen approach — or, when it charts none,
        /// the distinct holdings of the runway's approaches — with a badge at each holding fix.</summary>
        private async Task RefreshHoldingPatternAsync()
        {
            try
            {
                // Old holding lines and badges are removed first, so stale holdings disappear even
                // when none is drawn below.
                await JS.InvokeVoidAsync("deletePolylinesPrefix", "iap_holding");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "hold_");
            }
            catch { }
            string icao = (ArrivalIcao ?? "").Trim();
            // Without an arrival ICAO, nothing is drawn after the cleanup.
            if (icao.Length == 0) return;
            var holds = new List<(string Proc, HoldingPatternInfoDto Info)>();
            // The chosen approach's own holding is tried first; the runway fallback below runs
            // only if that gave none.
            if (!string.IsNullOrWhiteSpace(selectedAppProc))
            {
                var own = await GetHoldingPatternAsync(icao, selectedAppProc);
                if (own != null) holds.Add((selectedAppProc, own));
            }
            if (holds.Count == 0)
            {
                string rw = (flightPlanArrRunway ?? "").Trim();
                // The fallback needs a real runway: blank or ALL ends here. The fetch still uses
                // the raw runway string, not the normalized one.
                if (NormalizeRunwayForFilter(rw).Length == 0) return;
                List<string> procs;
                try
                {
                    procs = await Http.GetFromJsonAsync<List<string>>("api/Transition/approach/by-runway/" + icao + "/" + rw) ?? new List<string>();
                }
                catch (Exception exc)
                {
                    Console.WriteLine($"[HoldingPattern] {icao} {rw}: approaches not read: {exc.Message}");
                    return;
                }
                foreach (var p in procs)
                {
                    var h = await GetHoldingPatternAsync(icao, p);
                    // Holdings are deduplicated across approaches: the same fix ignoring case,
                    // inbound courses less than 2° apart and the same turn direction count as one.
                    // Example: two approaches holding at one fix at 270° and 271° right produce a
                    // single drawing, labelled with the first approach.
                    if (h != null && !holds.Any(x => string.Equals(x.Info.fixIdent, h.fixIdent, StringComparison.OrdinalIgnoreCase)
                            && Math.Abs(x.Info.magneticCourseDeg - h.magneticCourseDeg) < 2d
                            && x.Info.isRightTurn == h.isRightTurn))
                        holds.Add((p, h));
                }
            }
            foreach (var (holdProc, info) in holds)
            {
                // The leg length is the charted NM when given. Otherwise it is the leg time times
                // CalculatedTas / 60, so 1.5 min at 240 gives 6 NM; failing both, it is the
                // builder's LegLengthNM.
                var dims = HoldingPatternBuilder.CalculateHoldingDimensions(210d, info.altitudeFt, null);
                double legNm = info.legLengthNM
                    ?? (info.legTimeMinutes.HasValue ? dims.CalculatedTas / 60d * info.legTimeMinutes.Value : dims.LegLengthNM);
                // The built points are converted to Locations carrying the holding altitude,
                // truncated to an int.
                var locs = HoldingPatternBuilder.BuildHoldingPattern(info.lat, info.lon, info.magneticCourseDeg, info.isRightTurn, legNm, dims.TurnRadiusNM, 20)
                    .Select(k => new Location { Latitude = k.Latitude, Longitude = k.Longitude, Altitude = (int)info.altitudeFt })
                    .ToList();
                string fix = (info.fixIdent ?? "").Trim();
                // The polyline tag starts with "iap_holding", so the prefix delete at the top of
                // this method removes it on the next refresh.
                await NovaPolylineLocs(ConvertToPolylineLocations(locs), "iap_holding_" + fix, "#FF5555", 2, true, "hold");
                string leg = info.legLengthNM.HasValue ? $"{info.legLengthNM.Value:0.#} NM legs"
                    : info.legTimeMinutes.HasValue ? $"{info.legTimeMinutes.Value:0.#} min legs"
                    : "";
                // The course uses the "000" format, so 90.4 shows as "090". The note is added when
                // the holding comes from another runway approach rather than the chosen one.
                string tip = $"Holding at {fix}, inbound {info.magneticCourseDeg:000}°, {(info.isRightTurn ? "right" : "left")} turns"
                    + (leg.Length > 0 ? ", " + leg : "")
                    + "\nMissed approach of " + holdProc
                    + (string.Equals(holdProc, selectedAppProc, StringComparison.OrdinalIgnoreCase) ? "" : " (the runway's - the chosen approach charts none)");
                try
                {
                    // The badge tag starts with "hold_", matching the pin prefix deleted at the
                    // top.
                    await JS.InvokeVoidAsync("drawWaypointBadge", $"HOLD {fix} ({holdProc})", info.lat, info.lon, "#FFCDD2", "HOLD", tip, "hold_" + fix, "#B71C1C");
                }
                catch (Exception exc)
                {
                    Console.WriteLine("[HoldingPattern] badge: " + exc.Message);
                }
                Console.WriteLine($"[HoldingPattern] {icao} {holdProc}: {fix} {info.magneticCourseDeg:000}° {(info.isRightTurn ? "R" : "L")} {leg}");
            }
        }

        /// <summary>
        /// Returns null when the response is null, not found, or the fetch fails, and callers treat
        /// all three as "no holding".
        /// </summary>
        private async Task<HoldingPatternInfoDto?> GetHoldingPatternAsync(string icao, string proc)
        {
            try
            {
                var info = await Http.GetFromJsonAsync<HoldingPatternInfoDto>("api/IAP/holding-pattern/" + icao + "/" + proc);
                return info != null && info.found ? info : null;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[HoldingPattern] {icao} {proc}: fetch failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// An event record belongs to the arrival when SameIdent matches its ICAO with the current
        /// arrival airport.
        /// </summary>
        private bool IsArrivalEventUsed(EventUsedDto used) => SameIdent(used.Icao, flightPlanArr);

        // Names of the event's procedures of one kind (IAP / SID / STAR / APPTR); empty without an event.
        private static List<string> EventProceduresAtArrival(EventUsedDto? used, string kind) =>
            (used?.Procedures ?? new List<EventUsedProcedure>())
                .Where(p => string.Equals(p.Kind, kind, StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Names).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
