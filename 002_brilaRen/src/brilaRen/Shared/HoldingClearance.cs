using System.Globalization;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>Parse holding-clearance inputs: inbound `R180`, leg `4NM`,
/// EFC `0125Z`.</summary>
public static class HoldingClearance
{
    /// <summary>Inbound radial axis. Accepts a bare number ("180", 1..360,
    /// "000" = 360), an `R` prefix ("R180" / "RAD180" / "RADIAL 180"), or the
    /// `R`-suffix form ("360R"). For the R forms the first value is the
    /// opposite course (1..360) and the second the written radial modulo 360;
    /// a bare number fills only the first. Returns <c>(null,null)</c> when
    /// unreadable.</summary>
    public static (int? Inbound, int? Radial) ParseInbound(string? text)
    {
        string t = (text ?? "").Trim().ToUpperInvariant().Replace("°", "");
        if (t.Length == 0) return (null, null);
        // Group 1 holds the prefix form and group 2 the "360R" form. At most three digits are
        // accepted, and anything else falls through to the bare-number check.
        Match mPos = Regex.Match(t, @"^(?:R|RAD|RADIAL)\s*(\d{1,3})$|^(\d{1,3})\s*R$");
        if (mPos.Success)
        {
            int v = int.Parse(mPos.Groups[1].Success ? mPos.Groups[1].Value : mPos.Groups[2].Value, CultureInfo.InvariantCulture);
            if (v < 0 || v > 360) return (null, null);
            // R090 gives 270. R180 gives 0, which is reported as 360. R360 gives a second value of
            // 0.
            int inbound = (v + 180) % 360;                    // opposite course
            return (inbound == 0 ? 360 : inbound, v % 360);
        }
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
            && n >= 1 && n <= 360) return (n, null);
        // A failed TryParse also leaves n at 0, so the all-zero check is what accepts "000" or "0"
        // as north.
        if (n == 0 && t.Trim('0').Length == 0 && t.Length > 0) return (360, null);   // north = "000"
        return (null, null);
    }

    /// <summary>Leg length from the leg token — "4NM" (up to 30 NM), a
    /// minute clearance "1'" / "1MIN" / "1MINS" (up to 5 minutes), or a bare
    /// number (>5 = NM). One value of the result is non-null, or
    /// <c>(null,null)</c>.</summary>
    public static (double? Nm, double? Min) ParseLeg(string? text)
    {
        // A decimal comma becomes a point, so "1,5" reads as 1.5.
        string t = (text ?? "").Trim().ToUpperInvariant().Replace(',', '.');
        if (t.Length == 0) return (null, null);
        // A bare "M" is not in the mile list, so it falls through to the minute limit of 5 or
        // less.
        Match m = Regex.Match(t, @"^(\d+(?:\.\d+)?)\s*(NM|MILES?|MI|M|MIN|MINS|MINUTES?|')?$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0) return (null, null);
        string unit = m.Groups[2].Value;
        if (unit is "NM" or "MILE" or "MILES" or "MI")
            return v <= 30 ? (v, null) : (null, null);
        // A bare number of 5 or less is read as minutes. Above 5, up to 30, it is read as miles.
        if (unit.Length == 0 && v > 5) return v <= 30 ? (v, null) : (null, null);   // bare number = NM
        return v <= 5 ? (null, v) : (null, null);
    }

    /// <summary>Expect-further-clearance time — UTC HHMM (optional trailing Z or ':'). Rolls to
    /// tomorrow when the stamp is >12 h in the past; <c>null</c> = malformed.</summary>
    public static DateTime? ParseEfc(string? text, DateTime nowUtc)
    {
        // The trailing Z, any colons and any H are removed, so "01:25Z" and "0125" read the same.
        string x = (text ?? "").Trim().ToUpperInvariant().TrimEnd('Z').Replace(":", "").Replace("H", "");
        // Three digits mean H:MM, so "125" is 01:25.
        if (!Regex.IsMatch(x, @"^\d{3,4}$")) return null;
        int v = int.Parse(x, CultureInfo.InvariantCulture);
        int hh = v / 100, mm = v % 100;
        if (hh > 23 || mm > 59) return null;
        var efc = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, hh, mm, 0, DateTimeKind.Utc);
        // Example: at 23:00Z an EFC of 0100 lies 22 h in the past, so it becomes 01:00 on the next
        // day.
        return (nowUtc - efc).TotalHours > 12 ? efc.AddDays(1) : efc;
    }
}
