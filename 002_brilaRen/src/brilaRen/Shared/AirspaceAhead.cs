namespace brilaRen.Shared;

/// <summary>
/// Pure check of what lies ahead against VFR airspace, used on the device and in
/// the briefing. No device state: hand it an airspace lookup by position and it
/// does the rest.
/// </summary>
public static class AirspaceAhead
{
    public sealed record Hit(VfrAltitudeAdvisor.Airspace Area, int EtaSec, double DistanceNm, double AltitudeThenFt, string AfterWp = "");

    public sealed record PathPoint(double Lat, double Lon, string Name, double AltitudeFt);

    public sealed record Result(
        List<VfrAltitudeAdvisor.Airspace> Inside,
        Hit? Ahead,
        List<VfrAltitudeAdvisor.Airspace> ShelvesAbove);

    /// <summary>Inside this many degrees of the plan's next leg, the plan leads.</summary>
    public const double FollowPlanMaxDeg = 30.0;
    /// <summary>Within this distance and this angle, still close enough to follow the plan wide.</summary>
    public const double FollowPlanNearNm = 2.0;
    public const double FollowPlanNearMaxDeg = 90.0;

    /// <summary>The altitude lies between the floor (or the surface) and the ceiling.</summary>
    public static bool VerticallyIn(VfrAltitudeAdvisor.Airspace a, double altFt) =>
        (a.LowerIsSurface || altFt >= a.LowerFt) && altFt <= a.UpperFt;

    /// <summary>
    /// Unlike the whole-airspace match in Check, this key includes the sector, so each sector is
    /// told apart.
    /// </summary>
    public static string Key(VfrAltitudeAdvisor.Airspace a) => $"{a.Class}|{a.Name}|{a.Sector}";

    /// <summary>
    /// Class B ranks first, then C, then D, then everything else. When several airspaces overlap,
    /// the most restrictive is listed first.
    /// </summary>
    static int Rank(string cls) => cls switch
    {
        "B" => 0,
        "C" => 1,
        "D" => 2,
        _ => 3,
    };

    /// <summary>Flying the filed route: the next leg is roughly ahead (or we are parked on it).</summary>
    public static bool FlyingThePlan(double lat, double lon, double trackDeg, PathPoint next)
    {
        // AngleDiff is in 0..180, so a fix behind us (about 180) never counts as being on the
        // plan.
        var toNext = AngleDiff(BearingDeg(lat, lon, next.Lat, next.Lon), trackDeg);
        return toNext <= FollowPlanMaxDeg
            || (toNext <= FollowPlanNearMaxDeg && DistNm(lat, lon, next.Lat, next.Lon) <= FollowPlanNearNm);
    }

