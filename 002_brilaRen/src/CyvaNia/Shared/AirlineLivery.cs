namespace CyvaNia.Shared;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>The airline a SimBrief flight belongs to — by its own AIRLINE code, or the leading 3-letter company ICAO of its call sign.</summary>
public static class AirlineLivery
{
    /// <summary>
    /// Prefers a 3-character airline ICAO; otherwise takes the first three letters of a call sign
    /// like "RYR123" only when a digit follows them.
    /// </summary>
    public static string AirlineOf(SimBriefOfp ofp)
    {
        if (ofp == null) return "";
        string civa = (ofp.AirlineIcao ?? "").Trim().ToUpperInvariant();
        if (civa.Length == 3) return civa;
        string cs = (ofp.Callsign ?? "").Trim().ToUpperInvariant();
        return cs.Length > 3 && cs.Take(3).All(char.IsLetter) && char.IsDigit(cs[3]) ? cs.Substring(0, 3) : "";
    }

    /// <summary>
    /// Airline ICAO to livery name fragments; several codes can share one name, and lookup ignores
    /// case.
    /// </summary>
    private static readonly Dictionary<string, string[]> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RYR"] = new[] { "Ryanair" }, ["RUK"] = new[] { "Ryanair" }, ["MAY"] = new[] { "Malta Air" }, ["RYS"] = new[] { "Buzz" }, ["LDM"] = new[] { "Lauda" },
        ["EZY"] = new[] { "easyJet" }, ["EJU"] = new[] { "easyJet" }, ["EZS"] = new[] { "easyJet" },
        ["WZZ"] = new[] { "Wizz" }, ["WUK"] = new[] { "Wizz" }, ["WMT"] = new[] { "Wizz" },
        ["TAP"] = new[] { "TAP" }, ["IBE"] = new[] { "Iberia" }, ["VLG"] = new[] { "Vueling" }, ["AEA"] = new[] { "Air Europa" },
        ["DLH"] = new[] { "Lufthansa" }, ["EWG"] = new[] { "Eurowings" }, ["SWR"] = new[] { "Swiss" }, ["AUA"] = new[] { "Austrian" }, ["BAW"] = new[] { "British Airways" },
        ["AFR"] = new[] { "Air France" }, ["KLM"] = new[] { "KLM" }, ["TRA"] = new[] { "Transavia" }, ["TVF"] = new[] { "Transavia" }, ["SAS"] = new[] { "SAS", "Scandinavian" }, ["FIN"] = new[] { "Finnair" }, ["THY"] = new[] { "Turkish" },
        ["UAE"] = new[] { "Emirates" }, ["QTR"] = new[] { "Qatar" },
        ["AAL"] = new[] { "American" }, ["DAL"] = new[] { "Delta" }, ["UAL"] = new[] { "United" }, ["SWA"] = new[] { "Southwest" }, ["JBU"] = new[] { "JetBlue" }, ["ACA"] = new[] { "Air Canada" },
        ["QFA"] = new[] { "Qantas" }, ["SIA"] = new[] { "Singapore" },
    };

    /// <summary>
    /// Returns null for an unlisted code, which Matches reports as undecidable.
    /// </summary>
    public static string[] NamesFor(string icao) => Names.TryGetValue(icao ?? "", out var n) ? n : null;

    public static bool? Matches(string icao, SimLiveryInfo l)
    {
        var names = NamesFor(icao);
        if (names == null || l == null) return null;
        // Names and livery text are both normalised to lower-case letters and digits, so "Air
        // France" matches "airfrance" or "AIR_FRANCE".
        string all = Norm($"{l.Livery} {l.Folder} {l.Airline} {l.Title}");
        if (names.Any(n => all.Contains(Norm(n)))) return true;
        // With livery, folder and airline all blank, a miss on the title alone is undecided (null)
        // rather than false.
        return string.IsNullOrWhiteSpace(l.Livery) && string.IsNullOrWhiteSpace(l.Folder) && string.IsNullOrWhiteSpace(l.Airline) ? (bool?)null : false;
    }

    /// <summary>Is the planned registration flown? The livery name and folder are searched for the registration;
    /// only a planned registration of 3+ characters is compared.</summary>
    /// <param name="planReg">Registration the flight plan will carry.</param>
    /// <param name="l">Livery the sim reports.</param>
    /// <returns>True when the livery name or folder contains the planned registration; false together with the
    /// registration found when the livery name names another one; <see langword="null"/> otherwise.</returns>
    public static (bool? Match, string Reg) RegistrationMatches(string planReg, SimLiveryInfo l)
    {
        string r = Norm(planReg ?? "");
        // Registrations under 3 normalised characters are too short to search for without false
        // hits.
        if (r.Length < 3 || l == null) return (null, "");
        if (Norm(l.Livery + " " + l.Folder).Contains(r)) return (true, "");
        var cs = RegistrationIn(l.Livery);
        // A mismatch is reported only when another registration is found in the livery name; the
        // folder is not searched here.
        return cs.Length > 0 ? (false, cs) : (null, "");
    }

    /// <summary>Is this a SimBrief stock registration of the form N###SB?</summary>
    public static bool IsSimBriefStockRegistration(string reg)
    {
        string r = (reg ?? "").Trim().ToUpperInvariant();
        // Accepts N followed by 1 to 4 digits and SB, e.g. "N123SB".
        return Regex.IsMatch(r, @"^N[0-9]{1,4}SB$");
    }

    public static string RegistrationIn(string liveryName)
    {
        string n = (liveryName ?? "").ToUpperInvariant();
        // First looks for a hyphenated registration like "EI-ABC" or "9H-QAA", bounded so it is
        // not part of a longer token.
        var hit = Regex.Match(n, @"(?<![A-Z0-9-])([A-Z][A-Z0-9]?|[0-9][A-Z])-[A-Z0-9]{2,5}(?![A-Z0-9-])");
        if (hit.Success) return hit.Value;
        // Then an N-number like "N12345" or "N801AB"; the hyphenated form wins when both are
        // present.
        hit = Regex.Match(n, @"(?<![A-Z0-9-])N[1-9][0-9]{0,4}[A-Z]{0,2}(?![A-Z0-9-])");
        return hit.Success ? hit.Value : "";
    }

    /// <summary>
    /// Case-folded and stripped of spaces and punctuation before comparing.
    /// </summary>
    private static string Norm(string s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
