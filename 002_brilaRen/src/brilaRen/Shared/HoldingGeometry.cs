/*
 * Draws a holding pattern for the map in a flat local frame in nautical miles centred on the fix,
 * then converts every point to latitude and longitude through Geo. Build works out the leg length,
 * dead-reckons the racetrack with one Flyer, draws the entry sector boundaries and labels them
 * using HoldingEntry.Recommend, then flies the entry path with a second Flyer. A Flyer keeps its
 * position and heading and appends a point after every move, so the order of its calls is the path
 * drawn.
 */
namespace brilaRen.Shared;

/// <summary>Hold shapes for the map and the geometry behind them.</summary>
public static class HoldingGeometry
{
    /// <summary>1 minute at or below 14,000 ft, 1.5 minutes above.</summary>
    public static double LegMinutes(double altFt) => altFt > 14000 ? 1.5 : 1.0;

    /// <summary>
    /// Standard rate is 3° per second, so a full circle takes 120 s; radius is that circle's length
    /// over 2π, e.g. 180 kt gives 6 nm and about 0.95 nm.
    /// </summary>
    public static double TurnRadiusNm(double kt) => kt / 3600 * 120 / (2 * Math.PI);

    public sealed record Shapes(
        List<(double Lat, double Lon)> Racetrack,
        List<List<(double Lat, double Lon)>> SectorLines,
        List<(string Label, double Lat, double Lon)> SectorLabels,
        List<(double Lat, double Lon)> EntryPath);

    /// <summary>Dead-reckons the pattern and the entry from the fix. X east, Y north.</summary>
    public static Shapes Build(HoldDefinition h, HoldEntryKind entry, double speedKt, double altFt,
        double? arrivalTrueDeg = null, double sectorNm = 4.0, double? legMinutes = null, double? legNm = null)
    {
        // Input speed is held to 90–280 kt, so 60 kt is drawn as 90 kt.
        double kt = Math.Clamp(speedKt, 90, 280);
        // A positive legNm wins; otherwise a positive legMinutes, else the altitude rule is used,
        // e.g. 120 kt at 15,000 ft gives 120 × 1.5 / 60 = 3 nm.
        double leg = legNm is > 0 ? legNm.Value : kt * (legMinutes is > 0 ? legMinutes.Value : LegMinutes(altFt)) / 60;
        double outboundTrue = HoldingEntry.To360(h.InboundTrueDeg + 180);
        int s = h.RightTurns ? +1 : -1;

        // The pattern starts at the fix heading inbound, turns onto outbound, flies the leg, turns
        // back and flies the inbound leg toward the fix.
        var racetrack = new Flyer(kt, 0, 0, h.InboundTrueDeg);
        racetrack.Turn(s, 180);
        racetrack.Straight(leg);
        racetrack.Turn(s, 180);
        racetrack.Straight(leg);

        // Sectors.
        double directBrg = HoldingEntry.To360(h.InboundTrueDeg + 110.0 * s);
        // The two bearings differ by 180°, so together they form one straight boundary through the
        // fix.
        double teardropBrg = HoldingEntry.To360(h.InboundTrueDeg - 70.0 * s);
        var sectorLines = new List<List<(double, double)>>
        {
            new() { Geo(h, Off(directBrg, sectorNm)), Geo(h, (0, 0)), Geo(h, Off(teardropBrg, sectorNm)) },
            new() { Geo(h, (0, 0)), Geo(h, Off(h.InboundTrueDeg, sectorNm)) },
        };
        var sectorLabels = new List<(string, double, double)>();
        // The three bearings split the circle into three sectors; the last one wraps by adding
        // 360, e.g. inbound 000 right gives 0, 110, 290 and midpoints 55, 200 and 325.
        double[] ordered = new[] { directBrg, teardropBrg, h.InboundTrueDeg }.OrderBy(x => x).ToArray();
        for (int i = 0; i < 3; i++)
        {
            double from = ordered[i], to = i < 2 ? ordered[i + 1] : ordered[0] + 360;
            double mid = HoldingEntry.To360((from + to) / 2);
            // An aircraft in the sector at bearing mid from the fix flies toward it on mid + 180,
            // which is the arrival heading Recommend is given.
            HoldEntryKind sector = HoldingEntry.Recommend(h.InboundTrueDeg, h.RightTurns, HoldingEntry.To360(mid + 180)).Entry;
            var t = Geo(h, Off(mid, sectorNm * 0.75));
            sectorLabels.Add((HoldingEntry.Name(sector).ToUpperInvariant(), t.Lat, t.Lon));
        }

        // The path the plane flies in, from the arrival heading (or one typical for the entry).
        double arrival = arrivalTrueDeg ?? HoldingEntry.To360(h.InboundTrueDeg + s * entry switch
        {
            HoldEntryKind.Direct => 20.0,
            HoldEntryKind.Teardrop => 145,
            HoldEntryKind.Parallel => -125,
            _ => -125,
        });
        // Without an arrival heading, one is taken from the inbound course by the per-entry offset
        // in the turn direction, e.g. inbound 090, right, teardrop gives 235.
        var f = new Flyer(kt, 0, 0, arrival);
        // Every entry path starts at the fix on the arrival heading; an entry kind with no case
        // here leaves only that start point.
        switch (entry)
        {
            case HoldEntryKind.Direct:
                f.TurnUntil(s, outboundTrue);
                f.Straight(leg);
                f.Turn(s, 180);
                // Jumping to the exact fix closes the gap left by the chord approximation.
                f.StraightTo(0, 0);
                break;
            case HoldEntryKind.Teardrop:
                f.TurnShortestTo(HoldingEntry.To360(outboundTrue - 30.0 * s));
                f.Straight(leg);
                f.TurnUntil(s, h.InboundTrueDeg);
                f.StraightTo(0, 0);
                break;
            case HoldEntryKind.Parallel:
                f.TurnShortestTo(outboundTrue);
                f.Straight(leg);
                // The parallel entry turns against the hold direction until it faces the fix.
                f.TurnUntilTowards(-s, 0, 0);
                f.StraightTo(0, 0);
                break;
        }

        return new Shapes(
            racetrack.Points.Select(p => Geo(h, p)).ToList(),
            sectorLines.Select(l => l.ToList()).ToList(),
            sectorLabels,
            f.Points.Select(p => Geo(h, p)).ToList());
    }