    /// <summary>
    /// Airspace we are in, the first new airspace ahead within the horizon, and the
    /// Class B/C shelves overhead.
    /// </summary>
    /// <param name="path">
    /// Rest-of-plan waypoints, in order, with the altitude flown on the leg to each.
    /// While the pilot is flying it (nose within 30°, or within 2 nm and 90°),
    /// position and altitude-then both follow it; otherwise the straight-track model.
    /// </param>
    public static Result Check(double lat, double lon, double altFt, double trackDeg, double gsKt, double vsFpm,
        Func<double, double, IReadOnlyList<VfrAltitudeAdvisor.Airspace>> at, int horizonSec = 180, int stepSec = 10,
        IReadOnlyList<PathPoint>? path = null)
    {
        var raw = at(lat, lon);
        var inside = raw
            .Where(a => VerticallyIn(a, altFt))
            .OrderBy(a => Rank(a.Class))
            .ToList();
        // Keyed on class and name only, not sector, so another sector of an airspace we are
        // already in is not reported as a new one ahead.
        var insideWhole = inside.Select(a => a.Class + "|" + a.Name).ToHashSet();

        // Class B/C shelves whose floor is above us.
        var shelvesAbove = raw
            .Where(a => (a.Class == "B" || a.Class == "C") && !a.LowerIsSurface && altFt < a.LowerFt)
            .OrderBy(a => a.LowerFt)
            .ToList();

        Hit? ahead = null;
        // Below 30 kt (taxiing or stopped) no lookahead is done, and Ahead stays null.
        if (gsKt >= 30.0)
        {
            // Vertical speeds under 200 fpm either way count as level, so small altitude wobbles
            // do not project a climb or descent over the whole horizon.
            var vsUsed = Math.Abs(vsFpm) >= 200 ? vsFpm : 0.0;
            // Follow the plan only while we are on IT (nose within 30°, or ≤ 2 nm
            // off) — a plan drawn across the country must not bend every needle.
            var followPlan = path is { Count: > 0 } && FlyingThePlan(lat, lon, trackDeg, path![0]);
            // The loop stops at the first step with a hit, so Ahead is the earliest new airspace.
            // A hit between two steps can be missed if the airspace is thinner than one step's
            // distance.
            for (var t = stepSec; t <= horizonSec && ahead is null; t += stepSec)
            {
                // At 120 kt and t = 30 s, this gives 120 × 30 / 3600 = 1 nm.
                var dNm = gsKt * t / 3600.0;
                // The plan, where there is one and we are flying it: position and
                // altitude follow it. The distance covered is the same either way.
                double lat2, lon2;
                // Zero means no plan altitude, so the caps below never apply on the straight-track
                // model.
                double planTargetFt = 0;
                string afterWp = "";
                if (followPlan)
                    (lat2, lon2, planTargetFt, afterWp) = AlongPath(lat, lon, path!, dNm);
                else
                    (lat2, lon2) = Destination(lat, lon, trackDeg, dNm);

                // At 3000 ft climbing 500 fpm, t = 60 s gives 3500 ft.
                var altThen = altFt + vsUsed * t / 60.0;
                // Following the plan: climb or descend at the current rate, but
                // stop at the plan's altitude for the leg.
                if (planTargetFt > 0 && vsUsed > 0 && altFt < planTargetFt) altThen = Math.Min(altThen, planTargetFt);
                if (planTargetFt > 0 && vsUsed < 0 && altFt > planTargetFt) altThen = Math.Max(altThen, planTargetFt);
                // Vertically filtered (not merely ranked) — a higher delegated
                // shelf overhead does not shadow the lower one being descended to.
                var hit = at(lat2, lon2)
                    .Where(a => VerticallyIn(a, altThen) && !insideWhole.Contains(a.Class + "|" + a.Name))
                    .OrderBy(a => Rank(a.Class))
                    .FirstOrDefault();
                if (hit is not null) ahead = new Hit(hit, t, dNm, altThen, afterWp);
            }
        }
        return new Result(inside, ahead, shelvesAbove);
    }


    /// <summary>"New York Class B, surface to 10000 feet" — name, class, sector and
    /// vertical limits, spelled for reading or speaking.</summary>
    public static string Spoken(VfrAltitudeAdvisor.Airspace a)
    {
        var ti = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
        // Class at the END, so a sighted reader shelves it by the name they know.
        var name = a.Name.Replace(" CLASS " + a.Class, "", StringComparison.OrdinalIgnoreCase).Replace(",", "").Trim();
        name = ti.ToTitleCase(name.ToLowerInvariant());
        var sector = string.IsNullOrWhiteSpace(a.Sector) ? "" : " " + ti.ToTitleCase(a.Sector.Trim().ToLowerInvariant());
        // The floor is printed as a bare number, so it reads "1200 to 4000 feet".
        var floor = a.LowerIsSurface ? "surface" : $"{a.LowerFt}";
        return $"{name} Class {a.Class}{sector}, {floor} to {a.UpperFt} feet";
    }

