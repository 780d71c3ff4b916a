namespace CyvaNia.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Choose the airport's active runway from runway true bearings and METAR wind. Pure, so
/// the picker is exercised without a database.</summary>
public static class ActiveRunwayPicker
{
    /// <summary>Below this runway headwind the pick is refused.</summary>
    public const double MinHeadwindKt = 3.0;

    /// <summary>Pick the runway end whose headwind is highest.</summary>
    /// <param name="runways">Candidate runway ends with their true bearings.</param>
    /// <param name="windDirTrue">Wind direction, degrees true — from where the wind blows.</param>
    /// <param name="windKt">Wind speed in knots.</param>
    /// <remarks>Returns null for calm wind or when the best end lands under <see cref="MinHeadwindKt"/>;
    /// otherwise <see cref="Pick.Ident"/> is the winning end.</remarks>
    public static Pick? ByWind(IEnumerable<Runway> runways, int? windDirTrue, int? windKt)
    {
        // Calm or missing wind yields no pick, so a zero-knot report never selects a runway.
        if (windDirTrue is null || windKt is null || windKt.Value <= 0) return null;
        double dir = windDirTrue.Value;
        double kt = windKt.Value;

        Pick? best = null;
        foreach (var r in runways)
        {
            // Angle between wind source and runway bearing; cos gives headwind (negative means
            // tailwind), sin gives crosswind.
            double angle = (dir - r.TrueBearing) * Math.PI / 180.0;
            // Example: wind 300° at 10 kt on runway bearing 330° gives 10·cos(-30°) ≈ 8.7 kt
            // headwind and 5.0 kt crosswind.
            double head = kt * Math.Cos(angle);
            double cross = Math.Abs(kt * Math.Sin(angle));
            // Headwinds within 0.01 kt count as a tie, broken by the ordinal-smaller ident so the
            // result does not depend on input order.
            if (best is null || head > best.HeadwindKt + 0.01 ||
                (Math.Abs(head - best.HeadwindKt) <= 0.01 && string.CompareOrdinal(r.Ident, best.Ident) < 0))
                best = new Pick(r.Ident, Math.Round(head, 1), Math.Round(cross, 1));
        }
        // The threshold is checked on the rounded headwind, so 2.96 kt rounds to 3.0 and is
        // accepted.
        return best is not null && best.HeadwindKt >= MinHeadwindKt ? best : null;
    }

    /// <summary>Normalise a runway designator — "RW33L" → "33L", "3" → "03". The leading digits are
    /// zero-padded to two places; the rest is kept.</summary>
    public static string Normalize(string? runway)
    {
        string r = (runway ?? "").Trim().ToUpperInvariant();
        // Only an upper-case "RW" prefix is stripped, after upper-casing, so "rw09" also becomes
        // "09".
        if (r.StartsWith("RW")) r = r[2..];
        string digits = new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.TakeWhile(r, char.IsDigit)));
        // With no leading digits the trimmed, upper-cased text is returned unchanged.
        return digits.Length == 0 ? r : digits.PadLeft(2, '0') + r[digits.Length..];
    }

    /// <summary>A runway end on the airport.</summary>
    /// <param name="Ident">Runway designator, zero-padded digits + optional side ("04L", "18R").</param>
    /// <param name="TrueBearing">True bearing of the runway end, degrees.</param>
    public sealed record Runway(string Ident, double TrueBearing);

    /// <summary>Runway end chosen for the reported wind.</summary>
    /// <param name="Ident">Winning runway end.</param>
    /// <param name="HeadwindKt">Wind component blowing along it, knots.</param>
    /// <param name="CrosswindKt">Wind component across it, knots.</param>
    public sealed record Pick(string Ident, double HeadwindKt, double CrosswindKt);
}
