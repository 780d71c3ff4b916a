/*
 * Loads a flight plan from a PLN, GPX or CSV file picked in the browser, and saves the plan on the
 * map back as a simulator PLN. A picked file reaches OnPlnSelected, which reads up to 10 MB and
 * dispatches by extension. Each loader builds a PlaceMark list and passes it through putdistances,
 * which fills leg distances and altitudes and stores the list in PlaceMarkState; the loader then
 * resets VFR editing, draws the path and fits the map. PLN loading also keeps the route string in
 * _geoRefLocalities, which later gives runways for the airport icons, the arrival threshold and
 * the saved PLN's comment. The field filePathG carries the file name between picking, ride
 * detection and saving.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Xml.Linq;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans
    {
        // Asks the simulator's own database for its ATC fix types / regions (one
        // batched POST) and returns how each one of the plan's fix-like points
        // resolved — by its index in the PLN. Empty on any failure: every point
        // then falls back to a User waypoint.
        private async Task<Dictionary<int, PlnFixDto>> ResolvePlnFixesAsync(List<PlaceMark> wps, string dep, string arr)
        {
            var result = new Dictionary<int, PlnFixDto>();
            // Each point is paired with its index in wps so a resolved fix can be mapped back to
            // it. Only points that are not terrain, not non-fix navlog points and not of origin
            // "overl", and whose trimmed name is 2 to 5 uppercase letters or digits, are asked
            // about. For example "ESP" qualifies, while "wp3" does not because it has lowercase
            // letters.
            var ask = wps
                .Select((w, i) => (w, i))
                .Where(x => x.w.tipo != "terrain" && !IsNonFixNavlogPoint(x.w)
                         && x.w.origem != "overl"
                         && Regex.IsMatch((x.w.Name ?? "").Trim(), @"^[A-Z0-9]{2,5}$"))
                .ToList();
            // With nothing to ask, no request is sent and the empty dictionary makes every point a
            // User waypoint.
            if (ask.Count == 0) return result;

            try
            {
                // The points go out in the same order as ask, and the loop below relies on that
                // order to pair each reply with its point.
                var resp = await Http.PostAsJsonAsync("api/PlnFix/resolve",
                    new
                    {
                        names = new[] { dep, arr },
                        points = ask.Select(x => new
                        {
                            name = x.w.Name.Trim(),
                            lat = x.w.Latitude,
                            lon = x.w.Longitude,
                        }).ToList(),
                    });

                // A non-success status or a null body both give an empty list, so no point
                // resolves and the request does not throw.
                var fixes = resp.IsSuccessStatusCode
                    ? await resp.Content.ReadFromJsonAsync<List<PlnFixDto>>() ?? new List<PlnFixDto>()
                    : new List<PlnFixDto>();

                // Replies are matched to ask by position, and k stops at the shorter list. An
                // entry with an empty Type or Region is skipped and its point stays User, which
                // also guarantees that Type[0] in the log below exists.
                for (int k = 0; k < ask.Count && k < fixes.Count; k++)
                    if (fixes[k].Type.Length > 0 && fixes[k].Region.Length > 0)
                        result[ask[k].i] = fixes[k];

                // Each point is logged either as name(first letter of type/region[/airport]) or as
                // name(user).
                Console.WriteLine($"[PLN] {result.Count} of {wps.Count} points as the simulator's own fixes: "
                    + string.Join(" ", wps.Select((w, i) => result.TryGetValue(i, out var fx)
                        ? $"{w.Name}({fx.Type[0]}/{fx.Region}{(fx.Airport.Length > 0 ? "/" + fx.Airport : "")})"
                        : $"{w.Name}(user)")));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PLN] fixes not resolved (" + ex.Message + "): every point as User");
            }
            return result;
        }

        /// <summary>
        /// The ATCWaypoint id and the ICAOIdent are both the trimmed point name. The type and
        /// region come from the resolver, and an ICAOAirport element is written only when the
        /// resolver returned an airport.
        /// </summary>
        private static string BuildKnownWaypointXml(PlaceMark wp, PlnFixDto fx)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"        <ATCWaypoint id=\"{EscapeXml(wp.Name.Trim())}\">");
            sb.AppendLine($"            <ATCWaypointType>{fx.Type}</ATCWaypointType>");
            sb.AppendLine($"            <WorldPosition>{FormatWorldPosition(wp.Latitude, wp.Longitude, wp.Altitude)}</WorldPosition>");
            sb.AppendLine("            <SpeedMaxFP>-1</SpeedMaxFP>");
            sb.AppendLine("            <ICAO>");
            sb.AppendLine($"                <ICAORegion>{EscapeXml(fx.Region)}</ICAORegion>");
            sb.AppendLine($"                <ICAOIdent>{EscapeXml(wp.Name.Trim())}</ICAOIdent>");
            if (fx.Airport.Length > 0)
                sb.AppendLine($"                <ICAOAirport>{EscapeXml(fx.Airport)}</ICAOAirport>");
            sb.AppendLine("            </ICAO>");
            sb.AppendLine("        </ATCWaypoint>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes only the id, the User type and the position, with no ICAO block.
        /// </summary>
        private static string BuildUserWaypointXml(string id, PlaceMark wp)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"        <ATCWaypoint id=\"{EscapeXml(id)}\">");
            sb.AppendLine("            <ATCWaypointType>User</ATCWaypointType>");
            sb.AppendLine($"            <WorldPosition>{FormatWorldPosition(wp.Latitude, wp.Longitude, wp.Altitude)}</WorldPosition>");
            sb.AppendLine("            <SpeedMaxFP>-1</SpeedMaxFP>");
            sb.AppendLine("        </ATCWaypoint>");
            return sb.ToString();
        }

        /// <summary>
        /// Has the same shape as the User form, but is typed Intersection and carries an ICAOIdent
        /// equal to the id, with no region or airport.
        /// </summary>
        private static string BuildIntersectionWaypointXml(string id, PlaceMark wp)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"        <ATCWaypoint id=\"{EscapeXml(id)}\">");
            sb.AppendLine("            <ATCWaypointType>Intersection</ATCWaypointType>");
            sb.AppendLine($"            <WorldPosition>{FormatWorldPosition(wp.Latitude, wp.Longitude, wp.Altitude)}</WorldPosition>");
            sb.AppendLine("            <SpeedMaxFP>-1</SpeedMaxFP>");
            sb.AppendLine("            <ICAO>");
            sb.AppendLine($"                <ICAOIdent>{EscapeXml(id)}</ICAOIdent>");
            sb.AppendLine("            </ICAO>");
            sb.AppendLine("        </ATCWaypoint>");
            return sb.ToString();
        }

        private static string FormatWorldPosition(double lat, double lon, double altFeet)
        {
            string latDms = ToDms(lat, isLat: true);
            string lonDms = ToDms(lon, isLat: false);
            // The format uses a forced sign, six integer digits and two decimals under the
            // invariant culture, so 3500 gives "+003500.00" and -20.5 gives "-000020.50". The
            // third section makes zero print with a plus sign.
            string formatted = altFeet.ToString("+000000.00;-000000.00;+000000.00", System.Globalization.CultureInfo.InvariantCulture);
            return $"{latDms},{lonDms},{formatted}";
        }

        // Integer degrees and integer minutes (floor), remaining seconds to two decimals.
        private static string ToDms(double value, bool isLat)
        {
            // The absolute value is split so that flooring works on the magnitude, and the sign
            // only selects the hemisphere letter. Example: 38.7813 gives 38 degrees, 0.7813 × 60 =
            // 46.878 so 46 minutes, then 0.878 × 60 = 52.68 seconds, written as N38° 46' 52.68".
            double absVal = Math.Abs(value);
            int degrees   = (int)Math.Floor(absVal);
            double dm     = (absVal - degrees) * 60;
            int minutes   = (int)Math.Floor(dm);
            double seconds = (dm - minutes) * 60;
            string dir = isLat
                ? (value >= 0 ? "N" : "S")
                : (value >= 0 ? "E" : "W");
            return $"{dir}{degrees}° {minutes}' {seconds:0.00}\"";
        }

        private static string ExtractRunwayNumber(string runway)
        {
            if (string.IsNullOrWhiteSpace(runway))
                return string.Empty;

            // An optional "RW" prefix is dropped and only the leading digits are kept, parsed as a
            // number. So "RW03L" gives "3", "09R" gives "9", and "L09" gives "" because the digit
            // run is empty and TryParse fails.
            string rwy = runway.Trim().ToUpperInvariant();
            if (rwy.StartsWith("RW"))
                rwy = rwy.Substring(2);

            return int.TryParse(new string(rwy.TakeWhile(char.IsDigit).ToArray()), out int number)
                ? number.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into entities, and a null input
        /// comes back as an empty string.
        /// </summary>
        private static string EscapeXml(string value) =>
            System.Security.SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;

        private async Task LoadFlightPlan()
        {
            await RecordFlightPlansDemoAsync("LoadFlightPlan", "Load flight plan", "Click");
            // The chosen file arrives later through OnPlnSelected, not through this call.
            await JS.InvokeVoidAsync("triggerFilePicker", "#plnPicker");
        }

        private async Task OnPlnSelected(InputFileChangeEventArgs args)
        {
            await RecordFlightPlansDemoAsync("PlnFile", "PLN/GPX file selected", "Change");
            var file = args.File;
            if (file == null)
            {
                Snackbar.Add("No file selected.", Severity.Warning);
                return;
            }

            // The name is stored before the extension check. LoadPlnFromContent reads this field
            // for ride detection, and ActivateVfrEditingFromLoadedPlanAsync reads it for the ride
            // base name.
            filePathG = file.Name;
            bool isPln = file.Name.EndsWith(".pln", StringComparison.OrdinalIgnoreCase);
            bool isGpx = file.Name.EndsWith(".gpx", StringComparison.OrdinalIgnoreCase);
            bool isCsv = file.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
            if (!isPln && !isGpx && !isCsv)
            {
                Snackbar.Add("Please select a .pln, .gpx or .csv file.", Severity.Warning);
                return;
            }

            try
            {
                // OpenReadStream throws for a file larger than 10 MB. The catch below reports that
                // as a read failure.
                await using var stream = file.OpenReadStream(10 * 1024 * 1024);
                using var reader = new System.IO.StreamReader(stream);
                var content = await reader.ReadToEndAsync();
                // LoadPlnFromContent is async void, so it is not awaited here. This handler
                // returns before a PLN has finished loading, and PLN errors are reported by that
                // method's own catch.
                if (isGpx)
                    await LoadGpxFromContent(content);
                else if (isCsv)
                    await LoadCsvFromContent(content);
                else
                    LoadPlnFromContent(content);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to read file: " + ex.Message, Severity.Error);
            }
        }

        private async Task LoadGpxFromContent(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                Snackbar.Add("GPX content is empty.", Severity.Warning);
                return;
            }
            try
            {
                // Only GPX 1.1 elements are matched, because every lookup goes through the
                // topografix 1.1 namespace. The points come grouped as all track points, then all
                // route points, then all waypoints, not in document order. An element without both
                // lat and lon is dropped.
                var doc = XDocument.Parse(xmlContent);
                XNamespace gpx = "http://www.topografix.com/GPX/1/1";
                var pts = doc.Descendants(gpx + "trkpt")
                    .Concat(doc.Descendants(gpx + "rtept"))
                    .Concat(doc.Descendants(gpx + "wpt"))
                    .Select(p => new
                    {
                        Lat  = (double?)p.Attribute("lat"),
                        Lon  = (double?)p.Attribute("lon"),
                        Ele  = (double?)p.Element(gpx + "ele"),
                        Name = (string?)p.Element(gpx + "name"),
                    })
                    .Where(p => p.Lat.HasValue && p.Lon.HasValue)
                    .ToList();

                if (pts.Count == 0)
                {
                    Snackbar.Add("No track/route points found in GPX.", Severity.Warning);
                    return;
                }

                var placemarks = new List<PlaceMark>();
                // The counter numbers kept points only, so unnamed points get names such as wp1,
                // wp2 in that grouped order.
                int i = 0;
                foreach (var p in pts)
                {
                    i++;
                    placemarks.Add(new PlaceMark
                    {
                        Name      = string.IsNullOrWhiteSpace(p.Name) ? $"wp{i}" : p.Name!,
                        Latitude  = p.Lat!.Value,
                        Longitude = p.Lon!.Value,
                        Altitude  = p.Ele.HasValue ? (int)Math.Round(p.Ele.Value * 3.28084) : 0,
                        polyname  = "pl",
                        ordem     = i
                    });
                }

                // putdistances publishes the list to PlaceMarkState before the VFR reset and the
                // drawing.
                putdistances(false, placemarks);
                await ResetVfrEditingStateAsync();
                Snackbar.Add($"Loaded GPX with {placemarks.Count} point(s).", Severity.Success);
                await DrawFlightPath(placemarks);
                await FitMapToPlnWaypointsAsync(placemarks);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to parse GPX: " + ex.Message, Severity.Error);
                Console.WriteLine("[GPX] parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads a flight plan from a FlightAware-style CSV (or the same column layout).
        /// Handles both a combined <c>Position</c> column ("lat,lon") and separate <c>lat</c>/<c>lon</c> columns.
        /// Key columns recognised: Position, lat, lon, Altitude, Callsign, Flight.
        /// </summary>
        private async Task LoadCsvFromContent(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                Snackbar.Add("CSV content is empty.", Severity.Warning);
                return;
            }
            try
            {
                // Lines are split on '\n' only, so a trailing '\r' stays on each line and is
                // removed later by the Trim calls on header names and number fields. A line
                // holding only "\r" is not dropped as empty, but it fails coordinate parsing and
                // is skipped.
                var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2)
                {
                    Snackbar.Add("CSV has no data rows.", Severity.Warning);
                    return;
                }

                // Parse header to locate columns
                var headers = SplitCsvLineFlightPlans(lines[0]).Select(h => h.Trim().Trim('"').ToLowerInvariant()).ToArray();
                int posIdx   = Array.IndexOf(headers, "position");
                int latIdx   = Array.IndexOf(headers, "lat");
                int lonIdx   = Array.IndexOf(headers, "lon");
                // Altitude falls back from "altitude" to "alt" and then to "trk_alt", and the
                // callsign falls back from "callsign" to "flight". A missing column leaves the
                // index at -1.
                int altIdx   = Array.IndexOf(headers, "altitude");
                if (altIdx < 0) altIdx = Array.IndexOf(headers, "alt");
                if (altIdx < 0) altIdx = Array.IndexOf(headers, "trk_alt");
                int callIdx  = Array.IndexOf(headers, "callsign");
                if (callIdx < 0) callIdx = Array.IndexOf(headers, "flight");

                bool usePosition = posIdx >= 0;
                bool useLatLon   = latIdx >= 0 && lonIdx >= 0;
                if (!usePosition && !useLatLon)
                {
                    Snackbar.Add("CSV header not recognised — expected 'Position' or 'lat'/'lon' columns.", Severity.Warning);
                    return;
                }

                var raw = new List<(double lat, double lon, double altFt)>();
                string? csvCallsign = null;

                for (int li = 1; li < lines.Length; li++)
                {
                    var cols = SplitCsvLineFlightPlans(lines[li]);
                    if (cols.Count == 0) continue;

                    double lat = 0, lon = 0;

                    // The Position column takes precedence when the header has one. A row too
                    // short to reach it falls to the lat/lon branch, which only works when both of
                    // those columns exist. Any row that fails to parse is skipped without a
                    // message.
                    if (usePosition && posIdx < cols.Count)
                    {
                        // Position is a quoted "lat,lon" pair inside the field
                        var posRaw = cols[posIdx].Trim().Trim('"');
                        // SplitCsvLineFlightPlans keeps commas inside quotes, so this field still
                        // holds the "lat,lon" pair that is split here.
                        var parts  = posRaw.Split(',');
                        if (parts.Length < 2) continue;
                        if (!double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out lat)) continue;
                        if (!double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out lon)) continue;
                    }
                    else
                    {
                        if (!useLatLon || latIdx >= cols.Count || lonIdx >= cols.Count) continue;
                        if (!double.TryParse(cols[latIdx].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out lat)) continue;
                        if (!double.TryParse(cols[lonIdx].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out lon)) continue;
                    }

                    double altFt = 0;
                    // A failed parse leaves altFt at 0, because TryParse sets the out value to 0.
                    // The value is taken as feet as it stands.
                    if (altIdx >= 0 && altIdx < cols.Count)
                        double.TryParse(cols[altIdx].Trim(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out altFt);

                    // The first row with a non-empty value in that column sets the label. An empty
                    // value keeps later rows in play.
                    if (callIdx >= 0 && callIdx < cols.Count && string.IsNullOrEmpty(csvCallsign))
                        csvCallsign = cols[callIdx].Trim().Trim('"');

                    raw.Add((lat, lon, altFt));
                }

                if (raw.Count == 0)
                {
                    Snackbar.Add("No valid coordinates found in CSV.", Severity.Warning);
                    return;
                }

                // Decimate: the first and last points are always kept. Between them
                // a point is kept once it lies far enough from the last kept point:
                // 7 nm within 30 nm of the departure or 80 nm of the arrival,
                // 100 nm elsewhere.
                var (depLat, depLon, _) = raw[0];
                var (arrLat, arrLon, _) = raw[^1];
                const double kmEarly    = 30, kmLate = 80;
                const double minStepEarly = 7.0;   // nm — tight: catch departure loops
                const double minStepLate  = 100.0; // nm — loose: preserve cruise waypoints
                // With a single raw point the loop does not run, and that point is added again at
                // the end, giving two identical placemarks.
                var thinned = new List<(double lat, double lon, double altFt)> { raw[0] };
                var (prevLat, prevLon) = (depLat, depLon);
                // Distance is measured from the last kept point only.
                for (int i = 1; i < raw.Count - 1; i++)
                {
                    var (lat, lon, altFt) = raw[i];
                    double dFromSecEarly = HaversineNM(depLat, depLon, lat, lon);
                    double dFromSecLate  = HaversineNM(arrLat, arrLon, lat, lon);
                    double dFromPrev = HaversineNM(prevLat, prevLon, lat, lon);

                    // Example: a point 20 nm from the departure and 12 nm from the last kept point
                    // is kept, since 12 ≥ 7. A mid-cruise point 60 nm from the last kept point is
                    // dropped, and points keep being dropped until one lies 100 nm or more away.
                    double minStep = (dFromSecEarly <= kmEarly || dFromSecLate <= kmLate)
                                     ? minStepEarly : minStepLate;
                    if (dFromPrev >= minStep)
                    {
                        thinned.Add((lat, lon, altFt));
                        prevLat = lat; prevLon = lon;
                    }
                }
                thinned.Add(raw[^1]);

                // Names run from wp0, each point gets its own polyname (pl0, pl1, …), and origin
                // "csv" marks where the points came from.
                var placemarks = thinned.Select((p, i) => new PlaceMark
                {
                    Name      = $"wp{i}",
                    Latitude  = p.lat,
                    Longitude = p.lon,
                    Altitude  = (int)Math.Round(p.altFt),
                    polyname  = "pl" + i.ToString(),
                    ordem     = i,
                    origem    = "csv"
                }).ToList();

                string label = string.IsNullOrEmpty(csvCallsign) ? "CSV" : csvCallsign!;
                putdistances(false, placemarks);
                await ResetVfrEditingStateAsync();
                Snackbar.Add($"Loaded {label} CSV — {raw.Count} pts → {placemarks.Count} pts after decimation.", Severity.Success);
                await DrawFlightPath(placemarks);
                await FitMapToPlnWaypointsAsync(placemarks);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to parse CSV: " + ex.Message, Severity.Error);
                Console.WriteLine("[CSV] parse error: " + ex.Message);
            }
        }

        private static double HaversineNM(double lat1, double lon1, double lat2, double lon2)
        {
            double dlat = (lat2 - lat1) * Math.PI / 180;
            double dlon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2)
                     + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                     * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
            // Gives the great-circle distance on a sphere of radius 6371000 m, divided by 1852 m
            // per nautical mile. One degree of latitude comes to about 111195 m, or 60.04 nm.
            return 2 * 6371000.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)) / 1852; // nm
        }

        /// <summary>Handles RFC 4180 double-quoted CSV fields (including embedded commas).</summary>
        private static List<string> SplitCsvLineFlightPlans(string line)
        {
            // Each double quote toggles the quoted state and is itself dropped, so a,"1,2",b gives
            // the fields a, 1,2 and b. A doubled quote inside a field disappears instead of
            // yielding one quote. The final field is always added, so the list has at least one
            // entry.
            var fields = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int ci = 0; ci < line.Length; ci++)
            {
                char ch = line[ci];
                if (ch == '"') { inQuotes = !inQuotes; }
                else if (ch == ',' && !inQuotes) { fields.Add(current.ToString()); current.Clear(); }
                else { current.Append(ch); }
            }
            fields.Add(current.ToString());
            return fields;
        }

        private async void LoadPlnFromContent(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                Snackbar.Add("PLN content is empty.", Severity.Warning);
                return;
            }

            try
            {
                // Route phases are applied to the parsed placemarks before the empty check below.
                var placemarks = await UtilsSvc.ProcessXmlFile(filePathG, xmlContent, Http);
                brilaRen.Shared.RoutePhases.Apply(xmlContent, placemarks);

                if (placemarks.Count == 0)
                {
                    Snackbar.Add("No waypoints found in PLN.", Severity.Warning);
                    return;
                }

                // If parsing the route string throws, the error is only logged and
                // _geoRefLocalities keeps its previous value, which RunwaysOfRoute then reads
                // below.
                try { _geoRefLocalities = brilaRen.Shared.RouteString.FromPln(xmlContent); StateHasChanged(); }
                catch (Exception ex) { Console.WriteLine("[PLN route] " + ex.Message); }

                putdistances(false, placemarks);
                await ResetVfrEditingStateAsync();

                // Check filename (not XML content).
                bool isVfrRide = filePathG.Contains("ride", StringComparison.OrdinalIgnoreCase);
                Snackbar.Add($"Loaded PLN with {placemarks.Count} waypoints.", Severity.Success);

                // Departure and arrival runways as named by the route string.
                var (plnDepRwy, plnArrRwy) = RunwaysOfRoute(_geoRefLocalities);

                if (isVfrRide)
                {
                    // Pre-populate edit mode + naming controls.
                    await ActivateVfrEditingFromLoadedPlanAsync(placemarks);
                }
                else
                {
                    // Non-VFR plans drawn directly from the PLN route.
                    (double Lat, double Lon)? threshold = plnArrRwy.Length > 0
                        ? await RunwayThresholdAsync(placemarks[^1].Name, plnArrRwy)
                        : null;
                    await DrawFlightPath(placemarks, threshold is { } t ? new Location(t.Lat, t.Lon, 0) : null);
                }

                // putdistances has reversed the list and then reversed it back, so index 0 is
                // again the departure and ^1 the arrival.
                await RotateAirportIconAsync(placemarks[0].Name, plnDepRwy);
                await RotateAirportIconAsync(placemarks[^1].Name, plnArrRwy);

                await FitMapToPlnWaypointsAsync(placemarks);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to parse PLN: " + ex.Message, Severity.Error);
            }
        }

        private async Task ActivateVfrEditingFromLoadedPlanAsync(List<PlaceMark> placemarks)
        {
            // The first point by order becomes the departure, the last the
            // arrival; every point in between is a waypoint.
            if (placemarks.Count < 2) return;

            // The Count check above keeps the Take count from going below zero, and a two-point
            // plan has no middle waypoints.
            var ordered = placemarks.OrderBy(pm => pm.ordem).ToList();
            var dep = ordered.First();
            var arr = ordered.Last();
            dep.tipo = "dep";
            arr.tipo = "arr";
            int maxWpIndex = 0;
            foreach (var wp in ordered.Skip(1).Take(ordered.Count - 2))
            {
                // Terrain checkpoints are remembered as fixed-altitude points.
                if (IsTerrainCheckpointName(wp.Name)) _vfrFixedAltitudePoints.Add(wp);
                wp.tipo = "wp";
                // The counter is set one past the highest WPn number so new waypoints do not reuse
                // an existing name. Example: WP3 and WP12 give 13, and a plan with no WPn names
                // gives 1.
                var m = Regex.Match(wp.Name ?? "", @"^WP(\d+)$", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int wpIdx))
                    maxWpIndex = Math.Max(maxWpIndex, wpIdx);
            }

            _departurePlaceMark   = dep;
            _arrivalPlaceMark     = arr;
            _vfrPlanCompleted     = true;
            _vfrEditEnabled       = true;
            _loadedRideBaseName   = Path.GetFileNameWithoutExtension(filePathG);
            _vfrWaypointCounter   = maxWpIndex + 1;
            _vfrSelectedSegmentIndex = -1;
            // The VFR rule is written both to this page's field and to the shared FlightPlanState.
            flightRules           = "vfr";
            FlightPlanState.FlightRules = "vfr";

            await RenderVfrPlanAsync();
        }

        private void putdistances(bool edit, List<PlaceMark> placemarks)
        {
            double totalDist = 0;
            double actualDist = 0;
            // The list is reversed in place so the loop walks from the arrival end, and it is
            // reversed back after the loop. The first and last points never change, and a list of
            // two or fewer points passes through untouched.
            placemarks.Reverse();
            int z = 0;
            try
            {
                for (int i = 1; i < placemarks.Count - 1; i++)
                {
                    if (placemarks[i].Altitude == 0) z++;
                    var dist = UtilsSvc.Haversine(placemarks[i - 1].Latitude, placemarks[i-1].Longitude, placemarks[i].Latitude, placemarks[i].Longitude);
                    placemarks[i].distance = Math.Round(dist);
                    actualDist = placemarks[i].distance - placemarks[i + 1].distance;
                    totalDist += actualDist;
                    // Adds a 3° slope over the leg length to the previous point's altitude.
                    // The leg length is in metres (Utils.Haversine), so 3.28084 turns it into
                    // feet. Example: a 10 nm leg, 18520 m, gives 18520 × 3.28084 × tan 3° ≈ 3184 ft.
                    double altitude = CalculateRequiredAltitude(actualDist, Convert.ToDouble(placemarks[(i-1)].Altitude));
                    int intAltitude = (int)Math.Round(altitude);

                    if (intAltitude <= 45000)
                    {
                        // A point's altitude is lowered to the profile value when the profile is
                        // lower, or set when the point has no altitude. Profile values above 45000
                        // are ignored.
                        if (altitude < placemarks[i].Altitude || placemarks[i].Altitude == 0)
                            placemarks[i].Altitude = intAltitude;
                    }
                }
            }
            catch (Exception)
            {

            }
            // This second reverse runs even when the loop throws, so the caller always gets its
            // list back in the original order.
            placemarks.Reverse();
            PlaceMarkState.SetPlaceMarks(placemarks);
        }
        public static double CalculateRequiredAltitude(double distance, double altitudePreviousWaypoint, double descentAngle = 3.0)
        {
            // The distance is treated as metres and converted to feet, then the rise is distance
            // in feet × tan(angle). Example: 1000 gives 3280.84 × 0.0524, which is about 171.9 ft
            // added to the previous altitude.
            double distanceFeet = distance * 3.28084;
            double altitudeFeet = Math.Tan(descentAngle * (Math.PI / 180)) * distanceFeet;
            return altitudePreviousWaypoint + altitudeFeet;
        }

        // The runways the route string names at its ends ("LPPT/03 ... LEMD/32L"); "" where none.
        private static (string Dep, string Arr) RunwaysOfRoute(string route)
        {
            // A null separator array splits on whitespace. Rwy takes the text after the first
            // slash, so "LEMD/32L" gives "32L" and "LPPT" gives "". A one-token route yields the
            // same runway for both ends, and a null or blank route yields ("", "").
            var t = (route ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            static string Rwy(string token) => token.Split('/', 2) is { Length: 2 } p ? p[1] : "";
            return t.Length == 0 ? ("", "") : (Rwy(t[0]), Rwy(t[^1]));
        }

        // Zoom/pan the map to show every point of a loaded plan.
        private async Task FitMapToPlnWaypointsAsync(List<PlaceMark> placemarks)
        {
            if (placemarks.Count == 0) return;
            // The box runs from the minimum to the maximum latitude and longitude of the points,
            // with 80 passed as the padding. The bool result is not used.
            await JS.InvokeAsync<bool>("fitMapToBounds", placemarks.Min(p => p.Latitude), placemarks.Min(p => p.Longitude),
                placemarks.Max(p => p.Latitude), placemarks.Max(p => p.Longitude), 80);
        }

        // Writes the plan on the map as a simulator PLN - fixes the simulator knows with their type
        // and region, the rest as User points, the route string in its comment - and hands it to
        // the server as the newest PLN (api/Utility/latest-pln), which "load the newest PLN" reads
        // back. A VFR plan is saved as a ride.
        private async Task SaveSimbriefFlightPlan(bool vfr = false)
        {
            // Ordering by ordem makes index i here the same index that ResolvePlnFixesAsync uses
            // as its dictionary key, because it receives this same list. With fewer than two
            // points nothing is saved and no error is raised.
            var wps = PlaceMarkState.PlaceMarks.OrderBy(p => p.ordem).ToList();
            if (wps.Count < 2) return;
            string dep = (wps[0].Name ?? "").Trim(), arr = (wps[^1].Name ?? "").Trim();
            var known = await ResolvePlnFixesAsync(wps, dep, arr);
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<SimBase.Document Type=\"AceXML\" version=\"1,0\">");
            sb.AppendLine("    <FlightPlan.FlightPlan>");
            // The comment line is written only when ToComment returns a value for the current
            // route string.
            if (brilaRen.Shared.RouteString.ToComment(_geoRefLocalities) is { } comment) sb.AppendLine("        " + comment);
            sb.AppendLine($"        <Title>{EscapeXml(dep)} to {EscapeXml(arr)}</Title>");
            sb.AppendLine($"        <FPType>{(vfr ? "VFR" : "IFR")}</FPType>");
            sb.AppendLine($"        <DepartureID>{EscapeXml(dep)}</DepartureID>");
            sb.AppendLine($"        <DestinationID>{EscapeXml(arr)}</DestinationID>");
            for (int i = 0; i < wps.Count; i++)
                sb.Append(known.TryGetValue(i, out var fx) ? BuildKnownWaypointXml(wps[i], fx) : BuildUserWaypointXml((wps[i].Name ?? "").Trim(), wps[i]));
            sb.AppendLine("    </FlightPlan.FlightPlan>");
            sb.AppendLine("</SimBase.Document>");
            // A VFR save reuses the loaded ride's base name, or else uses departure, arrival and
            // "_ride". An IFR save is named from departure and arrival alone, for example
            // "LPPTLEMD.pln".
            string name = (vfr ? _loadedRideBaseName ?? $"{dep}{arr}_ride" : $"{dep}{arr}") + ".pln";
            var resp = await Http.PostAsJsonAsync("api/Utility/latest-pln", new LatestPlnDto { Filename = name, Content = sb.ToString() });
            // A failed post throws to the caller, unlike the loaders, which report through
            // Snackbar. filePathG is updated only after a successful save.
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"{name} not saved ({(int)resp.StatusCode})");
            filePathG = name;
            Console.WriteLine($"[FlightPlans] saved {name}: {wps.Count} points, {known.Count} known to the simulator");
        }
    }
}
