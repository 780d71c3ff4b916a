using System;

namespace brilaRen.Shared;

/// <summary>
/// The configuration to fly on the inbound to a runway: speed and flap/gear step from clean to
/// the threshold, taken from a model's <see cref="FlapAdvisor.Model"/> schedule (distances in NM
/// to the destination or threshold).
/// </summary>
public static class ApproachSpeedSchedule
{
    /// <summary>Start of the schedule: within this distance the configuration steps apply.</summary>
    public const double WithinNm = 25.0;

    /// <summary>Clean, before the first flap step.</summary>
    public const int CleanKt = 220;

    /// <summary>Below FL100 and outside the schedule, keep the speed at or under this.</summary>
    public const int Below10000Kt = 250;

    // Target speed per configuration step (the last step is the approach speed at the threshold).
    // A320/A220: 210/180/160; B737: 210/190/170.
    private static int[] StepKt(FlapAdvisor.Model m) =>
        m.Name == FlapAdvisor.B737.Name ? [210, 190, 170, 0] : [210, 180, 160, 0];

    // Name for the approach speed at the threshold: B737's VREF+5, otherwise "VAPP"
    private static string ApproachSpeedName(FlapAdvisor.Model m) =>
        m.Name == FlapAdvisor.B737.Name ? "VREF+5" : "VAPP";

    /// <param name="model">The flap/configuration table to use; defaults to the A320 family.</param>
    /// <param name="distToDestNm">Distance to the destination (NM).</param>
    /// <param name="altitudeFt">Current altitude (ft); decides between the FL100 limit and the FMS speed outside the schedule.</param>
    /// <param name="altAglFt">Height above ground (ft). Above 3000 ft AGL the clean configuration label is shown outside the schedule.</param>
    /// <param name="vsFpm">Vertical speed (fpm); above 300 fpm the schedule is not applied.</param>
    /// <param name="onGround">True when the aircraft is on the ground.</param>
    public static Target For(FlapAdvisor.Model model, double distToDestNm, double altitudeFt,
        double altAglFt, double vsFpm, bool onGround)
    {
        // On the ground every other input is ignored and no schedule is given.
        if (onGround)
            return new Target("-", "-", "On the ground");

        // A null model falls back to the A320 table, so callers may pass null.
        var m = model ?? FlapAdvisor.A320;

        // Outside the 25 NM zone, or climbing: no configuration schedule;
        // below FL100 the 250 kt limit, above it the FMS speed.
        if (!(distToDestNm > 0 && distToDestNm <= WithinNm
                              && vsFpm <= 300))
        {
            // More than 3000 ft above the ground: show the clean configuration label.
            var cruiseNote = altAglFt > 3000 ? m.Labels[0] : "-";
            if (altitudeFt < 10000)
                return new Target(Below10000Kt.ToString(), cruiseNote,
                    "Below FL100: 250 kt at most");
            return new Target("ECON", cruiseNote,
                "Above FL100: the FMS speed (ECON) unless ATC or the chart says otherwise");
        }

        // StepAt returns -1 until the first schedule distance is reached; that case stays clean at
        // 220 kt.
        var step = StepAt(m, distToDestNm);
        if (step < 0)
            return new Target(CleanKt.ToString(), m.Labels[0],
                $"{distToDestNm:0} NM to go: clean, {CleanKt} kt");
        // StepKt has four entries, so this relies on StepAt never returning more than 3; a 0 entry
        // means the named approach speed rather than a number.
        var kt = StepKt(m)[step];
        // The last step shows "VAPP" or "VREF+5" instead of a number, so the reason text adds "
        // kt" only when kt is positive.
        var speed = kt > 0 ? kt.ToString() : ApproachSpeedName(m);

        // From step 2 on the gear is down, so " + GEAR" is appended.
        var config = m.Labels[m.Schedule[step].Detent] + (step >= 2 ? " + GEAR" : "");
        // Example: A320 at 12 NM, with the step-1 distance reached, gives "180" and the label of
        // that step's flaps.
        return new Target(speed, config,
                 $"{distToDestNm:0} NM to go ({m.Name}): flaps {config}, {speed}"
                 + (kt > 0 ? " kt" : ""));
    }

