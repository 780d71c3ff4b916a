namespace brilaRen.Shared;

/// <summary>
/// The practical default altitude a VFR arrival ends on: above the terrain
/// by a margin, at the right semicircle's level, and below any Class B/C
/// airspace it would otherwise enter. Terrain and airspace are the app's own
/// data.
///
/// <b>This is not a minimum altitude.</b> The 1,000 and 500 below are this
/// app's own conservative judgement, used for the <b>default</b> altitude on
/// arrival - not regulatory minima.
/// </summary>
public static class VfrAltitudeAdvisor
{
    /// <summary>Height above the terrain for the default altitude.</summary>
    public const int TerrainMarginFt = 1000;

    /// <summary>The clearance kept under the floor of a Class B/C airspace
    /// that would otherwise be flown into.</summary>
    public const int ShelfMarginFt = 500;

    /// <summary>Up to this height above the ground the VFR cruising rule
    /// does not apply.</summary>
    private const int CruiseRuleAglFt = 3000;

    /// <summary>Eastbound (000-179) is odd levels, westbound even.</summary>
    public static bool Eastbound(double courseDeg)
        => (Norm(courseDeg) < 180.0);

    /// <summary>
    /// The lowest hemispheric level at least <c>atLeastFt</c>:
    /// eastbound 3,500, 5,500, 7,500...; westbound 4,500, 6,500, 8,500...
    /// </summary>
    public static int Hemispheric(double courseDeg, int atLeastFt)
    {
        // Odd thousands plus 500 eastbound, even plus 500 westbound; stepping by 2000 keeps the
        // parity. Terrain 2,300 east gives basic 3,300, so 3,500.
        var alt = Eastbound(courseDeg) ? 3500 : 4500;
        while (alt < atLeastFt) alt += 2000;
        return alt;
    }

    /// <summary>
    /// The default arrival altitude.
    /// </summary>
    /// <param name="terrainFt">The terrain elevation here; Sea = 0.</param>
    /// <param name="courseDeg">The course it is flown on; null if unknown
    /// (a first point), in which case the plain margin above the terrain.</param>
    /// <param name="here">The airspaces this point stands in.</param>
    public static Advice Suggest(
        int terrainFt, double? courseDeg, IReadOnlyList<Airspace> here)
    {
        // Rounded up to whole hundreds: terrain 1,234 gives 2,234, then 2,300. Every later branch
        // starts from this figure.
        var basic = RoundUp(terrainFt + TerrainMarginFt, 100);

        // Class B/C whose lower limit is above the terrain here - flown
        // under it, below its floor.
        var sideIn = here.Where(a =>
            (a.Class == "B" || a.Class == "C")
            && !a.LowerIsSurface && a.LowerFt > terrainFt).ToList();
        // Flown into: Class B/C from the surface - an ATC clearance is needed.
        var into = here.Where(a =>
            (a.Class == "B" || a.Class == "C") && a.LowerIsSurface).ToList();
        var advisory = here.Where(a => a.Class == "D").ToList();

        var airspaceText = string.Join("; ", here.OrderBy(a => a.Class).ThenBy(a => a.LowerFt).Select(Describe));
        // The lowest floor among the airspaces flown under sets the ceiling; the others lie above
        // it and cannot lower it further.
        var ceiling = sideIn.OrderBy(a => a.LowerFt).FirstOrDefault();
        // Null when nothing is overhead. A floor at 4,000 gives a margin of 3,500.
        var margin = ceiling is null ? (int?)null : ceiling.LowerFt - ShelfMarginFt;
        string course = courseDeg is double c
            ? $"{(Eastbound(c) ? "eastbound" : "westbound")} {Norm(c):000}°"
            : "";

        int alt;
        string reason;
        var warning = "";
        var altCandidate = courseDeg.HasValue
            ? Hemispheric((double)courseDeg, basic)
            : (int?)null;
        // The hemispheric level is used only when it fits under the margin or there is no shelf at
        // all; with no course and no shelf, the plain terrain margin is used.
        if (margin is null || (altCandidate is int ac && ac <= margin))
        {
            if (altCandidate is int hemis)
            {
                alt = hemis;
                // The null-forgiving cast holds because altCandidate has a value only when
                // courseDeg does.
                reason = $"VFR cruising altitude, {course} ({(Eastbound((double)courseDeg!) ? "odd" : "even")} thousands + 500)";
            }
            else
            {
                alt = basic;
                reason = $"{TerrainMarginFt} ft above the terrain";
            }
        }
        else if (basic <= margin)
        {
            alt = RoundDown((int)margin, 100);
            reason = $"{ShelfMarginFt} ft below {Describe(ceiling!)}"
                + (alt - terrainFt <= CruiseRuleAglFt
                   ? " (below 3000 ft above the ground the VFR cruising rule does not apply)"
                   : "");
        }
        else
        {
            // Terrain and shelf conflict: the terrain margin wins, and the warning tells the pilot
            // to get a clearance or route round.
            alt = basic;
            reason = $"{TerrainMarginFt} ft above the terrain";
            warning = $"The terrain needs {basic} ft but {Describe(ceiling!)} starts at {ceiling!.LowerFt} ft: ask ATC for a clearance or go round it";
        }

        // Only the first surface-based B/C is named, even when there are several.
        if (into.Count > 0)
            warning = Join(warning, "Inside " + Describe(into[0]) + " from the surface: an ATC clearance is needed");
        // A Class D is warned of only when the chosen altitude is at or below its top; above it,
        // the aircraft passes over.
        var d = advisory.FirstOrDefault(a => alt <= a.UpperFt);
        if (d is not null)
            warning = Join(warning, "Inside " + Describe(d) + ": talk to the tower before entering");

        return new Advice(alt, reason, warning, airspaceText);
    }

