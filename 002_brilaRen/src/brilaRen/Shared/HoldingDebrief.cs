/*
 * Turns a finished hold into a banner, a spoken summary and a clean flag, from the entry verdict
 * line, the coach's per-lap statistics, the planned leg time and the highest indicated airspeed
 * against the limit. Each section appends to both the shown and spoken lists and can clear the
 * flag.
 */
namespace brilaRen.Shared;

/// <summary>
/// The debrief after a hold: the entry, the inbound leg times against the
/// planned leg, how far off the inbound course the laps strayed, and the
/// speed against the holding maximum.
/// </summary>
public static class HoldingDebrief
{
    /// <summary>
    /// Inbound legs within 10 s of the aim count as on time; 0.5 NM is the course aim reported,
    /// though the clean flag fails only above 1 NM.
    /// </summary>
    public const double LegToleranceSec = 10, OffToleranceNm = 0.5;

    private static string Clock(double s)
    {
        int t = (int)Math.Round(Math.Max(0, s));
        return $"{t / 60}:{t % 60:00}";
    }

    public static (string Banner, string Say, bool Clean) Summary(string fix, string entryLine,
        IReadOnlyList<HoldingCoach.LapStat> laps, double? legSeconds,
        double maxIasKt, int maxKt)
    {
        var shown = new List<string>();
        var said = new List<string>();
        // The entry is judged by text markers in its line; an empty line leaves it clean.
        bool clean = !entryLine.Contains("; the entry was", StringComparison.Ordinal)
                     && !entryLine.StartsWith("Entry not recognised", StringComparison.Ordinal);
        if (entryLine.Length > 0) shown.Add(entryLine.TrimEnd('.') + ".");
        // Zero laps reads "0 laps."
        said.Add(laps.Count == 1 ? "One lap." : $"{laps.Count} laps.");
        if (entryLine.Contains(": correct", StringComparison.Ordinal)) said.Add("Entry correct.");
        else if (entryLine.Length > 0) said.Add(entryLine.Split(" (", StringSplitOptions.None)[0].TrimEnd('.') + ".");

        // Laps without a recorded inbound time are skipped.
        var inbound = laps.Where(l => l.InboundSeconds.HasValue).Select(l => l.InboundSeconds!.Value).ToList();
        if (legSeconds is { } aim && inbound.Count > 0)
        {
            int onTime = inbound.Count(t => Math.Abs(t - aim) <= LegToleranceSec);
            shown.Add($"Inbound legs {string.Join(", ", inbound.Select(Clock))} (aim {Clock(aim)}): {onTime} of {inbound.Count} within {LegToleranceSec:0} s.");
            said.Add($"{onTime} of {inbound.Count} inbound legs on time.");
            // Clean needs at least half on time: 2 of 4 passes, 1 of 3 fails.
            if (onTime * 2 < inbound.Count) clean = false;
        }

        // Guards Max, which would throw on an empty list.
        if (laps.Count > 0)
        {
            double maxOff = laps.Max(l => l.MaxOffNm);
            int atFix = laps.Count(l => l.OnCourseAtFix);
            shown.Add(maxOff <= OffToleranceNm
                ? $"Inbound course held: never more than {maxOff:0.0} NM off."
                : $"Inbound course: up to {maxOff:0.0} NM off (aim: under {OffToleranceNm:0.0}); on it at the fix {atFix} of {laps.Count} times.");
            said.Add(maxOff <= OffToleranceNm ? "Inbound course held." : $"Up to {maxOff:0.0} miles off the inbound course.");
            if (maxOff > 1) clean = false;
        }

        // The speed check is skipped when either value is zero or negative.
        if (maxKt > 0 && maxIasKt > 0)
        {
            // Allows 5 kt above the maximum before reporting fast.
            bool fast = maxIasKt > maxKt + 5;
            shown.Add(fast ? $"Speed up to {maxIasKt:0} kt - the maximum here is {maxKt} kt." : $"Speed within the {maxKt} kt maximum.");
            said.Add(fast ? $"Speed up to {maxIasKt:0}, maximum {maxKt}." : "Speed within limits.");
            if (fast) clean = false;
        }

        return ($"Hold at {fix}, {laps.Count} lap(s): " + string.Join(" ", shown),
                $"Hold at {fix} finished. " + string.Join(" ", said),
                clean);
    }
}
