using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

using brilaRen.Shared;
using static brilaRen.Shared.ProcedureLegs;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : IAsyncDisposable
    {
        /// <summary>
        /// Draw navaid pin markers for a transition list.
        ///
        /// <paramref name="resolved"/> carries the transition list already in hand
        /// (name, lat, lon), so no extra lookup is made for those. <paramref name="lookupOnly"/>
        /// carries the names that came back without coordinates, which are resolved one
        /// at a time against the server; a name that cannot be resolved draws nothing.
        /// </summary>
        private async Task DrawTransitNavaidsCore(string layer, IEnumerable<(string name, double lat, double lon)> resolved,
            IEnumerable<string> lookupOnly, string bgColor, string textColor)
        {
            // Every marker of this layer shares this prefix, so the delete below removes only this
            // layer's pins and leaves the other layers' pins alone.
            string tagPrefix = "transitnav_" + layer + "_";

            // Clear THIS layer's previous markers only.
            try { await JS.InvokeVoidAsync("deletePinsbyTagPrefix", tagPrefix); } catch { }

            string layerUpper = layer.ToUpperInvariant();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Transitions that are already on screen are simply read off the list.
            if (resolved != null)
            {
                foreach (var r in resolved)
                {
                    string fix = r.name;
                    if (string.IsNullOrWhiteSpace(fix)) continue;
                    // A 0/0 pair is treated as "no coordinates", so a point truly at 0°N 0°E is
                    // never drawn.
                    if (r.lat == 0 && r.lon == 0) continue;
                    // The set is shared with the lookup loop below, so a name drawn here is not
                    // fetched again there; matching ignores case and surrounding spaces.
                    if (!seen.Add(fix.Trim())) continue;

                    await DrawOne(fix.Trim(), r.lat, r.lon, tagPrefix, bgColor, layerUpper, textColor);
                }
            }

            // Only what did not come already resolved is looked for by name: first as a
            // navaid, then in the fix tables.
            if (lookupOnly != null)
            {
                foreach (var fix in lookupOnly)
                {
                    if (string.IsNullOrWhiteSpace(fix)) continue;
                    string f = fix.Trim();
                    if (!seen.Add(f)) continue;

                    double lat = 0, lon = 0;
                    bool found = false;
                    try
                    {
                        // Only the "sid" layer searches near the departure airport; every other
                        // layer searches near the arrival airport.
                        string depOrArr = layer.Equals("sid", StringComparison.OrdinalIgnoreCase) ? DepartureIcao : ArrivalIcao;
                        var candidate = NavaidPicker.ParseCsv(
                            (await Http.GetFromJsonAsync<NavaidCsvResponse>(
                                NavaidPicker.Url(f, null, depOrArr)))?.data);
                        if (candidate != null) { lat = candidate.Lat; lon = candidate.Lon; found = true; }
                    }
                    catch { /* try the fix tables next */ }

                    // The fix tables are tried only when the navaid lookup threw or returned
                    // nothing; the first matching row wins.
                    if (!found)
                    {
                        try
                        {
                            var resp = await Http.GetFromJsonAsync<IntersectionResponse>($"api/Intersections/{f}");
                            if (resp?.Data != null && resp.Data.Count > 0)
                            { lat = resp.Data[0].Latitude; lon = resp.Data[0].Longitude; found = true; }
                        }
                        catch { /* unresolved */ }
                    }

                    // A lookup that succeeds with 0/0 is dropped as well, matching the rule
                    // applied to resolved entries.
                    if (!found || (lat == 0 && lon == 0))
                    {
                        Console.WriteLine($"[DrawTransitNavaids/{layer}] no coords for {f}");
                        continue;
                    }

                    await DrawOne(f, lat, lon, tagPrefix, bgColor, layerUpper, textColor);
                }
            }
        }

        // The IAP combo's displayed value: "Common" when the user chose the shared
        // trunk, otherwise the selected transition.
        private string IacComboValue
            => (_iacCommonChosen && string.IsNullOrEmpty(selectedIacTransit))
                ? CommonTrunkItem : selectedIacTransit;

        private async Task OnIacTransitChanged(string transit)
        {
            // "Common" is the single item that represents the shared approach trunk.
            // Internally an empty transition still means that, so the existing
            // empty-transition logic applies.
            if (transit == CommonTrunkItem) transit = "";

            // "Common" and an empty transition are the same combo item; remember WHICH
            // one the user picked so the combo can show it back to them.
            _iacCommonChosen = string.IsNullOrWhiteSpace(transit) && IacTransitNames.Any(string.IsNullOrWhiteSpace);

            // While the event route picker waits, choosing the common trunk is handed to it.
            if (_eventAwaitingTransition && string.IsNullOrWhiteSpace(transit))
            {
                await EventCommonTrunkChosenAsync(_iacTransitFromMapClick);
                return;
            }
            selectedIacTransit = transit;
            // Written unconditionally: an empty value clears a transition left over
            // from a previous selection.
            FlightPlanState.SelectedApproachTransition = transit ?? "";

            await RecordFlightPlansDemoAsync("IacTransit", "IAC transition", "Change", transit);
            await AddApproachToFlightPlanBoxAsync();

            // Per-transition filter on the approach polylines. For the trunk, also
            // hide the transition-specific waypoint and navaid pins.
            try
            {
                // Counts as the trunk only when an approach is selected; with no approach the
                // transition-specific pins are kept.
                bool trunk = string.IsNullOrWhiteSpace(transit) && !string.IsNullOrWhiteSpace(selectedAppProc);
                if (trunk)
                {
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_iap_");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_iap_");
                }
                // Passing null rather than an empty string asks the filter for no transition.
                await JS.InvokeVoidAsync("filterPolylinesByProc", "iap", selectedAppProc, string.IsNullOrWhiteSpace(transit) ? null : transit, trunk);
            }
            catch { }

            // No specific transition: drop any STAR left over from a previous selection
            // and draw a direct line to the approach. A named transition instead
            // completes the route with the STARs ending at it.
            if (string.IsNullOrWhiteSpace(transit))
            {
                selectedStarProc = "";
                selectedStarTransit = "";
                await DrawDirectToApproachAsync();
            }
            else
            {
                // A real transition was chosen. Clear any direct-to line left over from
                // the nameless-approach render.
                try { await JS.InvokeVoidAsync("removePolyline", "direct_to_iap"); } catch { }
                // While the event picker is waiting, the STAR search is left out; the event finish
                // below completes the route instead.
                if (!_eventAwaitingTransition)
                    await DrawStarsEndingAtApproachAsync(selectedAppProc, transit);
            }

            // Unfold the approach only for a user-driven change, not for a map-click step.
            if (!_iacTransitFromMapClick)
            {
                // Both empty means nothing is selected, so there is nothing to unfold.
                if (!string.IsNullOrWhiteSpace(transit) || !string.IsNullOrWhiteSpace(selectedAppProc))
                {
                    try { await JS.InvokeVoidAsync("unfoldVisibleProcedures", "iap", flightPlanArrRunway); } catch { }
                }
            }

            // The approach symbols key off the chosen transition, so the change
            // re-triggers the pass.
            await RefreshApproachSymbolsAsync();

            // The event flow was waiting for this transition choice; finish it now.
            if (_eventAwaitingTransition && !string.IsNullOrWhiteSpace(transit))
            {
                // Cleared before any await, so a second transition change arriving while the
                // finish is pending sees the flag off and does not start FinishEventPlanAsync
                // again.
                _eventAwaitingTransition = false; // before the write — no double finish

                if (_iacTransitFromMapClick)
                {
                    // From a map click the finish is delayed so the map's own handlers
                    // complete first.
                    InvokeAsync(async () =>
                    {
                        await Task.Delay( 1500 ); 
                        await FinishEventPlanAsync();
                    });
                }
                else
                {
                    await FinishEventPlanAsync();
                }
            }
        }

        /// <summary>
        /// Legs are wanted by the panel toggle or the map toggle.
        /// </summary>
        private bool LegsWanted => _showLegs || _showLegsMap;

        private async Task OnFixProcsKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter" || e.Key == "NumpadEnter")
                await FindFixInProceduresAsync();
        }

        /// <summary>
        /// Which SIDs, STARs and approaches of the route's own departure + arrival
        /// airports touch the searched fix, grouped by procedure with its transitions
        /// listed. Read-only; nothing on the map moves.
        /// </summary>
        private async Task FindFixInProceduresAsync()
        {
            string fix = (_fixProcsIdent ?? "").Trim().ToUpperInvariant();
            // Searches of one character are ignored, and a search still running blocks a second
            // one.
            if (fix.Length < 2 || _fixProcsBusy) return;

            // Departure and arrival are normalised before Distinct, so the same airport typed in
            // both fields is searched once.
            var airports = new[] { flightPlanDep, flightPlanArr }
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim().ToUpperInvariant())
                .Distinct().ToList();
            if (airports.Count == 0)
            {
                Snackbar.Add("Enter the departure or arrival airport first.", Severity.Warning);
                return;
            }

            _fixProcsBusy = true;
            // A new list replaces the old rows, so the panel opens empty and fills when the final
            // StateHasChanged runs.
            _fixProcsRows = new();
            _fixProcsOpen = true;
            StateHasChanged();
            try
            {
                foreach (string icao in airports)
                {
                    // SIDs — departure-side procedures.
                    var sids = (await UtilsSvc.leSIDProcedures(Http, icao, AllApproaches))
                               .Where(t => string.Equals(t.Waypoint, fix, StringComparison.OrdinalIgnoreCase))
                               .GroupBy(t => t.Proc);
                    foreach (var g in sids.OrderBy(g => g.Key))
                        _fixProcsRows.Add((icao, "SID", g.Key, JoinTransitionNames(g.Select(t => t.MyTransition))));

                    // STARs — raw sheet, grouped by procedure with the transitions listed.
                    List<RawStarDto> stars;
                    // A failed STAR read costs only that airport's STAR rows; the SID and approach
                    // rows are still listed.
                    try
                    {
                        stars = await Http.GetFromJsonAsync<List<RawStarDto>>($"api/PROC/GetAllStarsRaw/{Uri.EscapeDataString(icao)}")
                                ?? new();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[FixProcs] STARs {icao}: {ex.Message}");
                        stars = new();
                    }
                    // Conventional only: RNAV STARs are left out.
                    if (ConventionalFilter.ConventionalOnly)
                        stars = stars.Where(s => !ConventionalFilter.IsRnavStarRouteType(s.RouteType)).ToList();
                    foreach (var g in stars
                        .Where(s => string.Equals(s.FixIdentifier, fix, StringComparison.OrdinalIgnoreCase))
                        .GroupBy(s => s.SidstarApproachIdentifier ?? "")
                        .OrderBy(g => g.Key))
                        _fixProcsRows.Add((icao, "STAR", g.Key, JoinTransitionNames(g.Select(s => s.TransitionIdentifier ?? ""))));

                    // Approaches.
                    var iaps = (await UtilsSvc.leIAPProcedures(Http, icao, AllApproaches))
                               .Where(t => string.Equals(t.Waypoint, fix, StringComparison.OrdinalIgnoreCase))
                               .GroupBy(t => t.Proc);
                    foreach (var g in iaps.OrderBy(g => g.Key))
                        _fixProcsRows.Add((icao, "Approach", g.Key, JoinTransitionNames(g.Select(t => t.MyTransition))));
                }
                Console.WriteLine($"[FixProcs] {fix} in {string.Join("/", airports)}: {_fixProcsRows.Count} procedures");
            }
            finally
            {
                // In finally, so a SID or approach read that throws still releases the busy flag
                // and refreshes the page.
                _fixProcsBusy = false;
                StateHasChanged();
            }
        }

        private async Task OnShowLegsToggled(bool value)
        {
            _showLegs = value;
            // Turning the panel off only hides it; the legs already read are kept.
            if (value) await RefreshProcedureLegsAsync();
            StateHasChanged();
        }

        /// <summary>Toggle the leg-line overlay on the map; the panel is unaffected.</summary>
        private async Task OnShowLegsMapToggled(bool value)
        {
            _showLegsMap = value;
            if (value)
            {
                await RefreshProcedureLegsAsync();
            }
            else
            {
                // Clear only the drawn overlay; the panel keeps its own legs.
                try { await JS.InvokeVoidAsync("clearProcedureLegs"); } catch { }
            }
            StateHasChanged();
        }

        /// <summary>
        /// Draw the STAR's and the approach's legs on the map. The STAR goes first,
        /// so the approach's segments come after it.
        /// </summary>
        private async Task DrawProcedureLegsOnMapAsync(List<Leg> starGeo, List<Leg> appGeo)
        {
            var segs = new List<(ProcedureLegMap.Segment s, string tag)>();
            if (starGeo.Count > 0)
                segs.AddRange(ProcedureLegMap.Build(starGeo, "STAR " + selectedStarProc + (string.IsNullOrWhiteSpace(selectedStarTransit) ? "" : " / " + selectedStarTransit)).Select(s => (s, "")));
            if (appGeo.Count > 0)
                segs.AddRange(ProcedureLegMap.Build(appGeo, "Approach " + selectedAppProc + (string.IsNullOrWhiteSpace(selectedIacTransit) ? "" : " / " + selectedIacTransit)).Select(s => (s, "")));

            var payload = segs.Select(x => new { kind = x.Item1.Kind, coordinates = x.Item1.Coordinates, tooltip = x.Item1.Tooltip, centerLat = x.Item1.CenterLat, centerLon = x.Item1.CenterLon, centerFix = x.Item1.CenterFix, tag = x.tag }).ToList();
            try
            {
                // Cleared first, so an empty selection leaves the map with no legs rather than
                // stale ones.
                await JS.InvokeVoidAsync("clearProcedureLegs");
                if (segs.Count > 0)
                {
                    await JS.InvokeVoidAsync("drawProcedureLegs", payload);
                    // Now that the legs are down, hide the procedure lines drawn under
                    // them: the STAR's under the STAR, the approach's under the approach.
                    await JS.InvokeVoidAsync("hideProcedureLinesUnderLegs",
                        starGeo.Count > 0 ? (selectedStarProc ?? "")  : "",
                        appGeo.Count  > 0 ? (selectedAppProc  ?? "")  : "",
                        selectedStarTransit ?? "",
                        selectedIacTransit  ?? "");
                }
            }
            catch (Exception ex) { Console.WriteLine("[Legs] map: " + ex.Message); }
            Console.WriteLine($"[Legs] map: {segs.Count} segment(s) - " + string.Join(", ", segs.GroupBy(s => s.s.Kind).Select(g => $"{g.Count()} {g.Key}")));
        }

        /// <summary>
        /// Refresh the STAR and approach procedure legs for the current plan, both
        /// into the panel and, while the map toggle is on, onto the map.
        /// </summary>
        private async Task RefreshProcedureLegsAsync()
        {
            // Nothing is read while both the panel toggle and the map toggle are off.
            if (!LegsWanted) return;
            _legsMessage = "";

            // A read that fails just leaves nothing to show.
            try
            {
                _approachLegs = await CyvaNiaBlazorClient.Services.ApproachSymbolBuilder.BuildLegsAsync(
                    Http, ArrivalIcao ?? "", selectedAppProc ?? "", selectedIacTransit ?? "");
            }
            catch (Exception ex)
            {
                _approachLegs = new List<Leg>();
                Console.WriteLine("[Legs] approach not read: " + ex.Message);
            }

            try
            {
                var icao = (ArrivalIcao ?? "").Trim().ToUpperInvariant();
                // The raw STAR sheet is fetched only when the arrival airport changes; later
                // refreshes reuse the cached rows.
                if (icao.Length > 0 && icao != _starsRawIcao)
                {
                    var raw = await Http.GetFromJsonAsync<List<RawStarDto>>($"api/PROC/GetAllStarsRaw/{Uri.EscapeDataString(icao)}") ?? new();
                    _starsRaw = raw.Select(r => new StarRow(r.SidstarApproachIdentifier ?? "", r.RouteType ?? "", r.TransitionIdentifier ?? "", r.SequenceNumber,
                        r.FixIdentifier ?? "", r.PathAndTermination ?? "", r.Altitude_1, r.FixLatitude, r.FixLongitude, r.TurnDirection ?? "", r.CenterLat, r.CenterLon, r.CenterFixIdent ?? "")).ToList();
                    // Set only after the rows are built, so a failed fetch keeps the old key and
                    // the next refresh retries.
                    _starsRawIcao = icao;
                }
                _starLegs = string.IsNullOrWhiteSpace(selectedStarProc)
                    ? new List<Leg>()
                    : brilaRen.Shared.ProcedureLegs.StarLegs(_starsRaw, selectedStarProc, selectedStarTransit, flightPlanArrRunway);
            }
            catch (Exception ex)
            {
                _starLegs = new List<Leg>();
                Console.WriteLine("[Legs] STAR not read: " + ex.Message);
            }

            // The hint is shown only when both lists are empty; one non-empty list is enough to
            // show legs.
            if (_starLegs.Count == 0 && _approachLegs.Count == 0)
                _legsMessage = "Choose a STAR and/or an approach (and its transition) to see their legs.";

            Console.WriteLine($"[Legs] STAR {selectedStarProc}/{selectedStarTransit}: {_starLegs.Count} leg(s); approach {selectedAppProc}/{selectedIacTransit}: {_approachLegs.Count}");

            var appGeo = new List<Leg>();
            try
            {
                // Map geometry is read apart from the panel legs, so a failure here still leaves
                // the panel filled.
                appGeo = await LoadApproachLegsForMapAsync();
            }
            catch (Exception ex) { Console.WriteLine("[Legs] approach geometry not read: " + ex.Message); }
            // Draw STAR THEN approach.
            if (_showLegsMap) await DrawProcedureLegsOnMapAsync(_starLegs, appGeo);

            StateHasChanged();
        }



        private async Task OnSymbolViewToggled(bool value)
        {
            // Read before SetMode, because the mode is overwritten on the next line.
            bool was3 = FlightPathView.Mode == "3";
            FlightPathView.SetMode(value ? "S" : "N");
            // Leaving 3D: draw the 2D badges back.
            if (was3)
            {
                try { await FlightPathView.DrawBadgesAsync(JS); }
                catch (Exception ex) { Console.WriteLine("[SymbolView] badges: " + ex.Message); }
            }
            await RefreshApproachSymbolsAsync();
        }

        private async Task RefreshApproachSymbolsAsync()
        {
            // Not awaited, so the leg refresh runs alongside the symbol pass below instead of
            // holding it up; a failure inside it does not reach this method.
            if (LegsWanted) RefreshProcedureLegsAsync();
            // Selection changed → old symbols must go whether or not new ones come.
            try { await this.JS.InvokeVoidAsync("clearApproachSymbols"); } catch { }
            FlightPathView.SetSymbolInputs(ArrivalIcao ?? "", selectedAppProc ?? "", selectedIacTransit ?? "");
            List<SymbolMarker> markers;
            try
            {
                // Full route symbols, both ends.
                markers = await ApproachSymbolBuilder.BuildRouteAsync(
                    Http, PlaceMarkState.PlaceMarks, ArrivalIcao ?? "",
                    Edition.IsCommunity ? "" : (selectedAppProc ?? ""),
                    selectedIacTransit ?? "", _symbolViewEnabled);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SymbolView] fetch failed: " + ex.Message);
                return;
            }
            Console.WriteLine($"[RouteSymbols] FlightPlans: {markers.Count} symbol(s)");
            // Nothing to draw; the map was already cleared above.
            if (markers.Count == 0) return;
            try
            {
                await this.JS.InvokeVoidAsync("drawApproachSymbols", markers);
            }
            catch (Exception ex) { Console.WriteLine("[SymbolView] draw failed: " + ex.Message); }
        }

        /// <summary>
        /// Draw a DIRECT-TO dash from the SID exit fix to the entry fix of the
        /// Instrument Approach Procedure the user just picked — no STAR on the route.
        /// </summary>
        private async Task DrawDirectToApproachAsync()
        {
            var sidExit = GetSidExitFix();
            var best = await GetDirectApproachEntryFixAsync();

            // The old line is removed even when no new one can be drawn, so a stale line never
            // stays on the map.
            try { await JS.InvokeVoidAsync("removePolyline", "direct_to_iap"); } catch { }

            if (sidExit is null || best is null)
            {
                Console.WriteLine($"[DrawDirectToApproach] could not resolve SID exit and/or selected IAP entry fix — skipping");
                return;
            }

            var coords = new[] { new { Latitude = sidExit.Value.Latitude, Longitude = sidExit.Value.Longitude },
                                 new { Latitude = best.Value.Lat,    Longitude = best.Value.Lon } };
            // The white dashed line has width 3 and opacity 0.9, and it is named so the transition
            // handler can remove it.
            await JS.InvokeVoidAsync("drawNamedPolyline", "direct_to_iap", coords, "#FFFFFF", 3, true, 0.9, "direct");
            Console.WriteLine($"[DrawDirectToApproach] {sidExit.Value.Name} -> {best.Value.Ident}");
        }

        /// <summary>
        /// The entry fix of the selected IAP, or null when the procedure has none.
        /// </summary>
        private async Task<(string Ident, double Lat, double Lon)?> GetDirectApproachEntryFixAsync()
        {
            var entry = await brilaRen.Shared.RouteGenEndpoints.GetApproachEntryAsync(
                Http, ArrivalIcao, selectedAppProc, selectedIacTransit);
            return entry == null ? null : (entry.Ident, entry.Lat, entry.Lon);
        }

        private async Task<(double lat, double lon)?> ResolveFixCoordsAsync(string? fix)
        {
            // Null, empty or blank names return null without a request.
            if (string.IsNullOrWhiteSpace(fix)) return null;
            try
            {
                var resp = await Http.GetFromJsonAsync<IntersectionResponse>($"api/Intersections/{fix.Trim()}");
                if (resp?.Data != null && resp.Data.Count > 0)
                    return (resp.Data[0].Latitude, resp.Data[0].Longitude);
            }
            catch { }
            return null;
        }
    }
}
