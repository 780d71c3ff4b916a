using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>Narrows route flights to the ICAO type codes of a selected aircraft.</summary>
public static class OpenSkyAircraftFilter
{
    /// <summary>
    /// An exact match here returns only that code, before any fragment check; "A20N" never widens
    /// to include "A320".
    /// </summary>
    private static readonly string[] ExactCodes = { "A20N", "A21N", "A19N", "A35K", "A359", "A388", "B738", "B737", "B739", "B735", "E55P", "TBM9", "C208", "KODI", "CL60", "DA40", "DA62" };

    // first fragment found in the selection wins
    private static readonly (string Fragment, string[] Codes)[] ByName =
    {
        ("A320", new[] { "A320", "A20N" }),
        ("A321", new[] { "A321", "A21N" }),
        ("A319", new[] { "A319", "A19N" }),
        ("A318", new[] { "A318" }),
        ("A3501000", new[] { "A35K" }),
        ("A350900", new[] { "A359" }),
        ("A350", new[] { "A359", "A35K" }),
        ("A380", new[] { "A388" }),
        ("737800", new[] { "B738" }),
        ("737700", new[] { "B737" }),
        ("737900", new[] { "B739" }),
        ("737500", new[] { "B735" }),
        ("PHENOM300", new[] { "E55P" }),
        ("TBM930", new[] { "TBM9" }),
        ("TBM900", new[] { "TBM9" }),
        ("CARAVAN208", new[] { "C208" }),
        ("KODIAK", new[] { "KODI" }),
        ("CHALLENGER650", new[] { "CL60" }),
        ("DA40", new[] { "DA40" }),
        ("DA62", new[] { "DA62" }),
    };

    /// <summary>The type codes that match a selected aircraft name or code, or none when it cannot be read as one.</summary>
    public static string[] TypeCodes(string selected)
    {
        string key = Regex.Replace((selected ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
        foreach (string code in ExactCodes)
        {
            if (key == code) { return new[] { code }; }
        }
        foreach ((string fragment, string[] codes) in ByName)
        {
            // List order matters: "A3501000" and "A350900" sit before "A350", or the broader entry
            // would always win.
            if (key.Contains(fragment)) { return codes.ToArray(); }
        }
        // Unrecognised input is used as its own code only if it looks like a designator: a letter
        // then 1-3 letters or digits.
        return Regex.IsMatch(key, "^[A-Z][A-Z0-9]{1,3}$") ? new[] { key } : Array.Empty<string>();
    }

    /// <summary>The flights flown by the selected type, or all of them when none match.</summary>
    public static List<OpenSkyArrivalDto> Apply(IEnumerable<OpenSkyArrivalDto> routeFlights, string selected, out bool usedFallback)
    {
        List<OpenSkyArrivalDto> flights = routeFlights.ToList();
        HashSet<string> codes = TypeCodes(selected).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Flights with no type code are trimmed to "" and never match.
        List<OpenSkyArrivalDto> matching = flights.Where(f => codes.Contains((f.AircraftTypeCode ?? "").Trim())).ToList();
        // An empty result, whether from an unreadable selection or no flights of that type, falls
        // back to every flight and sets usedFallback.
        usedFallback = matching.Count == 0;
        return usedFallback ? flights : matching;
    }
}
