using System;
using System.Collections.Generic;

namespace brilaRen.Shared.ApproachMonitoring
{
    /// <summary>
    /// One deviation from the approach standard, with its severity: a plain warning or a
    /// go-around call.
    /// </summary>
    public sealed record ApproachAlert(string Code, ApproachAlertLevel Level, string Message)
    {
        /// <summary>
        /// This text becomes the stored go-around reason.
        /// </summary>
        public override string ToString() => "[" + Code + "] " + Message;
    }

    /// <summary>
    /// Performance data for one aircraft, used to compute the landing speed and the
    /// headwind addition directly.
    /// </summary>
    public sealed record AircraftApproachProfile(string Name, AircraftMaker Maker, double ReferenceWeightKg, double VrefAtReferenceKt)
    {
        public static readonly AircraftApproachProfile A320 = new AircraftApproachProfile("A320", AircraftMaker.Airbus, 64000, 131);
        public static readonly AircraftApproachProfile B737800 = new AircraftApproachProfile("B737-800", AircraftMaker.Boeing, 65000, 147);

        /// <summary>Landing reference speed at a weight: Vref scales with the square root of weight.</summary>
        public double VrefKt(double grossWeightKg)
            => grossWeightKg <= 0 ? VrefAtReferenceKt : Math.Round(VrefAtReferenceKt * Math.Sqrt(grossWeightKg / ReferenceWeightKg), 1);

        /// <summary>
        /// Vapp addition: Airbus one third of headwind capped 15 kt, Boeing one half of
        /// headwind plus gust, capped 20 kt, with a 5 kt floor.
        /// </summary>
        public double WindAdditiveKt(double headwindKt, double gustIncrementKt) => Maker == AircraftMaker.Boeing
            ? Math.Clamp(Math.Max(0, headwindKt) / 2.0 + Math.Max(0, gustIncrementKt), 5, 20)
            : Math.Clamp(Math.Max(0, headwindKt) / 3.0, 5, 15);
    }

    /// <summary>
    /// Provider-independent telemetry for the unified approach. Mode-specific fields (ILS
    /// station geometry, RNP scalars, LPV segment) are optional and read only in their own
    /// mode; payload-derived weight and maker profile feed the Vref computation.
    /// </summary>
    public sealed class UnifiedApproachTelemetry
    {
        // --- Common ---
        public DateTime TimeUtc { get; set; }
        public string ApproachIdent { get; set; } = "";
        public char? FinalRouteType { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double AltitudeMsl { get; set; }
        public double GroundSpeedKt { get; set; }
        public double IndicatedAirspeedKt { get; set; }
        public double VerticalSpeedFpm { get; set; }   // negative = descending
        public double ThresholdElevationFt { get; set; }
        public double ThresholdCrossingHeightFt { get; set; } = 50;   // flight-path target over the threshold
        public double GlidePathAngleDeg { get; set; } = 3.0;      // default 3°
        public double DistanceToThresholdNm { get; set; }
        public double GrossWeightKg { get; set; }
        public double? VrefKt { get; set; }                       // from the FMGC/payload; else from the profile
        public bool LandingFlapsSet { get; set; }
        public bool GearDownAndLocked { get; set; }
        public bool SpeedBrakesRetracted { get; set; }
        public double HeadwindKt { get; set; }                    // along the final course (negative = tailwind)
        public double GustIncrementKt { get; set; }

        // --- Visibility / minima ---
        public bool IsInImc { get; set; }                         // compared against the IMC or VMC gate
        public bool RunwayInSight { get; set; }
        public double? DecisionAltitudeMsl { get; set; }          // APV DA(H) at this approach
        public double? MinimumDescentAltitudeMsl { get; set; }    // conventional MDA at this approach
        public double? StepDownAltitudeMsl { get; set; }          // conventional stepdown fix altitude
        public bool HasPassedFaf { get; set; }
        public bool HasPassedMapt { get; set; }

        // --- Conventional ---
        public double? CrossTrackErrorNm { get; set; }            // positive = right of the course

        // --- ILS ---
        public IlsStationData IlsStation { get; set; }
        public double? ReceiverLocalizerDots { get; set; }
        public double? ReceiverGlideSlopeDots { get; set; }

        // --- RNP ---
        public double? RnpValueNm { get; set; }
        public double? AnpNm { get; set; }
        public RnpSegmentType RnpSegment { get; set; } = RnpSegmentType.FinalApproach;
        public bool? NavigationValid { get; set; }
        public bool? IntegrityAvailable { get; set; }
        public bool HasVerticalGuidance { get; set; }
        public double? VerticalDeviationFt { get; set; }          // flight-path deviation

        // --- LPV ---
        public LpvFinalSegment Lpv { get; set; }
        public bool LocalizerReceived { get; set; } = true;
        public bool GlideSlopeReceived { get; set; } = true;
    }

