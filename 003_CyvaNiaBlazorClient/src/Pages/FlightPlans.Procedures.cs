/*
 * Draws departure (SID), arrival (STAR) and approach (IAP) procedures as named polylines on the
 * JavaScript map, and removes or clears them. The Draw* methods fetch transition rows through
 * UtilsSvc, filter them and pass them to ProcessStarTransitions, ProcessIapTransitions or
 * ProcessSidTransitions. The STAR and IAP processors group rows by procedure and transition key.
 * They build one route per group in the shared buffers locsRoute and nome, place a label only the
 * first time a key is seen, and send the points through ConvertToPolylineLocations to
 * NovaPolylineLocs, which picks a map layer from origem and calls drawNamedPolyline. STAR drawing
 * uses the _starDrawGen counter so that only the most recent call goes on to draw once its groups
 * are built.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using Transition = CyvaNia.Shared.Transition;

namespace CyvaNiaBlazorClient.Pages;

public partial class FlightPlans
{
    /// <summary>
    /// Nomeia transições STAR com o fixo da pista (VECTOR=, …) e actualiza rótulos no mapa.
    /// </summary>
    private async Task ProcessStarTransitions(
        List<Transition> transitions,
        string procvalue,
        string? runwayOverride = null)
    {
        // Each call bumps the generation counter. After the awaited group build, a call whose
        // number is no longer current returns without drawing, so overlapping STAR draws do not
        // stack on the map.
        var gen = ++_starDrawGen;
        await GetAirportLocationAsync(ArrivalIcao);
        var airporto = ArrivalIcao;
        
        try
        {
            var avoidrepetitions = new List<string>();
            var mytransitions = new List<Transition>();
            // The runway override goes in as a lambda, and procedure names are de-duplicated
            // case-insensitively. Each resulting group is a (proc, transitionKey, items) tuple.
            var groups = await BuildStarDrawGroupsAsync(
                airporto,
                () => runwayOverride,
                transitions.Select(t => t.Proc).Distinct(StringComparer.OrdinalIgnoreCase));
            if (gen != _starDrawGen)
            {
                Console.WriteLine($"[ProcessStarTransitions] superseded by a newer STAR draw ({procvalue})");
                return;
            }

            if (groups.Count == 0)
                return;

            // mudacor (the label colour index) starts at 1 and rises only when proc differs from
            // the previous group's. For groups A, A, B, A it gives 1, 1, 2, 3. forcor (the
            // polyline colour index) instead rises once per group.
            var myoldproc = groups[0].Proc;
            var locsRoute = new List<Location>();
            var nome = "";
            var forcor = 0;
            var mudacor = 1;

            // This dictionary is kept across the whole loop and passed to
            // NamePlaceholderStarTransition for every group, so its IsDuplicate verdict can depend
            // on groups already handled.
            var drawnStarSignaturesByProc = new Dictionary<string, HashSet<string>>();

            foreach (var (proc, transitionKey, items) in groups)
            {
                // contnumloc equal to 1 marks the group's first item. That item supplies the label
                // key and the label anchor. If the group is empty, the anchor stays at (0,0).
                var contnumloc = 1;
                var aLat = 0.0;
                var aLon = 0.0;
                var myproc = proc;
                if (myproc != myoldproc)
                {
                    mudacor++;
                    myoldproc = myproc;
                }

                var mytransitionkey = transitionKey;
                var textoconc = "";
                mytransitions = items;
                var firstfind = "";
                
                var star = NamePlaceholderStarTransition(myproc, mytransitionkey, mytransitions.Select(t => t.Waypoint), drawnStarSignaturesByProc);
                bool isDuplicateRunwayVariant = star.IsDuplicate;
                string displayTransition = star.DisplayTransition;

                foreach (var item in mytransitions)
                {
                    if (contnumloc == 1)
                    {
                        // The key has the form PROC:TRANSITION_PROC, so proc ABC1A with transition
                        // XYZ gives "ABC1A:XYZ_ABC1A". The check is a substring test, so an
                        // earlier key that contains this one also counts as a repeat.
                        textoconc = item.Proc + ":" + item.MyTransition + "_" + item.Proc;
                        if (!avoidrepetitions.Any(s => s.Contains(textoconc)))
                        {
                            firstfind = "continue";
                            avoidrepetitions.Add(textoconc);
                        }
                        else
                        {
                            firstfind = "skip";
                        }

                        aLat = Math.Round(item.MyLocation.Latitude, 4);
                        aLon = Math.Round(item.MyLocation.Longitude, 4);
                    }

                    // AppendRouteLocation adds the point to locsRoute and extends nome by
                    // reference. Both live outside the group loop, so every exit path below has to
                    // reset them.
                    AppendRouteLocation(locsRoute, item, ref nome);
                    contnumloc += 1;
                }

                var medialoc = new Location(aLat, aLon, 0);
                // A label is placed only for the first group with a given key, and never for a
                // duplicate runway variant.
                if (firstfind == "continue" && !isDuplicateRunwayVariant)
                {
                    await customlabelstyleDepStar(
                        textoconc,
                        medialoc,
                        "",
                        "star",
                        UtilsSvc.mycor(mudacor),
                        mudacor,
                        myproc,
                        mytransitionkey,
                        displayTransition);
                }

                
                // A duplicate variant is not drawn, but forcor still advances so later groups keep
                // the colour they would otherwise get. Clearing mytransitions empties the items
                // list held in groups, because it is the same list.
                if (isDuplicateRunwayVariant)
                {
                    nome = "";
                    locsRoute.Clear();
                    mytransitions.Clear();
                    forcor++;
                    continue;
                }

                // The polyline name is the arrival ICAO, "_star_", the proc, "_" and the
                // transition key, followed by the trimmed accumulated nome. The clean name below
                // swaps colons and spaces for underscores.
                nome = ArrivalIcao + "_star_" + myproc + "_" + mytransitionkey + nome.Trim();
                {
                    var cleanName = nome.Trim().Replace(":", "_").Replace(" ", "_");
                    // The route counts as ending at a fix when its last waypoint is the arrival
                    // ICAO and it has at least 3 points.
                    var endsAtFix = mytransitions.Count > 0
                        && locsRoute.Count > 2
                        && string.Equals(
                            mytransitions[mytransitions.Count - 1].Waypoint,
                            ArrivalIcao,
                            StringComparison.OrdinalIgnoreCase);
                    // The runway-heading case applies only when the fix case does not and at least
                    // one item is flagged as a vector handoff.
                    bool endsAtRunwayHeading = !endsAtFix
                        && mytransitions.Any(t => t.IsVectorHandoff);

                    // With 5 points, fixPart is points 0–3, smoothed and solid, and vectorPart is
                    // points 3–4, dashed. The shared point 3 joins the two lines.
                    if (endsAtFix)
                    {
                        var fixPart = locsRoute.Take(locsRoute.Count - 1).ToList();
                        var vectorPart = locsRoute.Skip(locsRoute.Count - 2).ToList();

                        await NovaPolylineLocs(
                            ConvertToPolylineLocations(SuavizaRotaFlyBy(fixPart, 1.5)),
                            cleanName, UtilsSvc.mycor(forcor), 7, false, "STAR");

                        await NovaPolylineLocs(
                            ConvertToPolylineLocations(vectorPart),
                            cleanName + "_vectors", UtilsSvc.mycor(forcor), 7, true, "STAR");
                        _starHasVectorHandoff = true;
                    }
                    else if (endsAtRunwayHeading)
                    {
                        await NovaPolylineLocs(
                            ConvertToPolylineLocations(SuavizaRotaFlyBy(locsRoute, 1.5)),
                            cleanName, UtilsSvc.mycor(forcor), 7, false, "STAR");

                        // airportdestino is read as comma-separated text with latitude and
                        // longitude in fields 1 and 2, using invariant culture. "X,38.77,-9.13"
                        // gives (38.77, -9.13). With fewer than 3 fields or a failed parse, no
                        // dashed line is drawn and the handoff flag is left alone.
                        var destParts = MyGlobalsConn.airportdestino?.Split(',') ?? Array.Empty<string>();
                        if (destParts.Length >= 3
                            && double.TryParse(destParts[1], System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out var destLat)
                            && double.TryParse(destParts[2], System.Globalization.NumberStyles.Any,
                                   System.Globalization.CultureInfo.InvariantCulture, out var destLon))
                        {
                            var last = locsRoute[locsRoute.Count - 1];
                            var approachLine = new List<Location> { last, new Location(destLat, destLon, 0) };
                            await NovaPolylineLocs(
                                ConvertToPolylineLocations(approachLine),
                                cleanName + "_vectors", UtilsSvc.mycor(forcor), 7, true, "STAR");
                            _starHasVectorHandoff = true;
                        }
                    }
                    else
                    {
                        await NovaPolylineLocs(
                            ConvertToPolylineLocations(SuavizaRotaFlyBy(locsRoute, 1.5)),
                            cleanName, UtilsSvc.mycor(forcor), 7, false, "STAR");
                    }

                    // The buffers are reset so the next group does not inherit this group's points
                    // or name.
                    locsRoute.Clear();
                    mytransitions.Clear();
                    nome = "";
                    forcor++;
                }
            }
        }
        catch (SystemException ex)
        {
            // Only SystemException is caught. It is logged through GeraLog when debug is "yes" and
            // otherwise ignored, which leaves any drawing done so far on the map.
            if (debug == "yes")
            {
                GeraLog(ex, "Error", "");
            }
        }
    }

    private async Task ProcessIapTransitions(
        List<Transition> transitions,
        string procvalue)
    {
        await GetAirportLocationAsync(ArrivalIcao);
        try
        {
            var avoidrepetitions = new List<string>();
            var mytransitions = new List<Transition>();
            // Groups with an empty transition key sort first, then larger groups. This lets the
            // common segment of a procedure be stored before that procedure's named transitions
            // need it.
            var groups = transitions
                .GroupBy(t => new { Proc = t.Proc, MyTransition = t.MyTransition })
                .OrderByDescending(g => string.IsNullOrEmpty(g.Key.MyTransition) ? 1 : 0)
                .ThenByDescending(g => g.Count())
                .Select(g => (proc: g.Key.Proc, transitionKey: g.Key.MyTransition, items: g.ToList()))
                .ToList();
            if (groups.Count == 0)
                return;

            // For procedures in this set, the common segment is held back and appended to each
            // named transition instead of being drawn alone. Procedures without named transitions
            // draw their common segment directly.
            var iapProcsWithRealTransition = groups
                .Where(g => !string.IsNullOrEmpty(g.transitionKey))
                .Select(g => g.proc)
                .ToHashSet();
            var iapCommonLocsByProc = new Dictionary<string, List<Location>>();
            var iapCommonNomeByProc = new Dictionary<string, string>();
            var locsRoute = new List<Location>();
            var nome = "";
            var myprocstr = "";
            var drawnIapNomes = new List<string>();

            foreach (var (proc, transitionKey, items) in groups)
            {
                var contnumloc = 1;
                var aLat = 0.0;
                var aLon = 0.0;
                var myproc = proc;
                var mytransitionkey = transitionKey;
                var textoconc = "";
                mytransitions = items;
                var firstfind = "";
                foreach (var item in mytransitions)
                {
                    if (contnumloc == 1)
                    {
                        // The label text uses the converted procedure name, while the suffix keeps
                        // the raw Proc.
                        myprocstr = ConvertEquivaleNav(item.Proc);
                        textoconc = myprocstr + ":" + item.MyTransition + "_" + item.Proc;
                        if (!avoidrepetitions.Any(s => s.Contains(textoconc)))
                        {
                            firstfind = "continue";
                            avoidrepetitions.Add(textoconc);
                        }
                        else
                        {
                            firstfind = "skip";
                        }

                        aLat = Math.Round(item.MyLocation.Latitude, 4);
                        aLon = Math.Round(item.MyLocation.Longitude, 4);
                    }

                    AppendRouteLocation(locsRoute, item, ref nome);
                    contnumloc += 1;
                }

                var medialoc = new Location(aLat, aLon, 0);
                if (firstfind == "continue")
                {
                    await customlabelstyleArr(textoconc, medialoc, "", "iap", myproc, mytransitionkey);
                }

                // The common route is copied into a new list because locsRoute is cleared right
                // after.
                if (string.IsNullOrEmpty(mytransitionkey) && iapProcsWithRealTransition.Contains(myproc))
                {
                    iapCommonLocsByProc[myproc] = new List<Location>(locsRoute);
                    iapCommonNomeByProc[myproc] = nome;
                    nome = "";
                    locsRoute.Clear();
                    mytransitions.Clear();
                    continue;
                }

                // When the transition's last point matches the common segment's first point to 4
                // decimals, that first point is skipped. (38.12344, -9.1) against (38.12341, -9.1)
                // counts as a match, since both round to 38.1234.
                if (!string.IsNullOrEmpty(mytransitionkey)
                    && iapCommonLocsByProc.TryGetValue(myproc, out var commonLocs)
                    && commonLocs.Count > 0)
                {
                    var section = commonLocs;
                    if (locsRoute.Count > 0)
                    {
                        var transEnd = locsRoute[^1];
                        var commonStart = commonLocs[0];
                        if (Math.Round(transEnd.Latitude, 4)  == Math.Round(commonStart.Latitude, 4)
                            && Math.Round(transEnd.Longitude, 4) == Math.Round(commonStart.Longitude, 4))
                        {
                            section = commonLocs.Skip(1).ToList();
                        }
                    }

                    locsRoute.AddRange(section);

                    // The name merge drops the common name's first part if nome already ends with
                    // it. With nome "_A_B" and common "_B_C", the parts are [B, C], B is skipped,
                    // and nome becomes "_A_B_C".
                    if (iapCommonNomeByProc.TryGetValue(myproc, out var commonPart))
                    {
                        var commonParts = commonPart.Split('_', StringSplitOptions.RemoveEmptyEntries);
                        var skipCommon = commonParts.Length > 0 && nome.EndsWith("_" + commonParts[0])
                            ? 1 : 0;
                        nome += string.Concat(commonParts
                            .Skip(skipCommon)
                            .Select(w => "_" + w));
                    }
                }

                nome = ArrivalIcao + "_iap_" + myproc + "_" + mytransitionkey + nome.Trim();

                // A group is skipped when an already drawn name contains this proc's "_iap_"
                // segment and "_" plus every waypoint of the group. This is a substring test, and
                // an empty group always matches any drawn name for its proc.
                var dup = drawnIapNomes.Any(n =>
                    n.Contains("_iap_" + myproc + "_") &&
                    mytransitions.All(t => n.Contains("_" + t.Waypoint)));
                if (dup)
                {
                    nome = "";
                    locsRoute.Clear();
                    mytransitions.Clear();
                    continue;
                }

                drawnIapNomes.Add(nome);

                // IAP lines all use a fixed orange colour, width 5, and are solid.
                await NovaPolylineLocs(
                    ConvertToPolylineLocations(SuavizaRotaFlyBy(locsRoute, 1.5)),
                    nome.Trim().Replace(":", "_").Replace(" ", "_"), "#FFA500", 5, false, "IAP");
                locsRoute.Clear();
                mytransitions.Clear();
                nome = "";
            }
        }
        catch (SystemException ex)
        {
            if (debug == "yes")
                GeraLog(ex, "Error", "");
        }
    }

    /// <summary>Create and draw a polyline from LocationList</summary>
    public async Task NovaPolylineLocs(
        List<PolylineLocation> locations,
        string polylineName,
        string color,
        int strokeWidth,
        bool isDashed,
        string origem)
    {
        // Fewer than 2 points draws nothing. Points may already have been dropped by
        // ConvertToPolylineLocations, so a short route can end up here.
        if (locations == null || locations.Count < 2)
        {
            Console.WriteLine($"[NovaPolylineLocs] Not enough locations for polyline {polylineName}");
            return;
        }
        try
        {
            var opacity = 0.7;
            // The origem checks run in order and the first match wins. Without a match the layer
            // stays "default". "STAR" maps to "STAR", but any origem containing "Trans" goes to
            // "transition" first.
            string layer = "default";
            
            // Determine layer based on origem
            if (origem.Contains("airways", StringComparison.OrdinalIgnoreCase))
            {
                layer = "airways";
            }
            else if (origem.Contains("Trans", StringComparison.OrdinalIgnoreCase))
            {
                layer = "transition";
            }
            else if (origem.Contains("SID", StringComparison.OrdinalIgnoreCase))
            {
                layer = "SID";
            }
            else if (origem.Contains("STAR", StringComparison.OrdinalIgnoreCase))
            {
                layer = "STAR";
            }
            else if (origem.Contains("IAP", StringComparison.OrdinalIgnoreCase))
            {
                layer = "IAP";
            }
            
            // Opacity is fixed at 0.7 for every line, and the layer string is passed to the JS
            // side along with the points.
            await JS.InvokeVoidAsync("drawNamedPolyline",
                polylineName,
                locations,
                color,
                strokeWidth,
                isDashed,
                opacity,
                layer);

            Console.WriteLine($"[NovaPolylineLocs] Drew polyline {polylineName} with {locations.Count} points, layer: {layer}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NovaPolylineLocs] Error drawing polyline {polylineName}: {ex.Message}");
            // Failures are reported to the user and the console but not rethrown, so callers carry
            // on as if the draw succeeded.
            Snackbar.Add($"Error drawing polyline: {ex.Message}", Severity.Error);
        }
    }

    public async Task RemovePolyline(string polylineName)
    {
        try
        {
            await JS.InvokeVoidAsync("removePolyline", polylineName);
            Console.WriteLine($"[RemovePolyline] Removed polyline: {polylineName}");
        }
        catch (Exception ex)
        {
            // Removal errors are only written to the console and never surfaced to the user.
            Console.WriteLine($"[RemovePolyline] Error: {ex.Message}");
        }
    }

    public async Task RemovePolylinesByLayer(string layerType)
    {
        try
        {
            await JS.InvokeVoidAsync("removePolylinesByLayer", layerType);
            Console.WriteLine($"[RemovePolylinesByLayer] Removed all polylines from layer: {layerType}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemovePolylinesByLayer] Error: {ex.Message}");
        }
    }

    public async Task ClearAllPolylines()
    {
        // The demo action is recorded before any clearing, so it is logged even if the clearing
        // below fails.
        await RecordFlightPlansDemoAsync("ClearAllPolylines", "Clear all polylines", "Click");
        try
        {
            // If either JS clear throws, the outer catch skips every state reset below it.
            await JS.InvokeVoidAsync("clearAllPolylines");
            await JS.InvokeVoidAsync("clearAllWaypointLabels");
            PlaceMarkState.PlaceMarks.Clear();
            PlaceMarkState.NotifyChanged();
            await ResetVfrEditingStateAsync();
            _lastSimBriefResponse = null;
            _lastRouteSource = "";
            FlightPlanState.SimBriefOfp = null;
            _geoRefLocalities = "";
            _boxAutoText = "";
            _boxArrivalFixes = new List<string>();
            Fr24TrackState.Clear();
            // The inner try means a failure clearing the track or its markers is only logged and
            // does not undo the resets already done.
            try
            {
                await JS.InvokeVoidAsync("clearFr24Track");
                await JS.InvokeVoidAsync("clearFr24WpMarkers");
            }
            catch (JSException jse)
            {
                Console.WriteLine($"[ClearAllPolylines] ASDB track: {jse.Message}");
            }

            Console.WriteLine("[ClearAllPolylines] Cleared all polylines + waypoint markers + ASDB track + VFR plan state + SimBrief plan + Flight Plan box");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ClearAllPolylines] Error: {ex.Message}");
        }
    }

    public List<PolylineLocation> CreateLocationsFromTransitions(List<Transition> transitions)
    {
        var locations = new List<PolylineLocation>();
        foreach (var t in transitions)
        {
            // Unlike ConvertToPolylineLocations, this method does no filtering, so NaN or (0,0)
            // coordinates pass straight through.
            locations.Add(new PolylineLocation(t.Latitude, t.Longitude));
        }
        return locations;
    }

    /// <summary>
    /// Convert Location list to PolylineLocation list for JavaScript
    /// </summary>
    private List<PolylineLocation> ConvertToPolylineLocations(List<Location> locations)
    {
        var polylineLocations = new List<PolylineLocation>();
        
        foreach (var loc in locations)
        {
            // A point is dropped when either coordinate is NaN or infinite, or when both are
            // exactly 0. (0, 5) is kept, while (0, 0), such as an unset anchor, is dropped.
            if (!double.IsNaN(loc.Latitude) && !double.IsNaN(loc.Longitude) && 
                !double.IsInfinity(loc.Latitude) && !double.IsInfinity(loc.Longitude) &&
                (loc.Latitude != 0 || loc.Longitude != 0))
            {
                polylineLocations.Add(new PolylineLocation(loc.Latitude, loc.Longitude));
            }
            else
            {
                Console.WriteLine($"[ConvertToPolylineLocations] Skipping invalid coordinate: Lat={loc.Latitude}, Lon={loc.Longitude}");
            }
        }
        
        return polylineLocations;
    }

    private async Task DrawLoadedSidProceduresAsync(List<Transition> procedures)
    {
        if (procedures.Count == 0)
            return;

        // The departure airport code is passed as procvalue.
        await ProcessSidTransitions(procedures, flightPlanDep);
        Snackbar.Add($"Drawn {procedures.Count} SID waypoint(s)", Severity.Success);
    }

    private async Task DrawLoadedStarProceduresAsync(List<Transition> procedures)
    {
        // The flag is reset before the empty check, so an empty list still leaves it false.
        _starHasVectorHandoff = false;
        if (procedures.Count == 0)
            return;

        await ProcessStarTransitions(procedures, flightPlanArr);
        // The count is of transition rows (waypoints), not of procedures.
        Snackbar.Add($"Drawn {procedures.Count} STAR waypoint(s)", Severity.Success);
    }

    /// <summary>
    /// Draw SID procedure polyline for selected airport and runway on the map
    /// </summary>
    public async Task DrawSIDProcedure()
    {
        try
        {
            // Both the departure airport and the runway must be set before any fetch is attempted.
            if (string.IsNullOrWhiteSpace(flightPlanDep) || string.IsNullOrWhiteSpace(flightPlanDepRunway))
            {
                Snackbar.Add("Please select departure airport and runway first", Severity.Warning);
                return;
            }

            // Get all SID procedures for this airport and runway
            var procedures = await UtilsSvc.leSIDProcedures(Http, flightPlanDep, flightPlanDepRunway);
            
            if (procedures == null || procedures.Count == 0)
            {
                Snackbar.Add($"No SID procedures found for {flightPlanDep} runway {flightPlanDepRunway}", Severity.Info);
                return;
            }
            
            await DrawLoadedSidProceduresAsync(procedures);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DrawSIDProcedure] Error: {ex.Message}");
            Snackbar.Add($"Error drawing SID procedures: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Draw IAP (approach) procedures: common segments + transition approaches.
    /// onlyProc / onlyProcs: draw only approaches whose Proc matches (case-insensitive).
    /// </summary>
    public async Task DrawIAPProcedure(string? onlyProc = null, string? runway = null, IReadOnlyCollection<string>? onlyProcs = null)
    {
        try
        {
            // An explicit runway argument takes precedence over the selected arrival runway.
            var rwy = string.IsNullOrWhiteSpace(runway) ? flightPlanArrRunway : runway;
            if (string.IsNullOrWhiteSpace(flightPlanArr) || string.IsNullOrWhiteSpace(rwy))
                return;

            var iapProcedures = await UtilsSvc.leIAPProcedures(Http, flightPlanArr, rwy);
            // When both filters are given they combine, so only rows that pass both remain. A null
            // Proc is compared as an empty string against onlyProcs.
            if (!string.IsNullOrWhiteSpace(onlyProc) && iapProcedures != null)
            {
                iapProcedures = iapProcedures
                    .Where(t => string.Equals(t.Proc, onlyProc, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            if (onlyProcs != null && onlyProcs.Count > 0 && iapProcedures != null)
            {
                iapProcedures = iapProcedures
                    .Where(t => onlyProcs.Contains(t.Proc ?? "", StringComparer.OrdinalIgnoreCase))
                    .ToList();
            }

            // Having nothing to draw here is only logged to the console, with no snackbar, unlike
            // the SID path.
            if (iapProcedures == null || iapProcedures.Count == 0)
            {
                Console.WriteLine($"[DrawIAPProcedure] No approaches found for {flightPlanArr} runway {rwy}");
                return;
            }

            // The arrival airport code is passed as procvalue.
            await ProcessIapTransitions(iapProcedures, flightPlanArr);
            Snackbar.Add($"Drawn {iapProcedures.Count} approach waypoint(s)", Severity.Success);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DrawIAPProcedure] Error: {ex.Message}");
            Snackbar.Add($"Error drawing approach procedures: {ex.Message}", Severity.Error);
        }
    }
}
