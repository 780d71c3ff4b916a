using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// Matching a simulator title against a model row.
/// </summary>
public static class AircraftTitleMatch
{
    /// <summary>
    /// One word of a match group, found in the title as it is, except that a run of two or more
    /// "x" after a digit stands for as many digits: "a3xx" matches "a320".
    /// </summary>
    public static bool WordIn(string title, string word)
    {
        if (word.Length == 0) return true;
        // Without a digit followed by "xx" the word is a plain ordinal substring test; Matches has
        // already lower-cased both sides.
        if (!Regex.IsMatch(word, @"\dxx"))
            return title.Contains(word, StringComparison.Ordinal);
        // The word is escaped first, so its other characters stay literal; "a3xx" becomes a3\d{2}.
        var pattern = Regex.Replace(Regex.Escape(word), @"(?<=\d)x{2,}", m => $"\\d{{{m.Length}}}");
        return Regex.IsMatch(title, pattern);
    }

    /// <summary>True when <paramref name="titleMatch"/> has a group whose words all occur in <paramref name="title"/>, and none of <paramref name="titleExclude"/>'s groups does.</summary>
    public static bool Matches(string title, string titleMatch, string titleExclude)
    {
        var t = (title ?? "").ToLowerInvariant();
        if (t.Length == 0 || string.IsNullOrWhiteSpace(titleMatch)) return false;
        // Exclusion is checked first, so a title that hits an exclude group fails even when an
        // include group matches.
        if (Groups(titleExclude).Any(excludeWords => excludeWords.Length > 0 && excludeWords.All(w => WordIn(t, w))))
            return false;
        return Groups(titleMatch).Any(includeWords => includeWords.Length > 0 && includeWords.All(w => WordIn(t, w)));
    }

    internal static IEnumerable<string[]> Groups(string s) =>
        (s ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>First row (lowest priority, then model name) the title matches; null when none.</summary>
    public static AircraftModelDto Find(string title, IEnumerable<AircraftModelDto> models) =>
        models.Where(m => Matches(title, m.TitleMatch, m.TitleExclude))
              .OrderBy(m => m.Priority).ThenBy(m => m.Model).FirstOrDefault();
}