    /// <summary>
    /// What the monitor says about the current moment: whether the airplane is stabilized,
    /// and whether the situation demands a go-around.
    /// </summary>
    public sealed class UnifiedStabilityReport
    {
        public ApproachGuidanceMode Mode { get; set; }
        public double HeightAboveThresholdFt { get; set; }
        public double GateHeightFt { get; set; }                  // 1000 (IMC) or 500 (VMC)
        public bool BelowGate { get; set; }
        public double VrefKt { get; set; }
        public double VappKt { get; set; }
        public double ExpectedSinkFpm { get; set; }               // glide path at the current ground speed
        public double SinkLimitFpm { get; set; }                  // expected with a 300 fpm margin
        public double PathDeviationFt { get; set; }               // positive = high of the crossing-point path

        /// <summary>
        /// Verify may insert into these lists at the front, so order matters: the first entry is
        /// the latch reason.
        /// </summary>
        public List<ApproachAlert> Violations { get; } = new();
        public List<ApproachAlert> Warnings { get; } = new();

        /// <summary>True when no violation is present — the airplane is stabilized.</summary>
        public bool IsStabilized => Violations.Count == 0;

        /// <summary>Whether a go-around is demanded — the latched verdict.</summary>
        public bool RequiresGoAround { get; set; }
        /// <summary>True only on the sample where the go-around alert fired.</summary>
        public bool GoAroundCalledNow { get; set; }
        public string GoAroundReason { get; set; }

        public IlsMonitoringResult Ils { get; set; }
        public RnpMonitoringResult Rnp { get; set; }
        public LpvMonitoringResult Lpv { get; set; }
    }

    /// <summary>
    /// The unified approach monitor: ILS / RNP / LPV / Conventional behind one verifier,
    /// with the speed-brake and persistent-unstabilized go-around rules.
    /// </summary>
    public sealed class ApproachStabilityEngine
    {
        public const double GateImcFt = 1000, GateVmcFt = 500;     // stabilization gate height above the landing surface
        public const double FlareHeightFt = 100;
        public const double PersistSeconds = 3;                    // unstabilized past the gate -> go-around
        private const double FtPerNm = 6076.115;

        private readonly AircraftApproachProfile _profile;
        private bool _locEstablished, _gsEstablished;
        private readonly IlsApproachMonitor _ils = new IlsApproachMonitor();
        private readonly RnpPerformanceMonitor _rnp = new RnpPerformanceMonitor();
        private readonly LpvApproachMonitor _lpv = new LpvApproachMonitor();

        public ApproachStabilityEngine(AircraftApproachProfile profile) => _profile = profile;

        /// <summary>
        /// The route type letter: the provider's explicit field, unless it is blank, 'A' or
        /// 'Z'; otherwise the first character of the approach ident, uppercase.
        /// </summary>
        public static char TypeLetter(string approachIdent, char? finalRouteType = null)
        {
            // Blank, 'A' and 'Z' in the explicit field defer to the ident's first letter.
            // Lowercase input is accepted.
            if (finalRouteType.HasValue && char.ToUpperInvariant(finalRouteType.Value) is not (' ' or 'A' or 'Z'))
                return char.ToUpperInvariant(finalRouteType.Value);

            if (!string.IsNullOrWhiteSpace(approachIdent))
                return char.ToUpperInvariant(approachIdent.Trim()[0]);
            // An empty ident with no usable route type resolves to a blank, which maps to
            // Conventional mode.
            return ' ';
        }

