using brilaRen.Shared;

namespace CyvaNia.Shared;

// Live descent guidance: are you where you should be on the arrival, and at
// the right speed? 🟧 (Orange) means the reasons panel is worth a glance.
public static class DescentGuidance
{
    /// <summary>
    /// Chosen by current altitude: above 10,000 ft the wider 500 ft band applies, otherwise 300 ft.
    /// </summary>
    public const double AltMarginHighFt = 500; // above 10,000 ft
    public const double AltMarginLowFt  = 300;
    public const double SpeedMarginKt   = 10;

    public const double IlsMarginDots  = 0.5; // less is fine-tuning
    public const double EstablishedDots = 1; // real intercept / established

    // Final approach (≤15 nm): being below the path is not flagged there.
    // Speed still counts, and so does being above the path.
    public const double NoLowCheckWithinNm = 15;
    // Nominal 3° profile: ~318 ft/nm, destination at 50 ft.
    public static double PathAltitudeFt(double distanceNm, double destinationElevationFt,
        IReadOnlyList<TopOfDescentAdvisor.Ceiling>? ceilings)
    {
        double d = Math.Max(0, distanceNm);
        // Pulls the 3° path in by up to 10 nm, ramping from 0 at 15 nm to the full 10 at 40 nm;
        // e.g. 27.5 nm gives 5 nm and a path of 22.5 × 318.4 + 50 ft above the destination.
        double nl = SpeedMarginKt * Math.Clamp((d - NoLowCheckWithinNm) / 25, 0, 1);
        // Never drops below destination elevation + 50 ft, even at zero or negative distance.
        double path = destinationElevationFt + 50 + Math.Max(0, d - nl) * 318.4;
        // A ceiling lowers the path only if it lies ahead and no more than 1 nm beyond the
        // destination; e.g. 5000 ft at 10 nm caps the path at 8184 ft.
        if (ceilings != null)
            foreach (TopOfDescentAdvisor.Ceiling c in ceilings)
                if (c.AltitudeFt > 0 && c.AheadNm > 0 && c.AheadNm <= d + 1)
                    path = Math.Min(path, c.AltitudeFt + c.AheadNm * 318.4);
        return path;
    }

    public sealed record Result(bool Orange, int AltArrow, string SpeedTag, string Why)
    {
        /// <summary>
        /// Shared "nothing to show" result; Evaluate returns it whenever no check turns orange, so
        /// Why is then empty.
        /// </summary>
        public static readonly Result None = new(false, 0, "", "");
    }

    public sealed record Input(bool OnGround, double AltitudeFt, double IasKt,
        double DistanceToDestinationNm, double DestinationElevationFt,
        IReadOnlyList<TopOfDescentAdvisor.Ceiling>? Ceilings, double? TargetSpeedKt, bool StarLimitInForce,
        bool Ils = false, double LocDots = 0, double GsDots = 0,
        bool LocEstablished = false, bool GsEstablished = false);

    public static Result Evaluate(Input i)
    {
        // The negated comparison also rejects NaN distances, not just zero and negative ones.
        if (i.OnGround || !(i.DistanceToDestinationNm > 0)) return Result.None;
        var why = new List<string>();
        int alt = 0; bool orange = false;
        // ILS: follow the glide slope once established or when above it;
        // otherwise check the height against the 3° path.
        if (i.Ils && (i.GsEstablished || i.GsDots < -IlsMarginDots))
        {
            // Positive dots mean the aircraft is low, so the arrow points up (+1).
            if (Math.Abs(i.GsDots) > IlsMarginDots)
            { alt = i.GsDots > 0 ? 1 : -1; orange = true; why.Add($"glide slope {Math.Abs(i.GsDots):0.0} dot {(i.GsDots > 0 ? "low" : "high")}"); }
        }
        else
        {
            double path = PathAltitudeFt(i.DistanceToDestinationNm, i.DestinationElevationFt, i.Ceilings);
            double d = i.AltitudeFt - path;
            // The margin follows current altitude, not the path altitude.
            double margin = i.AltitudeFt > 10000 ? AltMarginHighFt : AltMarginLowFt;
            if (d > margin) { alt = -1; orange = true; why.Add($"{d:0} ft above the 3° path ({path:0} ft here)"); }
            else if (d < -margin && i.DistanceToDestinationNm > NoLowCheckWithinNm)
            { alt = 1; orange = true; why.Add($"{-d:0} ft below the 3° path ({path:0} ft here)"); }
        }
        // Lateral: an intercepted localizer on the wrong side must turn toward.
        if (i.Ils && i.LocEstablished && Math.Abs(i.LocDots) > IlsMarginDots)
        { orange = true; why.Add($"localizer {Math.Abs(i.LocDots):0.0} dot - fly {(i.LocDots > 0 ? "right" : "left")} to the blue line"); }
        string tag = "";
        // Speed is judged only at or below 10,000 ft, or above it while a STAR limit is in force;
        // a zero or negative target disables it.
        if (i.TargetSpeedKt is { } ts && ts > 0 && (i.AltitudeFt <= 10000 || i.StarLimitInForce))
        {
            double over = i.IasKt - ts;
            if      (over > SpeedMarginKt) { tag = $"SPD −{over:0}"; orange = true; why.Add($"{over:0} kt above {ts:0} kt: reduce"); }
            else if (over < -SpeedMarginKt) { tag = $"SPD +{-over:0}"; orange = true; why.Add($"{-over:0} kt below {ts:0} kt: speed up"); }
        }
        // AltArrow is reported only alongside Orange; a non-orange result is always Result.None.
        return orange ? new Result(true, alt, tag, string.Join("; ", why)) : Result.None;
    }
}
