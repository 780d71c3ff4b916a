using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>OFP route-string helpers for the Route column: build a route from SimBrief
/// waypoints, and turn an approach fix sequence into a filable route segment.</summary>
public static class RouteString
{
    private static readonly Regex CommentRx = new(@"<!--\s*sfm-route:\s*(.+?)\s*-->");

    /// <summary>True for a navaid distance fix — a 3- or 4-letter identifier followed by
    /// 1–2 digits ("ERO6", "ESL17", "BGE10"). Five-letter waypoint names never match.</summary>
    public static bool IsNavaidDistanceFix(string ident) =>
        Regex.IsMatch((ident ?? "").Trim(), @"^[A-Za-z]{3,4}\d{1,2}$");

    /// <summary>An approach fix sequence minus navaid named fixes, which are routing
    /// artifacts rather than things to file. Drops navaid distance fixes ("ERO6") and
    /// fixes of two letters and three digits whose letters start a three-letter navaid
    /// in the sequence ("ER123" with ERO present).</summary>
    public static List<string> WithoutNavaidNamedFixes(IEnumerable<string> approachFixes)
    {
        // Null entries become empty strings and everything is upper-cased, so the filters and the
        // navaid lookup below compare case-insensitively.
        var fixes = (approachFixes ?? Enumerable.Empty<string>()).Select(f => (f ?? "").Trim().ToUpperInvariant()).ToList();
        // Collects the first two letters of every three-letter all-letter ident. "ERO" yields
        // "ER", which later drops "ER123".
        var navaids = fixes.Where(f => f.Length == 3 && f.All(char.IsLetter)).Select(f => f[..2]).ToHashSet();
        // The input order is kept and duplicates stay. Only the two kinds of navaid named fix are
        // removed.
        return fixes.Where(f =>
            !IsNavaidDistanceFix(f) &&
            !(f.Length == 5 && char.IsLetter(f[0]) && char.IsLetter(f[1]) && f[2..].All(char.IsDigit) && navaids.Contains(f[..2]))
        ).ToList();
    }

    /// <summary>
    /// Builds a route from waypoints: the departure and arrival airport idents at the ends
    /// are dropped, the SID and STAR names (when given) lead and trail, fixes without an
    /// airway are joined by DCT, and consecutive fixes on the same airway are collapsed
    /// to the exit fix.
    /// </summary>
    public static string Build(
        IReadOnlyList<RouteWaypoint> waypoints, string depIcao, string arrIcao,
        string? sidProc = null, string? starProc = null)
    {
        // Waypoints with a blank ident are skipped, so they never add an airway or a DCT hop.
        var fixes = waypoints.Where(w => !string.IsNullOrWhiteSpace(w.Ident)).ToList();
        // Only the first and last entries are checked against the airports. An airport ident in
        // the middle of the list stays in the route.
        if (fixes.Count > 0 && string.Equals(fixes[0].Ident, depIcao, StringComparison.OrdinalIgnoreCase)) fixes.RemoveAt(0);
        if (fixes.Count > 0 && string.Equals(fixes[^1].Ident, arrIcao, StringComparison.OrdinalIgnoreCase)) fixes.RemoveAt(fixes.Count - 1);

        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(sidProc)) parts.Add(sidProc.Trim().ToUpperInvariant());
        if (fixes.Count > 0)
        {
            // The first fix is written without an airway in front of it, because its own airway
            // field is not read.
            parts.Add(fixes[0].Ident);
            string? lastAwy = null;
            for (int i = 1; i < fixes.Count; i++)
            {
                var w = fixes[i];
                var awy = (w.Airway ?? "").Trim();
                // An empty airway never counts as a continuation, so each direct leg adds its own
                // DCT.
                if (awy.Length > 0 && awy == lastAwy)
                {
                    // Still on the same airway: only the exit fix matters for filing.
                    parts[^1] = w.Ident;
                    continue;
                }
                parts.Add(awy.Length > 0 ? awy : "DCT");
                parts.Add(w.Ident);
                // After a direct leg this is reset to null, so a later fix on a reused airway name
                // starts a new airway run.
                lastAwy = awy.Length > 0 ? awy : null;
            }
        }
        if (!string.IsNullOrWhiteSpace(starProc)) parts.Add(starProc.Trim().ToUpperInvariant());
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Route that fits the currently selected approach: the OFP route — or, when there
    /// is none, the ATC route — without DCT, airports, runways and speed/level groups,
    /// led by the SID and trailed by the STAR, with the approach fixes not yet on it
    /// appended. Navaid named fixes are dropped; the result is prefixed DEP[/rwy] and
    /// suffixed ARR[/rwy]. Empty when the route holds no fixes.
    /// </summary>
    public static string WithApproach(string? ofpRoute, string? atcRoute, string? sid, string? star,
        IEnumerable<string> approachFixes, string dep, string depRwy, string arr, string arrRwy)
    {
        dep = (dep ?? "").Trim().ToUpperInvariant();
        arr = (arr ?? "").Trim().ToUpperInvariant();
        sid = (sid ?? "").Trim().ToUpperInvariant();
        star = (star ?? "").Trim().ToUpperInvariant();
        // The OFP route describes the trip even when the briefing hasn't been pushed to
        // the ATC plan; only fall back to the ATC route when there is no OFP route.
        var source = string.IsNullOrWhiteSpace(ofpRoute) ? atcRoute ?? "" : ofpRoute;
        // Remove any / suffix
        var route = source.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Split('/', StringSplitOptions.None)[0].Trim().ToUpperInvariant())
            .Where(t => t.Length > 0 && t != "DCT" && t != dep && t != arr && t != sid && t != star
                && !Regex.IsMatch(t, @"^RW\d") // runway idents from ATC/OFP (e.g. RW04L)
                && !Regex.IsMatch(t, @"^[NKM]\d{3,4}[FASM]\d{3,4}$")) // ICAO altitudes like N0492F390
            .ToList();
        // This returns before the SID, STAR or approach fixes are added, so approach fixes alone
        // never make a route.
        if (route.Count == 0) return "";

