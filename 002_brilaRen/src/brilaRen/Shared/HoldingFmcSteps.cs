using System.Globalization;

namespace brilaRen.Shared;

/// <summary>How an FMS takes in a hold — the keystrokes and page labels per family of flight-management system, with a hand-flown fallback for everything else.</summary>
public static class HoldingFmcSteps
{
    public enum Family { Airbus, Boeing, Garmin, Other }

    /// FMS family by substring of the aircraft profile's title + airliner name.
    public static Family FamilyOf(string aircraftTitle, string airlinerName = null)
    {
        // A null airliner name concatenates as empty, so the title alone is matched.
        string s = (aircraftTitle + " " + airlinerName).ToUpperInvariant();
        bool Has(params string[] words)
        {
            foreach (string w in words)
                if (s.Contains(w)) return true;
            return false;
        }
        // Order matters: a title matching several lists takes the first family, so Airbus wins
        // over Boeing and Boeing over Garmin.
        if (Has("AIRBUS", "A318", "A319", "A320", "A321", "A20N", "A21N", "A330", "A339", "A340", "A350", "A380", "FENIX", "FBW", "A32NX", "A380X"))
            return Family.Airbus;
        // Bare "737" and "777" match any title containing those digits.
        if (Has("BOEING", "PMDG", "B737", "737", "B738", "B739", "B38M", "747", "B748", "757", "767", "777", "B77", "787", "B78"))
            return Family.Boeing;
        if (Has("CESSNA", "C172", "C208", "CARAVAN", "TBM", "CITATION", "CJ4", "KING AIR", "BEECH", "BONANZA", "BARON", "PC-12", "PC12", "DA40", "DA42", "DA62", "SR22", "CIRRUS", "G1000", "GTN", "VISION JET", "SF50", "HONDAJET"))
            return Family.Garmin;
        return Family.Other;
    }

    /// Keystrokes for entering a hold at <paramref name="fix"/> in the chosen FMS. Distance (<paramref name="legNm"/>) wins over time when both are given.
    public static (string Where, List<string> Steps) For(Family f, string fix, int inboundMag, bool rightTurns,
                                                         double? legMinutes, double? legNm, string efc, int? radial = null)
    {
        string crs = inboundMag.ToString("000", CultureInfo.InvariantCulture);
        string rl = rightTurns ? "R" : "L";
        string turns = rightTurns ? "right" : "left";
        // Distance is checked first, so when both are given the time is ignored on every page.
        string length = legNm is double nm ? N(nm, "0.#") + " NM"
                      : legMinutes is double t ? N(t, "0.#") + " min"
                      : "standard (1 min, 1.5 above 14,000 ft)";
        bool hasEfc = !string.IsNullOrWhiteSpace(efc);
        var steps = new List<string>();

        switch (f)
        {
            case Family.Airbus:
                // MCDU: the hold comes off the LAT REV page of the fix; a distance is entered slash first.
                steps.Add("F-PLN: press the key beside " + fix + " → LAT REV page → HOLD.");
                steps.Add($"INB CRS: type {crs}, press its key. TURN: {rl}.");
                // The leading slash is what tells the MCDU the value is a distance rather than a
                // time.
                steps.Add(legNm is double dn ? "TIME/DIST: type /" + N(dn, "0.0") + " - the slash first: a distance."
                        : legMinutes is double tm ? "TIME/DIST: type " + N(tm, "0.0") + "."
                        : "TIME/DIST: leave it (1.0 min, 1.5 above FL140).");
                steps.Add("INSERT* (bottom right) - then check the hold on the ND.");
                steps.Add("To leave it: IMM EXIT* on the F-PLN page (a charted hold you changed is left by hand).");
                return ("Airbus MCDU", steps);

            case Family.Boeing:
                // CDU: HOLD, the fix at HOLD AT, either QUAD/RADIAL or INBD CRS/DIR, then LEG DIST/LEG TIME and EFC TIME, EXEC.
                steps.Add("Press HOLD. Type " + fix + ", press the key beside HOLD AT (or PPOS: a hold where you are).");
                // With a radial the inbound course is left for the CDU to derive, so only the turn
                // direction is typed.
                steps.Add(radial is int qf ? $"QUAD/RADIAL: type {qf.ToString("000", CultureInfo.InvariantCulture)} (the inbound course {crs} follows). INBD CRS/DIR: type /{rl}."
                         : $"INBD CRS/DIR: type {crs}/{rl}, press its key.");
                steps.Add(legNm is double ln ? "LEG DIST: type " + N(ln, "0.0") + "."
                        : legMinutes is double lt ? "LEG TIME: type " + N(lt, "0.0") + "."
                        : "LEG TIME: leave it (1.0 min, 1.5 above 14,000 ft).");
                // Only the Boeing and Garmin steps carry the EFC; the Airbus and generic steps
                // never show it.
                if (hasEfc) steps.Add("EFC TIME (right side): type " + efc.Trim() + ".");
                steps.Add("EXEC. In LNAV the aircraft flies the entry and the hold.");
                steps.Add("To leave it: EXIT HOLD on the HOLD page, then EXEC.");
                return ("Boeing CDU", steps);

            case Family.Garmin:
                // G1000 NXi: MENU → Hold at Waypoint from the flight plan; G3000/G5000/GTN reach it from the plan page.
                steps.Add("G1000 NXi: FPL → push the FMS knob, turn to " + fix + " → MENU → Hold at Waypoint → ENT.");
                steps.Add("G3000 / G5000 / GTN: Flight Plan → touch " + fix + " → Hold at Waypoint (or Hold).");
                steps.Add($"Course {crs}, Direction Inbound, Turns {turns}, Length {length}" + (hasEfc ? ", EFC " + efc.Trim() : "") + " → Load.");
                steps.Add("NAV on the autopilot flies it. To leave it: Exit Hold (or SUSP).");
                // Listed under Garmin because those units are matched by the same family but
                // cannot store a hold.
                steps.Add("GNS 430 / 530: no hold of your own - OBS on the fix, fly it with HDG.");
                return ("Garmin", steps);

            default:
                // Any other type: a generic HOLD page description and the hand-flown fallback.
                steps.Add($"In the FMS, the HOLD page at {fix}: inbound course {crs}, {turns} turns, legs {length}.");
                steps.Add("No hold in the FMS? Fly it with HDG: SFM tells you the entry, each turn and the outbound heading.");
                return ("FMS", steps);
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine's locale, matching what
    /// the FMS accepts.
    /// </summary>
    internal static string N(double v, string fmt) => v.ToString(fmt, CultureInfo.InvariantCulture);
}
