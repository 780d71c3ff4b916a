namespace brilaRen.Shared;

/// <summary>
/// Deterministic speed policy for a holding-fix clearance: an upper bound
/// chosen from the altitude band and whether the airport is FAA-reporting.
/// </summary>
public static class HoldingSpeed
{
    public const double SlowDownMinutes = 3.0;

    /// <summary>US-reporting ICAOs (K.., PA/PH/PG prefixes).</summary>
    public static bool IsFaa(string icao)
    {
        // A null ICAO becomes an empty string, which matches no prefix and so counts as non-FAA.
        string p = (icao ?? "").Trim().ToUpperInvariant();
        return p.StartsWith("K") || p.StartsWith("PA") || p.StartsWith("PH") || p.StartsWith("PG");
    }

    /// <summary>Default upper bound from altitude band only — 0 = NONE.</summary>
    public static int MaxKt(double altFt, bool faa)
    {
        // A result of 0 means no altitude limit, and the three-argument overload relies on this.
        // For example, at 36,000 ft with a charted cap of 220 the limit is 220.
        if (altFt > 34000) return 0;                         // above FL340
        if (faa)
        {
            if (altFt <= 6000) return 200;                    // at and below 6,000 ft
            if (altFt <= 14000) return 230;
            return 265;
        }
        if (altFt <= 14000) return 230;
        if (altFt <= 20000) return 240;
        return 265;
    }

    /// <summary>Altitude band, tightened by the charted cap when given;
    /// <c>null</c> or 0 = none.</summary>
    public static int MaxKt(double altFt, bool faa, int? chartedKt)
    {
        int band = MaxKt(altFt, faa);
        int charted = chartedKt ?? 0;
        if (charted <= 0) return band;
        // Example: 10,000 ft FAA gives a band of 230, and a charted 210 tightens it to 210. A
        // charted 0 or null leaves the band unchanged.
        return band == 0 ? charted : Math.Min(band, charted);
    }
}
