namespace brilaRen.Shared;

/// <summary>
/// Pure top-of-descent logic: the pilot cannot be expected to convert altitude
/// into distance in their head, so the comparison lives here and the interface
/// only announces it. A descent planned from the route beats a rule of thumb.
/// </summary>
public static class TopOfDescentAdvisor
{
    /// <summary>A 3° path is 318 ft per NM.</summary>
    public const double FtPerNm3Deg = 318.4;

    /// <summary>On top of the geometric 3° path, for slowing down and leveling off.</summary>
    public const double DecelerationMarginNm = 10;

    /// <summary>The distance needed to get down by this height on a 3° path.</summary>
    public static double NmFor(double feet) => Math.Max(0, feet) / FtPerNm3Deg;

    /// <summary>Distance needed to come down from `altitudeFt` to the destination,
    /// flying 3° with the deceleration margin.</summary>
    public static double NeededNm(double altitudeFt, double destinationElevationFt = 0)
        => NmFor(altitudeFt - destinationElevationFt) + DecelerationMarginNm;

    /// <summary>Nautical miles to the top of descent (negative once passed), or null
    /// if there is no destination.</summary>
    public static double? NmToTopOfDescent(double altitudeFt, double distanceToDestinationNm,
        double destinationElevationFt = 0, IReadOnlyList<Ceiling>? ceilings = null)
        => ToTopOfDescent(altitudeFt, distanceToDestinationNm, destinationElevationFt, ceilings) is var r && r is { } v ? v.NmToTop : null;

    /// <summary>
    /// AheadNm is the distance along the route to the fix; AltitudeFt is the highest altitude
    /// allowed when crossing it.
    /// </summary>
    public sealed record Ceiling(string Fix, double AheadNm, double AltitudeFt);

    public static (double NmToTop, Ceiling? Binding)? ToTopOfDescent(double altitudeFt, double distanceToDestinationNm,
        double destinationElevationFt = 0, IReadOnlyList<Ceiling>? ceilings = null)
    {
        // Null, zero or any distance up to 0.5 NM gives no result; "is not > 0.5" also rejects
        // NaN.
        if (distanceToDestinationNm is not > 0.5) return null;
        // Example: 35 000 ft to a sea-level field needs 35 000 / 318.4 ≈ 110 + 10 = 120 NM, so at
        // 150 NM out the top of descent is 30 NM ahead.
        double nmToTop = distanceToDestinationNm - NeededNm(altitudeFt, destinationElevationFt);
        Ceiling? binding = null;
        if (ceilings != null)
            foreach (var c in ceilings)
            {
                // Crossing a restriction up to 100 ft above it still counts as meeting it
                if (c.AltitudeFt <= 0 || c.AltitudeFt >= altitudeFt - 100 ||
                    c.AheadNm <= 0 || c.AheadNm > distanceToDestinationNm + 1) continue;
                // Fix descents use the bare 3° path with no deceleration margin; the earliest top
                // of descent among all candidates wins and its fix becomes the binding one.
                double nmToTopForFix = c.AheadNm - NmFor(altitudeFt - c.AltitudeFt);
                if (nmToTopForFix < nmToTop) { nmToTop = nmToTopForFix; binding = c; }
            }
        return (nmToTop, binding);
    }
    public static Advice? Advise(bool onGround, double altitudeFt, double verticalSpeedFpm,
        double distanceToDestinationNm, double destinationElevationFt = 0,
        IReadOnlyList<Ceiling>? ceilings = null)
    {
        // The vertical-speed check is true beyond 500 fpm climbing or descending, so advice is
        // given only in near-level flight above 10 000 ft.
        if (onGround || altitudeFt < MinAltitudeFt || Math.Abs(verticalSpeedFpm) > -DescendingVsFpm) return null;
        (double NmToTop, Ceiling? Binding)? tod = ToTopOfDescent(altitudeFt, distanceToDestinationNm, destinationElevationFt, ceilings);
        // Advice only once the top of descent lies more than 5 NM behind, so a point just passed
        // stays silent.
        if (tod is not { } t || t.NmToTop >= -PassedMarginNm) return null;

        // With a binding fix the advice reports the fix distance and the height to lose to its
        // altitude instead of to the destination.
        return t.Binding is null
            ? new(altitudeFt, distanceToDestinationNm, NeededNm(altitudeFt, destinationElevationFt))
            : new(altitudeFt, t.Binding.AheadNm, NmFor(altitudeFt - t.Binding.AltitudeFt), t.Binding);
    }

    /// <param name="Binding">The ceiling point the plan is built on, or null when the
    /// decision is on destination elevation alone (nothing more restrictive ahead).</param>
    public sealed record Advice(double AltitudeFt, double DistanceNm, double NeededNm, Ceiling? Binding = null)
    {
        /// <summary>
        /// The destination text mentions the deceleration margin because NeededNm includes it
        /// there; the fix text does not, since that figure has no margin.
        /// </summary>
        public string Text => Binding is null
            ? $"Top of descent passed: {AltitudeFt:N0} ft with {DistanceNm:0} NM to go, " +
              $"about {NeededNm:0} NM are needed (a 3° descent + {DecelerationMarginNm:0} NM to slow down). Descend now."
            : $"Top of descent passed: {AltitudeFt:N0} ft, and {Binding.Fix} " +
              $"({DistanceNm:0} NM ahead) is to be crossed at {Binding.AltitudeFt:N0} ft - about {NeededNm:0} NM are needed " +
              "to get down to it on 3°. Descend now.";
        public string? Spoken => Binding is null
            ? "Top of descent passed. We should be descending."
            : $"Top of descent passed, for {Binding.Fix} at {Binding.AltitudeFt:0} feet. We should be descending.";
    }

    /// <summary>Below this altitude no top-of-descent advice is given.</summary>
    public const double MinAltitudeFt = 10_000;

    /// <summary>Beyond this vertical speed (either way) the aircraft is not in level
    /// flight: no advice.</summary>
    public const double DescendingVsFpm = -500;

    /// <summary>Only announce once the top of descent lies at least this far behind.</summary>
    public const double PassedMarginNm = 5;
}
