/*
 * Finds and draws the STARs that lead into a chosen approach or approach transition, and reacts
 * when the user changes the STAR procedure or its transition. Each handler clears or filters the
 * "star" map layers through JS interop, redraws, and then refreshes the Flight Plan box. Several
 * methods share the same fields: _starTransitions, the selected SID/STAR/approach idents and
 * flightPlanArr. ComboPhaseByFixAsync assigns each fix to one owning procedure in SID, STAR,
 * approach order. ComboRestrictionsAsync then uses that map to fetch altitude restrictions once
 * per owning procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using Transition = CyvaNia.Shared.Transition;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        // Produces a runway ident (e.g. RW09, RW27L) from an approach ident (e.g. RNAVZ-09-3.5,
        // ILS-RW09, RNAVZ-RW09-3.6). Returns null when no runway digits can be found.
        private static string? ExtractRunwayFromApproachIdent(string? proc)
        {
            // Only the first two-digit run counts, with an optional L/C/R after it;
            // "RNAVZ-RW27L-3.6" yields "RW27L".
            if (string.IsNullOrWhiteSpace(proc)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(proc, @"\d{2}[LCR]?");
            return m.Success ? "RW" + m.Value : null;
        }

        private async Task DrawStarsEndingAtApproachAsync(string? proc, string? transit)
        {
            // The arrival ident is trimmed and upper-cased before use in API paths; a blank
            // airport or approach draws nothing.
            string arr = (flightPlanArr ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(arr) || string.IsNullOrWhiteSpace(proc)) return;

            try
            {
                // A STAR belongs at an approach whose first fix it shares — not merely one on the
                // same runway number.
                var ins = new { arr, starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) };

                // With no transition given, every distinct non-blank IAC transition name is tried,
                // so a STAR matching any of them is found; otherwise only the given one is tried.
                var transits = string.IsNullOrWhiteSpace(transit)
                    ? IacTransitNames.Where(t => !string.IsNullOrWhiteSpace(t))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    : new System.Collections.Generic.List<string> { transit };
                // An empty transition is added so the approach's own fixes are still requested
                // once when it lists no transitions.
                if (transits.Count == 0) transits.Add("");
                foreach (string t in transits)
                {
                    var aFixes = await RouteGenEndpoints.GetApproachFixesAsync(Http, ins.arr, proc, t);
                    // Only the first fix of each transition's approach path is kept; duplicates
                    // across transitions collapse in the set.
                    if (aFixes.Count > 0) ins.starts.Add(aFixes[0].Name);
                }
                if (ins.starts.Count == 0)
                {
                    Console.WriteLine($"[StarsToApproach] {proc}/{transit}: no first fix read");
                    return;
                }

                // The runway comes from the approach ident when it has digits, and otherwise falls
                // back to the current arrival runway.
                string runway = ExtractRunwayFromApproachIdent(proc) ?? ArrivalRunway;

                var rows = await Http.GetFromJsonAsync<List<RawStarRow>>(
                               "api/PROC/GetAllStarsRaw/" + ins.arr) ?? new List<RawStarRow>();

                var allStars = rows.Select(r => (r.SIDSTARApproachIdentifier ?? "").Trim())
                                   .Where(p => p.Length > 0)
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList();
                // A STAR group matches when its first listed waypoint is one of the approach first
                // fixes, so the waypoint order BuildStarDrawGroupsAsync produces decides the
                // match.
                var groups = await BuildStarDrawGroupsAsync(ins.arr, () => runway, allStars);
                var matches = groups.Where(g => ins.starts.Contains(g.WayPoints[0].Waypoint))
                                    .Select(g => g.Proc).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                Console.WriteLine($"[StarsToApproach] {proc}/{(string.IsNullOrWhiteSpace(transit) ? "(all transitions)" : transit)} starts at " +
                                  $"{string.Join(",", ins.starts)} ({runway}): " +
                                  $"{matches.Count} of {allStars.Count} STAR(s) end there - {string.Join(", ", matches)}");

                try
                {
                    // Old STAR polylines and pins are removed before anything is drawn, so a
                    // result with no matches leaves the star layer empty. Interop failures are
                    // ignored so clearing cannot stop the draw.
                    await JS.InvokeVoidAsync("removePolylinesByLayer", "star");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "star");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "transitnav_star_");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
                }
                catch { }

                if (matches.Count == 0)
                {
                    Snackbar.Add($"No STAR of {ins.arr} ends at {string.Join(" / ", ins.starts)}, where {proc} starts.", Severity.Info);
                    return;
                }

                // Each matching STAR is passed as a Transition with only Proc set, and all are
                // drawn for the derived runway.
                await ProcessStarTransitions(matches.Select(p => new Transition { Proc = p }).ToList(), ins.arr, runway);
            }
            catch (Exception ex)
            {
                // Any HTTP or parsing failure is only logged, and the map keeps whatever state it
                // reached.
                Console.WriteLine($"[StarsToApproach] {proc}/{transit}: {ex.Message}");
            }
        }

        private async Task DrawCandidateStarsForApproachTransitAsync(string? transit)
        {
            // The AllApproaches entry is a placeholder, not a fix, so there is nothing to search
            // for it.
            if (string.IsNullOrWhiteSpace(flightPlanArr) ||
                string.IsNullOrWhiteSpace(transit) ||
                transit.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase))
                return;

            // The runway hint may be null when no approach is selected or its ident has no digits.
            string? runwayHint = ExtractRunwayFromApproachIdent(selectedAppProc);
            try
            {
                // Returns (procedure, second value) pairs for STARs at the arrival airport that
                // use the transition fix.
                var candidatePairs = await UtilsSvc.GetSTARProcNamesByFix(Http, flightPlanArr!, transit);

                var candidates = candidatePairs
                    .Select(pair => pair.Item1)
                    .Where(proc => !string.IsNullOrWhiteSpace(proc))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(proc => new Transition { Proc = proc })
                    .ToList();

                if (candidates.Count > 0)
                {
                    await ProcessStarTransitions(candidates, flightPlanArr, runwayHint);
                    // The log lists the raw pairs, so its count can exceed the number of distinct
                    // STARs drawn.
                    Console.WriteLine($"[DrawCandidateStarsForApproachTransit] {transit}: drew {candidatePairs.Count} candidate STAR(s) ({string.Join(",", candidatePairs.Select(p => $"{p.Item1}:{p.Item2}"))})");
                    return;
                }

                Console.WriteLine($"[DrawCandidateStarsForApproachTransit] {transit}: no STAR shares this fix — falling back to arrival-runway STARs");
                // With no STAR through the fix, the STARs for the arrival runway are drawn
                // instead.
                await DrawSTARProcedure();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DrawCandidateStarsForApproachTransit] Error: {ex.Message}");
            }
        }

        private async Task DrawOne(string fix, double lat, double lon, string tagPrefix, string bgColor, string layerUpper, string textColor)
        {
            try
            {
                // The pin tag is the prefix plus the fix name, so deletePinsbyTagPrefix with that
                // prefix can later remove all these badges.
                await JS.InvokeVoidAsync("drawWaypointBadge",
                    fix, lat, lon, bgColor, layerUpper,
                    $"{fix}\n{layerUpper} Transition", tagPrefix + fix, textColor);
            }
            catch (Exception ex)
            {
                // A failure is logged per fix, so one bad badge does not stop the others.
                Console.WriteLine($"[DrawTransitNavaids] drawWaypointBadge error for {fix}: {ex.Message}");
            }
        }

        private async Task OnStarProcChanged(string proc)
        {
            // The demo record is written before the selection changes, and the transit is cleared
            // because it belonged to the previous STAR.
            await RecordFlightPlansDemoAsync("StarProcedure", "STAR procedure", "Change", proc);
            selectedStarProc = proc;
            if (LegsWanted) RefreshProcedureLegsAsync();
            selectedStarTransit = ""; // Reset transit selection
            
            StarTransitNames = _starTransitions
                .Where(t => t.Proc == proc)
                .Select(t => t.MyTransition)
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // When the STAR has no transition rows, the list falls back to the AllApproaches rows.
            // The reassigned proc also drives the navaid list and the polyline filter below.
            if (StarTransitNames.Count() == 0)
            {
                proc = AllApproaches;
                StarTransitNames = _starTransitions
                    .Where(t => t.Proc == proc)
                    .Select(t => t.MyTransition)
                    .Distinct()
                    .OrderBy(t => t)
                    .ToList();
            }

            // Runway transitions (RW…) and blank names are dropped, and each remaining transition
            // is represented by its lowest-sequence row. That row is skipped when its waypoint
            // equals the transition name. Points at 0,0 are left out as having no position.
            var transitions = _starTransitions
                .Where(t => t.Proc == proc)
                .Where(t => !string.IsNullOrWhiteSpace(t.MyTransition) &&
                            !t.MyTransition.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                .GroupBy(t => t.MyTransition)
                .Select(g => g.OrderBy(t => t.SequenceNumber).FirstOrDefault())
                .Where(x => x != null &&
                            !string.Equals(x.Waypoint, x.MyTransition, StringComparison.OrdinalIgnoreCase))
                .Select(x => new { x.MyTransition, x.Latitude, x.Longitude })
                .Where(x => x != null && (x.Latitude != 0 || x.Longitude != 0))
                .Select(x => (x.MyTransition, x.Latitude, x.Longitude));

            // Transition navaids go on the "star" layer with a gold background and red text.
            await DrawTransitNavaidsCore("star", transitions, null, "#FFD700", "#FF0000");

            // The STAR is redrawn first so that the pin cleanup and the proc filter below act on
            // the new polylines.
            await DrawSTARProcedure();

            try
            {
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
            }
            catch { /* ignore */ }
            // Only the polylines of this procedure stay visible on the star layer; a null proc
            // filters by an empty string.
            try { await JS.InvokeVoidAsync("filterPolylinesByProc", "star", proc ?? ""); } catch { }

            // The UI is re-rendered before the Flight Plan box is filled from the new selection.
            StateHasChanged();
            await AutoFillFlightPlanBoxAsync();
        }

        private async Task OnStarTransitChanged(string transit)
        {
            selectedStarTransit = transit;
            await RecordFlightPlansDemoAsync("StarTransit", "STAR transit", "Change", transit);
            if (LegsWanted) RefreshProcedureLegsAsync();

            // Apply highlight on map when transition changes
            if (!string.IsNullOrWhiteSpace(selectedStarProc) && !string.IsNullOrWhiteSpace(transit))
            {
                try
                {
                    // Waypoint pins of the previous transition are removed, then the star layer is
                    // narrowed to this procedure and transition.
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "polywp_star_");
                }
                catch { }
                try 
                {
                    await JS.InvokeVoidAsync("filterPolylinesByProc", "star", selectedStarProc, transit);
                }
                catch { }
            }

            // The rows of the selected STAR are replaced by the detailed sequence for this
            // transition (matched ignoring case), so later fix lookups use it. An empty or null
            // reply keeps the old rows.
            if (!string.IsNullOrWhiteSpace(selectedStarProc) && !string.IsNullOrWhiteSpace(transit))
            {
                var detailedSequence = await UtilsSvc.GetSTARSequence(Http, flightPlanArr!, selectedStarProc, transit);
                if (detailedSequence != null && detailedSequence.Count > 0)
                {
                    _starTransitions = _starTransitions
                        .Where(t => !string.Equals(t.Proc, selectedStarProc, StringComparison.OrdinalIgnoreCase))
                        .Concat(detailedSequence)
                        .ToList();
                }
            }

            // The Flight Plan box is refilled after the replacement so it uses the detailed
            // sequence.
            await AutoFillFlightPlanBoxAsync();
        }
        private void HintTransitMissing(string kind, string? proc, string? transit,
                                  List<string> names, string combo)
        {
            // The hint is shown only when a real procedure is chosen, no transition is chosen, and
            // at least one non-blank transition name exists.
            if (string.IsNullOrWhiteSpace(proc) || proc == AllApproaches ||
                !string.IsNullOrWhiteSpace(transit) ||
                names.All(string.IsNullOrWhiteSpace))
                return;

            // HashSet.Add returns false for a key already seen, so each kind:procedure pair is
            // hinted at most once.
            if (!_transitHintsShown.Add(kind + ":" + proc)) return;

            Snackbar.Add($"{kind} {proc}: choose its transition in {combo} to put it in the Flight Plan box.",
                Severity.Info);
        }

        /// <summary>
        /// Like ProcFixes, but returns null instead of asking when no transition is chosen
        /// and the procedure has several.
        /// </summary>
        private static List<string> ProcFixesQuiet(
            List<Transition>? all, string? proc, string? transit)
        {
            // A blank procedure yields an empty list, not null.
            if (string.IsNullOrWhiteSpace(proc)) return new List<string>();
            var forProc = (all ?? new List<Transition>())
                .Where(t => string.Equals(t.Proc, proc, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Example: rows with transitions "ABC" and "DEF" and no transit chosen give two
            // distinct names, so null is returned and the caller must ask.
            if (string.IsNullOrEmpty(transit) &&
                forProc.Select(t => t.MyTransition)
                       .Where(t => !string.IsNullOrEmpty(t))
                       .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                return null;
            // With no transit, or only one named transition, every row of the procedure is kept,
            // blank-transition rows included, and waypoints are returned in SequenceNumber order.
            return forProc
                .Where(t => string.IsNullOrEmpty(transit) ||
                            string.Equals(t.MyTransition, transit, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.SequenceNumber)
                .Select(t => t.Waypoint)
                .ToList();
        }

        /// <summary>
        /// Maps each fix the selected SID, STAR and approach fly to the procedure that
        /// owns it; the first procedure to claim a fix keeps it.
        /// </summary>
        private async Task<Dictionary<string, ComboFix>> ComboPhaseByFixAsync(
            string depIcao, string arrIcao)
        {
            var map = new Dictionary<string, ComboFix>(StringComparer.OrdinalIgnoreCase);
            // Only the first procedure to name a fix claims it, so the call order SID, STAR,
            // approach sets priority; blank fix names are skipped.
            void take(IEnumerable<string> fixes, string kind, string proc, string tr, string owner)
            {
                foreach (var f in fixes.Where(x => !string.IsNullOrWhiteSpace(x)))
                    if (!map.ContainsKey(f)) map[f] = new ComboFix(kind, proc, tr, owner);
            }

            // SID fixes are mapped only when the requested departure is the current departure
            // airport.
            if (SameIdent(depIcao, DepartureIcao) && !string.IsNullOrWhiteSpace(selectedSidProc))
                take(ProcFixes(_sidTransitions, selectedSidProc, selectedSidTransit),
                     "sid", selectedSidProc, selectedSidTransit, depIcao);

            if (SameIdent(arrIcao, ArrivalIcao))
            {   // STAR before approach — a fix the two share stays with the STAR
                if (!string.IsNullOrWhiteSpace(selectedStarProc))
                    take(ProcFixes(_starTransitions, selectedStarProc, selectedStarTransit),
                         "star", selectedStarProc, selectedStarTransit, arrIcao);
                // A failed approach fix lookup is logged and the map keeps its SID and STAR
                // entries.
                if (!string.IsNullOrWhiteSpace(selectedAppProc))
                    try
                    {
                        take((await RouteGenEndpoints.GetApproachFixesAsync(
                                 Http, ArrivalIcao, selectedAppProc, selectedIacTransit))
                                 .Select(f => f.Name),
                             "iap", selectedAppProc, selectedIacTransit, arrIcao);
                    }
                    catch (Exception ex)
                    { Console.WriteLine($"[ComboFixes] approach fixes not read: {ex.Message}"); }
            }

            // The log groups claimed fixes by kind, e.g. "sid[A,B] star[C]".
            if (map.Count > 0)
                Console.WriteLine($"[ComboFixes] SID {selectedSidProc}/{selectedSidTransit}, " +
                                  $"STAR {selectedStarProc}/{selectedStarTransit}, " +
                                  $"App {selectedAppProc}/{selectedIacTransit}: " +
                                  string.Join(" ", map.GroupBy(kv => kv.Value.Kind)
                                      .Select(g => g.Key + "[" + string.Join(",", g.Select(kv => kv.Key)) + "]")));
            return map;
        }

        /// <summary>Altitude restrictions on the plan's fixes that the selected procedures fly,
        /// looked up per procedure: SID fixes at the departure airport, STAR and approach
        /// fixes at <paramref name="arrIcao"/>.</summary>
        private async Task<Dictionary<string, AltitudeConstraintInfo>> ComboRestrictionsAsync(
            string depIcao, string arrIcao,
            IEnumerable<string> planFixes,
            Dictionary<string, ComboFix> combo)
        {
            var result = new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
            // Only plan fixes that some selected procedure owns are looked up, each once
            // regardless of case.
            var fixes  = planFixes
                .Where(f => !string.IsNullOrWhiteSpace(f) && combo.ContainsKey(f))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Grouping by the owning ComboFix makes one restriction request per procedure and
            // transition instead of one per fix.
            foreach (var grp in fixes.GroupBy(f => combo[f])
                     .Where(g => g.Key.Kind is "star" or "iap" or "sid"))
            {
                bool isSid = grp.Key.Kind == "sid";   // SID fixes are looked up at the departure airport
                // SID groups are skipped when there is no departure airport, because SID fixes are
                // looked up there.
                if (isSid && string.IsNullOrWhiteSpace(depIcao)) continue;
                var d = await GetAltitudeDescriptionsAsync(
                    isSid ? depIcao.Trim() : arrIcao,
                    grp.ToList(), grp.Key.Proc, grp.Key.Transit,
                    isSid ? "sid" : null);
                // Results from all groups merge into one case-insensitive map keyed by fix.
                foreach (var kv in d) result[kv.Key] = kv.Value;
            }

            // Each restriction is logged through the badge label builder with a zero second
            // argument.
            if (result.Count > 0)
                Console.WriteLine("[ComboFixes] restrictions on the chosen procedures: " +
                    string.Join(" ", result.Select(kv => BuildAltitudeBadgeLabel(kv.Key, 0, kv.Value))));
            return result;
        }

    }
}
