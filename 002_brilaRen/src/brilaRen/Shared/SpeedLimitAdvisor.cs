namespace brilaRen.Shared;

/// <summary>
/// Descent advice for crossing 10,000 ft at no more than 250 kt.
/// </summary>
public static class SpeedLimitAdvisor
{
    // True airspeed approximated as 2% above indicated per 1,000 ft.
    public static double TasKt(double iasKt, double altitudeFt) => iasKt * (1 + 0.02 * Math.Max(0, altitudeFt) / 1000);

    /// <summary>
    /// Energy a descent must shed before it can cross 10,000 ft at 250 knots: the height
    /// difference between its TAS and the TAS at the limit IAS and altitude. Zero when
    /// there is nothing to shed.
    /// </summary>
    public static double ExcessEnergyFt(double iasKt, double altitudeFt)
    {
        // The energy is measured in height units: (v² − v250²)/2g in metres, converted to feet.
        // The speeds are converted from knots to m/s.
        var v = TasKt(iasKt, altitudeFt) * 0.514444;
        var v250 = TasKt(LimitIasKt, LimitAltitudeFt) * 0.514444;
        return Math.Max(0, (v * v - v250 * v250) / (2 * 9.80665) * 3.28084);
    }

    /// <summary>
    /// Advice at the current position: descend at or below MaxVsFpm, or slow to IasNowKt,
    /// or — when speed brakes are advised — descend at or below MaxVsSpeedbrakeFpm with
    /// them out.
    /// </summary>
    public sealed record Advice(double DistanceNeededNm, double DistanceAvailableNm, int MaxVsFpm, int MaxVsSpeedbrakeFpm, int IasNowKt, bool SpeedbrakesAdvised)
    {
        public string Text => SpeedbrakesAdvised
            ? $"250 kt by 10,000 ft: speed brakes, descend at {MaxVsSpeedbrakeFpm:N0} fpm or less (clean would need {MaxVsFpm:N0})"
            : $"250 kt by 10,000 ft: descend at {MaxVsFpm:N0} fpm or less, or slow to {IasNowKt} kt now";
    }

    // Descent gradients at idle and with speed brakes out, in feet per NM.
    public const double LimitAltitudeFt = 10000, LimitIasKt = 250, IdleFeetPerNm = 350, SpeedbrakeFeetPerNm = 520;

    /// <summary>
    /// Clean descent rates below this call for speed brakes.
    /// </summary>
    public const int ShallowestUsefulVsFpm = 1000;

    /// <summary>
    /// Advice while descending above 10,000 ft faster than 253 kt: null when the distance
    /// to 10,000 ft at the current rate already covers the idle descent including the
    /// speed to lose; otherwise the rates that would, and the speed to slow to now.
    /// </summary>
    public static Advice? Advise(double altitudeFt, double iasKt, double groundSpeedKt, double verticalSpeedFpm)
    {
        // Floors to a multiple of 50, for example 1,234 gives 1,200, so the advice rounds toward
        // the shallower rate.
        int Round50(double fpm) => (int)Math.Floor(fpm / 50) * 50; // never advise a rate steeper than the limit
        // Advice is given only while above the limit, faster than 253 kt, descending faster than
        // 300 fpm, and at 100 kt ground speed or more. The ground-speed condition keeps the
        // divisions below from using very small values.
        if (altitudeFt <= LimitAltitudeFt || iasKt <= 253 || verticalSpeedFpm > -300 || groundSpeedKt < 100) return null;

        var height = altitudeFt - LimitAltitudeFt;  // height above 10,000 ft
        var glidepath = height + ExcessEnergyFt(iasKt, altitudeFt);

        var needed = glidepath / IdleFeetPerNm;
        // Distance to 10,000 ft at the present rate: minutes to go times NM per minute.
        // verticalSpeedFpm is negative here.
        var available = height / -verticalSpeedFpm * groundSpeedKt / 60;
        if (available >= needed) return null;

        // This is the rate that covers the height over the idle distance needed. For example,
        // 10,000 ft at 300 kt over 40 NM gives 1,250 fpm.
        int maxVs = Round50(height * groundSpeedKt / (60 * needed));
        int maxVsSb = Round50(height * groundSpeedKt / (60 * ((glidepath / SpeedbrakeFeetPerNm))));
        // Speed the available distance can still absorb at idle, as IAS at the
        // current altitude.
        var unused = Math.Max(0, available * IdleFeetPerNm - height);
        var v250 = TasKt(LimitIasKt, LimitAltitudeFt) * 0.514444;
        // Inverts ExcessEnergyFt to get a TAS, then divides by the TAS factor to get back IAS at
        // the current altitude.
        int vActual = (int)Math.Floor(Math.Sqrt(v250 * v250 + 2 * 9.80665 * unused / 3.28084) / 0.514444 / (1 + 0.02 * altitudeFt / 1000));
        // Never advises slowing below 250 kt.
        return new Advice(needed, available, maxVs, maxVsSb, Math.Max(250, vActual), maxVs < ShallowestUsefulVsFpm);
    }
}