        public static ApproachGuidanceMode ResolveGuidanceMode(string approachIdent, char? finalRouteType = null) =>
            TypeLetter(approachIdent, finalRouteType) switch
            {
                'B' or 'G' or 'I' or 'J' or 'L' or 'U' or 'X' => ApproachGuidanceMode.IlsLocalizer,
                'F' or 'H' or 'P' or 'R' => ApproachGuidanceMode.RnpRnav,
                _ => ApproachGuidanceMode.Conventional
            };

        /// <summary>True for a back course — route type 'B'.</summary>
        public static bool IsBackCourse(string approachIdent, char? finalRouteType = null)
            => TypeLetter(approachIdent, finalRouteType) == 'B';

        /// <summary>
        /// Approximation for the gate choice: treat cloud or sub-5-km forward-sector
        /// visibility as IMC (compared against 1000 ft), otherwise VMC (500 ft).
        /// </summary>
        public static bool EstimateImc(bool inCloud, double visibilityM)
            => inCloud || visibilityM < 5000;

        /// <summary>Conservative visibility estimate from the payload alone.</summary>
        public static bool EstimateRunwayInSight(bool inCloud, double visibilityM, double distanceToThresholdNm)
            => !inCloud && visibilityM >= distanceToThresholdNm * 1852;

        public void Reset()
        {
            // The latch, timer and established flags all persist across Verify calls. Call Reset
            // between approaches, or the previous go-around stays latched.
            _locEstablished = _gsEstablished = _goAround = false;
            _goAroundReason = null;
            _unstableSince = null;
        }

        // --- Persistent-unstabilized / hard-violation latch --------------------
        private bool _goAround;
        private string _goAroundReason;
        private DateTime? _unstableSince;

        // --- Deviation thresholds ---
        public const double SinkMarginFpm = 300;            // expected sink at the ground speed + margin = limit
        public const double MinSinkLimitFpm = 1000;         // never below this, however slow the approach
        public const double MinimumsMarginFt = 50;          // stepdown / MDA deviation
        public const double SpeedAboveVappKt = 10;          // above Vapp while below the gate
        public const double PathHighFt = 100, PathLowFt = -50;   // path deviation at the crossing point
        public const double ConventionalXtkLimitNm = 0.25;  // conventional final course

