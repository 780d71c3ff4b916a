/*
 * Draws a SimBrief flight plan on the map and rebuilds the shared placemark list from it.
 * DrawSimBriefRoute first clears earlier simbrief drawings through JS interop. It then fills
 * PlaceMarkState.PlaceMarks in this order: departure airport, OFP fixes with coordinates, any
 * fixes of the chosen approach, and the arrival airport. It looks up altitude restrictions, labels
 * each fix with a badge, and draws the route as coloured segments by procedure class. The small
 * predicates at the end read the via strings and comboFix that the draw assigns partway through,
 * so they only give current answers after those assignments, in the order the method makes them.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using MudBlazor;
using Microsoft.JSInterop;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Called with a parsed SimBrief response. Besides drawing, it updates FlightPlanState
        /// vectors, the flight plan box and the saved plan, and it rotates both airport icons.
        /// </summary>
        private async Task DrawSimBriefRoute(SimBriefResponse pointsresponse)
        {
            // Any exception in the body, including a malformed airport string or a null waypoint
            // list, ends up in the catch at the bottom.
            try
            {
                // A null response returns before anything is cleared, so the previous drawing and
                // placemarks stay as they were.
                if (pointsresponse == null) return;

                // Remember the plan so it can be redrawn
                _lastSimBriefResponse = pointsresponse;

                var waypoints = pointsresponse.Waypoints;

                // Log first 3 waypoints to verify correct data
                for (int i = 0; i < Math.Min(3, waypoints.Count); i++)
                {
                    var wp = waypoints[i];
                    Console.WriteLine($"[SimBrief] Waypoint {i}: {wp.Ident} at ({wp.Latitude}, {wp.Longitude}), Alt: {wp.Altitude}");
                }

                // Clear existing SimBrief routes and waypoints
                Console.WriteLine($"[SimBrief] Clearing existing SimBrief routes...");
                // Clearing first stops repeated calls from stacking routes. Every polyline and
                // badge drawn below uses a name or tag that starts with "simbrief", so these two
                // calls remove all of them.
                await JS.InvokeVoidAsync("deletePolylinesPrefix", "simbrief");
                await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "simbrief");

                // Track counts for logging
                var skippedCount = 0;

                // Departure airport from the connection settings
                var origenParts = MyGlobalsConn.airportorigin.Split(',');
                // airportorigin is read as "ICAO,lat,lon"; for example "XXXX,38.5,-9.25" gives
                // Name XXXX, latitude 38.5 and longitude -9.25. The invariant culture makes the
                // decimal point parse whatever the browser locale is, and fewer than three parts
                // throws into the catch.
                var placeMark = new PlaceMark
                {
                    Latitude = Convert.ToDouble(origenParts[1], System.Globalization.CultureInfo.InvariantCulture),
                    Longitude = Convert.ToDouble(origenParts[2], System.Globalization.CultureInfo.InvariantCulture),
                    Name = origenParts[0],
                    tipo = "dep",
                    origem = "astar_dep",
                    ordem = 0
                };
                // Trimmed because it is compared against fix idents; the placemark Name keeps the
                // raw text.
                var originIcao = origenParts[0].Trim();
                // The first drawn segment starts here, so the line leaves from the departure
                // airport and not from the first fix.
                var depLoc = new PolylineLocation(placeMark.Latitude, placeMark.Longitude);

                if (PlaceMarkState.PlaceMarks.Count > 0)
                {
                    Console.WriteLine($"[SimBrief] Replacing the {PlaceMarkState.PlaceMarks.Count} waypoint(s) of the previous plan");
                }
                // The shared list is replaced rather than merged, so waypoints from an earlier
                // plan or route source do not survive.
                PlaceMarkState.PlaceMarks.Clear();
                PlaceMarkState.PlaceMarks.Add(placeMark); // Add origin first

                // validWaypoints and waypointMarks stay index-aligned: element i of both is the
                // same fix. Every removal below touches both lists and the shared list, and the
                // later loops index waypointMarks by validWaypoints positions.
                validWaypoints = new List<SimBriefWaypoint>();
                var waypointMarks = new List<PlaceMark>();
                var ordem = 0;

                // Process regular waypoints
                foreach (var waypoint in waypoints)
                {
                    // A fix is kept only when both coordinates are nonzero. ordem counts kept
                    // fixes only, so they are numbered 1..n in OFP order without gaps.
                    if (waypoint.Latitude != 0 && waypoint.Longitude != 0)
                    {
                        var placeMarkWp = new PlaceMark
                        {
                            Name = waypoint.Name,
                            Latitude = waypoint.Latitude,
                            Longitude = waypoint.Longitude,
                            Altitude = waypoint.Altitude,
                            tipo = waypoint.Type ?? string.Empty,
                            ordem = ++ordem
                        };

                        PlaceMarkState.PlaceMarks.Add(placeMarkWp);
                        validWaypoints.Add(waypoint);
                        waypointMarks.Add(placeMarkWp);
                    }
                    else
                    {
                        skippedCount++;
                        Console.WriteLine($"[SimBrief] Skipped waypoint {waypoint.Ident} - has 0,0 coordinates");
                    }
                }

                // Drop leading and trailing waypoints that are the departure or arrival airport itself
                var destParts = MyGlobalsConn.airportdestino.Split(',');

                // Leading fixes whose ident matches the departure ICAO are dropped, ignoring case
                // and treating a null ident as empty, so the origin does not appear twice. Removal
                // from the shared list is by reference to the same PlaceMark object.
                while (validWaypoints.Count > 0 && string.Equals(
                           (validWaypoints[0].Ident ?? "").Trim(), originIcao, StringComparison.OrdinalIgnoreCase))
                {
                    PlaceMarkState.PlaceMarks.Remove(waypointMarks[0]);
                    waypointMarks.RemoveAt(0);
                    validWaypoints.RemoveAt(0);
                }

                // The same rule is applied at the tail against the destination ICAO, so the
                // arrival placemark added later is the only copy of the destination.
                while (validWaypoints.Count > 0 && string.Equals(
                           (validWaypoints[validWaypoints.Count - 1].Ident ?? "").Trim(), destParts[0].Trim(),
                           StringComparison.OrdinalIgnoreCase))
                {
                    PlaceMarkState.PlaceMarks.Remove(waypointMarks[waypointMarks.Count - 1]);
                    waypointMarks.RemoveAt(waypointMarks.Count - 1);
                    validWaypoints.RemoveAt(validWaypoints.Count - 1);
                }

                // Add arrival airport AFTER all waypoints so distances can be calculated correctly
                var approachMarks = new List<PlaceMark>();

                // Approaches: the OFP only carries the STAR fix; the IAP leg fixes
                // (FB299-Z, ...) are in the database APPROACH procedure - append them
                // behind the STAR and draw the branch in green
                if (!string.IsNullOrWhiteSpace(selectedAppProc)
                    && string.Equals(destParts[0].Trim(), (ArrivalIcao ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Runs only when an approach is selected and the arrival airport in the combos
                    // is the plan's destination. A failed fetch is only logged, and the route is
                    // then drawn without approach fixes.
                    try
                    {
                        var appFixes = await brilaRen.Shared.RouteGenEndpoints.GetApproachFixesAsync(
                            Http, ArrivalIcao, selectedAppProc, selectedIacTransit);

                        // Drop a trailing destination-airport waypoint before appending the approach fixes
                        while (appFixes.Count > 0 && validWaypoints.Count > 0 && string.Equals(
                            (validWaypoints[validWaypoints.Count - 1].Ident ?? "").Trim(), destParts[0].Trim(),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            PlaceMarkState.PlaceMarks.Remove(waypointMarks[waypointMarks.Count - 1]);
                            waypointMarks.RemoveAt(waypointMarks.Count - 1);
                            validWaypoints.RemoveAt(validWaypoints.Count - 1);
                        }

                        // Each tuple carries the fix ident, its position and an altitude as a
                        // double.
                        foreach (var (ident, latitude, longitude, fixAltitude) in appFixes)
                        {
                            // A fix already among the OFP fixes or already appended is skipped,
                            // ignoring case, so a STAR fix shared with the approach gets only one
                            // placemark.
                            if (waypointMarks.Any(p => string.Equals(p.Name, ident, StringComparison.OrdinalIgnoreCase)) ||
                                approachMarks.Any(p => string.Equals(p.Name, ident, StringComparison.OrdinalIgnoreCase)))
                                continue;

                            // ordem continues after the OFP fixes, so sorting by ordem keeps the
                            // approach behind the STAR. The altitude is rounded, so 2499.6 becomes
                            // 2500. origem "iap" is how these fixes are picked out again for the
                            // flight plan box.
                            var appMark = new PlaceMark
                            {
                                Name = ident,
                                Latitude = latitude,
                                Longitude = longitude,
                                Altitude = (int)Math.Round(fixAltitude),
                                ordem = ++ordem,
                                origem = "iap"
                            };
                            approachMarks.Add(appMark);
                            PlaceMarkState.PlaceMarks.Add(appMark);
                        }

                        Console.WriteLine($"[SimBrief] Approach {selectedAppProc}/{selectedIacTransit}: {approachMarks.Count} fix(es) appended after the STAR");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[SimBrief] approach fixes fetch failed: {ex.Message}");
                    }
                }

                // The arrival ordem is at least 99: with 20 numbered fixes it is 99, and with 120
                // it is 121, so the arrival always sorts after every fix.
                placeMark = new PlaceMark
                {
                    Latitude = Convert.ToDouble(destParts[1], System.Globalization.CultureInfo.InvariantCulture),
                    Longitude = Convert.ToDouble(destParts[2], System.Globalization.CultureInfo.InvariantCulture),
                    Name = destParts[0],
                    tipo = "arr",
                    origem = "astar_arr",
                    ordem = Math.Max(99, ordem + 1) // After STAR and APPROACH waypoints
                };
                // The shared list now holds origin, kept OFP fixes, approach fixes and arrival in
                // that order, and the next call receives it that way.
                PlaceMarkState.PlaceMarks.Add(placeMark);

                // Calculate distances AFTER adding arrival airport
                putdistances(false, PlaceMarkState.PlaceMarks);

                // Remember the STAR via of the SimBrief route
                starViaForCons = validWaypoints.Count > 0 && validWaypoints[validWaypoints.Count - 1].IsSidStar
                    ? validWaypoints[validWaypoints.Count - 1].IsVia : "";

                // Altitude restrictions of the arrival procedures for the route's waypoints
                var altDescByWp = await GetAltitudeDescriptionsAsync(
                    MyGlobalsConn.airportdestino.Split(',')[0],
                    validWaypoints.Select(w => w.Ident).ToList(),
                    starViaForCons.Length > 0 ? starViaForCons : null);

                // An empty result for the STAR via triggers one more lookup over the same idents
                // without a via filter.
                if (starViaForCons.Length > 0 && altDescByWp.Count == 0)
                {
                    // Nothing found for the via: retry without it
                    altDescByWp = await GetAltitudeDescriptionsAsync(
                        MyGlobalsConn.airportdestino.Split(',')[0],
                        validWaypoints.Select(w => w.Ident).ToList(), null);
                }

                // Arrival restrictions are kept only for fixes on the STAR via and for the fix
                // just before the first of them. Example: A (DCT), B and C (STAR) keep entries for
                // A, B and C, while earlier enroute fixes lose theirs.
                for (int i = 0; i < validWaypoints.Count; i++)
                {
                    if (!IsArrivalProcedureFix(i) && !IsArrivalProcedureFix(i + 1))
                        altDescByWp.Remove(validWaypoints[i].Ident);
                }

                // SID via of the route, for the departure restrictions
                sidViaForKind = validWaypoints.Count > 0 && validWaypoints[0].IsSidStar ? validWaypoints[0].IsVia : "";

                // Procedure phase of each fix across the charts of both airports
                var comboFix = await ComboPhaseByFixAsync(originIcao, destParts[0].Trim());
                // Stored in the field because IsComboCandidate and classOf read the field, not
                // this local.
                this.comboFix = comboFix;

                // Only fixes found on either airport's charted procedures are sent for combined
                // restrictions.
                var comboIdents = validWaypoints.Where(IsComboCandidate)
                    .Select(w => w.Ident).ToList();

                if (comboIdents.Count > 0)
                {
                    var comboCons = await ComboRestrictionsAsync(
                        originIcao, destParts[0].Trim(), comboIdents, comboFix);

                    // Combined results overwrite earlier entries for the same ident, and the SID
                    // lookup below overwrites again, so for a shared ident the SID value wins.
                    foreach (var c in comboCons)
                        altDescByWp[c.Key] = c.Value;
                }

                // Only fixes whose via equals the SID via are looked up, against the departure
                // airport with the "sid" kind.
                if (sidViaForKind.Length > 0)
                {
                    var sidIdents = validWaypoints.Where(IsOnSidVia).Select(w => w.Ident).ToList();

                    foreach (var c in await GetAltitudeDescriptionsAsync(
                        originIcao, sidIdents, sidViaForKind, "", "sid"))
                        altDescByWp[c.Key] = c.Value;
                }

                var locations = new List<PolylineLocation>();
                // Starting at double.MaxValue means no fix can count as above a ceiling until a
                // restricted fix with a maximum altitude has been passed.
                double ceiling = double.MaxValue;
                string ceilingFix = "";

                for (int i = 0; i < validWaypoints.Count; i++)
                {
                    var waypoint = validWaypoints[i];
                    // Same fix as waypoint, through the index alignment; this is the OFP altitude
                    // SimBrief planned there.
                    var alt = waypointMarks[i].Altitude;

                    altDescByWp.TryGetValue(waypoint.Ident, out var altDesc);
                    // True when the fix has its own minimum or maximum above zero; a fix with no
                    // entry gives null and so false.
                    var tocCovered = altDesc?.MinAltitude > 0 || altDesc?.MaxAltitude > 0;

                    // Above the lowest ceiling seen so far and without a restriction of its own
                    var above = !tocCovered && alt > ceiling;

                    // Arrival or approach fixes without a restriction of their own
                    var bad = IsArrivalProcedureFix(i) || (comboFix.TryGetValue(waypoint.Ident ?? "", out var c) &&
                        (c.Kind == "star" || c.Kind == "iap"));

                    // A STAR or approach fix with no restriction of its own is marked, except when
                    // SimBrief's own top-of-descent name is on it.
                    var stale = !tocCovered && bad && !IsSimBriefTodName(waypoint.Ident);

                    // Marked fixes get a badge with only the ident, so SimBrief's altitude is not
                    // shown as if it were a procedure value.
                    var markedUnder = above || stale;

                    // Departure fixes do not lower the ceiling
                    var overCeiling = !IsArrivalProcedureFix(i)
                        && (((sidViaForKind.Length > 0 && waypoint.IsVia == sidViaForKind)
                            || (comboFix.TryGetValue(waypoint.Ident ?? "", out var sidCombo)
                                && sidCombo.Kind == "sid")));

                    // The ceiling only goes down, and only at restricted fixes that are not
                    // departure fixes. Example: maxima of 10000 then 7000 leave the ceiling at
                    // 7000, and a later unrestricted fix planned at 9000 is then marked above. A
                    // fix's own maximum is applied after its own test.
                    if (tocCovered && !overCeiling && altDesc?.MaxAltitude is > 0 && altDesc.MaxAltitude < ceiling)
                    {
                        ceiling = altDesc.MaxAltitude.Value;
                        ceilingFix = waypoint.Ident ?? "";
                    }

                    // SimBrief's top of descent lies above the ceiling: the descent starts too late
                    var tooLate = above && IsSimBriefTodName(waypoint.Ident);

                    // With no restriction the placemark gets an empty symbol, Exact type and null
                    // altitudes, which clears anything left from an earlier assignment.
                    waypointMarks[i].AltitudeDescription = altDesc?.Symbol ?? "";
                    waypointMarks[i].RestrictionType = altDesc?.RestrictionType ?? AltitudeRestrictionType.Exact;
                    waypointMarks[i].MinAltitude = altDesc?.MinAltitude;
                    waypointMarks[i].MaxAltitude = altDesc?.MaxAltitude;
                    waypointMarks[i].GlideSlopeAltitude = altDesc?.GlideSlopeAltitude;

                    locations.Add(new PolylineLocation(waypoint.Latitude, waypoint.Longitude));

                    // Unmarked fixes get a label built from the ident, the OFP altitude and any
                    // restriction.
                    var badgeText = markedUnder ? waypoint.Ident : BuildAltitudeBadgeLabel(waypoint.Ident, alt, altDesc);

                    // When a fix is both above and stale, the above hint is used.
                    var hint = above
                        ? $"SimBrief: {alt} ft - above the STAR's {ceiling:0} ft limit, not shown"
                        : stale
                            ? $"SimBrief: {alt} ft - no restriction here on the procedure, not shown"
                            : $"Alt: {alt} ft";

                    // Raised only when the top-of-descent fix itself sits above the lowest ceiling
                    // seen so far, and it names the fix that set that ceiling.
                    if (tooLate)
                    {
                        hint += $"\nToo late: SimBrief starts the descent here at {alt:0} ft, but {ceilingFix} before it is at or below {ceiling:0} ft. "
                            + "SimBrief does not know the arrival's limits (its fixes sent as DCT, no STAR) - or the OFP is for a slower aircraft. Start down earlier: see the 3° view, or remake the OFP.";
                    }

                    // Altitude badge at the waypoint (red when the descent starts too late)
                    await customlabelstyleBadge(badgeText, new Location { Latitude = waypoint.Latitude, Longitude = waypoint.Longitude },
                        tooLate ? "#D32F2F" : "#FFD700",
                        $"{waypoint.Ident}\n{hint}\nVia: {waypoint.IsVia}{BuildAltitudeTooltipSuffix(altDesc)}",
                        "simbrief", $"simbrief_{waypoint.Ident}");
                }

                // locations holds one point per kept fix after the trims, while the skipped count
                // covers only the coordinate check.
                Console.WriteLine($"[SimBrief] Processed {locations.Count} valid waypoints, skipped {skippedCount} with 0,0 coordinates");

                // Approach fixes are looked up with the chosen procedure and transition, then
                // again without both if nothing came back. A fix still not found keeps the default
                // restriction values of a new PlaceMark.
                if (approachMarks.Count > 0)
                {
                    var appAlts = await GetAltitudeDescriptionsAsync(destParts[0].Trim(),
                        approachMarks.Select(p => p.Name).ToList(), selectedAppProc, selectedIacTransit);

                    if (appAlts.Count == 0)
                    {
                        appAlts = await GetAltitudeDescriptionsAsync(destParts[0].Trim(),
                            approachMarks.Select(p => p.Name).ToList());
                    }

                    foreach (var pm in approachMarks)
                    {
                        if (appAlts.TryGetValue(pm.Name, out var d))
                        {
                            pm.AltitudeDescription = d.Symbol ?? "";
                            pm.RestrictionType = d.RestrictionType;
                            pm.MinAltitude = d.MinAltitude;
                            pm.MaxAltitude = d.MaxAltitude;
                            pm.GlideSlopeAltitude = d.GlideSlopeAltitude;
                        }
                    }
                }

                // Drawing needs at least one kept fix; the first segment then has the departure
                // point plus that fix.
                if (locations.Count > 0)
                {
                // Draw routes in segments: SID, STAR, approach and enroute

                // SID and STAR vias used to classify each waypoint's segment
                sidVia = validWaypoints[0].IsSidStar ? validWaypoints[0].IsVia : "";
                // A via is recorded only when the end fix is flagged IsSidStar; otherwise it stays
                // empty and the predicates that check its length are false.
                starVia = validWaypoints[validWaypoints.Count - 1].IsSidStar
                    ? validWaypoints[validWaypoints.Count - 1].IsVia : "";

                // Segment class of each waypoint
                for (int i = 0; i < validWaypoints.Count; i++)
                    waypointMarks[i].origem = classOf(validWaypoints[i]);

                // Passes the ident of the last SID fix and of the first STAR fix, or null when
                // there is none.
                ShowOfpProceduresInCombos(pointsresponse.Ofp,
                    validWaypoints.LastOrDefault(IsOfpSidFix)?.Ident,
                    validWaypoints.FirstOrDefault(IsOfpStarFix)?.Ident);

                // Each new segment begins with the previous fix so consecutive segments join.
                // Example: classes sid, sid, enroute, star give sid(dep, 0, 1), enroute(1, 2) and
                // star(2, 3).
                var segments = new List<(string origin, List<PolylineLocation> locs)> { (classOf(validWaypoints[0]), new List<PolylineLocation> { depLoc, locations[0] }) };

                for (int i = 1; i < validWaypoints.Count; i++)
                {
                    var segOrigem = classOf(validWaypoints[i]);
                    if (segments.Count == 0 || segments[segments.Count - 1].origin != segOrigem)
                        segments.Add((segOrigem, new List<PolylineLocation> { locations[i - 1] }));

                    segments[segments.Count - 1].locs.Add(locations[i]);
                }

                // Without approach fixes the route ends at the arrival runway threshold,
                // or at the airport reference when the runway is unknown
                if (approachMarks.Count == 0)
                {
                    // The OFP destination is preferred over the placemark name, with the OFP
                    // arrival runway. A null result falls back to the arrival airport's own
                    // coordinates.
                    var rwy = await RunwayThresholdAsync(
                        !string.IsNullOrEmpty(pointsresponse.Destination) ? pointsresponse.Destination : placeMark.Name,
                        pointsresponse.arrRunway ?? "");

                    segments[segments.Count - 1].locs.Add(
                        rwy != null ? new PolylineLocation(rwy.Value.Item1, rwy.Value.Item2) : new PolylineLocation(placeMark.Latitude, placeMark.Longitude));
                }

                for (int i = 0; i < segments.Count; i++)
                {
                    var (origem, locs) = segments[i];

                    // Any class other than the three listed, including a kind returned by
                    // comboFix, is drawn in the enroute colour.
                    var color = origem switch
                    {
                        "sid" => "#FF69B4",
                        "star" => "#FFFF00",
                        "iap" => "#32CD32",
                        _ => "#00FFFF" // enroute (DCT)
                    };

                    // Smooth the turns at the fly-by fixes
                    var smoothed = SuavizaRotaFlyBy(
                        locs.Select(l => new CyvaNia.Shared.Location { Latitude = l.Latitude, Longitude = l.Longitude }).ToList(), 1.5, 12, 0.5);

                    // Only a first segment of class enroute gets the plain name; every other
                    // segment name carries its class and index, so all names differ.
                    await NovaPolylineLocs(ConvertToPolylineLocations(smoothed),
                        i == 0 && origem == "enroute" ? "simbrief_route" : $"simbrief_route_{origem}_{i}", color, 4, false, "simbrief");
                }

                Console.WriteLine($"[SimBrief] Drew route: {string.Join(" > ", segments.Select(s => $"{s.origin}({s.locs.Count})"))}");

                // True only when the last OFP fix is classed "iap" through comboFix.
                var endsOnApproach = classOf(validWaypoints[validWaypoints.Count - 1]) == "iap";

                // Connect the OFP's last fix to the first approach fix so the branch is
                // reached (skipped when the route already ends on the approach)
                if (approachMarks.Count > 0 && !endsOnApproach)
                {
                    // The link runs from the last OFP fix to the first appended approach fix and
                    // is drawn in the approach colour.
                    var toApp = new List<PolylineLocation>
                    {
                        locations[locations.Count - 1],
                        new PolylineLocation(approachMarks[0].Latitude, approachMarks[0].Longitude)
                    };

                    await NovaPolylineLocs(toApp, "simbrief_route_iaplink", "#32CD32", 4, true, "simbrief");

                    // Vectors run from the last route fix to the first approach fix
                    FlightPlanState.VectorsWaypoint = (validWaypoints[validWaypoints.Count - 1].Latitude, validWaypoints[validWaypoints.Count - 1].Longitude);
                    // From, to and the position of the last route fix describe the vectored leg,
                    // and both announced flags are reset for the new plan.
                    FlightPlanState.VectorsFrom = validWaypoints[validWaypoints.Count - 1].Ident ?? "";
                    FlightPlanState.VectorsTo = approachMarks[0].Name ?? "";
                    FlightPlanState.VectorsAnnounced = false;
                    FlightPlanState.VectorsEarlyAnnounced = false;
                }
                else
                {
                    // No approach to join: no vectors
                    FlightPlanState.VectorsTo = FlightPlanState.VectorsFrom = "";
                    // Empty idents plus an already-set early flag mean there is no vectored leg to
                    // announce.
                    FlightPlanState.VectorsEarlyAnnounced = true;
                }
                }
                else
                {
                    Console.WriteLine($"[SimBrief] Not enough valid waypoints to draw route. Need at least 2, have {locations.Count}");
                }

                // Refresh the map display
                PlaceMarkState.NotifyChanged();

                // Records that the current route on the map came from SimBrief.
                _lastRouteSource = "Simbrief";

                // Update the Flight Plan box with SimBrief data
                SetFlightPlanBoxFromSimBrief(
                    pointsresponse,
                    PlaceMarkState.PlaceMarks.Where(p => p.origem == "iap").OrderBy(p => p.ordem).Select(p => p.Name ?? "").ToList()
                );
                
                // Reset VFR editing state so next VFR click starts a new segment
                await ResetVfrEditingStateAsync();
                
                // Save the SimBrief flight plan
                await SaveSimbriefFlightPlan();

                // Re-draw approach symbols
                await RefreshApproachSymbolsAsync();

                // Rotate airport icons to match runway heading
                await RotateAirportIconAsync(pointsresponse.Origin, pointsresponse.depRunway);
                // Each airport icon is rotated with the runway that the OFP gives for it.
                await RotateAirportIconAsync(pointsresponse.Destination, pointsresponse.arrRunway);
            }
            catch (Exception ex)
            {
                // Steps that ran before the exception are not rolled back, so the map and shared
                // placemarks may show a partly drawn plan.
                Console.WriteLine($"[SimBrief] Error drawing route: {ex.Message}");
                Console.WriteLine($"[SimBrief] Stack trace: {ex.StackTrace}");
                Snackbar.Add($"Error drawing SimBrief route: {ex.Message}", Severity.Error);
            }
        }

        // The OFP's fixes with coordinates, the SID and STAR vias read from them and the procedure
        // of each fix on the chosen SID/STAR/approach, as DrawSimBriefRoute last set them.
        private List<SimBriefWaypoint> validWaypoints = new();
        /// <summary>
        /// sidVia and starVia are only assigned when there is something to draw. The ForKind and
        /// ForCons variants are assigned earlier, for the restriction lookups.
        /// </summary>
        private string sidVia = "", starVia = "", sidViaForKind = "", starViaForCons = "";
        /// <summary>
        /// Keys ignore case, matching the case-insensitive ident comparisons used elsewhere in the
        /// draw.
        /// </summary>
        private Dictionary<string, ComboFix> comboFix = new(StringComparer.OrdinalIgnoreCase);

        // A fix the OFP flies on its STAR; false past either end of the list.
        private bool IsArrivalProcedureFix(int i) =>
            i >= 0 && i < validWaypoints.Count && starViaForCons.Length > 0 && validWaypoints[i].IsVia == starViaForCons;

        /// <summary>
        /// A null ident is looked up as an empty string.
        /// </summary>
        private bool IsComboCandidate(SimBriefWaypoint w) => comboFix.ContainsKey(w.Ident ?? "");

        /// <summary>
        /// No empty-via check here; it is only called when sidViaForKind is not empty.
        /// </summary>
        private bool IsOnSidVia(SimBriefWaypoint w) => w.IsVia == sidViaForKind;

        /// <summary>
        /// False while sidVia is empty, so fixes with an empty via are never taken as SID fixes.
        /// </summary>
        private bool IsOfpSidFix(SimBriefWaypoint w) => sidVia.Length > 0 && w.IsVia == sidVia;

        /// <summary>
        /// False while starVia is empty, for the same reason as the SID check.
        /// </summary>
        private bool IsOfpStarFix(SimBriefWaypoint w) => starVia.Length > 0 && w.IsVia == starVia;

        // Segment class of an OFP fix: its SID or STAR, else the chosen procedure it lies on, else enroute.
        private string classOf(SimBriefWaypoint w) =>
            IsOfpSidFix(w) ? "sid"
            : IsOfpStarFix(w) ? "star"
            : comboFix.TryGetValue(w.Ident ?? "", out var c) ? c.Kind
            : "enroute";
    }
}
