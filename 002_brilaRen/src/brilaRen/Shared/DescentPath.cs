namespace brilaRen.Shared
{
    /// <summary>
    /// The 3-degree descent path: where the aircraft stands against a 3°
    /// line down to the target altitude, and the vertical speed that flies
    /// that line at the current ground speed.  Pure math.
    /// </summary>
    public static class DescentPath
    {
        /// <summary>The navigated glide angle.</summary>
        public const double AngleDeg = 3.0;

        /// <summary>
        /// Feet in one nautical mile.
        /// </summary>
        private const double FeetPerNm = 6076.12;

        /// <summary>
        /// Descent rate for 3° at the given flown ground speed, rounded to
        /// 50 ft/min.
        /// </summary>
        public static int VsFor3Fpm(double groundSpeedKt) =>
            (int)(Math.Round(groundSpeedKt * FeetPerNm / 60.0
                             * Math.Tan(AngleDeg * Math.PI / 180.0) / 50.0)
                  * 50);

        /// <summary>
        /// Current position against the path.  Null when there is nothing to
        /// guide (a tenth of a mile out or less, at or below the target
        /// altitude, or below 60 kt ground speed).
        /// </summary>
        public static State Compute(double altitudeFt, double targetAltitudeFt,
                                    double distanceNm, double groundSpeedKt)
        {
            // These limits also keep the angle formula away from dividing by zero and from being
            // fed nonsense near or past the target.
            if (distanceNm <= 0.1 || altitudeFt <= targetAltitudeFt
                || groundSpeedKt < 60)
                return null;
            // Path height = target + distance × tan 3°. At 5 NM that is about 1592 ft above the
            // target.
            double pathAlt = targetAltitudeFt
                             + distanceNm * FeetPerNm * Math.Tan(AngleDeg * Math.PI / 180.0);
            // Positive means above the path, negative means below it.
            double deviation = altitudeFt - pathAlt;
            // The actual angle from the aircraft down to the target, in degrees.
            double angleNow = Math.Atan((altitudeFt - targetAltitudeFt)
                                        / (distanceNm * FeetPerNm)) * 180.0 / Math.PI;
            return new State(pathAlt, deviation, VsFor3Fpm(groundSpeedKt), angleNow);
        }

        public sealed record State(double PathAltitudeFt, double DeviationFt,
                                   int VsFor3Fpm, double AngleNowDeg)
        {
            /// <summary>Within ±150 ft — the pilot is flying the path.</summary>
            public bool OnPath => Math.Abs(DeviationFt) <= 150;

            public string Text
            {
                get
                {
                    // Shown in 50 ft steps. For example, 237 ft off the path shows as "250 ft
                    // HIGH".
                    string state = OnPath ? "ON PATH"
                        : DeviationFt > 0
                            ? $"{Math.Round(DeviationFt / 50) * 50:0} ft HIGH"
                            : $"{Math.Round(-DeviationFt / 50) * 50:0} ft LOW";
                    return $"3° path: {state} · V/S for 3° now "
                           + $"{VsFor3Fpm:N0} fpm · angle to target "
                           + $"{AngleNowDeg:0.0}°";
                }
            }
        }
    }
}
