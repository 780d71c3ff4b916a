/*
 * Chooses the descent rate to show: the 3° rate for the current ground speed, a steeper rate set
 * by the most demanding ceiling ahead, or a floor warning when that rate would go too low before a
 * fix. Compute scans the fixes twice, ceilings first, then floors, using the rate and stopping
 * point found by the ceiling pass.
 */
using brilaRen.Shared;

namespace CyvaNia.Shared;

public static class DescentGuide
{
    const double MinLegNm = 0.3;
    const double SlackFt = 100;
    const double FloorToleranceFt = 50;

    public const double DescendingFpm = 500;
    public const double SteeperFactor = 1.05;

    public enum Kind
    {
        None,

        ThreeDeg,

        Ceiling,

        Floor
    }

    public sealed record Result(Kind Kind, double? Fpm, int Fpm3, VerticalLookAhead.Fix? Fix, double AltAtFix);

    public static Result Compute(double altitudeFt, double groundSpeedKt, double verticalSpeedFpm,
        IReadOnlyList<VerticalLookAhead.Fix> ahead)
    {
        // Under 60 kt no guidance is given, which also keeps Minutes away from a zero ground
        // speed.
        if (groundSpeedKt < 60)
        {
            return new Result(Kind.None, null, 0, null, 0);
        }

        int fpm3 = DescentPath.VsFor3Fpm(groundSpeedKt);
        VerticalLookAhead.Fix? worst = null;
        // Starting at 5% above the 3° rate means a ceiling only takes over when it needs a clearly
        // steeper descent. For example, losing 3,000 ft over 10 nm at 240 kt takes 2.5 min, so
        // 1,200 fpm.
        double worstFpm = fpm3 * SteeperFactor;

        foreach (VerticalLookAhead.Fix f in ahead)
        {
            if (f.Ceiling is not double ceiling)
            {
                continue;
            }

            // Fixes closer than 0.3 nm are skipped, and so are ceilings already within 100 ft
            // below the current altitude.
            if (f.AlongNm < MinLegNm || ceiling >= altitudeFt - SlackFt)
            {
                continue;
            }

            double fpm = (altitudeFt - ceiling) / Minutes(f);
            if (fpm > worstFpm)
            {
                worstFpm = fpm;
                worst = f;
            }
        }

        if (worst is null)
        {
            worstFpm = fpm3;
        }

        // With no binding ceiling and no descent faster than 500 fpm, floors are not checked.
        if (worst is null && verticalSpeedFpm >= -DescendingFpm)
        {
            return new Result(Kind.ThreeDeg, fpm3, fpm3, null, 0);
        }

        foreach (VerticalLookAhead.Fix f in ahead)
        {
            if (f.Floor is not double floor)
            {
                continue;
            }

            if (f.AlongNm < MinLegNm || floor > altitudeFt + SlackFt || f.Name.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Floors beyond the limiting ceiling fix are ignored.
            if (worst is not null && f.AlongNm > worst.AlongNm)
            {
                break;
            }

            double altAtFix = altitudeFt - worstFpm * Minutes(f);
            if (altAtFix < floor - FloorToleranceFt)
            {
                return new Result(Kind.Floor, worstFpm, fpm3, f, altAtFix);
            }

            // Without a ceiling, only the nearest qualifying floor is tested.
            if (worst is null)
            {
                break;
            }
        }

        return worst is null
            ? new Result(Kind.ThreeDeg, fpm3, fpm3, null, 0)
            : new Result(Kind.Ceiling, worstFpm, fpm3, worst, 0);

        double Minutes(VerticalLookAhead.Fix f) => f.AlongNm / groundSpeedKt * 60;
    }
}
