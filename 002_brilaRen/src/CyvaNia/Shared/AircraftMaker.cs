using System;
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>
/// Maps simulator model labels to a maker family and checks rule aircraft against a model.
/// </summary>
public static class AircraftMaker
{
    /// <summary>Constructor / family names.</summary>
    public const string Airbus = "AIRBUS";

    public const string Boeing = "BOEING";

    /// <summary>Constructor family of a simulator model label, e.g. "Airbus A220" / "Airbus - ToLiss - A321neo" /
    /// "A319 ULTRA - ProJet" → Airbus; "Boeing 737-800" / "Boeing - 777-300ER" / "PMDG 737-700" → Boeing. "" when unknown.</summary>
    public static string Of(string model)
    {
        string m = (model ?? "").Trim().ToUpperInvariant();
        if (m.Length == 0) return "";
        // Matches by prefix, known Airbus add-on markers, or an "A" followed by a 2xx/3xx type
        // number at the start.
        if (m.StartsWith(Airbus) || m.Contains("FENIX") || m.Contains("A32NX") || m.Contains("A339") ||
            Regex.IsMatch(m, @"^A ?[23][0-9]{2}")) return Airbus;
        // Airbus is tested first, so a label matching both families counts as Airbus.
        if (m.StartsWith(Boeing) || m.Contains("PMDG 7") || Regex.IsMatch(m, @"^B ?7[0-9]{2}")) return Boeing;
        return "";
    }

    /// <summary>Does a rule's aircraft apply to the current sim model?
    /// Blank or "ALL" = every aircraft; a family word ("AIRBUS"/"BOEING") = any of the family; otherwise it matches
    /// when it equals — case-insensitive — the sim model.</summary>
    /// <param name="ruleAircraft">Raw rule field.</param>
    /// <param name="model">Sim model label.</param>
    public static bool Applies(string ruleAircraft, string model)
    {
        string r = (ruleAircraft ?? "").Trim();
        if (r.Length == 0 || r.Equals("ALL", System.StringComparison.OrdinalIgnoreCase)) return true;
        if (r.Equals(Airbus, System.StringComparison.OrdinalIgnoreCase) || r.Equals(Boeing, System.StringComparison.OrdinalIgnoreCase))
            return Of(model).Equals(r, System.StringComparison.OrdinalIgnoreCase);
        // Any other rule must equal the whole trimmed model label; partial labels do not match.
        return string.Equals(r, (model ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
    }
}
