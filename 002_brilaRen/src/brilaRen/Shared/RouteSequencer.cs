namespace brilaRen.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sequencing of a route loaded as a list of fixes: at which fix is the aircraft now, and which comes next.
/// </summary>
public static class RouteSequencer
{
    public readonly record struct Pt(double Lat, double Lon);

    /// <summary>
    /// The nm per radian of arc used by every distance here.
    /// </summary>
    private const double EarthNm = 3440.065; // mean radius of the earth, in nm

    /// <summary>Distance in nm between two coordinates (haversine).</summary>
    public static double DistNm(Pt a, Pt b)
    {
        double la1 = Rad(a.Lat), la2 = Rad(b.Lat);
        double dLat = Rad(b.Lat - a.Lat);
        double dLon = Rad(b.Lon - a.Lon);
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(la1) * Math.Cos(la2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthNm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>Initial great-circle course from <paramref name="a"/> to <paramref name="b"/>, in degrees [0, 360).</summary>
    public static double BearingDeg(Pt a, Pt b)
    {
        double la1 = Rad(a.Lat), la2 = Rad(b.Lat);
        double dLon = Rad(b.Lon - a.Lon);
        double y = Math.Sin(dLon) * Math.Cos(la2);
        double x = Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dLon);
        return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
    }

    private static double Rad(double d) => d * Math.PI / 180;

    private static double AngleDiff(double a, double b)
    {
        // The smallest angle between two courses, in the range 0..180. For example, 350 and 10
        // give 20.
        double d = Math.Abs(a - b) % 360;
        return d > 180 ? 360 - d : d;
    }

    /// <summary>
    /// How close it must be to the fix to reach it, in nm: proportional to the ground speed — the distance flown in
    /// 24 seconds, kept between 1 and 3 nm.
    /// </summary>
    public static double ReachRadiusNm(double groundSpeedKt) => Math.Clamp(groundSpeedKt / 60.0 * 0.4, 1.0, 3.0);

    /// <summary>
    /// Whether the aircraft already passed fix <paramref name="route"/>[<paramref name="k"/>] and it must go to the next leg:
    /// by the proximity to the fix or by the leg itself — the aircraft lies ahead of the fix along the inbound course.
    /// </summary>
    public static bool Passed(IReadOnlyList<Pt> route, int k, Pt aircraft, double groundSpeedKt)
    {
        // The last fix and any index outside the route never count as passed, so sequencing stops
        // at the last fix.
        if (k < 0 || k >= route.Count - 1) return false;
        if (DistNm(route[k], aircraft) <= ReachRadiusNm(groundSpeedKt)) return true;
        // Or by the leg itself: the fix behind it, the fix of the leg in k...
        int prev = k - 1;
        while (prev >= 0 && DistNm(route[prev], route[k]) < 0.05) prev--;
        // At k = 0, with no earlier fix, the outbound course to the next fix is used instead.
        double legCourse = prev >= 0 ? BearingDeg(route[prev], route[k]) : BearingDeg(route[k], route[k + 1]);
        // A bearing to the aircraft within 90° of the course means the aircraft is past the fix,
        // perpendicular to the leg.
        return AngleDiff(legCourse, BearingDeg(route[k], aircraft)) < 90;
    }

    /// <summary>Where the aircraft is now: advances past leg by leg from the current position.</summary>
    public static int Advance(IReadOnlyList<Pt> route, int current, Pt aircraft, double groundSpeedKt,
                              Func<int, bool>? mayPass = null)
    {
        if (route.Count == 0) return 0;
        // An out-of-range current is clamped rather than rejected.
        current = Math.Clamp(current, 0, route.Count - 1);
        // mayPass(k): lets the caller hold the sequencing at fix k.
        while (current < route.Count - 1 && Passed(route, current, aircraft, groundSpeedKt) && (mayPass?.Invoke(current) ?? true))
            current++;
        return current;
    }

    /// <summary>
    /// The fix being overflown right now: the nearest one within the reach radius, the last fix excluded. <c>-1</c> if
    /// none of the fixes is within reach of the aircraft.
    /// </summary>
    public static int OverflownFix(IReadOnlyList<Pt> route, Pt aircraft, double groundSpeedKt)
    {
        double radius = ReachRadiusNm(groundSpeedKt);
        double best = double.MaxValue;
        int idx = -1;
        for (int i = 0; i < route.Count - 1; i++)
        {
            double d = DistNm(route[i], aircraft);
            // Using <= means the later of two equally close fixes wins.
            if (d <= radius && d <= best) { best = d; idx = i; }
        }
        return idx;
    }

    /// <summary>
    /// Initial sequencing of a fresh load of the route, computed from the aircraft position: the leg whose track passes
    /// closest to the aircraft, or the nearest fix when the aircraft is off every leg, then advanced.
    /// </summary>
    public static int Initial(IReadOnlyList<Pt> route, Pt aircraft, double groundSpeedKt)
    {
        if (route.Count < 2) return 0;
        // The leg whose track passes closer to the ship while being ahead of it.
        int bestIdx = -1;
        double best = double.MaxValue;
        for (int i = 1; i < route.Count; i++)
        {
            double legLen = DistNm(route[i - 1], route[i]);
            if (legLen < 0.01) continue; // duplicated fix
            double da = DistNm(route[i - 1], aircraft);
            // This flat-earth split of the distance into along-track and cross-track parts is good
            // over short legs only.
            double crossTrack = Rad(BearingDeg(route[i - 1], aircraft) - BearingDeg(route[i - 1], route[i]));
            double alongTrack = da * Math.Cos(crossTrack);
            double distToPath = Math.Abs(da * Math.Sin(crossTrack));
            // A 0.5 nm slack at both ends still accepts an aircraft that is just before the leg
            // start or just past its end.
            if (alongTrack < -0.5 || alongTrack > legLen + 0.5) continue; // behind or past the fix end of the leg
            if (distToPath < best) { best = distToPath; bestIdx = i; }
        }
        if (bestIdx < 0)
        {
            // Aircraft outside the corridor of the route: fall back to the nearest fix.
            int nearestIdx = 0;
            for (int i = 1; i < route.Count; i++)
                if (DistNm(route[i], aircraft) < DistNm(route[nearestIdx], aircraft)) nearestIdx = i;
            bestIdx = nearestIdx;
        }
        // bestIdx is the fix at the end of the chosen leg, and Advance then moves past any fix
        // already passed.
        return Advance(route, bestIdx, aircraft, groundSpeedKt);
    }
}
