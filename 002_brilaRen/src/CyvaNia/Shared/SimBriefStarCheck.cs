namespace CyvaNia.Shared;

/// <summary>
/// Joins a SimBrief OFP's planned waypoint altitudes against the crossing restrictions
/// for the waypoints the plan flies over, comparing each restriction's enforced band
/// with what SimBrief planned. Pure + synchronous, no I/O.
///
/// The enforced-altitude band comes from <see cref="VerticalLookAhead.Limits"/>.
/// </summary>
public static class SimBriefStarCheck
{
    /// <summary>±100 ft is where planning-level data stops resolving; a finding within
    /// it counts as <see cref="Finding.Met"/>.</summary>
    public const double ToleranceFt = 100.0;

    /// <param name="restrictions">Waypoint identifier → parsed
    /// <see cref="AltitudeConstraintInfo"/>.</param>
    /// <param name="plan">The OFP waypoints to check.</param>
    public static List<Finding> Compare(
        IEnumerable<Planned> plan,
        IReadOnlyDictionary<string, AltitudeConstraintInfo> restrictions)
    {
        var findings = new List<Finding>();

        // Findings keep plan order, and a waypoint listed twice in the plan yields two findings.
        foreach (Planned p in plan)
        {
            // Lookup is by exact identifier with the dictionary's own comparer; plan waypoints
            // without a restriction are skipped.
            if (!restrictions.TryGetValue(p.Ident, out AltitudeConstraintInfo? r))
                continue;

            (double? ceiling, double? floor) = VerticalLookAhead.Limits(
                r.RestrictionType, r.MinAltitude, r.MaxAltitude, r.GlideSlopeAltitude);
            // Waypoints whose restriction yields neither bound get no Finding, so the result can
            // hold fewer entries than restricted waypoints flown.
            if (ceiling is null && floor is null)
                continue;                                   // no bounds — nothing to compare

            // Distance past the violated bound; the ceiling is tested first, so when ceiling <
            // floor a plan above the ceiling never reports its floor shortfall. Example: ceiling
            // 11000, floor 9000, planned 11250 gives 250, not Met; planned 8950 gives 50, Met.
            double outside = ceiling is { } ce && p.AltitudeFt > ce ? p.AltitudeFt - ce
                : floor is { } fl && p.AltitudeFt < fl ? fl - p.AltitudeFt : 0.0;

            // High is true only for a ceiling breach, so an OutsideFt above zero with High false
            // means the plan is below the floor.
            findings.Add(new Finding(
                p.Ident, p.AltitudeFt, Label(ceiling, floor), ceiling, floor,
                outside, High: ceiling is { } c && p.AltitudeFt > c, p.ToGoNm));
        }

        // Empty when the plan is empty or no waypoint matches a restriction.
        return findings;
    }

    /// <summary>The chart-shorthand label: <c>-4300</c> (AT OR BELOW),
    /// <c>+6000</c> (AT OR ABOVE), <c>B 11000/9000</c>, <c>at 7000</c>; empty when
    /// neither bound is set.</summary>
    public static string Label(double? ceiling, double? floor) =>
        ceiling is { } c && floor is { } f
            ? c == f ? $"at {c:0}" : $"B {c:0}/{f:0}"
            : ceiling is { } ce ? $"-{ce:0}"
            : floor is { } fl ? $"+{fl:0}"
            : "";

    /// <summary>One OFP waypoint under check, with its planned altitude and the
    /// distance to go.</summary>
    public sealed record Planned(string Ident, double AltitudeFt, double ToGoNm);

    /// <summary>
    /// One restricted waypoint compared against the plan; <see cref="Met"/> marks
    /// the ones within tolerance.
    /// </summary>
    /// <param name="Restriction">"-{ceiling}" / "+{floor}" / "B {ceiling}/{floor}" / "at {alt}".</param>
    /// <param name="OutsideFt">How far outside the enforced band; 0 when inside it.</param>
    /// <param name="High">planned above ceiling.</param>
    public sealed record Finding(
        string Ident,
        double PlannedFt,
        string Restriction,
        double? Ceiling,
        double? Floor,
        double OutsideFt,
        bool High,
        double ToGoNm)
    {
        /// <summary>The planned altitude is within <see cref="ToleranceFt"/> of the
        /// enforced band.</summary>
        public bool Met => OutsideFt <= ToleranceFt;
    }
}
