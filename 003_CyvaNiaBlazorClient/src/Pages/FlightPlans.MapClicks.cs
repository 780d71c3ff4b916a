/*
 * Loads and draws arrival (STAR) procedures on the map, and handles clicks on map pins and
 * polylines that come back from JavaScript. Small helpers turn a waypoint into a call to the JS
 * functions drawWaypointBadge or drawWaypointLabel, and they skip points at 0,0. The marker tags
 * they build ("{layer}_{proc}:{transition}") are parsed again by PinClickedNear to decide which
 * procedure to fetch. A pin click clears the layer, fetches the waypoint list, draws the route
 * polyline before the gold waypoint badges, syncs the combos, and then looks up intersection,
 * airway and navaid data for the clicked fix. A polyline click reads waypoint names from the
 * polyline name and looks up each one's coordinates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Newtonsoft.Json;
using Plotly.Blazor.Traces.ScatterLib;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages;

public partial class FlightPlans : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Needs both the arrival airport and runway to be set. The airport coordinates come from
    /// comma-separated strings in MyGlobalsConn, with field 1 as latitude and field 2 as longitude.
    /// Any parse or HTTP error is caught, logged and shown as an error snackbar.
    /// </summary>
    public async Task DrawSTARProcedure()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(flightPlanArr) || string.IsNullOrWhiteSpace(flightPlanArrRunway))
            {
                Snackbar.Add("Please select Arrarture airport and runway first", Severity.Warning);
                return;
            }

            // Reset at the start of every load, so a value left over from an earlier draw does not
            // stay in effect when this call returns early.
            _starHasVectorHandoff = false;

            // A string with fewer than three comma fields throws IndexOutOfRange here, which the
            // catch below reports. InvariantCulture means the decimal separator must be '.',
            // whatever the browser locale is.
            var origin = MyGlobalsConn.airportorigin.Split(',');
            var dest = MyGlobalsConn.airportdestino.Split(',');
            var lat1 = Convert.ToDouble(origin[1], CultureInfo.InvariantCulture);
            var lon1 = Convert.ToDouble(origin[2], CultureInfo.InvariantCulture);
            var lat2 = Convert.ToDouble(dest[1], CultureInfo.InvariantCulture);
            var lon2 = Convert.ToDouble(dest[2], CultureInfo.InvariantCulture);

            // The origin coordinates become the first Location and the destination coordinates the
            // second, in the order leSTARProcedures receives them.
            var locationDest = new Location(lat1, lon1, 0);
            var locationArr = new Location(lat2, lon2, 0);

            var stars = await UtilsSvc.leSTARProcedures(Http, flightPlanArr, flightPlanArrRunway, locationDest, locationArr);

            // A null or empty result is reported as info and nothing is drawn; only a non-empty
            // list reaches DrawLoadedStarProceduresAsync.
            if (stars == null || stars.Count == 0)
            {
                Snackbar.Add($"No STAR procedures found for {flightPlanArr} runway {flightPlanArrRunway}", Severity.Info);
                return;
            }

            await DrawLoadedStarProceduresAsync(stars);
        }
        catch (Exception e)
        {
            Console.WriteLine("[DrawSTARProcedure] Error: " + e.Message);
            Snackbar.Add("Error drawing STAR procedures: " + e.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Chooses the label for a STAR transition and says whether an identical transition was already
    /// drawn for the same procedure. Only AllApproaches (any case) or a key that starts with "RW"
    /// (either letter in either case) followed by a digit qualifies, for example "RW09" or "rw27L".
    /// Any other key comes back unchanged with skip false. For runway keys,
    /// drawnStarSignaturesByProc is updated as a side effect, so the caller's dictionary decides
    /// what counts as already drawn.
    /// </summary>
    private static StarPlaceholderTransitionResult NamePlaceholderStarTransition(
        string myproc,
        string mytransitionkey,
        IEnumerable<string> waypointNamesInOrder,
        Dictionary<string, HashSet<string>> drawnStarSignaturesByProc)
    {
        // Keys shorter than three characters, or without the RW+digit pattern, fall through to the
        // plain result. "RWY" fails because its third character is not a digit.
        if (string.IsNullOrEmpty(mytransitionkey) ||
            (!string.Equals(mytransitionkey, AllApproaches, StringComparison.OrdinalIgnoreCase) &&
             (mytransitionkey.Length < 3 ||
              (mytransitionkey[0] != 'R' && mytransitionkey[0] != 'r') ||
              (mytransitionkey[1] != 'W' && mytransitionkey[1] != 'w') ||
              !char.IsDigit(mytransitionkey[2]))))
        {
            return new StarPlaceholderTransitionResult(false, mytransitionkey);
        }

        // Materialises the sequence once, so it is not enumerated twice for FirstOrDefault and
        // Join. An existing list is used as is.
        var waypointList = waypointNamesInOrder as IList<string> ?? waypointNamesInOrder.ToList();
        // The label is the first waypoint name; with an empty waypoint list it falls back to the
        // transition key itself.
        var label = waypointList.FirstOrDefault() ?? mytransitionkey;
        var skipLabelDuplicate = false;

        // AllApproaches is never recorded and never reported as a duplicate, so it always draws
        // with its label.
        if (!string.Equals(mytransitionkey, AllApproaches, StringComparison.OrdinalIgnoreCase))
        {
            // The signature depends on order. For procedure "ABC1", keys "RW09" and "RW27" both
            // routing X then Y give "X,Y": the first returns (false, "X") and the second returns
            // (true, "X").
            var signature = string.Join(",", waypointList);
            if (!drawnStarSignaturesByProc.TryGetValue(myproc, out var drawnSignatures))
            {
                drawnSignatures = new HashSet<string>();
                drawnStarSignaturesByProc[myproc] = drawnSignatures;
            }

            // HashSet.Add returns false when the signature is already present, which marks this
            // transition as a repeat.
            skipLabelDuplicate = !drawnSignatures.Add(signature);
        }

        return new StarPlaceholderTransitionResult(skipLabelDuplicate, label);
    }

    /// <summary>
    /// Draws one SID or STAR waypoint badge. The label joins waypoint and transition with '_' for
    /// STAR and ':' for SID. displayTransition only changes the visible label; the marker tag
    /// always uses transition, so PinClickedNear receives the real transition key.
    /// </summary>
    private async Task customlabelstyleDepStar(string textoconc, Location location, string extra, string procType, string color, int mudacor, string procName = "", string transition = "", string displayTransition = null)
    {
        try
        {
            // Safety check: don't draw pin if location is invalid
            if (location.Latitude == 0 && location.Longitude == 0)
            {
                Console.WriteLine($"[customlabelstyleDepStar] Skipping waypoint {textoconc} - invalid location");
                return;
            }

            // Extract waypoint name from format "WAYPOINT:ALTITUDE" or just "WAYPOINT"
            string waypointName = textoconc;
            // "FIX:5000" becomes "FIX". Split always returns at least one element, so parts[0]
            // exists.
            if (textoconc.Contains(":"))
            {
                var parts = textoconc.Split(':');
                waypointName = parts.Length > 0 ? parts[0] : textoconc;
            }
            
            // Any procType containing "SID" in any case is a SID; every other value, including
            // "ARR", is drawn as a STAR.
            var type = procType.ToUpper().Contains("SID") ? "SID" : "STAR";
            
            string tooltip = $"{waypointName}\n{procType.ToUpper()}\n{extra}";
            
            var layer = type.ToLower();
            // For example "star_GESIS3:A" or "sid_ABC1:RW09". PinClickedNear splits this on ':'
            // and then on '_'. Procedure names containing '_' or ':' would shift those fields.
            var markerTag = $"{layer}_{procName}:{transition}";
            
            if (type is "STAR")
            {
                // Only null falls back to transition. An empty displayTransition is used as given
                // and leaves the label as the bare waypoint name.
                var starBadgeTransition = displayTransition ?? transition;
                var starBadgeLabel = string.IsNullOrWhiteSpace(starBadgeTransition)
                    ? waypointName
                    : $"{waypointName}_{starBadgeTransition}";
                // The layer passed to JS is the uppercase "STAR", while the marker tag prefix is
                // lowercase "star".
                await JS.InvokeVoidAsync(
                    "drawWaypointBadge",
                    starBadgeLabel,
                    location.Latitude,
                    location.Longitude,
                    "#FFA500",
                    type,
                    tooltip,
                    markerTag
                );
            }
            else
            {
                // SID badges use ':' as separator and a light red background, unlike the '_' and
                // orange used for STAR.
                var depBadgeTransition = displayTransition ?? transition;
                var depBadgeBaseLabel = string.IsNullOrWhiteSpace(depBadgeTransition)
                    ? waypointName
                    : $"{waypointName}:{depBadgeTransition}";
                await JS.InvokeVoidAsync(
                    "drawWaypointBadge",
                    depBadgeBaseLabel,
                    location.Latitude,
                    location.Longitude,
                    "#FFCCCC",
                    type,             // layer
                    tooltip,
                    markerTag
                );
            }
            
            Console.WriteLine($"[customlabelstyleDepStar] Drew label for {waypointName} at ({location.Latitude}, {location.Longitude}) with tag: {markerTag}");
        }
        catch (Exception e)
        {
            Console.WriteLine("[customlabelstyleDepStar] Error: " + e.Message);
        }
    }


    /// <summary>
    /// Draws a green IAP waypoint label. The marker tag puts the transition both before the
    /// procedure name and after the colon. For transition "ABC" and procedure "I09" the tag is
    /// "iap_ABC_I09:ABC". PinClickedNear then reads sep[1] as "ABC" and sep[2] as "I09" when it
    /// fetches the IAP route.
    /// </summary>
    private async Task customlabelstyleArr(string textoconc, Location location, string extra, string procType, string procName = "", string transition = "")
    {
        try
        {
            // Safety check: don't draw pin if location is invalid
            if (location.Latitude == 0 && location.Longitude == 0)
            {
                Console.WriteLine($"[customlabelstyleArr] Skipping waypoint {textoconc} - invalid location");
                return;
            }

            // Extract waypoint name from format "WAYPOINT:ALTITUDE" or just "WAYPOINT"
            string waypointName = textoconc;
            
            if (textoconc.Contains(":"))
            {
                var parts = textoconc.Split(':');
                waypointName = parts.Length > 0 ? parts[0] : textoconc;
            }

            // An empty or whitespace transition leaves only the waypoint name; otherwise the label
            // is "FIX_transition".
            var iapLabel = string.IsNullOrWhiteSpace(transition)
                ? waypointName
                : $"{waypointName}_{transition}";

            // White text on a green marker. The final argument 3 is passed to drawWaypointLabel as
            // its last parameter.
            var labelColor = "#FFFFFF";
            var color = "#008000";
            var markerTag = $"iap_{transition}_{procName}:{transition}";
            var tooltip=waypointName+"\nIAP\n"+extra;

            await JS.InvokeVoidAsync(
                "drawWaypointLabel",
                iapLabel,
                location.Latitude,
                location.Longitude,
                labelColor,
                "IAP",
                tooltip,
                markerTag,
                color,
                3
            );
            
            Console.WriteLine($"[customlabelstyleArr] Drew label for {iapLabel} at ({location.Latitude}, {location.Longitude}) with tag: {markerTag}");
        }
        catch (Exception e)
        {
            Console.WriteLine("[customlabelstyleArr] Error: " + e.Message);
        }
    }

    /// <summary>
    /// Plain label at a location. An empty tooltip falls back to the name, so every marker has a
    /// hover text.
    /// </summary>
    private async Task customlabelstyle(string name,Location location,string color,string tooltip="",string layer="default",string tag="")
    {
        try
        {
            // Safety check: don't draw pin if location is invalid
            if (location.Latitude == 0 && location.Longitude == 0)
            {
                Console.WriteLine($"[customlabelstyle] Skipping waypoint {name} - invalid location");
                return;
            }

            await JS.InvokeVoidAsync(
                "drawWaypointLabel",
                name,
                location.Latitude,
                location.Longitude,
                color,
                layer,     // layer group (enables automatic management with siblings)
                string.IsNullOrEmpty(tooltip) ? name : tooltip,
                tag        // marker tag for identification
            );
            
            Console.WriteLine($"[customlabelstyle] Drew label for {name} with tag: {tag}");
        }
        catch (Exception e)
        {
            Console.WriteLine("[customlabelstyle] Error: " + e.Message);
        }
    }

    /// <summary>
    /// Same checks as customlabelstyle but draws a badge with a background colour. Success is not
    /// logged, only failures.
    /// </summary>
    private async Task customlabelstyleBadge(string name, Location location, string bgColor, string tooltip = "", string layer = "default", string tag = "")
    {
        try
        {
            if (location.Latitude == 0 && location.Longitude == 0)
            {
                Console.WriteLine($"[customlabelstyleBadge] Skipping waypoint {name} - invalid location");
                return;
            }

            await JS.InvokeVoidAsync(
                "drawWaypointBadge",
                name,
                location.Latitude,
                location.Longitude,
                bgColor,
                layer,
                string.IsNullOrEmpty(tooltip) ? name : tooltip,
                tag
            );
        }
        catch (Exception e)
        {
            Console.WriteLine("[customlabelstyleBadge] Error: " + e.Message);
        }
    }

    private bool DrawStyledPinAtCloseLocationIfPinExists(Location location, string name, double thresholdMeters = 1000)
    {
        return false;
    }


    /// <summary>
    /// Called from JavaScript when a procedure polyline is clicked. The waypoint names are read
    /// from the polyline name, and each name is looked up in turn, one or two awaited HTTP calls
    /// per waypoint. A gold badge is drawn for every waypoint that has coordinates.
    /// </summary>
    [JSInvokable]
    public async Task PolylineClickedNear(string polylineName, string layerType)
    {
        // Always fire first — if this doesn't appear in browser console, C# JS interop is broken
        Console.WriteLine($"[PolylineClickedNear] CALLED name='{polylineName}' layerType='{layerType}'");
        try
        {
            if (string.IsNullOrWhiteSpace(polylineName)) return;

            // Polyline name: "{proc}_{layer}_{cbProc}_{cbTrans}_{wp1}_{wp2}_..."
            // Example:      "gesis3_star_GESIS3_A_ADNAT_DEPTO_NASAN"
            var parts = polylineName.Split('_', StringSplitOptions.RemoveEmptyEntries);
            // At least five parts are needed: proc, layer, cbProc, cbTrans and one waypoint.
            if (parts.Length < 5)
            {
                Console.WriteLine($"[PolylineClickedNear] Not enough parts in '{polylineName}' (got {parts.Length})");
                return;
            }

            // Layer is always parts[1]: "star" | "sid" | "arr" | "iap"
            var layer = parts[1].ToLower();

            // Waypoints start at parts[4]
            var waypoints = parts.Skip(4).Distinct().ToList();
            Console.WriteLine($"[PolylineClickedNear] {waypoints.Count} waypoints: {string.Join(", ", waypoints)}");

            int drawn = 0;

            foreach (var wp in waypoints)
            {
                if (string.IsNullOrWhiteSpace(wp)) continue;

                double lat = 0, lon = 0;
                int altitude = 0;
                bool found = false;

                // Try NAVAID table first
                try
                {
                    // parts[0], the lowercase procedure name from the polyline, is passed to
                    // NavaidPicker.Url. A navaid hit gives position only, so the altitude stays 0.
                    var url = NavaidPicker.Url(wp, null, parts[0], null, null);
                    var navCsv = await Http.GetFromJsonAsync<NavaidCsvResponse>(url);
                    var nav = NavaidPicker.ParseCsv(navCsv?.data);
                    if (nav != null)
                    {
                        lat = nav.Lat;
                        lon = nav.Lon;
                        found = true;
                    }
                }
                catch { /* not in NAVAID, try intersection */ }

                // Fallback: intersection table (gives us altitude)
                if (!found)
                {
                    try
                    {
                        // Only the first intersection record is used when several share the
                        // identifier.
                        var response = await Http.GetFromJsonAsync<IntersectionResponse>($"api/Intersections/{wp}");
                        if (response?.Data != null && response.Data.Count > 0)
                        {
                            var interm = response.Data[0];
                            lat = interm.Latitude;
                            lon = interm.Longitude;
                            altitude = interm.Altitude;
                            found = true;
                        }
                    }
                    catch { /* ignore */ }
                }

                // A lookup that returns 0,0 is treated like a miss, matching the rule used by the
                // label helpers.
                if (!found || (lat == 0 && lon == 0))
                {
                    Console.WriteLine($"[PolylineClickedNear] no coords for {wp}");
                    continue;
                }

                try
                {
                    // Label text = "WAYPOINT:ALT"
                    var labelText = altitude > 0 ? $"{wp}:{altitude}" : wp;
                    await JS.InvokeVoidAsync(
                        "drawWaypointBadge",
                        labelText,
                        lat,
                        lon,
                        "#FFD700",     // gold
                        layer,
                        wp,
                        $"polywp_{layer}_{wp}",
                        "#000000"
                    );
                    drawn++;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PolylineClickedNear] drawWaypointBadge error for {wp}: {ex.Message}");
                }
            }

            // drawn counts only successful JS calls; a waypoint without coordinates or with a JS
            // error leaves the count below the total.
            Console.WriteLine($"[PolylineClickedNear] DONE — drew {drawn}/{waypoints.Count} altitude labels");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PolylineClickedNear] Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks for a sibling procedure that differs only in its last letter. For "GESIS3A" the base
    /// is "GESIS3", so from ["GESIS4A", "GESIS3B"] it returns "GESIS3B". The match ignores case and
    /// requires equal length, and procName itself also matches if it is among the candidates.
    /// Returns null for names shorter than two characters, names not ending in a letter, or no
    /// match.
    /// </summary>
    private static string FindByDirectionalBase(string procName, IEnumerable<string> candidates)
    {
        if (string.IsNullOrEmpty(procName) || procName.Length < 2)
        {
            return null;
        }
        char suffix = procName[procName.Length - 1];
        if (!char.IsLetter(suffix))
        {
            return null;
        }
        var baseName = procName.Substring(0, procName.Length - 1);
        return candidates.FirstOrDefault(p =>
            p != null
            && p.Length == procName.Length
            && p.StartsWith(baseName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Called from JavaScript when a map pin is clicked. The marker tag decides what happens.
    /// Descent-rate pins are ignored, and tags without a sid/star/iap/arr prefix go to STAR
    /// transition selection. Procedure tags clear their layer, fetch the procedure waypoints, draw
    /// the route and badges, and sync the combos. Every procedure tag, and any other tag that is
    /// not a descent-rate pin, then reaches the intersection, airway and navaid lookups for the
    /// clicked name.
    /// </summary>
    [JSInvokable]
    public async Task PinClickedNear(string waypointName, double latitude, double longitude, string markerTag)
    {
        try
        {
            Console.WriteLine($"[PinClickedNear] Clicked on waypoint: {waypointName} at ({latitude}, {longitude}) with tag: {markerTag}");

            var mt = markerTag ?? "";
            if (mt.StartsWith(DescentRateTagPrefix, StringComparison.Ordinal))
            {
                return;
            }

            // Differentiation of sid/star/iap/arr
            var mytransition = "";
            var myproc = new List<string>();
            var myprocext = new List<string>();
            var mylist = new List<Location>();

            // For "star_GESIS3:A_x", tags is ["star_GESIS3", "A_x"] and sep is ["star", "GESIS3"].
            var tags = markerTag.Split(':');
            var sep = tags[0].Split('_');

            if (sep[0] != "sid" && sep[0] != "star" && sep[0] != "iap" && sep[0] != "arr")
            {
                // Pins that are not procedure waypoints are treated as possible STAR entry fixes
                // instead of being redrawn.
                await TrySelectStarTransitionFromFixAsync(waypointName);
                return;
            }

            // SID uses the whole text after ':' as the transition. STAR uses only the part before
            // its first '_', so "A_RW09" gives "A". IAP and ARR leave it empty.
            switch (sep[0])
            {
                case "sid":
                    mytransition = tags.Length > 1 ? tags[1] : "";
                    break;
                case "star":
                    if (tags.Length > 1)
                    {
                        var tif = tags[1].Split('_');
                        mytransition = tif.Length > 0 ? tif[0] : "";
                    }
                    break;
            }

            Console.WriteLine("[PinClickedNear] Calling clearLayer with layer: " + sep[0]);
            try
            {
                // The layer is cleared before the new route is fetched. A JS failure here is
                // logged and drawing continues.
                await JS.InvokeVoidAsync("clearLayer", sep[0]);
                Console.WriteLine("[PinClickedNear] clearLayer completed");
            }
            catch (Exception jsEx)
            {
                Console.WriteLine("[PinClickedNear] Error calling clearLayer: " + jsEx.Message);
            }

            switch (sep[0])
            {
                case "sid":
                    if (sep.Length > 1 && tags.Length > 1)
                    {
                        // SID waypoints are fetched by departure airport, procedure (sep[1]) and
                        // transition (tags[1]). Without a transition nothing is fetched.
                        var sidWaypoints = await Http.GetFromJsonAsync<SIDWaypointsResponse>(
                            $"api/PROC/waypoints/{DepartureIcao}/{sep[1]}/{tags[1]}");
                        if (sidWaypoints?.Data != null)
                        {
                            myproc = sidWaypoints.Data;
                        }
                    }
                    break;
                case "arr":
                    // ARR tags carry the procedure in sep[2] and the transition after the colon.
                    if (sep.Length > 2 && tags.Length > 1)
                    {
                        var arrWaypoints = await Http.GetFromJsonAsync<IAPRouteResponse>(
                            $"api/IAP/route/{ArrivalIcao}/{sep[2]}/{tags[1]}");
                        if (arrWaypoints?.Data != null)
                        {
                            myproc = arrWaypoints.Data;
                        }
                    }
                    break;
                case "iap":
                    // Both IAP-related layers are cleared, so the previously selected approach and
                    // its arrival segment disappear before the new one is drawn.
                    Console.WriteLine("[PinClickedNear] Clearing arr and iap layers");
                    await JS.InvokeVoidAsync("clearLayer", "arr");
                    await JS.InvokeVoidAsync("clearLayer", "iap");
                    if (sep.Length > 2)
                    {
                        var iapWaypoints = await Http.GetFromJsonAsync<IAPRouteResponse>(
                            $"api/IAP/route/{ArrivalIcao}/{sep[2]}/{sep[1]}");
                        if (iapWaypoints?.Data != null)
                        {
                            myproc = iapWaypoints.Data;
                        }
                        // The extension route is fetched per transition (sep[1]) and appended
                        // after the main route further below.
                        var iapExtWaypoints = await Http.GetFromJsonAsync<IAPRouteResponse>(
                            $"api/IAP/route-ext/{ArrivalIcao}/{sep[1]}");
                        if (iapExtWaypoints?.Data != null)
                        {
                            myprocext = iapExtWaypoints.Data;
                        }
                    }
                    break;
                case "star":
                    // All STAR polylines and pins are removed by prefix, not just the clicked
                    // layer, so only one STAR stays on the map. Without a procedure name nothing
                    // is fetched and the list stays empty.
                    await JS.InvokeVoidAsync("deletePolylinesPrefix", "star");
                    await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "star");
                    if (sep.Length <= 1)
                    {
                        break;
                    }
                    // An empty transition asks for the AllApproaches list of the procedure.
                    var starListKey = string.IsNullOrEmpty(mytransition) ? AllApproaches : mytransition;
                    var starWaypoints = await Http.GetFromJsonAsync<STARDetailsResponse>(
                        $"api/PROC/{ArrivalIcao}/{sep[1]}/{starListKey}");
                    if (starWaypoints?.Data != null)
                    {
                        myproc = starWaypoints.Data;
                    }
                    // The runway comes from flightPlanArrRunway when it is set and not
                    // AllApproaches. Otherwise it is the first FlightPlanArrivalRunways entry
                    // equal, ignoring case, to the trimmed SetupSvc selection and not
                    // AllApproaches. The result is null when neither applies.
                    var effectiveRw = !string.IsNullOrEmpty(flightPlanArrRunway) && !flightPlanArrRunway.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase)
                        ? flightPlanArrRunway
                        : FlightPlanArrivalRunways.FirstOrDefault(r =>
                            string.Equals(r, SetupSvc?.SelectedArrivalRunway?.Trim(), StringComparison.OrdinalIgnoreCase)
                            && !r.Equals(AllApproaches, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(effectiveRw))
                    {
                        try
                        {
                            // The runway segment is appended after the transition points. A
                            // failure is ignored so the transition route is still drawn.
                            var starRwDetails = await Http.GetFromJsonAsync<STARDetailsResponse>(
                                $"api/PROC/{ArrivalIcao}/{sep[1]}/{effectiveRw}");
                            if (starRwDetails?.Data?.Count > 0)
                            {
                                myproc.AddRange(starRwDetails.Data);
                            }
                        }
                        catch { /* ignore */ }
                    }
                    break;
            }

            if (sep[0] == "star" && !string.IsNullOrEmpty(mytransition))
            {
                // Picks the last entry whose field at index 4 matches the transition, and stores
                // its position as the vectors waypoint. If no entry matches, or latitude or
                // longitude does not parse, the previous vectors waypoint is left unchanged.
                var selectedCoords = myproc
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s.Split(','))
                    .Where(p => p != null && SelectedStarCoordEntryMatchesConnTransition(p, mytransition))
                    .LastOrDefault();

                if (selectedCoords != null
                    && double.TryParse(selectedCoords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedLat)
                    && double.TryParse(selectedCoords[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var selectedLon))
                {
                    FlightPlanState.VectorsWaypoint = (selectedLat, selectedLon);
                    FlightPlanState.VectorsAnnounced = false;
                    Console.WriteLine($"[PinClickedNear] Vectors waypoint set: {selectedCoords[0]} ({selectedLat:F5},{selectedLon:F5})");
                }
            }

            // Distinct removes only exact duplicate strings and keeps the first order. The
            // extension is deduplicated on its own and added afterwards, so entries equal to
            // main-route entries can still appear twice.
            myproc = myproc.Distinct().ToList();
            myprocext = myprocext.Distinct().ToList();
            // Starts at 1, so the first extension entry is never appended.
            for (int i = 1; i < myprocext.Count; i++)
            {
                myproc.Add(myprocext[i]);
            }

            myproc = myproc.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

            // Always parse procedure coordinates and draw the route polyline first;
            // pins are never drawn without a polyline (empty coord set still skips both).
            var wpBadgeData = new List<(string name, double lat, double lon, int altitude)>();
            // Entries need at least "name,lat,lon" with parseable numbers; others are dropped
            // silently. "ADNAT,-23.1,-46.5,5000" becomes Location(-23.1, -46.5, 5000) and the
            // badge "ADNAT:5000". A missing or non-integer fourth field gives altitude 0.
            for (int i = 0; i < myproc.Count; i++)
            {
                var parts = myproc[i].Split(',');
                if (parts.Length >= 3)
                {
                    var procWaypointName = parts[0];
                    if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mylat) &&
                        double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mylon))
                    {
                        int myalt = 0;
                        if (parts.Length >= 4 && int.TryParse(parts[3], out var parsedAlt))
                        {
                            myalt = parsedAlt;
                        }
                        mylist.Add(new Location(mylat, mylon, myalt));
                        wpBadgeData.Add((procWaypointName, mylat, mylon, myalt));
                    }
                }
            }
            if (mylist.Count > 0)
            {
                var polylineLocations = ConvertToPolylineLocations(mylist);
                // The polyline is named after tags[0], for example "star_GESIS3", and drawn with
                // UtilsSvc.mycor(7), width 4, on the "procs" layer. With no parsed coordinates
                // neither the polyline nor any badge is drawn.
                await NovaPolylineLocs(polylineLocations, tags[0], UtilsSvc.mycor(7), 4, false, "procs");
            }

            switch (sep[0])
            {
                case "star":
                case "iap":
                case "arr":
                    // Arrival-side types sync against ArrivalIcao and SID against DepartureIcao.
                    // This passes sep[1] as the procedure name.
                    await SyncCombosFromProcedureClick(ArrivalIcao, sep[0], sep[1], mytransition ?? "", "PinClickedNear");
                    break;
                case "sid":
                    await SyncCombosFromProcedureClick(DepartureIcao, sep[0], sep[1], mytransition ?? "", "PinClickedNear");
                    break;
            }

            mylist.Clear();

            // Badges are drawn after the polyline. Each call is guarded separately, so one failed
            // badge does not stop the rest.
            foreach (var wp in wpBadgeData)
            {
                var waypointIdent = wp.name;
                var mylat = wp.lat;
                var mylon = wp.lon;
                var myalt = wp.altitude;
                try
                {
                    // Usar drawWaypointBadge para mostrar waypoint com fundo amarelo e altitude
                    var labelText = myalt > 0 ? $"{waypointIdent}:{myalt}" : waypointIdent;
                    await JS.InvokeVoidAsync(
                        "drawWaypointBadge",
                        labelText,
                        mylat,
                        mylon,
                        "#FFD700",                    // gold
                        sep[0],                       // waypoint layer (sid/star/iap/arr)
                        waypointIdent,                // tooltip
                        "polywp_" + sep[0] + "_" + waypointIdent,  // Marker tag
                        "#000000"                     // text color
                    );
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[PinClickedNear] drawWaypointBadge error for " + waypointIdent + ": " + ex.Message);
                }
            }

            // These lookups run for the clicked name after the route is drawn. Each has its own
            // try block, so a failure in one still lets the others run.
            IntersectionInfo interm = null;

            try
            {
                // Only the first matching intersection is shown, in a success snackbar with its
                // region and altitude.
                var response = await Http.GetFromJsonAsync<IntersectionResponse>("api/Intersections/" + waypointName);
                if (response != null && response.Data != null && response.Data.Count > 0)
                {
                    interm = response.Data[0];
                    Console.WriteLine("[PinClickedNear] Found intersection: " + interm.Identifier + " in region " + interm.Region);

                    Snackbar.Add($"Waypoint: {interm.Identifier}\nRegion: {interm.Region}\nAltitude: {interm.Altitude} ft", Severity.Success);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PinClickedNear] Could not fetch waypoint details: " + ex.Message);
            }

            // Try to find airways served by this intersection
            try
            {
                // The snackbar reports the full count, but only the first five airways are drawn
                // through DisplayAirwayRoute, one after another.
                var airways = await Http.GetFromJsonAsync<AirwaysResponse>("api/Airways/findroute/" + waypointName);
                if (airways != null && airways.Data != null && airways.Data.Count > 0)
                {
                    Console.WriteLine($"[PinClickedNear] Found {airways.Data.Count} airway(s) through {waypointName}");
                    Snackbar.Add($"Found {airways.Data.Count} airway(s) through {waypointName}", Severity.Info);
                    
                    // Display airway information
                    foreach (var airway in airways.Data.Take(5))
                    {
                        // Draw the airway route
                        await DisplayAirwayRoute(airway, waypointName);
                    }
                }
                else
                {
                    Console.WriteLine("[PinClickedNear] No airways found through " + waypointName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PinClickedNear] Error finding airways: " + ex.Message);
            }

            // Try to find navaid data
            try
            {
                // Every returned navaid is drawn on the "navaid" layer with tag "navaid_{ident}"
                // and its altitude in the label when that is positive.
                var navaidResponse = await Http.GetFromJsonAsync<NavaidResponse>("api/Navaid/" + waypointName);
                if (navaidResponse != null && navaidResponse.Data != null && navaidResponse.Data.Count > 0)
                {
                    Console.WriteLine($"[PinClickedNear] Found {navaidResponse.Data.Count} navaid(s) for {waypointName}");
                    
                    // Draw each navaid with altitude information
                    foreach (var navaid in navaidResponse.Data)
                    {
                        var labelText = navaid.Altitude > 0 ? $"{navaid.Navaid}:{navaid.Altitude}" : navaid.Navaid;
                        await JS.InvokeVoidAsync(
                            "drawWaypointBadge",
                            labelText,
                            navaid.Latitude,
                            navaid.Longitude,
                            "#FFD700",                                // gold
                            "navaid",                                 // navaid layer
                            navaid.Navaid,                            // tooltip
                            "navaid_" + navaid.Navaid,               // marker tag
                            "#000000"                                // text color
                        );
                        
                        Console.WriteLine($"[PinClickedNear] Drew navaid: {navaid.Navaid} at altitude {navaid.Altitude}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PinClickedNear] Could not fetch navaid data: " + ex.Message);
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[PinClickedNear] Error: " + ex.Message);
            Snackbar.Add("Error: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Needs at least five fields and compares the field at index 4 with the transition through
    /// SameIdent.
    /// </summary>
    private static bool SelectedStarCoordEntryMatchesConnTransition(string[] entry, string transition) =>
        entry.Length > 4 && SameIdent(entry[4], transition);
}