        // The SID and STAR were stripped out above, so adding them here places each one exactly
        // once, at the ends.
        if (sid.Length > 0) route.Insert(0, sid);
        if (star.Length > 0) route.Add(star);

        // Seeded with the route, so an approach fix already present is not appended again. Add
        // returning false also drops duplicates within the approach fixes.
        var joined = new HashSet<string>(route, StringComparer.OrdinalIgnoreCase);
        foreach (var fix in WithoutNavaidNamedFixes(approachFixes))
        {
            // Approach fixes go after the STAR. The filters match the route filters, and also drop
            // idents that start with a digit.
            if (fix.Length > 0 && fix != "DCT" && fix != dep && fix != arr && fix != sid && fix != star && !char.IsDigit(fix[0])
                && !Regex.IsMatch(fix, @"^RW\d") && !Regex.IsMatch(fix, @"^[NKM]\d{3,4}[FASM]\d{3,4}$")
                && joined.Add(fix)) route.Add(fix);
        }

        var dr = PlainRunway(depRwy);
        var ar = PlainRunway(arrRwy);
        var parts = new List<string>();
        // When dep is empty, no departure token is written at all, even if a runway is given.
        if (dep.Length > 0) parts.Add(dr.Length > 0 ? dep + "/" + dr : dep);
        parts.AddRange(route);
        if (arr.Length > 0) parts.Add(ar.Length > 0 ? arr + "/" + ar : arr);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// SID + arrival transition (+ approach fixes) as a filable route segment:
    /// DEP[/rwy] followed by the fixes. Navaid named fixes (approach names like "ERO")
    /// are dropped. Empty when neither source produced anything.
    /// </summary>
    public static string SidThenApproach(IEnumerable<string> sidFixes, IEnumerable<string> approachFixes,
        string dep, string depRwy, string arr, string arrRwy) =>
        SidStarApproach(sidFixes, null, approachFixes, dep, depRwy, arr, arrRwy);

