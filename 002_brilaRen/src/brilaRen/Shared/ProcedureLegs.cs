using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared;

/// <summary>The leg sequence a procedure actually flies, described the way an
/// aviator reads an approach plate.</summary>
///
/// <remarks>
/// <para>Each leg carries an ARINC 424 PATH TERMINATOR, which tells you what the
/// aircraft does over that fix:</para>
/// <list type="bullet">
///   <item><c>TF</c> Track to fix - straight line from the previous fix.</item>
///   <item><c>IF</c> Initial fix.</item>
///   <item><c>RF</c> Constant-radius arc: swings about a centre fix.</item>
///   <item><c>CF</c> Course to fix. <c>DF</c> Direct to fix.</item>
///   <item><c>CA</c>/<c>VA</c> Course/heading to an ALTITUDE.</item>
///   <item><c>CD</c>/<c>VD</c> Course/heading to a DME distance. <c>FA</c>/<c>FC</c>/<c>FD</c>
///         Fly from a fix on a course until an altitude / a distance / DME.</item>
///   <item><c>CR</c>/<c>VR</c> On a course/heading until a radial.
///         <c>CI</c>/<c>VI</c> On a course/heading until intercepting.
///         <c>FM</c>/<c>VM</c> On until ATC vectoring takes over.</item>
///   <item><c>AF</c> Arc about a DME fix (a DME ARC).</item>
///   <item><c>PI</c> Procedure turn.</item>
///   <item><c>HA</c>/<c>HF</c>/<c>HM</c> Hold.</item>
/// </list>
/// </remarks>
public static class ProcedureLegs
{
    /// <summary>One leg of a procedure: the fix it flies to, HOW it flies to it,
    /// and the altitude (when the terminator carries one).</summary>
    public sealed record Leg(
        string Fix,
        string PathTerminator,
        int AltitudeFt,
        string Role,
        bool MissedApproach,
        double Lat = 0,
        double Lon = 0,
        bool IsRf = false,
        bool RightTurn = false,
        double CenterLat = 0,
        double CenterLon = 0,
        string CenterFix = "",
        bool FlyOver = false
    )
    {
        /// <summary>The path terminator plus fix, e.g. "[CA] GOTXE" - so every
        /// leg reads in the standard notation even when its fix is blank.</summary>
        public string Label
        {
            get
            {
                // A blank terminator shows as "--", so the bracketed notation is still present.
                var t = PathTerminator.Length > 0 ? PathTerminator : "--";
                // "HM" gets its own hold note and is kept out of the generic vectoring note, even
                // though IsManualTermination also counts HM.
                return "[" + t + "] " + Fix
                    + (PathTerminator == "RF" ? " (arc)" : "")
                    + (PathTerminator == "HM" ? " (hold until ATC releases)" : IsManualTermination(PathTerminator) ? " (then ATC vectors)" : "")
                    + (Role.Length > 0 ? " · " + Role : "");
            }
        }

        /// <summary>What the terminator MEANS, for a human reading the plate.</summary>
        public string Meaning => Describe(PathTerminator);
    }

    /// <summary>A manual-termination leg ends on ATC vectoring, not on a fix.
    /// Covers FM/VM (to a manual termination) and HM (hold until
    /// a manual termination).</summary>
    public static bool IsManualTermination(string pathTerminator) =>
        (pathTerminator ?? "").Trim().ToUpperInvariant() is "FM" or "VM" or "HM";

    /// <summary>The plain-language meaning of a path terminator, or "" when it is unknown.</summary>
    public static string Describe(string pathTerminator) =>
        Names.TryGetValue((pathTerminator ?? "").Trim(), out var name) ? name : "";

    /// <summary>One STAR leg as it comes out of the ARINC-424 data (<c>tbl_star_legs</c>).
    /// <c>PathTerminator</c> tells HOW it's flown - TF/DF/IF or an RF arc with the
    /// centre fix and turn direction. <c>Lat</c>/<c>Lon</c> carry the db's
    /// coordinates so a fix missing from the loaded chart can still be drawn.
    /// <c>RouteType</c> is the db's route type code (enroute/common/runway); <c>Transition</c>
    /// is the transition name the enroute group is keyed on.</summary>
    public sealed record StarRow(
        string Proc,
        string RouteType,
        string Transition,
        int Sequence,
        string Fix,
        string PathTerminator,
        int AltitudeFt,
        double Lat = 0,
        double Lon = 0,
        string TurnDirection = "",
        double CenterLat = 0,
        double CenterLon = 0,
        string CenterFix = "");