        /// <summary>Verify the unified approach: gate, alerts, speed, sink, path, and the go-around latch.</summary>
        public UnifiedStabilityReport Verify(UnifiedApproachTelemetry t)
        {
            var mode = ResolveGuidanceMode(t.ApproachIdent, t.FinalRouteType);
            // The LPV mode is taken only when the route letter resolves to RNP/RNAV and an LPV
            // segment is present. An LPV segment on an ILS or conventional ident is ignored.
            if (mode == ApproachGuidanceMode.RnpRnav && t.Lpv != null)
                mode = ApproachGuidanceMode.Lpv;   // an LPV final segment is in the payload
            var r = new UnifiedStabilityReport { Mode = mode };

            // Height is clamped at 0, so being below the threshold elevation reads as 0 ft. That
            // counts as below the gate and inside the flare band.
            r.HeightAboveThresholdFt = Math.Max(0, t.AltitudeMsl - t.ThresholdElevationFt);
            r.GateHeightFt = t.IsInImc ? GateImcFt : GateVmcFt;
            // The comparison is inclusive, so exactly 1000 ft in IMC already counts as below the
            // gate.
            r.BelowGate = r.HeightAboveThresholdFt <= r.GateHeightFt;
            // The flare band only skips the sink, speed, path and lateral checks. Gear, flaps and
            // speed brakes are still checked below 100 ft.
            bool flare = r.HeightAboveThresholdFt < 100;   // the flare is exempt from the speed/sink/path checks

            r.VrefKt = t.VrefKt ?? _profile.VrefKt(t.GrossWeightKg);
            r.VappKt = Math.Round(r.VrefKt + _profile.WindAdditiveKt(t.HeadwindKt, t.GustIncrementKt), 1);

            // A zero or negative glide path angle falls back to 3°. The path-deviation message
            // further down still prints the raw angle.
            double tan = Math.Tan((t.GlidePathAngleDeg > 0 ? t.GlidePathAngleDeg : 3.0) * Math.PI / 180.0);
            // Expected sink is ground speed in ft/min times tan(angle). Example: 140 kt × 6076.115
            // / 60 ≈ 14,177 ft/min, and × tan 3° (≈0.0524) ≈ 743 fpm.
            r.ExpectedSinkFpm = Math.Max(0, t.GroundSpeedKt) * FtPerNm / 60.0 * tan;
            // Example: at 140 kt the limit is 743 + 300 = 1043 fpm. At 100 kt the expected sink is
            // about 531 fpm and 531 + 300 = 831, so the limit is raised to the 1000 fpm floor.
            r.SinkLimitFpm = Math.Max(MinSinkLimitFpm, r.ExpectedSinkFpm + SinkMarginFpm);
            // This is positive when the aircraft is above the straight path through TCH over the
            // threshold. Example: 3 NM out on a 3° path, threshold at 0 ft with a 50 ft TCH, gives
            // a target of 50 + 3 × 6076 × 0.0524 ≈ 1005 ft MSL. At 1100 ft MSL the deviation is
            // +95 ft.
            r.PathDeviationFt = t.AltitudeMsl - (t.ThresholdElevationFt + t.ThresholdCrossingHeightFt
                                                 + t.DistanceToThresholdNm * FtPerNm * tan);

            var alerts = new List<ApproachAlert>();
            bool vertical = false;

            switch (mode)
            {
                case ApproachGuidanceMode.IlsLocalizer:
                    r.Ils = _ils.Evaluate(t.IlsStation, new IlsTelemetry
                    {
                        Latitude = t.Latitude, Longitude = t.Longitude, AltitudeMsl = t.AltitudeMsl,
                        HeightAboveThresholdFt = r.HeightAboveThresholdFt,
                        ReceiverLocalizerDots = t.ReceiverLocalizerDots,
                        ReceiverGlideSlopeDots = t.ReceiverGlideSlopeDots,
                        LocalizerReceived = t.LocalizerReceived, GlideSlopeReceived = t.GlideSlopeReceived,
                        LocalizerEstablished = _locEstablished || t.HasPassedFaf,
                        GlideSlopeEstablished = _gsEstablished || t.HasPassedFaf,
                        BelowGate = r.BelowGate, RunwayInSight = t.RunwayInSight,
                        IsBackCourse = IsBackCourse(t.ApproachIdent, t.FinalRouteType)
                    });
                    // The established flags are shared by the ILS and LPV paths. Switching mode
                    // mid-approach without Reset carries them over.
                    _locEstablished |= r.Ils.LocalizerEstablished;
                    _gsEstablished |= r.Ils.GlideSlopeEstablished;
                    vertical = r.Ils.HasVerticalGuidance;
                    alerts.AddRange(r.Ils.Alerts);
                    break;

                case ApproachGuidanceMode.RnpRnav:
                    r.Rnp = _rnp.Evaluate(new RnpTelemetry
                    {
                        Segment = t.RnpSegment,
                        RnpValueNm = t.RnpValueNm,
                        CrossTrackErrorNm = t.CrossTrackErrorNm,
                        AnpNm = t.AnpNm,
                        NavigationValid = t.NavigationValid,
                        IntegrityAvailable = t.IntegrityAvailable,
                        HasPassedFaf = t.HasPassedFaf,
                        RunwayInSight = t.RunwayInSight,
                        HasVerticalGuidance = t.HasVerticalGuidance,
                        VerticalDeviationFt = t.HasVerticalGuidance ? (t.VerticalDeviationFt ?? r.PathDeviationFt) : null
                    });
                    vertical = t.HasVerticalGuidance;
                    alerts.AddRange(r.Rnp.Alerts);
                    break;

                case ApproachGuidanceMode.Lpv:
                    r.Lpv = _lpv.Evaluate(t.Lpv, new LpvTelemetry
                    {
                        Latitude = t.Latitude, Longitude = t.Longitude, AltitudeMsl = t.AltitudeMsl,
                        HeightAboveThresholdFt = r.HeightAboveThresholdFt,
                        ReceiverLateralDots = t.ReceiverLocalizerDots,
                        ReceiverVerticalDots = t.ReceiverGlideSlopeDots,
                        IntegrityAvailable = t.IntegrityAvailable,
                        LateralEstablished = _locEstablished || t.HasPassedFaf,
                        VerticalEstablished = _gsEstablished || t.HasPassedFaf,
                        HasPassedFaf = t.HasPassedFaf,
                        BelowGate = r.BelowGate,
                        RunwayInSight = t.RunwayInSight
                    });
                    _locEstablished |= r.Lpv.LateralEstablished;
                    _gsEstablished |= r.Lpv.VerticalEstablished;
                    vertical = r.Lpv.HasVerticalGuidance;
                    alerts.AddRange(r.Lpv.Alerts);
                    break;
            }

            // Guidance alerts: violations vs warnings
            foreach (var a in alerts)
                if (a.Level == ApproachAlertLevel.GoAround || (a.Level == ApproachAlertLevel.Warning && r.BelowGate))
                    r.Violations.Add(a);
                else
                    r.Warnings.Add(a);

            // Visibility / minima alerts — the unified verifier catches them in every mode
            var minimaAlerts = new List<ApproachAlert>();
            if (!t.RunwayInSight)
            {
                if (vertical)
                {
                    // With vertical guidance: at the DA without the runway in sight.
                    if (t.DecisionAltitudeMsl is { } da && t.AltitudeMsl <= da)
                        minimaAlerts.Add(new ApproachAlert("DA_NO_VISUAL", ApproachAlertLevel.GoAround,
                            $"At the DA ({da:0} ft) without the runway in sight"));
                }
                else
                {
                    // Non-precision: at the MAPt, or below the stepdown / minimum descent altitude.
                    if (t.HasPassedMapt)
                        minimaAlerts.Add(new ApproachAlert("MAPT_NO_VISUAL", ApproachAlertLevel.GoAround,
                            "At the missed approach point without the runway in sight"));
                    // A stepdown altitude takes precedence over the MDA whenever both are set.
                    // Going 50 ft below it is tolerated before the go-around fires. Example: with
                    // an MDA of 1200 ft, the alert fires below 1150 ft.
                    if ((t.StepDownAltitudeMsl ?? t.MinimumDescentAltitudeMsl) is { } mda
                        && t.AltitudeMsl < mda - MinimumsMarginFt)
                        minimaAlerts.Add(new ApproachAlert("BELOW_MINIMUM_ALTITUDE", ApproachAlertLevel.GoAround,
                            $"{t.AltitudeMsl:0} ft, below the minimum altitude {mda:0} ft without the runway in sight"));
                }
            }

            // Monitored parameters
            double sink = -t.VerticalSpeedFpm;   // positive = descending
            if (!r.BelowGate)
            {
                // Above the gate only an excessive sink rate is watched
                if (sink > r.SinkLimitFpm + 200)
                    r.Warnings.Add(new ApproachAlert("HIGH_SINK_ABOVE_GATE", ApproachAlertLevel.Caution,
                        $"Sink rate {sink:0} fpm above the {r.GateHeightFt:0} ft gate (3° here: {r.ExpectedSinkFpm:0} fpm)"));
            }
            else
            {
                if (!flare)
                {
                    if (sink > r.SinkLimitFpm)
                        r.Violations.Add(new ApproachAlert("UNSTAB_SINK_RATE", ApproachAlertLevel.Warning,
                            $"Sink rate {sink:0} fpm (limit {r.SinkLimitFpm:0}; 3° at {t.GroundSpeedKt:0} kt is {r.ExpectedSinkFpm:0})"));
                    // Low speed is checked first, so at most one speed alert is raised per sample.
                    if (t.IndicatedAirspeedKt < r.VrefKt)
                        r.Violations.Add(new ApproachAlert("UNSTAB_SPEED_LOW", ApproachAlertLevel.Warning,
                            $"Speed {t.IndicatedAirspeedKt:0} kt, below Vref {r.VrefKt:0} kt"));
                    else if (t.IndicatedAirspeedKt > r.VappKt + SpeedAboveVappKt)
                        r.Violations.Add(new ApproachAlert("UNSTAB_SPEED_HIGH", ApproachAlertLevel.Warning,
                            $"Speed {t.IndicatedAirspeedKt:0} kt, more than {SpeedAboveVappKt:0} kt above Vapp {r.VappKt:0} kt"));
                    // The path check is advisory and only runs when the active mode gives no
                    // vertical guidance. With vertical guidance the guidance monitors judge the
                    // path instead.
                    if (!vertical)
                    {
                        if (r.PathDeviationFt > PathHighFt || r.PathDeviationFt < PathLowFt)
                            r.Warnings.Add(new ApproachAlert(r.PathDeviationFt > 0 ? "PATH_HIGH" : "PATH_LOW",
                                ApproachAlertLevel.Caution,
                                $"{r.PathDeviationFt:+0;-0} ft from the {t.GlidePathAngleDeg:0.0}° path (advice: no vertical guidance)"));
                    }
                    // The lateral limit applies only in conventional mode. A null cross-track
                    // error skips it.
                    if (mode == ApproachGuidanceMode.Conventional && t.CrossTrackErrorNm is { } xtk
                        && Math.Abs(xtk) > ConventionalXtkLimitNm)
                        r.Violations.Add(new ApproachAlert("UNSTAB_LATERAL", ApproachAlertLevel.Warning,
                            $"{Math.Abs(xtk):0.00} NM off the final course (limit {ConventionalXtkLimitNm:0.00} NM)"));
                }
                if (!t.GearDownAndLocked)
                    r.Violations.Add(new ApproachAlert("UNSTAB_GEAR", ApproachAlertLevel.Warning, "Landing gear not down and locked"));
                if (!t.LandingFlapsSet)
                    r.Violations.Add(new ApproachAlert("UNSTAB_FLAPS", ApproachAlertLevel.Warning, "Flaps not at the landing setting"));
                if (!t.SpeedBrakesRetracted)
                    r.Violations.Add(new ApproachAlert("UNSTAB_SPEEDBRAKES", ApproachAlertLevel.Warning, "Speed brakes not retracted"));
            }

            // Go-around latch: minima crossings fire on the spot;
            // other violations have to persist for PersistSeconds.
            if (minimaAlerts.Count > 0)
            {
                // Minima alerts go to the front so that the latch reason and the first listed
                // violation are the minima crossing. Without this, a persistent speed or config
                // violation listed earlier could be reported instead.
                r.Violations.InsertRange(0, minimaAlerts);
                Latch(minimaAlerts[0], r);
            }
            else if (r.Violations.Count > 0)
            {
                // The timer starts on the first sample with any violation and keeps running across
                // samples as long as violations remain. A single clean sample clears it in the
                // else branch below. Example: violations at t=0 s, 1 s and 3 s latch at 3 s, but a
                // clean sample at 2 s restarts the count.
                _unstableSince ??= t.TimeUtc;
                // Timing uses the sample's own TimeUtc, not the wall clock. Replayed or
                // out-of-order samples therefore shift the persistence window. A sample older than
                // the start gives negative seconds and never latches.
                if ((t.TimeUtc - _unstableSince.Value).TotalSeconds >= PersistSeconds)
                    Latch(r.Violations[0], r);
            }
            else _unstableSince = null;

            r.RequiresGoAround = _goAround;
            r.GoAroundReason = _goAroundReason;
            return r;
        }

