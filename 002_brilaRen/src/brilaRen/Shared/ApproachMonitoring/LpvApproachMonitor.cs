using System;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>
/// Per-cycle LPV (SBAS approach with vertical guidance) check against the
/// final approach segment. When SBAS integrity is lost vertical guidance is
/// dropped and the pilot sees LPV_UNAVAILABLE / LPV_INTEGRITY_LOST.
///
/// Lateral full scale (2 dots) is the cross-track distance that the course
/// width at the threshold subtends as seen from the GARP (305 m beyond the
/// FPAP), evaluated at the along-track distance and capped at 0.3 NM. The
/// vertical full scale grows with the distance along the glide path and is
/// clamped between 15 m and 150 m.
/// </summary>
public sealed class LpvApproachMonitor
{
    /// <summary>CDI full deflection, dots.</summary>
    public const double FullScaleDots = 2.0;
    /// <summary>Maximum monitored deflection, dots.</summary>
    public const double MaxDots = 1.0;
    /// <summary>Distance of the GARP beyond the FPAP, metres.</summary>
    public const double GarpBeyondFpapM = 305;
    /// <summary>Lateral full scale cap, NM.</summary>
    public const double LateralFullScaleCapNm = 0.3;
    /// <summary>Vertical full scale floor, metres.</summary>
    public const double VerticalFullScaleMinM = 15;
    /// <summary>Vertical full scale ceiling, metres.</summary>
    public const double VerticalFullScaleMaxM = 150;
    /// <summary>Vertical checks are skipped near the ground, feet.</summary>
    public const double IgnoreVerticalBelowFt = 100;

    private const double FtPerM = 3.28084;
    private const double MPerNm = 1852;

