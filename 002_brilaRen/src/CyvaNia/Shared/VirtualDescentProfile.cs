using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared;

/// <summary>
/// Builds a virtual 3-degree descent profile from a flat list of plan fixes: finds the
/// cruise fix, the descent target (the first runway fix after it, else the last fix),
/// walks back from the target along the 3-degree ramp honoring published Ceilings and
/// Floors, and places a virtual Top-of-Descent point where the ramp meets cruise.
/// The input fixes are never modified.
/// </summary>
public static class VirtualDescentProfile
{
    /// <summary>One plan fix: name, along-path distance (NM), planned alt (0 = unpublished),
    /// optional Ceiling/Floor.</summary>
    public sealed record Fix(string Name, double AlongNm, double PlanAlt, double? Ceiling, double? Floor);

    /// <summary>One profile point: name, along-path distance (NM), profile altitude, and
    /// Steep when a published Floor held the profile above the 3-degree ramp.</summary>
    public sealed record Point(string Name, double AlongNm, double Alt, bool Steep);

    /// <summary>Points (along-nm ascending, including the virtual T/D), the T/D distance,
    /// the cruise altitude, and the legs flagged as steep.</summary>
    public sealed record Result(List<Point> Points, double? TodAlongNm, double Cruise, List<string> SteepLegs);

    // 3-degree descent gradient in feet per NM.
    public const double FtPerNm3Deg = 318.4;

