using System.Text.Json;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>
/// Chart-page minimums lines. Each line carries the printed values for
/// every category (A-D; absent categories have no key), the line kind
/// (DA/MDA/OCA/""), and the conditional flag.
///
/// Pure — no DB dependency, unit-testable the same way ChartDmeTable is.
/// </summary>
public static class ChartMinimums
{
    public sealed record Line(string Name, string Kind, Dictionary<char, double> ByCat, bool Conditional = false);

    /// <summary>Parses minimums JSON (an array of line objects) into lines,
    /// in the order they appear. Lines without any positive category value
    /// are skipped; invalid JSON yields an empty list.
    /// </summary>
    public static List<Line> Parse(string? json)
    {
        var list = new List<Line>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any root other than an array yields an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var re in doc.RootElement.EnumerateArray())
            {
                // S is called only after the object check below, and a missing or non-string key
                // gives "".
                string S(string k)
                {
                    if (!re.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return "";
                    return (v.GetString() ?? "").Trim();
                }
                if (re.ValueKind != JsonValueKind.Object) continue;
                var byCat = new Dictionary<char, double>();
                // Only the keys "A" to "D" are read. A category is stored only when its value is a
                // positive number, so any other value counts as absent.
                foreach (char ch in "ABCD")
                    if (re.TryGetProperty(ch.ToString(), out var cv)
                        && cv.ValueKind == JsonValueKind.Number && cv.GetDouble() > 0) byCat[ch] = cv.GetDouble();
                bool cond = re.TryGetProperty("conditional", out var cb) && cb.ValueKind == JsonValueKind.True;
                // A line with no usable category value is dropped even if its name and kind are
                // valid.
                if (byCat.Count > 0)
                    list.Add(new Line(S("line"), S("kind").ToUpperInvariant(), byCat, cond));
            }
        }
        catch (JsonException) { }
        return list;
    }

    /// <summary>
    /// Type-aware selector: picks the line that fits the approach type
    /// letter, then the first value at or above the requested category.
    /// Returns null when no chart minimum is available.
    /// </summary>
    public static (double Minimum, string Label, bool IsMda)? Pick(string? json, string approachIdent, char category)
    {
        var rows = Parse(json);
        if (rows.Count == 0) return null;

        // Drop conditional lines when at least one non-conditional line
        // exists; conditional lines only survive when they're the only rows.
        if (rows.Any(l => !l.Conditional))
            rows = rows.Where(l => !l.Conditional).ToList();

        // The approach type letter from the ident decides which line family is preferred below.
        char typeLetter = ApproachStabilityEngine.TypeLetter(approachIdent);
        Line? cand;
        switch (typeLetter)
        {
            case 'G' or 'I' or 'J':
                // ILS/GLS: prefer ILS/GLS lines, then any DA
                cand = rows.FirstOrDefault(l => Contains(l, "ILS") || Contains(l, "GLS"))
                    ?? rows.FirstOrDefault(l => l.Kind == "DA");
                break;
            case 'B' or 'L' or 'U' or 'X':
                // LOC/LDA/SDF: prefer LOC/LDA/SDF-class lines first,
                // fall back to any non-DA line
                cand = rows.FirstOrDefault(l => Contains(l, "LOC") || Contains(l, "LDA") || Contains(l, "SDF"))
                    ?? rows.FirstOrDefault(l => l.Kind != "DA");
                break;
            case 'H' or 'P' or 'R':
                // RNAV: prefer LNAV/VNAV, then LPV, then LNAV lines
                cand = rows.FirstOrDefault(l => Contains(l, "LNAV/VNAV") || Contains(l, "LNAVVNAV"))
                    ?? rows.FirstOrDefault(l => Contains(l, "LPV"))
                    ?? rows.FirstOrDefault(l => Contains(l, "LNAV"))
                    ?? rows.FirstOrDefault();
                break;
            default:
                // others: prefer non-DA kinds, fall back to the first line
                cand = rows.FirstOrDefault(l => l.Kind != "DA") ?? rows.FirstOrDefault();
                break;
        }
        // cand is null only when no row matches and the branch has no final FirstOrDefault
        // fallback.
        if (cand == null) return null;

        double? v = null;
        char got = category;
        // The search runs upward from the requested category. For example, asking for B on a line
        // with only A=400 and C=420 returns 420 labelled "CAT C". A category outside A to D gives
        // null.
        foreach (char c in "ABCD".SkipWhile(c => c != category))
            if (cand.ByCat.TryGetValue(c, out double x)) { v = x; got = c; break; }
        if (v == null) return null;

        bool isMda = cand.Kind == "MDA" || (cand.Kind == "OCA" && typeLetter is not ('G' or 'I' or 'J'))
            && !Contains(cand, "LPV") && !Contains(cand, "VNAV");
        // Kind label so the overlay can show the right header
        // ("MDA" vs "DA") from the actual chart line.
        string kindUsed = cand.Kind switch
        {
            "MDA" => "MDA",
            "DA"  => "DA",
            "OCA" => "OCA",
            _     => isMda ? "MDA" : "DA",
        };
        // Trim is there because an empty line name would otherwise leave a leading space.
        return (v.Value, $"{cand.Name} {kindUsed} {v.Value:0} ft (CAT {got}, from the chart)".Trim(), isMda);
    }

    /// <summary>
    /// This drops spaces only, so "LNAV / VNAV" becomes "LNAV/VNAV" and matches, but "LNAV-VNAV"
    /// does not.
    /// </summary>
    internal static bool Contains(Line l, string w)
    {
        // Spaces are removed from the line name before matching.
        return l.Name.Replace(" ", "").Contains(w, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsDecisionAltitude(Line l) => l.Kind == "DA";
}
