using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared;

public static class ChecklistExtractGuard
{
    /// <summary>
    /// Drops repeated row patterns inside checklist text.
    ///
    /// When the same block of rows appears several times in a row, importing it would give the
    /// checklist duplicated steps. Repeated blocks (1..4 rows x >=3 back-to-back identical copies,
    /// comparing normalised field1|field3|field5 per row) are detected and one copy per repetition
    /// is kept, the rest is stripped.
    /// Text without such repetitions passes through unchanged, apart from its empty lines.
    /// </summary>
    public static string CutLoops(string? txt, out int cut)
    {
        cut = 0;
        // Null reads as empty; carriage returns and blank lines are dropped.
        var rows = (txt ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        var keys = rows.Select(row =>
        {
            var f = row.Split('\t');
            // Rows with fewer than six tab fields compare on the whole trimmed row, and case is
            // ignored.
            return (f.Length < 6 ? row.Trim() : $"{f[1].Trim()}|{f[3].Trim()}|{f[5].Trim()}").ToUpperInvariant();
        }).ToList();
        var keep = new List<int>();
        int i = 0;
        while (i < rows.Count)
        {
            bool emitted = false;
            // Shorter periods are tried first, so six identical rows collapse as period 1 and keep
            // one row.
            for (int period = 1; period <= 4 && !emitted; period++)
            {
                if (i + period * 3 > rows.Count) break;
                int reps = 1;
                while (i + period * (reps + 1) <= rows.Count
                       && Enumerable.Range(0, period).All(k => keys[i + k] == keys[i + period * reps + k]))
                    reps++;
                if (reps >= 3)
                {
                    for (int k = 0; k < period; k++) keep.Add(i + k);
                    // For example, a two-row block repeated four times keeps 2 rows and adds 6 to
                    // cut.
                    cut += period * (reps - 1);
                    i += period * reps;
                    emitted = true;
                }
            }
            if (!emitted) { keep.Add(i); i++; }
        }
        return string.Join("\n", keep.Select(k => rows[k]));
    }
}