    /// <summary>True for named top-of-descent / top-of-climb fixes.</summary>
    public static bool IsTopOfClimbOrDescent(string name)
    {
        // A null name is treated as empty, so it never matches.
        var n = (name ?? "").Trim();
        return n.Equals("TOP OF DESCENT", StringComparison.OrdinalIgnoreCase)
            || n.Equals("TOD", StringComparison.OrdinalIgnoreCase)
            || n.Equals("TOP OF CLIMB", StringComparison.OrdinalIgnoreCase)
            || n.Equals("TOC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when there are fewer than three fixes, no positive planned altitude, no fix
    /// after the cruise fix, or a target altitude at or above cruise.
    /// </summary>
    public static Result? Build(IReadOnlyList<Fix> fixes, double arrivalElevationFt)
    {
        var n = fixes.Count;
        if (n < 3) return null;
        var cruise = fixes.Max(f => f.PlanAlt);
        if (cruise <= 0) return null;

        // Cruise fix = the first fix within 50 ft of cruise altitude;
        // the descent target = the first RW* (runway) fix after it, else the last fix.
        var c = -1;
        for (var i = 0; i < n; i++)
            if (fixes[i].PlanAlt >= cruise - 50) { c = i; break; }
        // The cruise fix needs at least one fix after it to descend toward.
        if (c < 0 || c >= n - 1) return null;

        var d = -1;
        for (var i = c + 1; i < n; i++)
            if (fixes[i].Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase)) { d = i; break; }
        if (d < 0) d = n - 1;
        // False when the fallback last fix was used; its own altitudes are then ignored and the
        // arrival elevation sets the target.
        var atThreshold = fixes[d].Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase);

        // Target altitude: the runway fix's published Floor or Ceiling, else its planned
        // altitude + 50, else the arrival elevation + 50.
        var altStairstep = atThreshold && fixes[d].Floor is > 0 ? fixes[d].Floor
            : atThreshold && fixes[d].Ceiling is > 0 ? fixes[d].Ceiling
            : atThreshold && fixes[d].PlanAlt > 0 ? fixes[d].PlanAlt + 50
            : Math.Max(0, arrivalElevationFt) + 50;
        // A target at or above cruise leaves no descent to plan.
        if (altStairstep >= cruise) return null;

        var alt = new double[n];
        var isFloor = new bool[n];
        for (var i = 0; i <= c; i++) alt[i] = fixes[i].PlanAlt;
        // Fixes from the target onward all sit at the target altitude; fixes between cruise and
        // target are filled in by the walk below.
        for (var i = d; i < n; i++) alt[i] = altStairstep!.Value;

        // Walk backwards from the target, putting each fix on the 3-degree ramp, capped by
        // a published Ceiling and raised to a published Floor. Where the ramp reaches
        // cruise, the T/D is placed on that leg and the fixes before it stay at cruise.
        double? todAlongNm = null;
        var todIdx = c;
        for (var i = d - 1; i > c; i--)
        {
            // Climbs back up from the next fix. Example: a target at 1,050 ft and a fix 10 NM
            // before it gives 1,050 + 3,184 = 4,234 ft.
            var ramp = alt[i + 1] + (fixes[i + 1].AlongNm - fixes[i].AlongNm) * FtPerNm3Deg;
            if (fixes[i].Ceiling is { } italt && italt > 0 && ramp > italt) ramp = italt;
            // A Floor is applied after the Ceiling, so when both bind the Floor wins and the leg
            // is marked steep.
            if (fixes[i].Floor is { } turn && turn > 0 && ramp < turn) { ramp = turn; isFloor[i] = true; }

            if (ramp >= cruise)
            {
                // Distance back from the next fix at which the ramp meets cruise. Example: cruise
                // 10,000, next fix 3,632 ft at 40 NM gives 40 - 20 = 20 NM.
                todAlongNm = fixes[i + 1].AlongNm - (cruise - alt[i + 1]) / FtPerNm3Deg;
                // A Ceiling or Floor can make the ramp reach cruise sooner than the raw distance,
                // so the T/D is held to this leg.
                if (todAlongNm < fixes[i].AlongNm) todAlongNm = fixes[i].AlongNm;
                todIdx = i;
                // Every fix from here back to the cruise fix is flown at cruise, ahead of the T/D.
                for (var j = i; j > c; j--) alt[j] = cruise;
                break;
            }

            alt[i] = ramp;
        }

        // No T/D found on the later legs: place it on the first leg after the cruise fix
        // when the ramp reaches cruise there, otherwise at the cruise fix itself, flagging
        // that leg as steep when it drops more than 50 ft below cruise.
        if (todAlongNm == null)
        {
            var firstLeg = fixes[c + 1].AlongNm - fixes[c].AlongNm;
            // This runs when the walk reached the cruise fix without meeting cruise, so the first
            // leg is tested the same way.
            if (alt[c + 1] + firstLeg * FtPerNm3Deg >= cruise)
                todAlongNm = fixes[c + 1].AlongNm - (cruise - alt[c + 1]) / FtPerNm3Deg;
            else
            {
                todAlongNm = fixes[c].AlongNm;
                // The ramp cannot reach the next fix's altitude from cruise within this leg, so
                // the descent starts at the cruise fix and that leg is steep.
                if (alt[c + 1] < cruise - 50) isFloor[c] = true;
            }
        }

        // Between cruise and the target no fix may sit above the fix before it, unless a
        // published Floor holds it there.
        for (var i = c + 1; i < d; i++)
            if (alt[i] > alt[i - 1])
            {
                var clamp = alt[i - 1];
                if (fixes[i].Floor is { } crossing && crossing > 0 && clamp < crossing)
                    clamp = crossing;
                // Min keeps a lower altitude unchanged; only a fix above its predecessor comes
                // down, never below its own Floor.
                alt[i] = Math.Min(alt[i], clamp);
            }

        // Build the points: floor-held legs are reported as steep, the virtual T/D goes
        // in front of the fix that ends its leg, and named top-of-descent/top-of-climb
        // fixes after the cruise fix are left out.
        var steepLegs = new List<string>();
        var pts = new List<Point>();
        for (var i = 0; i < n; i++)
        {
            if (i < n - 1 && isFloor[i]) steepLegs.Add(fixes[i].Name + " -> " + fixes[i + 1].Name);

            // todIdx + 1 always exists, since todIdx < d <= n - 1.
            if (i == todIdx + 1)
                pts.Add(new Point("T/D (virtual)", Math.Round(todAlongNm!.Value, 2), cruise, false));
            if (IsTopOfClimbOrDescent(fixes[i].Name) && i > c)
                continue;
            pts.Add(new Point(fixes[i].Name, fixes[i].AlongNm, Math.Round(alt[i]), isFloor[i]));
        }
        // Sorting places the T/D by distance even when it was clamped onto a fix.
        pts = pts.OrderBy(p => p.AlongNm).ToList();

        return new Result(pts, todAlongNm, cruise, steepLegs);
    }
}
