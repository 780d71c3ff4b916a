using System;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>Turns a simulator sample (<see cref="SimApproachSample"/>) into the
/// unified approach telemetry and derives the quantities the sample does not
/// carry: final course, distance and cross-track, headwind and gust.</summary>
public static class ApproachTelemetryBridge
{
    public const double LbToKg = 0.45359237;

    /// <summary>True course of the final approach segment in degrees: the explicit
    /// final course, else the LPV course, else the localizer course, else the
    /// bearing from the FAF to the threshold.</summary>
    public static double? FinalCourse(ApproachContext c)
    {
        // Order of precedence: explicit final course, then LPV course, then localizer course, then
        // the FAF-to-threshold bearing; null only when none of these exist.
        if (c.FinalCourseTrueDeg != null)
            return IlsStationData.Norm360(c.FinalCourseTrueDeg.Value);
        if (c.Lpv != null)
            return IlsStationData.Norm360(c.Lpv.CourseTrueDeg);
        return c.IlsStation != null
            ? c.IlsStation.TrueCourseDeg
            : c.FafLatitude is { } fafLat && c.FafLongitude is { } fafLon
                ? ApproachGeo.BearingDeg(fafLat, fafLon, c.ThresholdLatitude, c.ThresholdLongitude)
                : null;
    }

    /// <summary>Distance to the threshold along the final course and the cross-track
    /// offset. Without a course the straight distance is returned and no cross-track.</summary>
    public static (double DistanceNm, double? CrossTrackNm) OnFinal(double lat, double lon, ApproachContext c)
    {
        var distance = ApproachGeo.DistanceNm(lat, lon, c.ThresholdLatitude, c.ThresholdLongitude);
        var course = FinalCourse(c);
        // Very close to the threshold the bearing is unstable, so below 1e-6 nm no cross-track is
        // given.
        if (course == null || distance < 1e-6)
            return (distance, null);
        // Relative angle between the bearing to the threshold and the final course; at 10 nm with
        // 5 degrees off, along-track is about 9.96 nm and cross-track about -0.87 nm.
        var relative = ApproachGeo.Signed(ApproachGeo.BearingDeg(lat, lon, c.ThresholdLatitude, c.ThresholdLongitude) - course.Value) * Math.PI / 180.0;
        return (distance * Math.Cos(relative), -distance * Math.Sin(relative));
    }

    /// <summary>Headwind along the final track and the gust increment above it.
    /// Without a course there is no final to take them along, so fail closed and
    /// report no headwind at all.</summary>
    public static (double HeadwindKt, double GustIncrementKt) WindOnFinal(SimApproachSample s, double? courseTrueDeg)
    {
        // Wind is given as the direction it blows from, so a wind from the course heading gives
        // full headwind; 20 kt at 60 degrees off gives 10 kt.
        var headwind = courseTrueDeg is { } course
            ? s.WindSpeedKt * Math.Cos((s.WindFromTrueDeg - course) * Math.PI / 180.0)
            : 0.0;
        // Only a gust above the steady wind counts; a missing or lower gust value gives zero.
        var gust = s.GustKt is { } gustKt && gustKt > s.WindSpeedKt ? gustKt - s.WindSpeedKt : 0.0;
        return (headwind, gust);
    }

