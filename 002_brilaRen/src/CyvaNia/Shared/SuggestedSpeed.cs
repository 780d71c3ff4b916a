using System.Collections.Generic;
using System;
using brilaRen.Shared;

namespace CyvaNia.Shared;

/// <summary>
/// The indicated airspeed to hold at each point of a sim route, with why, for the plan's speed column:
///
///   climb below 10,000 ft   250 kt
///   climb above 10,000 ft   280 kt
///   cruise                  the Mach of the FMC / OFP
///   descent above 10,000 ft 280 kt
///   descent below 10,000 ft 250 kt
///   within 25 NM            the calibrated approach schedule, Vapp where it reaches landing flaps
///   destination             Vapp
///
/// A STAR speed limit on a row caps the descent speed from that row on, until the next limit.
/// </summary>
public static class SuggestedSpeed
{
    /// <summary>The cruise cell: a constant Mach held by the FMC / OFP, not a number to watch.</summary>
    public const string Cruise = "Cruise";

    /// <summary>The approach speed cell, shown at the destination and where the schedule reaches landing flaps.</summary>
    public const string Vapp = "Vapp";

    /// <summary>The climb speed above 10,000 ft.</summary>
    public const int ClimbAboveFl100Kt = 280;

    /// <summary>The descent speed above 10,000 ft.</summary>
    public const int DescentAboveFl100Kt = 280;

    /// <summary>250 kt at most below 10,000 ft.</summary>
    public const int Below10000Kt = 250;

    /// <summary>
    /// One cell per plan row, top to bottom. <paramref name="limitsKt"/> holds each row's STAR speed limit, if
    /// any; a positive limit caps the descent speed of its row and of the rows after it. <paramref
    /// name="model"/> is the calibrated model the approach schedule is taken from.
    /// </summary>
    public static Cell[] ForPlan(
        IReadOnlyList<string> names,
        IReadOnlyList<int> altitudesFt,
        IReadOnlyList<double> toGoNm,
        IReadOnlyList<double?>? limitsKt = null,
        brilaRen.Shared.FlapAdvisor.Model? model = null)
    {
        // altitudesFt and toGoNm must have at least as many entries as names, or indexing throws.
        var n = names.Count;
        var cells = new Cell[n];
        if (n == 0) return cells;

        var tod = IndexOf(names, "TOP OF DESCENT", "TOD");
        var toc = IndexOf(names, "TOP OF CLIMB", "TOC");
        // This holds the highest altitude in the plan, never below 0. If every altitude is 0 or
        // less, the TOC / TOD fallback below is skipped.
        var fieldElevationFt = 0;
        for (var i = 0; i < n; i++) fieldElevationFt = Math.Max(fieldElevationFt, altitudesFt[i]);
        // Without named TOC / TOD rows, the first and the last row at the highest altitude stand in for them.
        if (toc < 0 && fieldElevationFt > 0)
        {
            for (var i = 0; i < n; i++)
                if (altitudesFt[i] >= fieldElevationFt) { toc = i; break; }
        }
        if (tod < 0 && fieldElevationFt > 0)
        {
            // If TOC and TOD fall on the same row, that row is neither climb nor cruise and is
            // priced as descent.
            for (var i = n - 1; i >= 0; i--)
                if (altitudesFt[i] >= fieldElevationFt) { tod = i; break; }
        }

        // The STAR speed limit in force: the latest one met, and the row that set it.
        double? brace = null;
        var braceStar = "";
        for (var i = 0; i < n; i++)
        {
            // A negative distance counts as 0, so it lands inside the 25 NM schedule.
            var toGo = Math.Max(0.0, toGoNm[i]);
            // A row with no positive altitude gets one derived from its distance at 318 ft per NM.
            // For example, 40 NM gives 12,720 ft, which is above 10,000 ft, and 20 NM gives 6,360
            // ft.
            var alt = altitudesFt[i] > 0 ? altitudesFt[i] : (int)Math.Round(toGo * 318);
            // A null list, a list shorter than the plan, or a null, zero or negative entry all
            // count as no limit on this row.
            var limit = limitsKt != null && i < limitsKt.Count && limitsKt[i] > 0 ? limitsKt[i] : null;
            if (limit is > 0)
            {
                // A limit stays in force for all later rows until another positive limit replaces
                // it, even when the new one is higher.
                brace = limit;
                braceStar = names[i] ?? "";
            }
            // The order of the arms matters. The last row is always Vapp, even before TOC or TOD.
            // Climb is tested before cruise, and any row not caught falls through to the descent
            // pricing.
            cells[i] = i switch
            {
                _ when i == n - 1 => new Cell("Vapp", "The destination: the approach speed") { },
                _ when toc >= 0 && i < toc => altitudesFt[i] <= 10000
                    ? new Cell("250", "Climb below 10,000 ft: 250 kt at most")
                    : new Cell("280", "Climb above 10,000 ft"),
                _ when tod >= 0 && i < tod => new Cell("Cruise", "Cruise: the Mach of the FMC / OFP"),
                _ => Price(toGo, alt, limit, brace, braceStar, model)
            };
        }
        return cells;
    }

