namespace brilaRen.Shared;

/// <summary>
/// Pure taxi speed logic: a taxi call must be a speed target the pilot can hit,
/// not an odometer. Same honesty rule as the rest: silence beats a wrong call.
/// </summary>
public static class TaxiAdvisor
{
    /// <summary>Usual pilot comfort limit on a straight taxiway.</summary>
    public const double MaxStraightKt = 30d;

    /// <summary>There is nothing fast in a turn: too quick = runway excursion.</summary>
    public const double MaxTurnKt = 10d;

    /// <summary>Rolling idle ≈ N1 26-30 % on a Boeing; above that it is push, not taxi.</summary>
    public const double IdleN1Max = 30d;

    /// <summary>Speed from which the aircraft counts as rolling after breakaway.</summary>
    public const double BreakawayKt = 5d;

    /// <summary>Counts as "in a turn" (used together with the speed).</summary>
    public const double TurnRateDegS = 4d;

    /// <summary>
    /// Kinds are listed from plain state to the most urgent call; Advise returns at most one per
    /// call.
    /// </summary>
    public enum Kind { Taxiing, ThrustWhileRolling, TooFast, TooFastInTurn }

    /// <summary>A taxi advice, or null (silence: production, no ground, or not ground-related).</summary>
    public sealed record Advice(Kind Kind, string Text, string? Spoken);

    /// <summary>
    /// Decides the advice from raw context. null = silence: no ground, a rejected
    /// take-off / engines out (N1 held low), runway speeds, or something that
    /// is not taxiing (N1 already in production range without moving).
    /// </summary>
    public static Advice? Advise(
        bool onGround, double groundSpeedKt, double n1AvgPct, double n1MaxPct, double turnRateDegS)
    {
        // Checked in order: a maximum N1 under 15 % (engines off or a rejected take-off) or being
        // airborne gives silence before any speed rule runs.
        if (!onGround || n1MaxPct < 15) return null;   // airborne, or engines off / take-off aborted
        // Above 60 % N1 or 45 kt the aircraft is treated as taking off or on the runway, not
        // taxiing.
        if (n1MaxPct > 60 || groundSpeedKt > 45) return null;
        // Standing still at idle says nothing; standing still with N1 above idle is not caught
        // here and reports plain taxi state.
        if (groundSpeedKt < 1 && n1AvgPct <= IdleN1Max) return null;  // parked, nothing to say

        var state = $"Taxi {groundSpeedKt:0} kt · N1 {n1AvgPct:0} %";
        // The turn warning fires above 12 kt, not above MaxTurnKt, which leaves slack before
        // calling a turn too fast; the rate is checked in either direction.
        if (Math.Abs(turnRateDegS) >= TurnRateDegS && groundSpeedKt > 12)
            return new(Kind.TooFastInTurn, $"{state} — too fast for a turn (max {MaxTurnKt:0} kt): brake before the turn", "Slow down for the turn");
        if (groundSpeedKt > MaxStraightKt)
            return new(Kind.TooFast, $"{state} — above {MaxStraightKt:0} kt: short firm brake, then release", "Taxi speed");
        // Thrust above idle is only called once the aircraft is rolling at 5 kt or more, so
        // breakaway thrust from a stop stays silent.
        if (groundSpeedKt >= 5 && n1AvgPct > IdleN1Max)
            return new(Kind.ThrustWhileRolling, $"{state} — rolling: thrust back to idle, control the speed with the brakes", "Thrust idle");
        return new(Kind.Taxiing, state, null);
    }
}