        private void Latch(ApproachAlert reason, UnifiedStabilityReport r)
        {
            // Only the first reason is kept, and GoAroundCalledNow is set on that one sample only.
            // Later samples still report RequiresGoAround through the latch until Reset clears it.
            if (_goAround) return;
            _goAround = true;
            _goAroundReason = reason.ToString();
            r.GoAroundCalledNow = true;
        }
    }

    /// <summary>
    /// Provider-independent approach telemetry sample, as read from the simulator.
    /// </summary>
    public sealed class SimApproachSample
    {
        public DateTime TimeUtc { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double AltitudeMsl { get; set; }
        public double GroundSpeedKt { get; set; }
        public double IndicatedAirspeedKt { get; set; }
        public double VerticalSpeedFpm { get; set; }
        /// <summary>Gross weight, pounds; null when unavailable.</summary>
        public double? TotalWeightLb { get; set; }
        /// <summary>Flaps handle index (0 = clean).</summary>
        public double FlapsHandleIndex { get; set; }
        /// <summary>Landing gear down.</summary>
        public bool GearDown { get; set; }
        /// <summary>Speed brake handle position, 0 (retracted) ..100, in percent; null when unavailable.</summary>
        public double? SpeedbrakePercent { get; set; }
        /// <summary>Ambient wind speed, knots.</summary>
        public double WindSpeedKt { get; set; }
        public double WindFromTrueDeg { get; set; }
        /// <summary>Wind gust, knots; null when none is reported.</summary>
        public double? GustKt { get; set; }
        /// <summary>Raw NAV 1 lateral deviation (CDI); null when unavailable.</summary>
        public double? NavCdi { get; set; }
        /// <summary>Raw glideslope deviation (GSI); null when unavailable.</summary>
        public double? NavGsi { get; set; }
        public bool? NavHasLocalizer { get; set; }
        public bool? NavHasGlideSlope { get; set; }
        public bool? InCloud { get; set; }
        /// <summary>Ambient visibility, metres; null when unavailable.</summary>
        public double? VisibilityM { get; set; }
        /// <summary>Actual navigation performance, nm.</summary>
        public double? AnpNm { get; set; }
        public bool? NavigationValid { get; set; }
        public bool? IntegrityAvailable { get; set; }
        /// <summary>Vertical deviation, feet.</summary>
        public double? VerticalDeviationFt { get; set; }
    }