    /// <summary>
    /// Bearing is clockwise from north, so east is sine and north is cosine, e.g. 090 at 4 nm gives
    /// (4, 0).
    /// </summary>
    private static (double X, double Y) Off(double brgDeg, double nm)
    {
        double r = brgDeg * Math.PI / 180;
        return (nm * Math.Sin(r), nm * Math.Cos(r));
    }

    /// <summary>
    /// Flat projection with 60 nm per degree of latitude and longitude shrunk by cos(latitude); the
    /// returned pair is latitude then longitude.
    /// </summary>
    private static (double Lat, double Lon) Geo(HoldDefinition h, (double X, double Y) p)
        => (h.Lat + p.Y / 60, h.Lon + p.X / (60 * Math.Cos(h.Lat * Math.PI / 180)));

    private sealed class Flyer
    {
        /// <summary>
        /// Turn radius is fixed from the speed given at construction.
        /// </summary>
        private readonly double _r;
        public double E, N, Heading;
        public readonly List<(double, double)> Points = new();

        public Flyer(double kt, double e, double n, double hdg)
        {
            _r = HoldingGeometry.TurnRadiusNm(kt);
            E = e;
            N = n;
            Heading = hdg;
            Points.Add((e, n));
        }

        public void Straight(double nm)
        {
            E += nm * Math.Sin(Heading * Math.PI / 180);
            N += nm * Math.Cos(Heading * Math.PI / 180);
            Points.Add((E, N));
        }

        /// <summary>dir +1 turns right, -1 left.</summary>
        public void Turn(int dir, double deg)
        {
            const double step = 10;
            double left = 0;
            // Each step is at most 10° and moves along the chord 2r·sin(d/2) at the step's mid
            // heading, e.g. 25° runs as 10, 10 and 5; the 1e-9 margin stops an extra sliver step
            // from rounding.
            while (left < deg - 1e-9)
            {
                double d = Math.Min(step, deg - left);
                double chord = 2 * _r * Math.Sin(d * Math.PI / 180 / 2);
                double mid = Heading + dir * d / 2;
                E += chord * Math.Sin(mid * Math.PI / 180);
                N += chord * Math.Cos(mid * Math.PI / 180);
                Heading = HoldingEntry.To360(Heading + dir * d);
                Points.Add((E, N));
                left += d;
            }
        }

        public void TurnShortestTo(double target)
        {
            double d = HoldingEntry.Signed(target - Heading);
            // A difference of 0.5° or less adds no turn and no points.
            if (Math.Abs(d) > 0.5) Turn(d > 0 ? +1 : -1, Math.Abs(d));
        }

        /// <summary>
        /// Multiplying by dir measures the turn in that direction, e.g. heading 350 to 010 is 20°
        /// right or 340° left.
        /// </summary>
        public void TurnUntil(int dir, double target) => Turn(dir, HoldingEntry.To360((target - Heading) * dir));

        public void TurnUntilTowards(int dir, double e, double n)
        {
            // 36 steps of 10° cap the search at one full circle; it stops once the bearing to the
            // target is within 5° of the heading.
            for (int guard = 0; guard < 36; guard++)
            {
                double brg = HoldingEntry.To360(Math.Atan2(e - E, n - N) * 180 / Math.PI);
                if (Math.Abs(HoldingEntry.Signed(brg - Heading)) <= 5) return;
                Turn(dir, 10);
            }
        }

        public void StraightTo(double e, double n)
        {
            // The position jumps without changing heading.
            E = e;
            N = n;
            Points.Add((e, n));
        }
    }
}