    /// <summary>Builds the unified telemetry for all guidance modes, including the
    /// LPV geometry when the context carries one on an RNP/RNAV approach.</summary>
    public static UnifiedApproachTelemetry Build(SimApproachSample s, ApproachContext c)
    {
        var course = FinalCourse(c);
        var (distance, crossTrack) = OnFinal(s.Latitude, s.Longitude, c);
        var (headwind, gust) = WindOnFinal(s, course);
        // Passing is decided by comparing along-track distances to the threshold, so an aircraft
        // at or inside the FAF's along-track distance has passed it.
        var hasPassedFaf = c.FafLatitude is { } fafLat && c.FafLongitude is { } fafLon
            && distance <= OnFinal(fafLat, fafLon, c).DistanceNm;
        // Without a MAPT the aircraft counts as past it only at or beyond the threshold along the
        // course.
        var hasPassedMapt = distance <= (c.MaptLatitude is { } maptLat && c.MaptLongitude is { } maptLon
            ? OnFinal(maptLat, maptLon, c).DistanceNm
            : 0.0);

        // In-cloud and visibility drive IMC and runway-in-sight.
        // Without any weather data the approach is treated as IMC with no runway in sight.
        var imc = s.InCloud is not null || s.VisibilityM is not null
            ? ApproachStabilityEngine.EstimateImc(s.InCloud == true, s.VisibilityM ?? 10000)
            : true;
        // Missing visibility defaults to 10000 m whenever cloud data alone is present.
        var visual = s.InCloud is not null || s.VisibilityM is not null
            ? ApproachStabilityEngine.EstimateRunwayInSight(s.InCloud == true, s.VisibilityM ?? 10000, Math.Max(0, distance))
            : false;

        // The sample carries raw NAV indications; the telemetry speaks dots.
        double? receiverLoc = s.NavCdi is { } cdi ? IlsApproachMonitor.LocalizerDotsFromNavCdi(cdi) : null;
        // Raw indications are converted before the signal flags are applied, so a dot value is
        // dropped later if its signal is reported absent.
        double? receiverGs = s.NavGsi is { } gsi ? IlsApproachMonitor.GlideSlopeDotsFromNavGsi(gsi) : null;

        // A missing signal flag is taken as signal present, so the dots pass through.
        var locSignalled = s.NavHasLocalizer ?? true;
        var gsSignalled = s.NavHasGlideSlope ?? true;

        var mode = ApproachStabilityEngine.ResolveGuidanceMode(c.ApproachIdent, c.FinalRouteType);
        var lpvGeometry = mode == ApproachGuidanceMode.RnpRnav && c.Lpv != null;
        // Vertical guidance on ILS follows the station when known, else whether the receiver gives
        // glide slope dots; on LPV geometry it fails only on an explicit integrity loss.
        var hasVertical = mode switch
        {
            ApproachGuidanceMode.IlsLocalizer => c.IlsStation?.HasGlideSlope ?? (gsSignalled && receiverGs != null),
            ApproachGuidanceMode.RnpRnav => lpvGeometry ? s.IntegrityAvailable != false : s.VerticalDeviationFt != null,
            _ => false,
        };

        var telemetry = new UnifiedApproachTelemetry
        {
            TimeUtc = s.TimeUtc,
            ApproachIdent = c.ApproachIdent,
            FinalRouteType = c.FinalRouteType,
            Latitude = s.Latitude,
            Longitude = s.Longitude,
            AltitudeMsl = s.AltitudeMsl,
            GroundSpeedKt = s.GroundSpeedKt,
            IndicatedAirspeedKt = s.IndicatedAirspeedKt,
            VerticalSpeedFpm = s.VerticalSpeedFpm,
            ThresholdElevationFt = c.ThresholdElevationFt,
            ThresholdCrossingHeightFt = c.ThresholdCrossingHeightFt,
            GlidePathAngleDeg = c.GlidePathAngleDeg,
            DistanceToThresholdNm = Math.Max(0, distance),
            // A missing or zero weight falls back to the profile reference mass.
            GrossWeightKg = s.TotalWeightLb is { } lb && lb > 0 ? lb * LbToKg : c.Profile.ReferenceWeightKg,
            VrefKt = c.VrefKt,
            LandingFlapsSet = s.FlapsHandleIndex >= c.LandingFlapsIndex - 0.01,
            GearDownAndLocked = s.GearDown,
            SpeedBrakesRetracted = s.SpeedbrakePercent is not { } spd || spd < 5.0,
            HeadwindKt = headwind,
            GustIncrementKt = gust,
            IsInImc = imc,
            RunwayInSight = visual,
            DecisionAltitudeMsl = c.DecisionAltitudeMsl,
            MinimumDescentAltitudeMsl = c.MinimumDescentAltitudeMsl,
            StepDownAltitudeMsl = c.StepDownAltitudeMsl,
            HasPassedFaf = hasPassedFaf,
            HasPassedMapt = hasPassedMapt,
            CrossTrackErrorNm = crossTrack,
            IlsStation = c.IlsStation,
            ReceiverLocalizerDots = locSignalled ? receiverLoc : null,
            ReceiverGlideSlopeDots = gsSignalled ? receiverGs : null,
            LocalizerReceived = locSignalled,
            GlideSlopeReceived = gsSignalled,
            RnpSegment = hasPassedFaf ? RnpSegmentType.FinalApproach : RnpSegmentType.Intermediate,
            RnpValueNm = c.RnpValueNm,
            AnpNm = s.AnpNm,
            NavigationValid = s.NavigationValid,
            IntegrityAvailable = s.IntegrityAvailable,
            HasVerticalGuidance = hasVertical,
            VerticalDeviationFt = s.VerticalDeviationFt,
            Lpv = lpvGeometry ? c.Lpv : null,
        };
        return telemetry;
    }
}
