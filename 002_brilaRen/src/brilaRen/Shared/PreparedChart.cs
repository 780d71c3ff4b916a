using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>A prepared chart: its image type and georeference.</summary>
public class PreparedChartDto
{
    public string Id { get; set; } = "";
    public string Icao { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Event { get; set; } = "";
    public string MimeType { get; set; } = "image/jpeg";
    public ChartGeorefCornersDto Corners { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
}

/// <summary>A request to save a prepared chart: an image data URL plus
/// its georeference.</summary>
public class PreparedChartSaveRequest
{
    public string Icao { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Event { get; set; } = "";
    public string ImageDataUrl { get; set; } = "";
    public ChartGeorefCornersDto Corners { get; set; } = new();
}

/// <summary>An event with a count and the airports it covers.</summary>
public class PreparedChartEventDto
{
    public string Event { get; set; } = "";
    public int Count { get; set; }
    public List<string> Icaos { get; set; } = new();
}

public static class PreparedChart
{
    /// <summary>
    /// Keeping period for prepared charts, in days.
    /// </summary>
    public const int KeepDays = 28;

    /// The comparison key for a chart title: upper case, CAT I/II/III
    /// tags stripped, bracketed text unwrapped and whitespace collapsed.
    public static string NameFromTitle(string? title)
    {
        var s = (title ?? "").Trim().ToUpperInvariant();
        // Removes category tags and lists, e.g. "ILS RWY 27 CAT II/III" becomes "ILS RWY 27".
        s = Regex.Replace(s, @"\bCAT(?:EGORY)?\s*I{1,3}[ABC]?\b(?:\s*(?:/|,|&|AND)\s*(?:CAT\s*)?I{1,3}[ABC]?\b)*", " ");
        // Brackets are replaced by spaces, so "ILS (Y) RWY 27" compares like "ILS Y RWY 27".
        s = Regex.Replace(s, @"\(([^)]*)\)", " $1 ");
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// The prepared chart of an airport and kind that best matches the
    /// flown procedure names (highest MatchScore above 0), or null. An
    /// approach with no match falls back to a chart for a runway the
    /// names carry.
    public static PreparedChartDto? ForFlown(
        string icao, string kind, IReadOnlyCollection<string> names,
        IEnumerable<PreparedChartDto> charts)
    {
        // With no names, Max below would throw on an empty sequence.
        if (names.Count == 0) return null;
        var mine = charts.Where(c =>
            c.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase) &&
            c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).ToList();
        // OrderByDescending is stable, so on a tie the chart listed first wins.
        var best = mine
            .Select(c => (Chart: c, Score: names.Max(n => MatchScore(kind, c.Name, n))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .Select(x => x.Chart)
            .FirstOrDefault();
        // The runway fallback applies to approaches only; other kinds return the name match or
        // null.
        if (best != null || !kind.Equals("APP", StringComparison.OrdinalIgnoreCase))
            return best;
        // No name match on an approach: take a chart for the same runway.
        var runways = names.Select(RunwayOf)
            .Where(r => r.Length > 0).ToHashSet();
        return mine.FirstOrDefault(c => runways.Contains(RunwayOf(c.Name)));
    }

    /// The runway a chart or procedure name names: "R27-Y" gives 27,
    /// otherwise the first standalone two digits with an optional L/R/C,
    /// e.g. "ILS OR LOC Y RWY 27L" gives 27L; empty when there is none.
    public static string RunwayOf(string? name)
    {
        var s = (name ?? "").Trim().ToUpperInvariant();
        // Whole-name form: letter, two digits, optional L/R/C, optional dash and letter.
        var exact = Regex.Match(s, @"^[A-Z](\d{2}[LRC]?)-?[A-Z]?$"); // "R27-Y"
        if (exact.Success) return exact.Groups[1].Value;
        // The lookarounds keep the digits from sitting inside a longer number or word, so "RWY27"
        // gives no runway.
        return Regex.Match(s, @"(?<![\dA-Z])(\d{2}[LRC]?)(?![\dA-Z])").Groups[1].Value;
    }

    /// The id of a chart: kind + name, runs other than A-Z 0-9 as dashes.
    public static string IdOf(string kind, string name) =>
        $"{kind.Trim().ToUpperInvariant()}_{Regex.Replace(name.Trim().ToUpperInvariant(), @"[^A-Z0-9]+", "-").Trim('-')}";

    /// How well a chart name matches a flown procedure: 3 exact (or an
    /// approach whose ident letter matches the plate's), 2 a partial
    /// match, 1 the procedure base alone, 0 unrelated.
    public static int MatchScore(string kind, string? chartName, string proc)
    {
        var t = (chartName ?? "").Trim().ToUpperInvariant();
        var p = (proc ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0 || p.Length == 0) return 0;
        var compacted = Regex.Replace(t, @"[^A-Z0-9]", "");
        // A whole-word hit or the name with punctuation removed equal to the procedure counts as
        // exact, e.g. "RNAV-Z 27" compacts to "RNAVZ27".
        if (Regex.IsMatch(t, @"\b" + Regex.Escape(p) + @"\b") || compacted == p) return 3;
        if (kind.Equals("APP", StringComparison.OrdinalIgnoreCase))
        {
            var plateName = EventChartPack.ApproachName(p);
            // An unchanged name means ApproachName could not turn it into a plate name, so no
            // fuzzy match is tried.
            if (plateName == p)
                return 0;
            // The plate name: its first word, an optional ident letter and
            // "OR ..." alternatives, then the runway.
            var spoken = plateName.Split(' ');
            // Group 1 is the ident letter after the first word, e.g. "ILS Y RWY 27" gives Y; the
            // lookahead needs a space after it so a runway letter is not taken.
            var suffixed = Regex.Match(t, $@"^{Regex.Escape(spoken[0])}(?:\s+([A-Z])(?=\s))?(?:\s+OR\s+[A-Z/]+(?:\s+[A-Z](?=\s))?)?\s*(?:RWY\s*)?{Regex.Escape(spoken[^1])}\b");
            if (!suffixed.Success)
                return 0;
            var riders = suffixed.Groups[1].Value;
            var ident = Regex.Match(p, @"^[A-Z]\d+[LRC]?-?([A-Z])$").Groups[1].Value;
            // An ident on both sides decides the match exactly; a disagreeing letter rules the
            // chart out rather than lowering its score.
            if (riders.Length > 0 && ident.Length > 0)
                return riders == ident ? 3 : 0;
            return 2;
        }
        // The procedure form is two to five letters, one digit and an optional letter, e.g.
        // "ABCDE1A".
        var m = Regex.Match(p, @"^([A-Z]{2,5})(\d)([A-Z]?)$");
        if (!m.Success) return 0;
        var b = m.Groups[1].Value;
        var rwy = m.Groups[2].Value;
        var rider = m.Groups[3].Value;
        // The base, an optional extra letter, then digit and letter as separate tokens, e.g.
        // "ABCDE 1 A", scores as partial.
        if (Regex.IsMatch(t, $@"\b{b}[A-Z]?\s*{rwy}\s*{rider}\b")) return 2;
        // Only the base name with at most one extra letter scores 1.
        if (Regex.IsMatch(t, "^" + b + "[A-Z]?$")) return 1;
        return 0;
    }
}
