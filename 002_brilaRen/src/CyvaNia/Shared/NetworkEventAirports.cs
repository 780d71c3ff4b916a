/*
 * Splits free-form airport entries into unique upper-case codes.
 */
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

public static class NetworkEventAirports
{
    public static List<string> IcaoCodes(IEnumerable<string> entries)
    {
        // Example: ["egll/egkk", "LFPGLFPO"] gives EGLL, EGKK, LFPG, LFPO; only letter-only tokens
        // longer than four whose length divides by four are cut into four-letter pieces.
        return entries
            .SelectMany(a => Regex.Split((a ?? "").ToUpperInvariant(), "[^A-Z0-9]+"))
            .SelectMany(a => a.Length > 4 && a.Length % 4 == 0 && a.All(char.IsLetter)
                ? Enumerable.Range(0, a.Length / 4).Select(i => a.Substring(i * 4, 4))
                : new[] { a })
            .Where(a => a.Length > 0)
            .Distinct()
            .ToList();
    }
}