    /// <summary>
    /// Pilot-settable approach data: the route type letter, Vref and the thresholds.
    /// </summary>
    public sealed class ApproachContext
    {
        public string ApproachIdent { get; set; } = "";
        public char? FinalRouteType { get; set; }
        public AircraftApproachProfile Profile { get; set; } = AircraftApproachProfile.A320;
        public double? VrefKt { get; set; }     // pilot / FMGC one; else profile from weight
        public double ThresholdLatitude { get; set; }
        public double ThresholdLongitude { get; set; }
        public double ThresholdElevationFt { get; set; }
        public double ThresholdCrossingHeightFt { get; set; } = 50;
        public double GlidePathAngleDeg { get; set; } = 3.0;
        public double? FinalCourseTrueDeg { get; set; }
        public double? FafLatitude { get; set; }
        public double? FafLongitude { get; set; }
        public double? MaptLatitude { get; set; }
        public double? MaptLongitude { get; set; }
        public double? DecisionAltitudeMsl { get; set; }
        public double? MinimumDescentAltitudeMsl { get; set; }
        public double? StepDownAltitudeMsl { get; set; }
        public int LandingFlapsIndex { get; set; } = 4;
        public IlsStationData IlsStation { get; set; }
        public double? RnpValueNm { get; set; }
        public LpvFinalSegment Lpv { get; set; }
    }
}
