/*
 * Turns a rule name into an upper-case label of at most MaxLength characters, plus an ellipsis
 * when cut. It strips a short colon prefix and a trailing colour suffix, turns parentheses into
 * spaces, and applies the abbreviation table. It then drops filler words and keeps as many leading
 * words as fit.
 */
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>Shortens rule names to upper-case labels of at most MaxLength characters.</summary>
public static class RuleShortLabel
{
    public const int MaxLength = 28;

    /// <summary>
    /// Applied in array order, each to the previous output; \b matches whole words only, so
    /// "Engines" becomes ENG but "engineering" stays.
    /// </summary>
    private static readonly (Regex From, string To)[] Abbrev =
    [
        (new Regex(@"\btake[- ]?off\b", RegexOptions.IgnoreCase), "T/O"),
        (new Regex(@"\bafter landing\b", RegexOptions.IgnoreCase), "AFTER LDG"),
        (new Regex(@"\bseat ?belts?\b", RegexOptions.IgnoreCase), "SEATBELTS"),
        (new Regex(@"\bapproach\b", RegexOptions.IgnoreCase), "APP"),
        (new Regex(@"\bengines?\b", RegexOptions.IgnoreCase), "ENG"),
        (new Regex(@"\bparking brake\b", RegexOptions.IgnoreCase), "PARK BRK"),
        (new Regex(@"\bauto ?brakes?\b", RegexOptions.IgnoreCase), "AUTOBRK"),
        (new Regex(@"\btransponder\b", RegexOptions.IgnoreCase), "XPDR"),
        (new Regex(@"\baltitude\b", RegexOptions.IgnoreCase), "ALT"),
    ];

    private static readonly HashSet<string> Small =
        new(StringComparer.OrdinalIgnoreCase) { "the", "a", "an", "for", "during", "of", "to", "at" };

    public static string Of(string name)
    {
        var s = (name ?? "").Trim();
        // Removes only 1 to 12 non-colon characters before a colon: "Takeoff: Lights" becomes
        // "Lights", but a longer lead-in stays.
        s = Regex.Replace(s, @"^[^:]{1,12}:\s*", "");                                                    // "Takeoff: ..." prefix
        s = Regex.Replace(s, @"\s*-\s*(Amber|Red|Yellow|Orange|Green)\s*$", "", RegexOptions.IgnoreCase); // "- Amber" suffix
        s = s.Replace("(", " ").Replace(")", " ");
        foreach (var (from, to) in Abbrev)
        {
            s = from.Replace(s, to);
        }

        // Removing empty entries absorbs the doubled spaces left by the parenthesis step.
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !Small.Contains(w)).ToList();
        if (words.Count == 0)
        {
            return "";
        }

        // Keep as many leading words as fit in MaxLength, then an ellipsis; a single overlong first word is cut.
        var label = "";
        foreach (var w in words)
        {
            var next = label.Length == 0 ? w : label + " " + w;
            if (next.Length > MaxLength)
            {
                // An overlong first word is cut to 28 characters, so with the ellipsis the label
                // is 29.
                var kept = label.Length == 0 ? w[..MaxLength] : label;
                return (kept + "…").ToUpperInvariant();
            }

            label = next;
        }

        return label.ToUpperInvariant();
    }
}