    /// <summary>
    /// SID + STAR + arrival transition (+ approach fixes) as a filable route segment:
    /// DEP[/rwy] followed by the fixes and ARR[/rwy]. Navaid named fixes are dropped.
    /// Empty when none of the sources produced anything.
    /// </summary>
    public static string SidStarApproach(IEnumerable<string>? sidFixes, IEnumerable<string>? starFixes,
        IEnumerable<string> approachFixes, string dep, string depRwy, string arr, string arrRwy)
    {
        dep = (dep ?? "").Trim().ToUpperInvariant();
        arr = (arr ?? "").Trim().ToUpperInvariant();
        // Every source is filtered the same way, and Distinct keeps the first occurrence. A fix
        // shared by the SID and the STAR appears only in the SID position.
        var fixes = (sidFixes ?? Enumerable.Empty<string>()).Concat(starFixes ?? Enumerable.Empty<string>()).Concat(WithoutNavaidNamedFixes(approachFixes))
            .Select(f => (f ?? "").Trim().ToUpperInvariant())
            .Where(f => f.Length > 0 && f != "DCT" && f != dep && f != arr && !char.IsDigit(f[0])
                      && !Regex.IsMatch(f, @"^RW\d"))
            .Distinct().ToList();
        // Returns before the airports are added, so with no fixes nothing is returned, not even
        // "DEP ARR".
        if (fixes.Count == 0) return "";
        var dr = StripRunwayPrefix(depRwy);
        var ar = StripRunwayPrefix(arrRwy);
        var parts = new List<string>();
        if (dep.Length > 0) parts.Add(dr.Length > 0 ? dep + "/" + dr : dep);
        parts.AddRange(fixes);
        if (arr.Length > 0) parts.Add(ar.Length > 0 ? arr + "/" + ar : arr);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// The route with the departure and arrival airports at its ends (bare or with a
    /// /runway suffix) replaced by DEP[/rwy] and ARR[/rwy]. Empty when nothing but the
    /// airports remains.
    /// </summary>
    public static string EventRoute(string route, string dep, string depRwy, string arr, string arrRwy)
    {
        dep = (dep ?? "").Trim().ToUpperInvariant();
        arr = (arr ?? "").Trim().ToUpperInvariant();
        // Splits on any whitespace, unlike the routes split only on spaces above.
        var t = (route ?? "").ToUpperInvariant().Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
        // Only the end tokens are removed, whether they are bare or carry a runway suffix. The
        // result then gets the newly given runways.
        if (t.Count > 0 && IsAirportToken(t[0], dep)) t.RemoveAt(0);
        if (t.Count > 0 && IsAirportToken(t[^1], arr)) t.RemoveAt(t.Count - 1);
        if (t.Count == 0) return "";
        var dr = RunwayWithoutPrefix(depRwy);
        var ar = RunwayWithoutPrefix(arrRwy);
        var parts = new List<string>();
        if (dep.Length > 0) parts.Add(dr.Length > 0 ? dep + "/" + dr : dep);
        parts.AddRange(t);
        if (arr.Length > 0) parts.Add(ar.Length > 0 ? arr + "/" + ar : arr);
        return string.Join(' ', parts);
    }

    /// <summary>APT.DAT records runway #1 as RW06 — filing wants the plain number.</summary>
    internal static string PlainRunway(string r)
    {
        r = (r ?? "").Trim().ToUpperInvariant();
        // For example, "rw06" becomes "06", and "27L" is returned unchanged.
        return r.StartsWith("RW") ? r[2..] : r;
    }

    /// <summary>Runway number without an "RW" prefix.</summary>
    internal static string StripRunwayPrefix(string r)
    {
        r = (r ?? "").Trim().ToUpperInvariant();
        return r.StartsWith("RW") ? r[2..] : r;
    }

    /// <summary>Runway number without an "RW" prefix.</summary>
    internal static string RunwayWithoutPrefix(string r)
    {
        r = (r ?? "").Trim().ToUpperInvariant();
        return r.StartsWith("RW") ? r[2..] : r;
    }

    /// <summary>True when the token is the airport, bare or with a /runway suffix.</summary>
    internal static bool IsAirportToken(string t, string icao) =>
        icao.Length > 0 && (t == icao || t.StartsWith(icao + "/"));

    /// <summary>
    /// The route wrapped in the XML comment FromPln recognizes, with "--" reduced so the
    /// comment stays valid. Null when there is no route.
    /// </summary>
    public static string? ToComment(string route)
    {
        // An XML comment may not contain "--". Collapsing "--" to "-" changes the route text, and
        // the change is not undone when it is read back.
        route = (route ?? "").Replace("--", "-").Trim();
        // HtmlEncode keeps '<', '>' and '&' in the route from breaking the surrounding XML.
        // FromPln decodes them again.
        return route.Length == 0 ? null : $"<!-- sfm-route: {System.Net.WebUtility.HtmlEncode(route)} -->";
    }

    /// <summary>
    /// Route from the sim's FlightPlan.xml: the stored <!-- sfm-route --> comment is
    /// authoritative (it keeps airway names and procedure idents); otherwise the waypoint
    /// sequence with airway runs collapsed. Empty when the file has no flight plan.
    /// </summary>
    public static string FromPln(string xmlContent)
    {
        // The comment is searched in the raw text before any parsing. A file carrying the comment
        // is never parsed as XML.
        var mk = CommentRx.Match(xmlContent ?? "");
        if (mk.Success) return System.Net.WebUtility.HtmlDecode(mk.Groups[1].Value);

        // Throws on null input or XML that is not well formed, because only the comment check
        // handles null.
        var plan = System.Xml.Linq.XDocument.Parse(xmlContent).Descendants("FlightPlan.FlightPlan").FirstOrDefault();
        if (plan == null) return "";
        var dep = plan.Element("DepartureID")?.Value;
        var arr = plan.Element("DestinationID")?.Value;
        var wps = plan.Elements("ATCWaypoint").Select(w => new
        {
            Ident = (w.Element("ICAO")?.Element("ICAOIdent")?.Value ?? w.Attribute("id")?.Value ?? "").Trim(),
            Airway = (w.Element("ATCAirway")?.Value ?? "").Trim(),
            Sid = (w.Element("DepartureFP")?.Value ?? "").Trim(),
            Star = (w.Element("ArrivalFP")?.Value ?? "").Trim(),
            Iap = (w.Element("ApproachTypeFP")?.Value ?? "").Trim()
        }).ToList();
        var sid = wps.FirstOrDefault(w => w.Sid.Length > 0)?.Sid;
        var star = wps.FirstOrDefault(w => w.Star.Length > 0)?.Star;
        var sidEnd = wps.FindLastIndex(w => w.Sid.Length > 0);   // ..ends at the last fix ON the SID
        var starStart = wps.FindIndex(w => w.Star.Length > 0);   // begins at the first fix ON the STAR
        var hops = new List<RouteWaypoint>();
        for (int i = 0; i < wps.Count; i++)
        {
            var w = wps[i];
            // Idents with spaces are coordinate names. Runway and approach waypoints are never
            // filed.
            if (w.Ident.Length == 0 || w.Ident.Contains(' ') || Regex.IsMatch(w.Ident, @"^RW\d") || w.Iap.Length > 0) continue; // coords/runways/approach waypoints
            // Of the SID fixes, only the last one is kept, as the SID exit. Its airway is cleared
            // so that Build joins it with DCT.
            if (w.Sid.Length > 0 && i != sidEnd) continue; // rest of the SID
            // Of the STAR fixes, only the first one is kept, as the entry. The STAR name is
            // appended by Build.
            if (w.Star.Length > 0 && i != starStart) continue; // rest of the STAR
            hops.Add(new RouteWaypoint { Ident = w.Ident.ToUpperInvariant(), Airway = w.Sid.Length > 0 ? "" : w.Airway });
        }
        var hasAirways = wps.Any(w => w.Airway.Length > 0);
        // A purely direct plan gets no DCT separators: its idents are just joined with spaces.
        if (!hasAirways && sid == null && star == null)
            return string.Join(' ', hops.Select(w => w.Ident).Where(id => !string.Equals(id, dep, StringComparison.OrdinalIgnoreCase) && !string.Equals(id, arr, StringComparison.OrdinalIgnoreCase)));
        return Build(hops, dep ?? "", arr ?? "", sid, star);
    }
}