    /// <summary>
    /// The schedule into the threshold of the landing runway, keyed on the FAF: clean beyond FAF+6 NM,
    /// first flap step beyond FAF+3 NM, second step up to the FAF, gear down and third step after it,
    /// landing flaps at 160 kt down to 4 NM and the approach speed from there.
    /// Applies within the larger of 25 NM and FAF+8 NM and when not climbing; otherwise
    /// falls back to <see cref="For"/> with the distance to the threshold.
    /// </summary>
    public static Target ForFinal(FlapAdvisor.Model model, double distToThrNm, double fafToThrNm, string fafName, double altitudeFt,
        double altAglFt, double vsFpm, bool onGround)
    {
        if (onGround)
            return new Target("-", "-", "On the ground");

        var m = model ?? FlapAdvisor.A320;

        // label of the config step, capped at the last step of the schedule
        string L(int step) => m.Labels[m.Schedule[Math.Min(step, m.Schedule.Length - 1)].Detent];

        // d is the FAF distance from the threshold; the whole ladder is measured against it.
        var d = fafToThrNm;
        // The window grows with long finals: with the FAF at 20 NM it opens at 28 NM rather than
        // 25.
        if (distToThrNm > 0 && distToThrNm <= Math.Max(ApproachSpeedSchedule.WithinNm, d + 8)
                              && vsFpm <= 300)
        {
            // The checks run from far to near, so each branch only sees distances not taken by the
            // one above it.
            if (distToThrNm > d + 6)
                return new Target(ApproachSpeedSchedule.CleanKt.ToString(), m.Labels[0],
                    $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name})"
                    + $": clean, {ApproachSpeedSchedule.CleanKt} kt");
            // Example with the FAF at 5 NM: clean beyond 11, first step beyond 8, second step
            // beyond 5.
            if (distToThrNm > d + 3)
                return new Target("210", L(0),
                    $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name})"
                    + ": flaps " + L(0) + ", 210 kt");
            // Between FAF+3 and the FAF: the second flap step at 180 kt.
            if (distToThrNm > d)
                return new Target("180", L(1),
                    $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name})"
                    + ": flaps " + L(1) + ", 180 kt");
            // at the FAF: gear down and the third step, down to FAF-1 (at most 5 NM)
            if (distToThrNm > Math.Min(5f, d - 1))
                return new Target("160", L(2) + " + GEAR", 
                    $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name})"
                    + ": at the FAF gear down, flaps " + L(2) + ", 160 kt");
            // then landing flaps at 160 kt down to 4 NM
            if (distToThrNm > Math.Min(4f, Math.Min(5f, d - 1)))
                return new Target("160", L(3),
                    $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name})"
                    + ": landing flaps " + L(3) + ", 160 kt to 4 NM");
            // Inside the last limit only the approach speed name remains; no number is given.
            var vapp = ApproachSpeedName(m);
            return new Target(vapp, L(3),
                $"{distToThrNm:0.0} NM to the threshold, FAF {fafName} at {d:0.0} NM ({m.Name}): landing flaps {L(3)}, {vapp}");
        }
        // Outside the window or climbing, the plain schedule is used with the threshold distance
        // standing in for the destination distance; onGround is already known false here.
        return For(m, distToThrNm, altitudeFt, altAglFt, vsFpm, false);
    }

    /// <summary>
    /// Target speed (kt) of the schedule to the destination (see <see cref="For"/>):
    /// 250 kt beyond 25 NM, the clean speed before the first step, 140 kt for the approach speed.
    /// </summary>
    public static int KtAt(FlapAdvisor.Model model, double distToDestNm)
    {
        var m = model ?? FlapAdvisor.A320;
        // Unlike For, this ignores altitude and vertical speed, so beyond 25 NM it always returns
        // 250 kt.
        if (distToDestNm > WithinNm) return Below10000Kt;
        var step = StepAt(m, distToDestNm);
        if (step < 0) return CleanKt;
        int kt = StepKt(m)[step];
        // 140 kt is a fixed number for the approach speed so that callers always get an integer.
        return kt > 0 ? kt : 140; // approach-speed
    }

    /// <summary>
    /// Target speed (kt) of <see cref="ForFinal"/>'s schedule for the given distance to the threshold
    /// and FAF distance: 250 kt outside it, then 220, 210, 180, 160 and 140 kt for the approach speed.
    /// </summary>
    public static int KtAtFinal(double distToThrNm, double fafToThrNm)
    {
        var d = fafToThrNm;
        // This mirrors ForFinal but only by distance; the separate landing-flap step gives 160 kt
        // too, so it is folded into one check.
        if (distToThrNm > Math.Max(WithinNm, d + 8)) return Below10000Kt;
        if (distToThrNm > d + 6) return CleanKt;
        if (distToThrNm > d + 3) return 210;
        if (distToThrNm > d) return 180;
        // Same lower limit as ForFinal, min(4, FAF-1); below it the approach speed applies.
        if (distToThrNm > Math.Min(4f, Math.Min(5f, d - 1))) return 160;
        return 140; // approach speed
    }

    // Index of the last of the first four schedule steps whose distance the aircraft is at or below;
    // -1 for clean.
    private static int StepAt(FlapAdvisor.Model m, double distToDestNm)
    {
        var step = -1;
        // Only the first four steps are looked at, matching the four entries of StepKt. The last
        // step whose distance is met wins, so schedule distances must decrease.
        for (var i = 0; i < m.Schedule.Length && i < 4; i++)
            if (distToDestNm <= m.Schedule[i].AtNm) step = i;
        return step;
    }

    public sealed record Target(string Speed, string Flaps, string Why);
}
