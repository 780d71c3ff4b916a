namespace brilaRen.Shared;

/// <summary>
/// AIRAC cycles, which run on a fixed 28-day step from 2 January 2020 (cycle 2001): a cycle is
/// the two-digit year and the number of the cycle within it, counted from the first cycle that
/// starts in that year.
/// </summary>
public static class AiracCycle
{
    private static readonly DateTime Reference = new(2020, 1, 2);

    public static string FromDate(DateTime date)
    {
        // Floors the days since the reference to a multiple of 28, giving the start of the cycle
        // the date falls in; dates before 2020 floor to negative steps.
        var start = Reference.AddDays(28 * Math.Floor((date.Date - Reference).TotalDays / 28));
        var newYear = new DateTime(start.Year, 1, 1);
        // The first cycle of a year is the first start on or after 1 January; for 2021 that is 28
        // January, because the 14th step (378 days) passes 1 January.
        var first = Reference.AddDays(28 * Math.Ceiling((newYear - Reference).TotalDays / 28));
        // The start of 28 January 2021 is 0 days past the first, so the result is cycle 1, giving
        // "2101".
        var cycle = (int)((start - first).TotalDays / 28) + 1;
        return $"{start.Year % 100:00}{cycle:00}";
    }

    /// The chart's and the procedures' cycles side by side, with a note when they differ or one
    /// is not known.
    public static string CompareText(string chartCycle, string proceduresCycle)
    {
        var chart = string.IsNullOrWhiteSpace(chartCycle) ? "Chart: edition not known" : $"Chart: AIRAC {chartCycle}";
        var procedures = string.IsNullOrWhiteSpace(proceduresCycle) ? "SFM procedures: cycle not known" : $"SFM procedures: AIRAC {proceduresCycle}";
        // An equal pair without a cycle is not counted as agreeing, so two unknowns still get the
        // note.
        if (!string.IsNullOrWhiteSpace(chartCycle) && chartCycle == proceduresCycle) return $"{chart} · {procedures}";
        return $"{chart} · {procedures} · the chart is the reference";
    }
}
