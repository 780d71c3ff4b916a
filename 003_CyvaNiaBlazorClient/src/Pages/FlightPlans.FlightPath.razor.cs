/*
 * Draws the planned route on the map and labels its fixes with altitude badges in two views, a
 * normal one and a 3° descent one. DrawFlightPath first moves enroute fixes that lie on the chosen
 * procedures into that procedure's phase and clears the "flightPath" layer. It then draws the path
 * one line per phase through DrawPhasedFlightPathAsync, or as one smoothed line when that draws
 * nothing. Next it reads altitude restrictions from the server and walks the placemarks once,
 * building badges and DescentRateFix entries under a running ceiling. For a phased plan it adds
 * vertical-speed badges from BuildDescentRates, fed by GetSpeedLimitsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase
    {
        /// <summary>
        /// Changes the placemarks in place: origem may be reassigned, and the restriction fields
        /// are written for each badged fix. Callers see those changes after it returns.
        /// </summary>
        private async Task DrawFlightPath(List<PlaceMark> placemarks, Location? lineEnd = null)
        {
            // Any exception is logged at the end and not rethrown, so a failure partway can leave
            // lines drawn without badges.
            try
            {
                if (placemarks == null || placemarks.Count == 0)
                {
                    Console.WriteLine("No placemarks to draw");
                    return;
                }

                var waypointList = placemarks.Select(pm => new WaypointDto
                {
                    latitude = pm.Latitude,
                    longitude = pm.Longitude,
                    name = pm.Name
                }).ToList();
                Console.WriteLine($"Drawing flight path with {waypointList.Count} waypoints");

                // Enroute fixes that lie on the chosen procedures take that procedure's phase.
                var comboFix = new Dictionary<string, ComboFix>(StringComparer.OrdinalIgnoreCase);
                var cur = placemarks;
                // Computed before the relabelling below, so later checks still see whether the
                // plan had enroute fixes to begin with.
                var hasEnroute = cur.Any(p => p.origem == "enroute");
                if (placemarks.Count > 2 && hasEnroute)
                {
                    // The first and last placemark names are passed as the departure and arrival;
                    // only interior placemarks are relabelled.
                    comboFix = await ComboPhaseByFixAsync(placemarks[0].Name, placemarks[^1].Name);
                    var chosen = new List<string>();
                    for (int i = 1; i < placemarks.Count - 1; i++)
                    {
                        if (placemarks[i].origem == "enroute" && comboFix.TryGetValue(placemarks[i].Name ?? "", out var cb))
                        {
                            placemarks[i].origem = cb.Kind;
                            chosen.Add(placemarks[i].Name + "=" + cb.Kind);
                        }
                    }
                    if (chosen.Count > 0)
                        Console.WriteLine("[ComboFixes] plan's enroute fixes on the chosen procedures: " + string.Join(" ", chosen));
                }
                // Clears the previous path first so a redraw does not stack lines on the same
                // layer.
                await JS.InvokeVoidAsync("removePolylinesByLayer", "flightPath");
                // Drawn by phase; the plain line is the fallback.
                if (!await DrawPhasedFlightPathAsync(placemarks, lineEnd))
                    await JS.InvokeVoidAsync("drawFlightPath", SuavizaRotaFlyBy(placemarks.Select((p, i) => new Location(p.Latitude, p.Longitude,
                        i < placemarks.Count - 1 && placemarks[i + 1].Altitude > 0 ? placemarks[i + 1].Altitude : 0)).ToList()));
                // The last placemark is the arrival airport.
                var arrival_icao = placemarks.Count > 0 ? placemarks[^1].Name ?? "" : "";
                // Case-insensitive, whereas the phased test on the next line compares origem
                // exactly.
                bool IsOnProcedure(PlaceMark pm) => IsSidStarOrLegacyProcPhase(pm.origem);
                var phased = placemarks.Any(pm => pm.origem is "sid" or "enroute" or "star" or "iap");
                // Interior fixes only, with departure and arrival skipped. Max(0, …) keeps Take
                // from going negative when there is a single placemark.
                var fixes_q = placemarks.Skip(1).Take(Math.Max(0, placemarks.Count - 2))
                    .Where(IsOnProcedure)
                    .Where(pm => !string.Equals(pm.tipo, "airport", StringComparison.OrdinalIgnoreCase))
                    .Where(pm => !string.IsNullOrEmpty(pm.Name))
                    .Where(pm => !string.Equals(pm.origem, "csv", StringComparison.OrdinalIgnoreCase) && !IsTerrainCheckpointName(pm.Name)).ToList();
                // The selected STAR applies only to a phased plan whose last placemark matches the
                // page's ArrivalIcao, trimmed and case-insensitive. Otherwise starProc is "" and
                // no STAR-specific lookup runs.
                var starProc = !phased || !(ArrivalIcao ?? "").Trim().Equals(arrival_icao.Trim(), StringComparison.OrdinalIgnoreCase) ? "" : (selectedStarProc ?? "").Trim();
                var starNames = starProc.Length > 0 ? fixes_q.Where(pm => pm.origem == "star").Select(pm => pm.Name).Distinct().ToList() : new List<string>();
                // Names shorter than three characters are not sent. pathAltDescByWp starts as this
                // same dictionary, so the writes below change it in place.
                var altDescByWp = await GetAltitudeDescriptionsAsync(arrival_icao, fixes_q.Select(pm => pm.Name).Distinct().Where(n => n.Length >= 3).ToList());
                var pathAltDescByWp = altDescByWp;
                // A STAR that gives nothing falls back to the fixes' descriptions without it
                if (starNames.Count > 0)
                {
                    // altDescByWp is reassigned here, while pathAltDescByWp keeps the first
                    // dictionary and only receives the STAR entries as overrides.
                    altDescByWp = await GetAltitudeDescriptionsAsync(arrival_icao, starNames, starProc);
                    if (altDescByWp.Count == 0)
                        altDescByWp = await GetAltitudeDescriptionsAsync(arrival_icao, starNames);
                    foreach (var kv in altDescByWp) pathAltDescByWp[kv.Key] = kv.Value;
                }
                if (comboFix.Count > 0)
                {
                    // The chosen procedures' own restrictions replace those of the fixes on them.
                    var extra = await ComboRestrictionsAsync(placemarks[0].Name, arrival_icao, fixes_q.Select(pm => pm.Name), comboFix);
                    // The removal runs only when the combo lookup returned something. A fix in
                    // comboFix that gets no new entry is then left with no description at all.
                    if (extra.Count > 0) { foreach (var pm in fixes_q.Where(pm => comboFix.ContainsKey(pm.Name ?? ""))) pathAltDescByWp.Remove(pm.Name); }
                    foreach (var kv in extra) pathAltDescByWp[kv.Key] = kv.Value;
                }
                var lowStarFix = new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
                // These restrictions are consulted in the loop only for "sid" fixes that found
                // nothing in pathAltDescByWp.
                if (comboFix.Count > 0)
                {
                    var sidStarNames = placemarks
                        .Where(pm => pm.origem is "sid" or "star" && comboFix.ContainsKey(pm.Name ?? "")).Select(pm => pm.Name).ToList();
                    if (sidStarNames.Count > 0)
                        lowStarFix = await ComboRestrictionsAsync(placemarks[0].Name, arrival_icao, sidStarNames, comboFix);
                }
                // MaxValue means no ceiling yet. It is lowered as the loop passes procedure fixes
                // with a positive maximum, so it only affects fixes after them.
                double starLimitFt = double.MaxValue;
                string starLimitFix = "";
                var descentRateFixes = new List<DescentRateFix>();

                var normal = new List<FlightPathViewState.Badge>();
                var three = new List<FlightPathViewState.Badge>();
                var todFixes = new List<DescentRateFix>();
                // The ramp exists only for a phased plan. Its lookups take placemark indexes,
                // answering with each fix's path restriction and whether it is a terrain
                // checkpoint.
                var ramp = phased ? BuildThreeDegRamp(placemarks, ix => pathAltDescByWp.TryGetValue(placemarks[ix].Name, out var d) ? d : null, ix => IsTerrainCheckpointName(placemarks[ix].Name)) : null;
                void AddToBothViews(FlightPathViewState.Badge badge)
                {
                    normal.Add(badge);
                    three.Add(badge);
                }
                for (int i = 0; i < placemarks.Count; i++)
                {
                    var pm = placemarks[i];
                    // The 3° top-of-descent badge goes in before placemark TodBefore. It sits
                    // ahead of the skip below so it appears even when that index is an airport or
                    // an endpoint.
                    if (ramp is not null && ramp.TodLat is { } topLat)
                    {
                        if (ramp.TodBefore == i)
                        {
                            three.Add(new FlightPathViewState.Badge($"{ThreeDegTodName}:~{ramp.Cruise:0}", topLat, ramp.TodLon!.Value, "#B3E5FC",
                                $"Top of descent of a 3° slope down to {ramp.AnchorName} {ramp.AnchorAlt:0} ft",
                                "fp_tod3deg", "#000000"));
                            // The top of descent becomes a rate fix at cruise altitude, so the 3°
                            // rates start from it.
                            todFixes.Add(new DescentRateFix(ThreeDegTodName, topLat, ramp.TodLon!.Value, ramp.Cruise, true, null, null));
                        }
                    }
                    if (i == 0 || i == placemarks.Count - 1 || string.Equals(pm.tipo, "airport", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(pm.Name)) continue; // Skip departure, arrival, airports and unnamed waypoints
                    // In the VFR flight file the numeric altitudes are the checkpoint's height, not a plan altitude.
                    if (string.Equals(pm.origem, "csv", StringComparison.OrdinalIgnoreCase))
                    {
                        if (pm.Altitude > 0) AddToBothViews(new FlightPathViewState.Badge($"{pm.Altitude}", pm.Latitude, pm.Longitude, "#FFD700",
                            pm.Altitude.ToString(), $"fp_{pm.Name}", "#000000"));
                        continue;
                    }
                    // A checkpoint is placed where the terrain allows, so its crossing height is the answer.
                    if (IsTerrainCheckpointName(pm.Name))
                    {
                        var token = pm.Altitude > 0 ? $"{pm.Name}:{pm.Altitude:0}" : pm.Name;
                        AddToBothViews(new FlightPathViewState.Badge(token, pm.Latitude, pm.Longitude, "#FFD700",
                            $"High terrain checkpoint - clear by {pm.Altitude:0}ft", $"fp_{pm.Name}", "#FF0000"));
                        continue;
                    }
                    AltitudeConstraintInfo? d = null;
                    if (IsOnProcedure(pm))
                        pathAltDescByWp.TryGetValue(pm.Name, out d);
                    var on_star_law = pm.origem == "sid";
                    // Only "sid" fixes fall back to lowStarFix, despite the variable's name.
                    if (d is null && on_star_law) lowStarFix.TryGetValue(pm.Name ?? "", out d);
                    pm.AltitudeDescription = d?.Symbol ?? "";
                    pm.RestrictionType = d?.RestrictionType ?? default;
                    pm.MinAltitude = d?.MinAltitude;
                    pm.MaxAltitude = d?.MaxAltitude;
                    pm.GlideSlopeAltitude = d?.GlideSlopeAltitude;
                    // A restriction counts only with a positive minimum or maximum; one carrying
                    // only a symbol or glide-slope altitude does not.
                    bool fix_limited = d is { MinAltitude: > 0 } or { MaxAltitude: > 0 };
                    // None may be drawn higher than a restriction the procedure gives an earlier fix.
                    bool above_star_law = !fix_limited && pm.Altitude > starLimitFt;
                    // A STAR/approach fix with no limit of its own shows no plan altitude when the plan has enroute fixes.
                    bool limiter_trouble = !fix_limited && hasEnroute && pm.origem is "star" or "iap";
                    // SimBrief top-of-descent fixes still show their plan altitude even when
                    // unrestricted on a STAR or approach.
                    bool unrestricted_on_proc = limiter_trouble && !IsSimBriefTodName(pm.Name);
                    bool show_limit = above_star_law || unrestricted_on_proc;
                    // "sid" fixes never set the ceiling. Only a cap lower than the current one
                    // replaces it, and the fix's name is kept for the warning text.
                    if (fix_limited && !on_star_law && d!.MaxAltitude is { } cap && cap > 0 && cap < starLimitFt) { starLimitFt = cap; starLimitFix = pm.Name ?? ""; } // the most that may be over the fix on the procedure's side
                    // A restricted fix is drawn at its maximum when positive, else its minimum:
                    // Min 5000 and Max 7000 gives 7000, and Min 5000 alone gives 5000. An
                    // unrestricted fix uses its plan altitude, or null when that is 0.
                    double? altToDraw = show_limit ? null : (fix_limited ? d!.MaxAltitude is > 0 ? d.MaxAltitude : d.MinAltitude : pm.Altitude > 0 ? (double?)pm.Altitude : null);
                    // The rate fix always gets the drawn altitude, which may be null. Min and Max
                    // are set only for a restricted fix so RaiseFloorsToNextCeiling can tell
                    // restricted fixes apart.
                    var rateFix = new DescentRateFix(pm.Name, pm.Latitude, pm.Longitude, altToDraw, pm.origem is "star" or "iap", fix_limited ? d!.MinAltitude : null, fix_limited ? d!.MaxAltitude : null);
                    descentRateFixes.Add(rateFix);
                    string label = show_limit ? pm.Name : BuildAltitudeBadgeLabel(pm.Name, pm.Altitude, d);
                    string? badgeProc = null, badgeTransit = null;
                    // The combo procedure is named only when its kind matches the fix's phase; a
                    // STAR fix otherwise shows the selected STAR.
                    if (comboFix.TryGetValue(pm.Name ?? "", out var cf) && cf.Kind == pm.origem) { badgeProc = cf.Proc; badgeTransit = cf.Transit; }
                    else if (pm.origem == "star" && starProc.Length > 0) badgeProc = starProc;
                    string badgeLimitHint = above_star_law ? $"\nPlan: {pm.Altitude} ft - above the STAR's {starLimitFt:0} ft limit, not shown" : unrestricted_on_proc ? $"\nSimBrief: {pm.Altitude} ft - no restriction here on the procedure, not shown" : pm.Altitude > 0 ? $"\nPlan: {pm.Altitude:0} ft" : "";
                    string tip = pm.Name + ProcedureTooltipLine(pm.origem, badgeProc, badgeTransit) + BuildAltitudeTooltipSuffix(d) + badgeLimitHint;
                    string badge_colour = PhaseBadgeColors.GetValueOrDefault(pm.origem ?? "", "#FFD700");
                    string label_colour = "#000000";
                    // A SimBrief descent point above an earlier ceiling means the descent starts
                    // too late, so it is recoloured red with an explanation.
                    if (above_star_law && IsSimBriefTodName(pm.Name))
                    {
                        badge_colour = "#D32F2F";
                        label_colour = "#FFFFFF";
                        tip += $"\nToo late: SimBrief starts the descent here at {pm.Altitude:0} ft, but {starLimitFix} before it is at or below {starLimitFt:0} ft. "
                            + "SimBrief does not know the arrival's limits (its fixes sent as DCT, no STAR) - or the OFP is for a slower aircraft. Start down earlier: see the 3° view, or remake the OFP.";
                    }
                    var badge = new FlightPathViewState.Badge(label, pm.Latitude, pm.Longitude,
                        badge_colour, tip, $"fp_{pm.Name}", label_colour);
                    // The normal view always gets the badge; the 3° view gets it below, changed or
                    // as is.
                    normal.Add(badge);
                    if (ramp is not null && ramp.Alt.TryGetValue(i, out var onRamp))
                    {
                        if (!IsSimBriefTodName(pm.Name)) // the ramp's top of descent replaces SimBrief's one-fix guess; badge and rate fix left out of the 3° view
                        {
                            // Same badge with the ramp altitude in the label and tip; the matching
                            // rate fix is treated as on the procedure.
                            three.Add(badge with { Label = $"{pm.Name}:~{onRamp:0}", Tip = $"{pm.Name}{ProcedureTooltipLine(pm.origem, badgeProc, badgeTransit)}{BuildAltitudeTooltipSuffix(d)}\n3° slope down to {ramp.AnchorName} {ramp.AnchorAlt:0} ft: {onRamp:0} ft\nPlan: {pm.Altitude:0} ft" });
                            todFixes.Add(rateFix with { Alt = onRamp, OnProcedure = true });
                        }
                    }
                    else { three.Add(badge); todFixes.Add(rateFix); }
                }

                // Speed limits, approach geometry and descent-rate badges are built only for a
                // phased plan.
                if (phased)
                {
                    // Names from both views are asked for at once, so one lookup covers both rate
                    // lists.
                    var speedLimits = await GetSpeedLimitsAsync(descentRateFixes.Concat(todFixes), arrival_icao, starProc);
                    var arrival = placemarks[^1];
                    var flapAdvice = brilaRen.Shared.FlapAdvisor.For(MyGlobalsConn.airlinername, MyGlobalsConn.aircraftTitle);
                    ApproachSymbolBuilder.FinalGeometry? arrApproach = null;
                    // The approach final is read only when the page's arrival matches the plan and
                    // an approach is selected; a failed read leaves it null and drawing goes on.
                    if ((ArrivalIcao ?? "").Trim().Equals(arrival_icao.Trim(), StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(selectedAppProc))
                    {
                        try
                        {
                            arrApproach = await ApproachSymbolBuilder.GetFinalAsync(Http, arrival_icao, selectedAppProc, selectedIacTransit ?? "");
                        }
                        catch (Exception finalEx)
                        {
                            Console.WriteLine("[DescentRate] " + selectedAppProc + ": final not read: " + finalEx.Message);
                        }
                    }

                    // A fix with no restriction of its own takes the floor of the next fix with one.
                    List<DescentRateFix> rateFixes = RaiseFloorsToNextCeiling(descentRateFixes);
                    foreach (var fix in rateFixes.Where(r => r.AltWhy is not null)) Console.WriteLine($"[DescentRate] {fix.Name}: {fix.Alt:0} ft for the rates ({fix.AltWhy})");
                    // Passing null elevation means no last leg down to the airport in either view.
                    if (!Edition.IsCommunity) normal.AddRange(BuildDescentRates(rateFixes, speedLimits, "n", arrival.Latitude, arrival.Longitude, flapAdvice, arrApproach, null));
                    if (ramp is not null) three.AddRange(BuildDescentRates(todFixes, speedLimits, "3", arrival.Latitude, arrival.Longitude, flapAdvice, arrApproach, null));
                    if (arrApproach is not null) Console.WriteLine($"[DescentRate] speeds near the runway tied to {selectedAppProc}'s FAF {arrApproach.Faf} ({arrApproach.FafToThrNm:0.0} NM from {arrApproach.Runway})");
                    Console.WriteLine($"[DescentRate] {arrival_icao} {starProc}: {speedLimits.Count} speed limit(s) read"
                        + (ramp is not null ? $"; 3° slope from {ramp.AnchorName} {ramp.AnchorAlt:0} ft, {ramp.Alt.Count} fix(es) on it" : "; no mandatory fix for a 3° slope"));
                }

                // Without a ramp the 3° view gets an empty list and no descent anchor.
                FlightPathView.SetBadges(normal, ramp is not null ? three : new List<FlightPathViewState.Badge>(),
                    ramp is not null ? new FlightPathViewState.DescentAnchor(ramp.AnchorName, ramp.AnchorLat, ramp.AnchorLon, ramp.AnchorAlt) : null);
                await FlightPathView.DrawBadgesAsync(JS);
                Console.WriteLine("Flight path drawn successfully");

                // The approach symbols are refreshed once the badges are drawn
                await RefreshApproachSymbolsAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR drawing flight path: {ex.Message}");
            }
        }

        /// <summary>
        /// Case-insensitive match of the three procedure phases; "enroute" and anything else gives
        /// false.
        /// </summary>
        private static bool IsSidStarOrLegacyProcPhase(string? origem) =>
            string.Equals(origem, "sid", StringComparison.OrdinalIgnoreCase)
            || string.Equals(origem, "star", StringComparison.OrdinalIgnoreCase)
            || string.Equals(origem, "iap", StringComparison.OrdinalIgnoreCase);

        // The path in one line per phase (PhaseColors), smoothed at the fly-by fixes and ending at
        // lineEnd when given. False when no point carries a phase: the caller then draws the plain line.
        private async Task<bool> DrawPhasedFlightPathAsync(List<PlaceMark> placemarks, Location? lineEnd)
        {
            // Returns false with fewer than two points or when no origem is a key of PhaseColors.
            if (placemarks.Count < 2 || !placemarks.Any(p => PhaseColors.ContainsKey(p.origem ?? ""))) return false;
            var runs = new List<(string Phase, List<Location> Points)>();
            for (int to = 1; to < placemarks.Count; to++)
            {
                // Each segment takes its phase from its end index. A change of phase starts a new
                // run seeded with the previous point, so runs join without a gap. For segment
                // phases sid, sid, enroute over four points: sid [p0,p1,p2], enroute [p2,p3].
                string phase = SegmentPhase(to, placemarks);
                var from = placemarks[to - 1];
                if (runs.Count == 0 || runs[^1].Phase != phase)
                    runs.Add((phase, new List<Location> { new Location(from.Latitude, from.Longitude, from.Altitude) }));
                // Only the final point is replaced by lineEnd; every other point keeps its
                // placemark position and altitude.
                var p = to == placemarks.Count - 1 && lineEnd is { } end ? end : new Location(placemarks[to].Latitude, placemarks[to].Longitude, placemarks[to].Altitude);
                runs[^1].Points.Add(p);
            }
            // Each run gets a unique name and its phase colour, and all sit on the "flightPath"
            // layer so DrawFlightPath's removal clears them.
            for (int i = 0; i < runs.Count; i++)
                await JS.InvokeVoidAsync("drawNamedPolyline", $"flightPath_{i}_{runs[i].Phase}",
                    ConvertToPolylineLocations(SuavizaRotaFlyBy(runs[i].Points)), PhaseColors[runs[i].Phase], 4, false, 0.9, "flightPath");
            return true;
        }

        // Speed limit (kt) at each fix of the arrival, from the same procedure data as the altitude
        // descriptions; empty when none is known.
        private async Task<Dictionary<string, double>> GetSpeedLimitsAsync(IEnumerable<DescentRateFix> fixes, string icao, string starProc)
        {
            // Blank names are dropped and duplicates merged without regard to case, so each fix is
            // asked for once.
            var names = fixes.Select(f => f.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            try
            {
                // No names or no airport gives an empty dictionary without a request.
                if (names.Count == 0 || string.IsNullOrWhiteSpace(icao)) return new(StringComparer.OrdinalIgnoreCase);
                var resp = await Http.PostAsJsonAsync("api/PROC/speed-limits", new { icao, waypointNames = names, procedure = starProc ?? "" });
                var data = resp.IsSuccessStatusCode ? (await resp.Content.ReadFromJsonAsync<SpeedLimitsResponse>())?.Data : null;
                // A failed status or empty body gives an empty map. The result is copied into a
                // case-insensitive dictionary so lookups by fix name ignore case.
                return new Dictionary<string, double>(data ?? new(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DescentRate] speed limits not read: " + ex.Message);
                return new(StringComparer.OrdinalIgnoreCase);
            }
        }

        // A fix with no restriction of its own takes the floor of the next fix with one (its
        // ceiling, or its minimum when it has none) when its own altitude is lower or unknown.
        private static List<DescentRateFix> RaiseFloorsToNextCeiling(List<DescentRateFix> fixes)
        {
            // Works on a copy; the caller's list is left as it is.
            var result = new List<DescentRateFix>(fixes);
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i].Min is not null || result[i].Max is not null) continue;
                // Scans the list being changed, but raised entries keep Min and Max null, so they
                // are never taken as the next restricted fix.
                var next = result.Skip(i + 1).FirstOrDefault(f => f.Min is not null || f.Max is not null);
                double? floor = next?.Max ?? next?.Min;
                // A null own altitude also counts as lower, since the lifted comparison is false.
                // Example: A unrestricted at 4000 before B with Max 6000 raises A to 6000.
                if (floor is > 0 && !(result[i].Alt >= floor))
                    result[i] = result[i] with { Alt = floor, AltWhy = $"floor of {next!.Name} ahead" };
            }
            return result;
        }

        // One badge per descending leg between fixes with an altitude: the vertical speed that
        // loses the leg's height at the speed limit of the fix ahead (250 kt without one), along
        // the leg. With the arrival's elevation given, the last leg runs down to the airport.
        private List<FlightPathViewState.Badge> BuildDescentRates(List<DescentRateFix> fixes, Dictionary<string, double> speedLimits, string view,
            double arrLat, double arrLon, brilaRen.Shared.FlapAdvisor.Model? flaps, ApproachSymbolBuilder.FinalGeometry? final, double? arrElevationFt)
        {
            var badges = new List<FlightPathViewState.Badge>();
            // Fixes without a positive altitude are dropped, so a leg spans from one
            // altitude-bearing fix to the next.
            var pts = fixes.Where(f => f.Alt is > 0).ToList();
            if (arrElevationFt is { } elev) pts.Add(new DescentRateFix("", arrLat, arrLon, elev, true));
            for (int i = 1; i < pts.Count; i++)
            {
                var (a, b) = (pts[i - 1], pts[i]);
                double nm = HaversineNM(a.Lat, a.Lon, b.Lat, b.Lon);
                // Legs under half a mile and level or climbing legs get no badge.
                if (nm < 0.5 || a.Alt <= b.Alt) continue;
                double kt = speedLimits.TryGetValue(b.Name, out var lim) && lim > 0 ? lim : 250;
                // Height lost divided by minutes on the leg. 10000 to 6000 ft over 20 NM at 250
                // kt: 4000 × 250 / 1200 ≈ 833 fpm.
                double fpm = (a.Alt!.Value - b.Alt!.Value) * kt / (60 * nm);
                // The badge sits at the leg's midpoint, turned to the leg's true bearing; its key
                // carries the view letter so both views' badges stay distinct.
                badges.Add(new FlightPathViewState.Badge($"-{fpm:0} fpm", (a.Lat + b.Lat) / 2, (a.Lon + b.Lon) / 2, "#263238",
                    $"{a.Name} -> {b.Name}: {a.Alt:0} to {b.Alt:0} ft in {nm:0.0} NM at {kt:0} kt", $"fp_rate{view}_{i}", "#FFFFFF",
                    TrueBearingDeg(a.Lat, a.Lon, b.Lat, b.Lon)));
            }
            return badges;
        }
    }
}
