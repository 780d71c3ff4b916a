using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>Virtual-airline detection and aircraft grouping.</summary>
public static class NetworkFleet
{
    // pilot-chosen remarks; not an airline if it names one of the services people mention instead
    private static readonly Regex Domain = new Regex(@"^[A-Z0-9-]+(\.[A-Z0-9-]+)*\.[A-Z]{2,6}$", RegexOptions.Compiled);
    /// <summary>
    /// Matched with Contains on the upper-cased name, so any domain holding one of these, including
    /// subdomains, is rejected.
    /// </summary>
    private static readonly string[] NotAirline = { "SIMBRIEF", "VATSIM", "IVAO", "NAVIGRAPH", "CHARTFOX", "FLIGHTSIM.TO", "TWITCH",
        "YOUTUBE", "YOUTU.BE", "DISCORD", "FACEBOOK", "INSTAGRAM", "TIKTOK", "TWITTER", "X.COM", "KICK.COM", "VASYSTEM", "FSHUB", "SMARTCARS" };
    /// <summary>
    /// Needs "VIRTUAL" anywhere or "VA" as a whole dash- or dot-separated label, so "vaxair.com"
    /// does not count but "xyz-va.com" does.
    /// </summary>
    private static readonly Regex SaysVirtual = new Regex(@"VIRTUAL|(^|[-.])VA([-.]|$)", RegexOptions.Compiled);

    /// <summary>The virtual airline a pilot wrote in their remarks (a website domain that says it is virtual), or "".</summary>
    public static string VirtualAirline(string remarks)
    {
        if (string.IsNullOrWhiteSpace(remarks)) { return ""; }
        // Splitting on spaces, tabs, newlines, '|' and ',' only means a domain stuck to other text
        // by other punctuation fails the Domain test.
        foreach (string word in remarks.ToUpperInvariant().Split(new[] { ' ', '\t', '\r', '\n', '|', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string name = word;
            // a labelled URL such as "WEB=HTTPS://..." keeps the part after the label
            Match labelled = Regex.Match(name, @"^([A-Z]{2,6})[=/](.+)$");
            if (labelled.Success) { name = labelled.Groups[2].Value; }
            name = Regex.Replace(name, @"^(HTTPS?://)?(WWW\.)?", ""); // scheme/host from a pasted URL
            int slash = name.IndexOf('/');
            if (slash >= 0) { name = name.Substring(0, slash); } // ryanair.com/gb/en -> ryanair.com
            // Drops sentence punctuation after a domain; the 4-60 length limit below keeps out
            // tiny or runaway tokens.
            name = name.TrimEnd('.', ';', ':', ')');
            if (name.Length >= 4 && name.Length <= 60 && Domain.IsMatch(name) && !NotAirline.Any(n => name.Contains(n)) && SaysVirtual.IsMatch(name))
            {
                // The first qualifying word wins; later domains in the remarks are ignored.
                return name.ToLowerInvariant();
            }
        }
        return "";
    }

    /// <summary>The maker of a pilot's aircraft ("Airbus" / "Boeing" / ""), from the type in their flight plan.</summary>
    public static string Maker(string aircraft)
    {
        // Picks the longest 3-4 character part of a slash-separated plan entry, so "H/B738/L"
        // gives "B738"; on a tie the first part wins.
        string type = (aircraft ?? "").ToUpperInvariant().Split('/', StringSplitOptions.TrimEntries).Where(p => p.Length >= 3 && p.Length <= 4).OrderByDescending(p => p.Length).FirstOrDefault() ?? "";
        // BCS1 and BCS3 count as Airbus along with the A3xx, neo and A400 codes.
        if (Regex.IsMatch(type, @"^(A3\d[\dA-Z]|A(19|20|21)N|BCS[13]|A400)$")) { return "Airbus"; }
        if (Regex.IsMatch(type, @"^(B7\d[\dA-Z]|B3[789X]M)$")) { return "Boeing"; }
        return "";
    }

    /// <summary>A named family for a pilot's aircraft type (unrecognised types group as "other types", "" if there is none).</summary>
    public static string Family(string aircraft)
    {
        string type = (aircraft ?? "").ToUpperInvariant().Split('/', StringSplitOptions.TrimEntries).Where(p => p.Length >= 3 && p.Length <= 4).OrderByDescending(p => p.Length).FirstOrDefault() ?? "";
        // No usable type code gives "" instead of "other types".
        if (type.Length == 0) { return ""; }
        (string Pattern, string Name)[] families =
        {
            (@"^(A318|A319|A320|A321|A19N|A20N|A21N)$", "A320 family"), (@"^BCS[13]$", "A220"), (@"^(A30[0-9B]|A310)$", "A300 / A310"), (@"^A33\d$", "A330"), (@"^A34\d$", "A340"),
            (@"^(A35\d|A35K)$", "A350"), (@"^A38\d$", "A380"), (@"^(B73\d|B3[789X]M)$", "B737"), (@"^B74\d|^B74[A-Z]$", "B747"), (@"^B75\d$", "B757"), (@"^B76\d$", "B767"),
            (@"^(B77\d|B77[LW])$", "B777"), (@"^(B78\d|B78X)$", "B787"), (@"^(B712|MD8\d|MD90|DC9\d?)$", "MD-80 / 717"), (@"^(MD11|DC10)$", "MD-11 / DC-10"),
            (@"^(E17\d|E19\d|E29\d|E75[LS])$", "E-Jets"), (@"^(E135|E140|E145)$", "ERJ"), (@"^CRJ[1-9X]$", "CRJ"), (@"^AT[4-7]\d$", "ATR"), (@"^DH8[A-D]$", "Dash 8"), (@"^CONC$", "Concorde"),
            (@"^(C25[A-C]|C500|C501|C510|C525|C550|C55B|C560|C56X|C650|C680|C68A|C700|C750|E50P|E55P|E545|E550|FA[0-9][0-9X]|F2TH|F900|FA7X|FA8X|FA6X|CL30|CL35|CL60|GL5T|GL7T|GLEX|GLF[2-6]|G280|LJ[2-7]\d|H25[AB]|HDJT|PC24|SF50|BE40|PRM1|EA50)$", "Business jets"),
            (@"^(C1[5-9]\d|C2[0-1]\d|C208|C210|C310|C340|C414|C421|P28[A-Z]|PA\d\d|PA[2-4]\d[A-Z]?|SR2[02]|S22T|DA[2-6]\d|DV20|TBM\d|PC12|PC6T?|B350|BE[2-9]\d|BE\d\d[A-Z]?|M20[PT]|P46T|KODI|C182|C177|AA5|RV\d+|DR40|TB[1-2]\d|PC21|EV97|CRUZ|DHC[2-6]|Y12|BN2P|DH8?C)$", "General aviation"),
        };
        // Checked in list order and the first match wins, so a code fitting two patterns takes the
        // earlier family.
        foreach ((string pattern, string name) in families)
        {
            if (Regex.IsMatch(type, pattern)) { return name; }
        }
        return "other types";
    }
}
