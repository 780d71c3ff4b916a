using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services
{
    /// <summary>
    /// Builds SymbolMarker lists for approach waypoints and route waypoints
    /// from the backend waypoint-roles endpoint and the shared
    /// WaypointStyleResolver. Markers carry plain shape/color strings.
    /// </summary>
    public static class ApproachSymbolBuilder
    {
        /// <summary>
        /// Lower-case property names match the JSON fields of the waypoint-roles response as they
        /// arrive.
        /// </summary>
        private sealed class RoleDto
        {
            public string ident { get; set; } = "";
            public double lat { get; set; }
            public double lon { get; set; }
            public string pathAndTermination { get; set; } = "";
            public string wdc1 { get; set; } = "";
            public string wdc2 { get; set; } = "";
            public string wdc3 { get; set; } = "";
            public string wdc4 { get; set; } = "";
            public double altitude { get; set; }
        }
        private sealed class RolesResponse
        {
            public List<RoleDto> data { get; set; } = new();
        }

        /// <summary>
        /// Builds a styled marker for one route placemark. Returns <c>null</c>
        /// when the point has no name or coordinates, or when its kind
        /// (terrain, dep, arr, airport, arc_transition) gets no waypoint marker.
        /// </summary>
        public static SymbolMarker? ForRouteWaypoint(PlaceMark pm)
        {
            if (pm == null || string.IsNullOrWhiteSpace(pm.Name)
                || !double.IsFinite(pm.Latitude) || !double.IsFinite(pm.Longitude)) return null;
            var kind = (pm.tipo ?? "").ToLowerInvariant();
            if (kind == "terrain" || kind == "dep" || kind == "arr" || kind == "airport" || kind == "arc_transition")
                return null;

            var name = pm.Name.Trim();
            var runway = name.StartsWith("RW", StringComparison.OrdinalIgnoreCase);
            // A navaid is either tagged as one or carries a 2-3 letter ident.
            var navaid = !runway
                && (kind == "navaid" || (name.Length >= 2 && name.Length <= 3 && name.All(char.IsLetter)));
            var wp = new ApproachWaypoint
            {
                Name = name, Latitude = pm.Latitude, Longitude = pm.Longitude, Altitude = pm.Altitude,
                FixTypeChar = runway ? 'G' : navaid ? 'V' : 'E',
                IsMissedApproach = pm.IsMissedApproach,
            };
            var style = WaypointStyleResolver.GetStyle(wp);
            var role = runway ? "Runway" : pm.IsMissedApproach ? "Missed approach" : navaid ? "Navaid" : "Fix";
            return new SymbolMarker(wp.Latitude, wp.Longitude, style.Shape.ToString(), style.ColorHex,
                style.MarkerSize, "", role + " " + name, name);
        }

        /// <summary>
        /// A null, empty or space-led column counts as blank and yields a space, which Pos later
        /// turns into '\0'.
        /// </summary>
        private static char First(string s) => !string.IsNullOrEmpty(s) && s[0] != ' ' ? s[0] : ' ';

        /// <summary>
        /// Turns one backend role row into an approach waypoint. The four
        /// procedure codes are read at their own index; a blank position
        /// becomes '\0'.
        /// </summary>
        private static ApproachWaypoint ToWaypoint(RoleDto r)
        {
            // A position past the end or holding a space becomes '\0', so a short code string
            // never throws.
            static char Pos(string c, int i) => i >= c.Length || c[i] == ' ' ? '\0' : c[i];
            // When only wdc1 is set and holds more than one char, it carries
            // all four codes; otherwise each column contributes its first char.
            string c = (r.wdc2 + r.wdc3 + r.wdc4).Trim().Length == 0 && (r.wdc1 ?? "").Length > 1
                ? (r.wdc1 ?? "").PadRight(4)
                : $"{First(r.wdc1)}{First(r.wdc2)}{First(r.wdc3)}{First(r.wdc4)}";
            return new ApproachWaypoint
            {
                Name = r.ident, Latitude = r.lat, Longitude = r.lon, Altitude = (int)Math.Round(r.altitude),
                PathAndTermination = r.pathAndTermination,
                FixTypeChar = Pos(c, 0), FlyOverChar = Pos(c, 1), SpecialFuncChar = Pos(c, 2), ApprFuncChar = Pos(c, 3),
            };
        }

        /// <summary>
        /// Canonical role token for an approach waypoint.
        /// </summary>
        private static string RoleName(ApproachWaypoint wp)
        {
            // The runway check comes first, so a runway fix flagged as FAF or MAPt is still named
            // Runway.
            if (wp.FixTypeChar == 'G' || wp.Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
                return"Runway";
            if (wp.IsFAF) return "FAF";
            if (wp.IsMAPt) return "MAPt";
            if (wp.IsIAF) return "IAF";
            if (wp.IsIF) return "IF";
            // Only fixes with none of the main roles fall through to Stepdown or to the empty
            // token.
            if (wp.SpecialFuncChar == 'S') return "Stepdown";
            return "";
        }

        /// <summary>
        /// Merges the route placemarks with <see cref="BuildAsync"/>'s approach
        /// roles into one marker list. Dedupe by fix name (case-insensitive);
        /// the approach marker wins.
        /// </summary>
        public static async Task<List<SymbolMarker>> BuildRouteAsync(
            HttpClient http, IEnumerable<PlaceMark> placemarks, string arrivalIcao, string approachProc,
            string approachTransition, bool withLabels)
        {
            var byName = new Dictionary<string, SymbolMarker>(StringComparer.OrdinalIgnoreCase);
            var order = new List<SymbolMarker>();
            foreach (var m in placemarks ?? Enumerable.Empty<PlaceMark>())
            {
                var marker = ForRouteWaypoint(m);
                // The first route placemark of a name wins; later duplicates are dropped without
                // replacing it.
                if (marker != null && byName.TryAdd(marker.Name, marker))
                    order.Add(marker);
            }

            List<SymbolMarker> approach = new();
            // A failed roles call still returns the route markers, with no approach markers added.
            try
            {
                var apx = await BuildAsync(http, arrivalIcao, approachProc, approachTransition, withLabels);
                approach = apx;
            }
            catch (Exception x) { Console.WriteLine($"[RouteSymbols] approach roles not read: {x.Message}"); }

            // An approach marker with the same fix name as a route one replaces it.
            return order.Where(m => !approach.Any(a => string.Equals(a.Name, m.Name, StringComparison.OrdinalIgnoreCase)))
                .Concat(approach).ToList();
        }

        /// <summary>
        /// Builds the approach's marker list from the backend waypoint roles,
        /// styled by <c>WaypointStyleResolver</c>.
        /// </summary>
        public static async Task<List<SymbolMarker>> BuildAsync(
            HttpClient http, string icao, string proc, string transition, bool withLabels)
        {
            var markers = new List<SymbolMarker>();
            if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(proc))
                return markers;
            var response = await http.GetFromJsonAsync<RolesResponse>(
                $"api/IAP/waypoint-roles/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}?transition={Uri.EscapeDataString(transition ?? "")}");
            var roles = response?.data;
            if (roles == null || roles.Count == 0) return markers;

            var built = new List<(ApproachWaypoint Wp, WaypointMarkerStyle Style)>();
            foreach (var r in roles)
            {
                var wp = ToWaypoint(r);
                var style = WaypointStyleResolver.GetStyle(wp);
                // Names are compared case-sensitively here, unlike the route merge, which ignores
                // case.
                var existingIdx = built.FindIndex(x => x.Wp.Name == wp.Name);
                if (existingIdx >= 0)
                {
                    // One marker per name: a white placeholder yields to any
                    // colored style seen later.
                    if (built[existingIdx].Style.ColorHex == "#FFFFFF" && style.ColorHex != "#FFFFFF")
                        built[existingIdx] = (wp, style);
                }
                else built.Add((wp, style));
                // Stop at the runway; the runway itself is plotted.
                if (wp.FixTypeChar == 'G' || wp.Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) break;
            }
            foreach (var (wp, style) in built)
                markers.Add(new SymbolMarker(wp.Latitude, wp.Longitude,
                    style.Shape.ToString(), style.ColorHex, style.MarkerSize,
                    withLabels ? style.LabelText : "", (RoleName(wp) + " " + wp.Name).Trim(), wp.Name));
            return markers;
        }

        /// <summary>
        /// The approach's FAF -> runway threshold leg from the backend roles.
        /// Null when the procedure is not of an I/L/B/X kind, or when no FAF
        /// or no runway follows.
        /// </summary>
        public static async Task<FinalGeometry?> GetFinalAsync(
            HttpClient http, string icao, string proc, string transition)
        {
            if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(proc)) return null;
            // The procedure's first letter picks the approach kind; other kinds get no final
            // segment.
            if (proc.Trim().Length == 0 || !"ILBX".Contains(char.ToUpperInvariant(proc.Trim()[0]))) return null;
            var roles = ((await http.GetFromJsonAsync<RolesResponse>(
                $"api/IAP/waypoint-roles/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}?transition={Uri.EscapeDataString(transition ?? "")}"))?.data
                ?? new List<RoleDto>()).Select(ToWaypoint).ToList();
            var faf = roles.FindIndex(w => w.IsFAF);
            if (faf < 0) return null;
            // Only a runway after the FAF counts, so a runway listed earlier is ignored.
            var rwy = roles.FindIndex(faf + 1, w => w.FixTypeChar == 'G' || w.Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase));
            if (rwy < 0) return null;
            double nm = 0;
            // The distance sums each leg from the FAF to the runway, so a stepdown in between
            // lengthens it beyond the straight line.
            for (int i = faf + 1; i <= rwy; i++)
                nm += HaversineNm(roles[i - 1].Latitude, roles[i - 1].Longitude, roles[i].Latitude, roles[i].Longitude);
            return new FinalGeometry(
                roles[faf].Name, roles[faf].Latitude, roles[faf].Longitude,
                roles[rwy].Name, roles[rwy].Latitude, roles[rwy].Longitude,
                nm);
        }

        public sealed record FinalGeometry(
            string Faf, double FafLat, double FafLon,
            string Runway, double ThrLat, double ThrLon,
            double FafToThrNm);

        public static double HaversineNm(double lat1, double lon1, double lat2, double lon2)
        {
            // Mean Earth radius in metres; the result is divided by 1852 m per nautical mile.
            const double R = 6_371_000, D = Math.PI / 180.0;
            var dLat = (lat2 - lat1) * D; var dLon = (lon2 - lon1) * D;
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                  + Math.Cos(lat1 * D) * Math.Cos(lat2 * D) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Example: one degree of latitude is about 111,195 m, or about 60.04 NM.
            return R * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)) / 1852.0;
        }

        /// <summary>
        /// The procedure's own legs in flight order, from the same backend
        /// roles call as BuildAsync/GetFinalAsync.
        /// </summary>
        public static async Task<List<brilaRen.Shared.ProcedureLegs.Leg>> BuildLegsAsync(
            HttpClient http, string icao, string proc, string transition)
        {
            var legs = new List<brilaRen.Shared.ProcedureLegs.Leg>();
            if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(proc)) return legs;
            var response = await http.GetFromJsonAsync<RolesResponse>(
                $"api/IAP/waypoint-roles/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(proc)}?transition={Uri.EscapeDataString(transition ?? "")}");
            var pastRunway = false;
            foreach (var r in response?.data ?? new List<RoleDto>())
            {
                var wp = ToWaypoint(r);
                var path = (r.pathAndTermination ?? "").Trim().ToUpperInvariant();
                var role = RoleName(wp);

                // The same fix arriving again with an IF or the same termination
                // is not a new leg; it only fills in a role the first one lacked.
                if (legs.Count > 0
                    && string.Equals(legs[^1].Fix, wp.Name, StringComparison.OrdinalIgnoreCase)
                    && (path == "IF" || path == legs[^1].PathTerminator))
                {
                    // A role already set on the leg is never overwritten by a later row.
                    if (legs[^1].Role.Length == 0 && role.Length > 0)
                        legs[^1] = legs[^1] with { Role = role };
                }
                else
                {
                    // Every leg after the first runway point is flagged as past the runway.
                    legs.Add(new brilaRen.Shared.ProcedureLegs.Leg(
                        wp.Name, path, wp.Altitude, role, pastRunway, 0, 0, false, false, 0, 0, "", false));
                    // The flag is set after the runway leg is added, so the runway leg itself is
                    // not past the runway.
                    if (role == "Runway") pastRunway = true;
                }
            }
            return legs;
        }
    }
}