    /// <summary>A STAR's legs in fly order: the chosen enroute transition, then the
    /// common route, then the runway transition.</summary>
    public static List<Leg> StarLegs(IEnumerable<StarRow> rows, string proc, string transition, string runway)
    {
        // Procedure names are compared trimmed and case-insensitively. A null proc or null row
        // Proc throws here.
        var starRows = rows.Where(r => string.Equals(r.Proc.Trim(), proc.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

        // The runway transition may be keyed with its side letter ("RW16L") or for both
        // parallels at once ("RW16B"); the exact key is tried first, then the both-sides form.
        string rw = NormalizeRunway(runway);
        // Swaps the final side letter for "B", so "RW16L" gives "RW16B". A runway with no side
        // letter, such as "RW16", ends in a digit and gets no both-sides key.
        string rwBoth = rw.Length > 0 && char.IsLetter(rw[^1]) ? rw[..^1] + "B" : "";

        var ordered = new List<StarRow>();
        // A null transition is treated as "", so only enroute rows with a blank transition name
        // are taken. Each group is sorted by Sequence on its own, because group order (enroute,
        // common, runway) comes before sequence.
        ordered.AddRange(starRows.Where(r => IsEnroute(r.RouteType) && string.Equals(r.Transition.Trim(), (transition ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).OrderBy(r => r.Sequence));
        ordered.AddRange(starRows.Where(r => IsCommon(r.RouteType)).OrderBy(r => r.Sequence));
        var runwayLegs = starRows.Where(r => IsRunway(r.RouteType) && string.Equals(NormalizeRunway(r.Transition), rw, StringComparison.OrdinalIgnoreCase)).ToList();

        // The both-sides key is tried only when the exact runway key matched nothing, so a
        // side-specific transition always wins over "RW16B".
        if (runwayLegs.Count == 0 && rwBoth.Length > 0)
            runwayLegs = starRows.Where(r => IsRunway(r.RouteType) && string.Equals(NormalizeRunway(r.Transition), rwBoth, StringComparison.OrdinalIgnoreCase)).ToList();

        ordered.AddRange(runwayLegs.OrderBy(r => r.Sequence));

        var legs = new List<Leg>();
        foreach (var r in ordered)
        {
            // Rows with a blank fix are dropped, even though Label can show a blank fix, so such
            // legs never reach the output.
            if (string.IsNullOrWhiteSpace(r.Fix)) continue;
            // The terminator is upper-cased here, so later comparisons and the stored Leg use
            // "RF", "IF" and so on in upper case.
            var pt = r.PathTerminator.Trim().ToUpperInvariant();
            // A fix where two route groups meet is recorded twice (e.g. 'IF' then the same fix again);
            // drawn as-is, that repeat reads as an out-and-back, so the repeat is skipped.
            if (legs.Count > 0 && string.Equals(legs[^1].Fix, r.Fix.Trim(), StringComparison.OrdinalIgnoreCase)
                && (pt == "IF" || pt == legs[^1].PathTerminator)) continue;
            // An RF leg counts as an arc only when a centre coordinate is present; an RF row whose
            // centre is 0,0 keeps the "RF" terminator but has IsRf false, so it is not drawn about
            // a centre.
            bool isRf = pt == "RF" && (r.CenterLat != 0 || r.CenterLon != 0);
            legs.Add(new Leg(r.Fix.Trim(), pt, r.AltitudeFt, "", false,
                r.Lat, r.Lon, isRf,
                r.TurnDirection?.Trim().Equals("R", StringComparison.OrdinalIgnoreCase) == true,
                r.CenterLat, r.CenterLon, r.CenterFix ?? ""));
        }
        return legs;
    }

    /// <summary>A runway token normalized to the db's "RWnn" form - the LEADING zeros are dropped,
    /// never the trailing letter. Accepts "RW04"/"RW4"/"04"/"4" and returns "" when nothing is left
    /// after the prefix and leading zeros.</summary>
    public static string NormalizeRunway(string runway)
    {
        // A null runway gives "", so no runway legs are selected.
        string r = (runway ?? "").Trim().ToUpperInvariant();
        if (r.Length == 0) return "";
        if (r.StartsWith("RW")) r = r[2..];
        // Only leading zeros go, so "RW04" and "4" both become "RW4". "RW0" or "00" leaves nothing
        // and returns "", which then matches only rows whose transition also normalizes to "".
        r = r.TrimStart('0');
        return r.Length > 0 ? "RW" + r : "";
    }

    /// <summary>
    /// Route type codes are matched as exact strings, with no trimming, so " 1" or "01" falls into
    /// no group and is silently dropped.
    /// </summary>
    private static bool IsEnroute(string t) => t == "1" || t == "4" || t == "7";
    private static bool IsCommon(string t) => t == "2" || t == "5" || t == "8";
    private static bool IsRunway(string t) => t == "3" || t == "6" || t == "9";

    /// <summary>
    /// Lookups ignore case, so "tf" describes the same as "TF". Unknown codes give "" through
    /// Describe.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IF"] = "Initial Fix: where the procedure starts",
        ["TF"] = "Track to a Fix: straight line between two fixes",
        ["CF"] = "Course to a Fix: a published course into the fix",
        ["DF"] = "Direct to a Fix: straight from wherever the aircraft is",
        ["RF"] = "Radius to a Fix: a constant-radius arc around a centre fix",
        ["AF"] = "Arc to a Fix: a DME arc around a navaid",

        ["FA"] = "Fix to an Altitude: from the fix on a course until an altitude",
        ["FC"] = "Fix to a distance: on a course for a given distance",
        ["FD"] = "Fix to a DME distance",
        ["FM"] = "Fix to a Manual termination: on a course until ATC vectors",

        ["CA"] = "Course to an Altitude: fly the course until reaching an altitude",
        ["CD"] = "Course to a DME distance",
        ["CI"] = "Course to an Intercept: until the next leg is intercepted",
        ["CR"] = "Course to a Radial",
        ["VA"] = "Heading to an Altitude: fly the heading until reaching an altitude",
        ["VD"] = "Heading to a DME distance",
        ["VI"] = "Heading to an Intercept: until the next leg is intercepted",
        ["VM"] = "Heading to a Manual termination: on the heading until ATC vectors",
        ["VR"] = "Heading to a Radial",

        ["PI"] = "Procedure turn",
        ["HA"] = "Hold to an Altitude",
        ["HF"] = "Hold, one circuit (a course reversal)",
        ["HM"] = "Hold until a Manual termination (ATC releases it)"
    };
}