    /// <summary>
    /// What an airspace ahead asks of the pilot: Class B a clearance, Class C radio
    /// contact with approach, Class D a word with the tower first. Empty for all
    /// other classes.
    /// </summary>
    public static string Rule(string cls) => cls switch
    {
        "B" => "You need an ATC clearance",
        "C" => "Two-way radio contact with approach is required",
        "D" => "Talk to the tower first",
        _ => "",
    };


    /// <summary>
    /// The point dNm along the remaining route, walking the legs in order. Past the
    /// plan's end, the last leg is extended. Returns the point, the altitude of the
    /// leg it lies on, and the last fix passed.
    /// </summary>
    static (double Lat, double Lon, double TargetFt, string AfterWp) AlongPath(double lat, double lon,
        IReadOnlyList<PathPoint> path, double dNm)
    {
        var (prevLat, prevLon) = (lat, lon);
        var remaining = dNm;
        var afterWp = "";
        for (var i = 0; i < path.Count; i++)
        {
            var legNm = DistNm(prevLat, prevLon, path[i].Lat, path[i].Lon);
            // A point that falls exactly on a fix stays on the leg ending there, taking that leg's
            // altitude. AfterWp still names the previous fix.
            if (remaining <= legNm)
            {
                var b = BearingDeg(prevLat, prevLon, path[i].Lat, path[i].Lon);
                var (la, lo) = Destination(prevLat, prevLon, b, remaining);
                return (la, lo, path[i].AltitudeFt, afterWp);
            }
            remaining -= legNm;
            // AfterWp becomes the fix just passed. It stays empty while the point is still on the
            // first leg.
            afterWp = path[i].Name;
            (prevLat, prevLon) = (path[i].Lat, path[i].Lon);
        }
        // Past the end: extend the LAST leg (or, with a single fix, the bearing
        // from here to it).
        var last = path[^1];
        // With one fix, the extension uses the bearing from the aircraft to that fix, so the point
        // keeps going straight past it.
        var extBearing = path.Count >= 2
            ? BearingDeg(path[^2].Lat, path[^2].Lon, last.Lat, last.Lon)
            : BearingDeg(lat, lon, last.Lat, last.Lon);
        var (eLat, eLon) = Destination(last.Lat, last.Lon, extBearing, remaining);
        return (eLat, eLon, last.AltitudeFt, afterWp);
    }

    /// <summary>
    /// The result is the smallest angle between two headings, in the range 0..180. For 350° and
    /// 10°, it gives 20.
    /// </summary>
    static double AngleDiff(double a, double b) { var d = Math.Abs(((a - b) % 360 + 360) % 360); return d > 180 ? 360 - d : d; }
    static double DistNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180.0;
        var dLon = (lon2 - lon1) * Math.PI / 180.0;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 3440.065 is the earth's mean radius in nautical miles. This is the haversine
        // great-circle distance.
        return 3440.065 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
    static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        var f1 = lat1 * Math.PI / 180.0; var f2 = lat2 * Math.PI / 180.0; var dl = (lon2 - lon1) * Math.PI / 180.0;
        var y = Math.Sin(dl) * Math.Cos(f2); var x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dl);
        // Atan2 gives -180..180, so adding 360 and taking the remainder maps the bearing to
        // 0..360.
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }
    static (double, double) Destination(double lat, double lon, double bearingDeg, double distNm)
    {
        var dR = distNm / 3440.065; var b = bearingDeg * Math.PI / 180.0; var f1 = lat * Math.PI / 180.0; var l1 = lon * Math.PI / 180.0;
        var f2 = Math.Asin(Math.Sin(f1) * Math.Cos(dR) + Math.Cos(f1) * Math.Sin(dR) * Math.Cos(b));
        var l2 = l1 + Math.Atan2(Math.Sin(b) * Math.Sin(dR) * Math.Cos(f1), Math.Cos(dR) - Math.Sin(f1) * Math.Sin(f2));
        return (f2 * 180 / Math.PI, l2 * 180 / Math.PI);
    }
}