    /// <summary>Evaluates one monitoring cycle against the approach segment.</summary>
    public LpvMonitoringResult Evaluate(LpvFinalSegment fas, LpvTelemetry t)
    {
        var r = new LpvMonitoringResult();
        // Distance and bearing are taken to the threshold, so along-track is positive while the
        // aircraft is before it on the inbound course.
        double distM = ApproachGeo.DistanceNm(t.Latitude, t.Longitude,
            fas.ThresholdLatitude, fas.ThresholdLongitude) * MPerNm;
        // The relative bearing is signed before use so cos/sin give along-track and a signed
        // cross-track.
        double bearingRad = ApproachGeo.Signed(
            ApproachGeo.BearingDeg(t.Latitude, t.Longitude,
                fas.ThresholdLatitude, fas.ThresholdLongitude) - fas.CourseTrueDeg) * Math.PI / 180;
        double alongM = distM * Math.Cos(bearingRad);
        double xteM = -distM * Math.Sin(bearingRad); // right of centreline positive

        r.CrossTrackM = xteM;

        // Only an explicit false counts as lost; null leaves vertical guidance as the result's
        // default.
        if (t.IntegrityAvailable == false)
        {
            // SBAS integrity unavailable: no vertical guidance, and after the
            // FAF with the runway in sight the approach may continue visually.
            r.HasVerticalGuidance = false;
            if (t.HasPassedFaf && !t.RunwayInSight)
            {
                r.Alerts.Add(new ApproachAlert("LPV_INTEGRITY_LOST", ApproachAlertLevel.GoAround,
                    "SBAS integrity lost after the FAF without the runway in sight"));
            }
            else
            {
                r.Alerts.Add(new ApproachAlert("LPV_UNAVAILABLE", ApproachAlertLevel.Caution,
                    t.HasPassedFaf
                        ? "SBAS integrity lost: runway in sight, continue visually"
                        : "LPV unavailable: fly the LNAV minimums"));
            }
        }

        // Full scale where the course width at the threshold subtends the CDI
        // limit, seen from the GARP, evaluated at the along-track distance.
        double dGarpM = alongM + fas.LtpToFpapM + GarpBeyondFpapM;
        double maxAngleRad = Math.Atan(fas.CourseWidthAtThresholdM /
            (fas.LtpToFpapM + GarpBeyondFpapM));
        r.LateralFullScaleM = Math.Min(
            Math.Max(dGarpM, 1) * Math.Tan(maxAngleRad),
            LateralFullScaleCapNm * MPerNm);

        // A receiver-supplied dot value overrides the computed one.
        r.LateralDots = t.ReceiverLateralDots
            ?? xteM / r.LateralFullScaleM * FullScaleDots;

        double latDots = Math.Abs(r.LateralDots.Value);
        // Deviation alerts fire only once established, so an aircraft never within 1 dot and not
        // flagged established raises no lateral alert.
        r.LateralEstablished = t.LateralEstablished || latDots <= MaxDots;
        if (r.LateralEstablished)
        {
            string side = r.LateralDots > 0 ? "right" : "left";
            if (latDots >= FullScaleDots)
            {
                r.Alerts.Add(new ApproachAlert("LPV_LATERAL_FULL_SCALE", ApproachAlertLevel.GoAround,
                    $"Lateral full scale ({latDots:0.0} dots {side})"));
            }
            else if (latDots > MaxDots)
            {
                r.Alerts.Add(new ApproachAlert("LPV_LATERAL", ApproachAlertLevel.Warning,
                    $"Lateral {latDots:0.0} dots {side} (max {MaxDots:0})"));
            }
        }

        if (!r.HasVerticalGuidance) return r;

        // Below 100 ft above the threshold vertical deviations are not monitored.
        if (t.HeightAboveThresholdFt < IgnoreVerticalBelowFt)
        {
            r.VerticalIgnoredLow = true;
            return r;
        }

        // A zero or negative glide path angle falls back to 3°.
        double gpa = fas.GlidePathAngleDeg > 0 ? fas.GlidePathAngleDeg : 3.0;
        double tanGpa = Math.Tan(gpa * Math.PI / 180);
        // The path origin is moved back by TCH / tan(GPA); e.g. 50 ft TCH at 3° puts it about 291
        // m before the threshold.
        double garpFromLtpM = Math.Max(1, alongM + fas.ThresholdCrossingHeightFt / FtPerM / tanGpa);
        double pathHeightM = garpFromLtpM * tanGpa;
        // Height is measured above the threshold elevation, with both altitude values taken as
        // feet.
        double aircraftHeightM = (t.AltitudeMsl - fas.ThresholdElevationFt) / FtPerM;
        double vertDeviationM = aircraftHeightM - pathHeightM;
        r.VerticalDeviationFt = vertDeviationM * FtPerM;

        // Full scale where the aircraft distance along the path subtends a quarter
        // of the glide path angle, clamped between the 15 m floor and the 150 m ceiling.
        r.VerticalFullScaleM = Math.Clamp(
            garpFromLtpM * Math.Tan(0.25 * gpa * Math.PI / 180),
            VerticalFullScaleMinM, VerticalFullScaleMaxM);

        r.VerticalDots = t.ReceiverVerticalDots
            ?? vertDeviationM / r.VerticalFullScaleM * FullScaleDots;

        double vertDots = Math.Abs(r.VerticalDots.Value);
        r.VerticalEstablished = t.VerticalEstablished || vertDots <= MaxDots;
        if (r.VerticalEstablished)
        {
            string above = r.VerticalDots > 0 ? "above" : "below";
            if (vertDots >= FullScaleDots)
            {
                r.Alerts.Add(new ApproachAlert("LPV_VERTICAL_FULL_SCALE", ApproachAlertLevel.GoAround,
                    $"Vertical full scale ({vertDots:0.0} dots {above} the path)"));
            }
            else if (vertDots > MaxDots)
            {
                r.Alerts.Add(new ApproachAlert("LPV_VERTICAL", ApproachAlertLevel.Warning,
                    $"Vertical {vertDots:0.0} dots {above} the path (max {MaxDots:0})"));
            }
        }

        return r;
    }
}