    private static int IndexOf(IReadOnlyList<string> names, string longName, string shortName)
    {
        for (var i = 0; i < names.Count; i++)
        {
            // Null names are tolerated, and padding and letter case are ignored. The first match
            // wins.
            var name = (names[i] ?? "").Trim();
            if (name.Equals(longName, StringComparison.OrdinalIgnoreCase) || name.Equals(shortName, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// A descent row: the <see cref="Descent"/> speed, capped by the STAR speed limit in force. A capped cell is
    /// marked as a star cell; otherwise a limit on this row is only noted.
    /// </summary>
    private static Cell Price(double toGo, int alt, double? limit, double? brace, string braceStar, brilaRen.Shared.FlapAdvisor.Model? model)
    {
        var (kt, why) = Descent(toGo, alt, model);
        var star = false;
        // Only a speed above the cap is lowered. A 0 (Vapp) is never capped, because caps are
        // positive.
        if (brace is double cap && kt > cap)
        {
            // A fractional cap is truncated, so 245.5 becomes 245.
            kt = (int)cap;
            star = true;
            // Line 184 has already set braceStar to this row when it has its own limit, hence "at"
            // here and "from" for an inherited one.
            why = limit.HasValue
                ? $"STAR speed limit at {braceStar}: {cap:0} kt at or below"
                : $"STAR speed limit from {braceStar}: {cap:0} kt at or below";
        }
        else if (limit is double here)
        {
            why += $" (STAR limit here {here:0} kt)";
        }
        // The 0 that Descent returns for landing flaps is shown as Vapp.
        return new Cell(kt == 0 ? Vapp : kt.ToString(), why, star);
    }

    public sealed record Cell(string Text, string Why, bool Star = false);

    /// <summary>
    /// A descent speed by distance to go and altitude: within 25 NM the calibrated approach schedule, where 0
    /// stands for Vapp once the schedule reaches 140 kt; beyond that 250 kt below 10,000 ft and 280 kt above.
    /// </summary>
    public static (int Kt, string Why) Descent(double toGoNm, int altFt, brilaRen.Shared.FlapAdvisor.Model? model = null)
    {
        // The calibrated approach schedule, one number per station across 25.0-0.0 NM, is the whole of the
        // answer inside 25 NM; a STAR limit can only cap it.
        if (toGoNm <= 25)
        {
            var scheduled = brilaRen.Shared.ApproachSpeedSchedule.KtAt(model, toGoNm);
            // A scheduled 140 kt is turned into 0, which callers show as Vapp.
            return scheduled == 140
                ? (0, $"{toGoNm:0} NM to go: landing flaps, the approach speed")
                : (scheduled, $"{toGoNm:0} NM to go: the approach schedule (the AP/FD bar's Speed box), {scheduled} kt");
        }
        // Exactly 10,000 ft counts as below.
        if (altFt <= 10000) return (Below10000Kt, "Descent below 10,000 ft: 250 kt at most");
        return (280, "Descent above 10,000 ft");
    }
}
