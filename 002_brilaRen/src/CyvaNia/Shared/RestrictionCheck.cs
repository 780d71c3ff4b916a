namespace CyvaNia.Shared;

/// <summary>
/// Checks waypoint altitude constraints against live GPS positions. For each fix the
/// smallest horizontal distance and the altitude at that moment are tracked. Two nautical
/// miles is the accept radius: once the closest approach lies within it and the distance is
/// opening again, the fix is committed and its ceiling and floor are compared against the
/// altitude at closest approach.
/// </summary>
public sealed class RestrictionCheck
{
    /// <summary>
    /// Beyond this horizontal distance a fix is never committed, however the aircraft later moves
    /// away from it.
    /// </summary>
    public const double PassRadiusNm = 2.0;
    /// <summary>
    /// Hysteresis against GPS jitter: the distance must grow this far past the minimum before a fix
    /// commits.
    /// </summary>
    private const double MovingAwayNm = 0.3;

    private List<Fix> _fixes = [];
    private readonly Dictionary<Fix, Track> _tracks = new();

    /// <summary>The most recently committed fix.</summary>
    public Passed? Last { get; private set; }

    /// <summary>Replaces the fix tables. Running bands are only reset when the fixes changed,
    /// so a plan refresh carrying identical data never wipes a committed result.</summary>
    public void SetFixes(IEnumerable<Fix> fixes)
    {
        var set = fixes.ToList();
        // Fix is a record, so this compares by value; an identical refresh keeps tracks and Last.
        if (set.SequenceEqual(_fixes))
        {
            return;
        }

        _fixes = set;
        Reset();
    }

    /// <summary>Discards all running bands and the last committed fix.</summary>
    public void Reset()
    {
        _tracks.Clear();
        Last = null;
    }

    /// <summary>Processes one update from live GPS and returns the fixes committed by it,
    /// that is those the aircraft has just moved away from.</summary>
    public IReadOnlyList<Passed> Update(double lat, double lon, double altitudeFt)
    {
        List<Passed>? committed = null;
        foreach (var fix in _fixes)
        {
            if (!_tracks.TryGetValue(fix, out var track))
            {
                // Tracks are created lazily and keyed by Fix value, so two equal fixes share one
                // track.
                _tracks[fix] = track = new Track();
            }

            // A committed fix is never re-evaluated until Reset or a changed fix list.
            if (track.Done)
            {
                continue;
            }

            var distance = Nm(lat, lon, fix.Lat, fix.Lon);
            // Strictly smaller, so on equal distances the earlier altitude is kept.
            if (distance < track.MinNm)
            {
                track.MinNm = distance;
                track.AltAtMin = altitudeFt;
            }
            else if (track.MinNm <= PassRadiusNm && distance >= track.MinNm + MovingAwayNm)
            {
                // Inside the radius and moving away: the fix is committed with the altitude at closest approach.
                track.Done = true;
                var p = new Passed(fix, track.AltAtMin, Deviation(fix, track.AltAtMin));
                Last = p;
                (committed ??= []).Add(p);
            }
        }

        // The empty case allocates nothing, since most updates commit no fix.
        return committed ?? (IReadOnlyList<Passed>)Array.Empty<Passed>();
    }

    /// <summary>
    /// The deviation beyond the bound at the fix, in feet; zero when inside both.
    /// </summary>
    public static double Deviation(Fix f, double altitudeFt)
    {
        // Ceiling is checked first; if a floor lies above the ceiling, an altitude breaking both
        // reports the ceiling excess.
        if (f.Ceiling is { } c && altitudeFt > c)
        {
            return altitudeFt - c;
        }

        if (f.Floor is { } floor && altitudeFt < floor)
        {
            return floor - altitudeFt;
        }

        return 0;
    }

    /// <summary>Horizontal great-circle distance in nautical miles (Earth radius R = 6371 km).</summary>
    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        const double deg = Math.PI / 180.0;
        var dLat = (lat2 - lat1) * deg;
        var dLon = (lon2 - lon1) * deg;
        // Haversine term; rounding can push it slightly past 1, hence the clamp before Asin.
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(lat1 * deg) * Math.Cos(lat2 * deg) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // R = 6371 km = 3440.06 NM, so distance = 2R * asin(sqrt(a)) = 6880.13 * asin(sqrt(a)) nautical miles.
        return 6880.13 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }

    public sealed record Fix(string Name, double Lat, double Lon, double? Ceiling, double? Floor, string Label);

    /// <param name="DeviationFt">
    /// The excess beyond the nearer bound in feet; zero when the aircraft was inside both.
    /// </param>
    public sealed record Passed(Fix Fix, double AltitudeFt, double DeviationFt)
    {
        public double DeviationPct
        {
            get
            {
                // Picks the bound that was broken, using the same ceiling-first order as
                // Deviation.
                var bound = AltitudeFt > (Fix.Ceiling ?? double.MaxValue) ? Fix.Ceiling
                    : (AltitudeFt < (Fix.Floor ?? double.MinValue) ? Fix.Floor : null);
                // Percent of the broken bound, e.g. 500 ft over a 10000 ft ceiling gives 5.0; a
                // zero or negative bound gives 0.
                return DeviationFt > 0 && bound is > 0 ? DeviationFt / bound.Value * 100.0 : 0.0;
            }
        }
    }

    private sealed class Track
    {
        /// <summary>
        /// Starts at MaxValue so the first update always sets the minimum and its altitude.
        /// </summary>
        public double MinNm = double.MaxValue;
        public double AltAtMin;
        public bool Done;
    }
}