    /// <summary>E.g. "HELSINKI CONTROL AREA Class C North 1500–2500 ft".</summary>
    public static string Describe(Airspace a)
    {
        // Drops a trailing "CLASS C" from the name, because the class is printed separately after
        // it.
        var name = a.Name.Replace(" CLASS " + a.Class, "",
            StringComparison.OrdinalIgnoreCase).Trim();
        var body = string.IsNullOrWhiteSpace(a.Sector) ? "" : " " + a.Sector.Trim();
        var low = a.LowerIsSurface ? "SFC" : $"{a.LowerFt}";
        return $"{name} Class {a.Class}{body} {low}–{a.UpperFt} ft";
    }

    private static string Join(string a, string b)
        => a.Length == 0 ? b : a + ". " + b;
    /// <summary>
    /// Brings any course, including a negative one or one of 360 and over, into 0 to under 360: -10
    /// gives 350.
    /// </summary>
    private static double Norm(double c) => ((c % 360) + 360) % 360;
    private static int RoundUp(int v, int step)
        => (int)Math.Ceiling(v / (double)step) * step;
    private static int RoundDown(int v, int step)
        => (int)Math.Floor(v / (double)step) * step;

    /// <summary>
    /// One airspace volume the aircraft is presently within.
    /// </summary>
    /// <param name="Class">E.g. "C".</param>
    /// <param name="Name">E.g. "HELSINKI CONTROL AREA CLASS C".</param>
    /// <param name="Sector">The horizontal part, e.g. "North" (may be empty).</param>
    /// <param name="LowerFt">Floor in feet (ignored when surface-based).</param>
    /// <param name="LowerIsSurface">True when the lower limit is the surface.</param>
    /// <param name="UpperFt">Ceiling in feet.</param>
    public sealed record Airspace(
        string Class, string Name, string Sector, int LowerFt, bool LowerIsSurface, int UpperFt);

    /// <summary>
    /// The default altitude and a report on the airspaces it is in.
    /// </summary>
    /// <param name="AltitudeFt">The default, feet AMSL.</param>
    /// <param name="Reason">Why this level: the hemispheric level, the clearance under the airspace, or the margin above the terrain.</param>
    /// <param name="Warning">Class B/C to be flown round or entered only with a clearance, or a Class D to notify.</param>
    /// <param name="AirspaceText">A summary of all the airspaces this position is within.</param>
    public sealed record Advice(
        int AltitudeFt, string Reason, string Warning, string AirspaceText);

}
