/*
 * Fetches an instrument-approach route from the IAP API as comma-separated rows of ident,
 * latitude, longitude, an optional fourth numeric field and an optional fifth ICAO field, and
 * turns them into waypoints. GetApproachEntryAsync returns the first row with a usable position,
 * and GetApproachFixesAsync returns the approach's fixes in order, ending at the first runway fix.
 * Both methods build the same URL and use the same row filters. Connect works separately on a
 * generated route: it splices the given start and end waypoints onto its ends and adds the
 * great-circle length of each added leg to the total.
 */
using System.Net.Http.Json;

namespace brilaRen.Shared;

public static class RouteGenEndpoints
{
    /// <summary>
    /// JSON body of both IAP endpoints; each entry in Data is one fix row.
    /// </summary>
    private sealed class ApproachRoute
    {
        public List<string> Data { get; set; } = new();
    }

    /// <summary>
    /// First fix of the IAP route — procedure plus an optional enroute transition — that holds a usable position.
    /// Rows that do not parse, non-finite, 0,0, or outside the map are skipped.
    /// </summary>
    public static async Task<RouteWaypoint?> GetApproachEntryAsync(
        HttpClient http, string? airport, string? procedure, string? transition)
    {
        if (string.IsNullOrWhiteSpace(airport) || string.IsNullOrWhiteSpace(procedure)) return null;
        string iap = Uri.EscapeDataString(airport) + "/" + Uri.EscapeDataString(procedure);
        // With no transition the route-ext endpoint takes only airport and procedure; otherwise
        // the transition becomes a third path segment. Each segment is escaped so a '/' inside a
        // name cannot split the path.
        string url = string.IsNullOrWhiteSpace(transition)
            ? "api/IAP/route-ext/" + iap
            : "api/IAP/route/" + iap + "/" + Uri.EscapeDataString(transition);
        var res = await http.GetFromJsonAsync<ApproachRoute>(url);
        // A null body is treated as an empty list, so the method falls through to return null.
        foreach (var line in res?.Data ?? new List<string>())
        {
            string[] parts = line.Split(',');
            if (parts.Length < 3) continue;
            if (string.IsNullOrWhiteSpace(parts[0])) continue;
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double lat)) continue;
            if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double lon)) continue;
            if (!double.IsFinite(lat) || !double.IsFinite(lon)) continue;
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
            // An exact 0,0 is treated as a missing position, not as a real fix.
            if (lat == 0 && lon == 0) continue;
            return new RouteWaypoint
            {
                Ident = parts[0].Trim(), Lat = lat, Lon = lon,
                Icao = parts.Length > 4 ? parts[4].Trim() : ""
            };
        }
        return null;
    }

    public static async Task<List<(string Name, double Lat, double Lon, double Mda)>> GetApproachFixesAsync(HttpClient http, string? airport, string? procedure, string? transition)
    {
        var fixes = new List<(string Name, double Lat, double Lon, double Mda)>();
        if (string.IsNullOrWhiteSpace(airport) || string.IsNullOrWhiteSpace(procedure)) return fixes;
        string iap = Uri.EscapeDataString(airport) + "/" + Uri.EscapeDataString(procedure);
        string url = string.IsNullOrWhiteSpace(transition)
            ? "api/IAP/route-ext/" + iap
            : "api/IAP/route/" + iap + "/" + Uri.EscapeDataString(transition);
        var res = await http.GetFromJsonAsync<ApproachRoute>(url);
        foreach (var line in res?.Data ?? new List<string>())
        {
            string[] parts = line.Split(',');
            if (parts.Length < 3) continue;
            if (string.IsNullOrWhiteSpace(parts[0])) continue;
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double lat)) continue;
            if (!double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double lon)) continue;
            if (!double.IsFinite(lat) || !double.IsFinite(lon)) continue;
            if (lat == 0 && lon == 0) continue;
            // The fourth field counts only if it parses and is positive; otherwise 0 is stored.
            double mda = parts.Length > 3 && double.TryParse(parts[3],
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                out double m) && m > 0 ? m : 0;
            string name = parts[0].Trim();
            // A TF leg shares its fix with the next one — IFCH/TF RW35 and TF RW35/RW35 both list RW35 twice — which
            // made the route look as though it crossed the fix twice. And the runway ends the approach, so a leg that
            // overflew it must not carry on past it.
            if (fixes.Count > 0 && string.Equals(fixes[^1].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            fixes.Add((name, lat, lon, mda));
            // The first fix whose name starts with RW ends the list. For example, rows A, RW35,
            // RW35, B give A, RW35: the repeated RW35 is dropped and B is never read.
            if (name.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) break;
        }
        return fixes;
    }

    /// <summary>
    /// Mutates route and end in place, and returns without change unless the status is ok and there
    /// is at least one waypoint. With a one-waypoint route, that waypoint is still the last one
    /// after start is inserted, so it is checked against end as well.
    /// </summary>
    public static void Connect(RouteGenResponse route, RouteWaypoint start, RouteWaypoint end)
    {
        if (route.Status != "ok" || route.Waypoints.Count == 0) return;

        var first = route.Waypoints[0];
        if (!SameFix(first, start))
        {
            route.TotalDistanceNm += DistanceNm(start, first);
            // The new leg from start does not follow an airway, so the former first fix loses its
            // airway label.
            first.Airway = "";
            route.Waypoints.Insert(0, start);
        }

        var last = route.Waypoints[^1];
        if (!SameFix(last, end))
        {
            route.TotalDistanceNm += DistanceNm(last, end);
            end.Airway = "";
            route.Waypoints.Add(end);
        }
    }

    /// <summary>
    /// Needs a case-insensitive ident match and both coordinates within 1e-5 degrees; the same
    /// ident at a different position counts as a different fix.
    /// </summary>
    private static bool SameFix(RouteWaypoint a, RouteWaypoint b) =>
        string.Equals(a.Ident, b.Ident, StringComparison.OrdinalIgnoreCase)
        && Math.Abs(a.Lat - b.Lat) < 1e-5 && Math.Abs(a.Lon - b.Lon) < 1e-5;

    private static double DistanceNm(RouteWaypoint a, RouteWaypoint b)
    {
        const double D = Math.PI / 180;
        double dLat = (b.Lat - a.Lat) * D, dLon = (b.Lon - a.Lon) * D;
        double h = Math.Pow(Math.Sin(dLat / 2), 2)
                 + Math.Cos(a.Lat * D) * Math.Cos(b.Lat * D) * Math.Pow(Math.Sin(dLon / 2), 2);
        // Haversine formula with 6880.13 as twice an earth radius of 3440.065 nm. For one degree
        // of latitude, h ≈ 7.6e-5 and the result is about 60.04 nm. The clamp keeps rounding error
        // from pushing h outside Asin's domain.
        return 6880.13 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
    }
}
