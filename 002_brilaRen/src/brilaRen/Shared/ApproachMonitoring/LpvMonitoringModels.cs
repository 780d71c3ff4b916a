using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>Final approach segment of an LPV approach.</summary>
public sealed class LpvFinalSegment
{
    /// <summary>Landing threshold point.</summary>
    public double ThresholdLatitude { get; set; }

    public double ThresholdLongitude { get; set; }

    public double ThresholdElevationFt { get; set; }

    /// <summary>True course of the final approach segment, degrees.</summary>
    public double CourseTrueDeg { get; set; }

    /// <summary>Glide path angle, degrees.</summary>
    public double GlidePathAngleDeg { get; set; } = 3.0;

    public double ThresholdCrossingHeightFt { get; set; } = 50.0;

    /// <summary>Course width at the threshold, metres.</summary>
    public double CourseWidthAtThresholdM { get; set; } = 105.0;

    /// <summary>Distance from the landing threshold point to the flight path alignment point, metres.</summary>
    public double LtpToFpapM { get; set; } = 3000.0;
}

/// <summary>Approach telemetry for LPV monitoring.</summary>
public sealed class LpvTelemetry
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeMsl { get; set; }
    public double HeightAboveThresholdFt { get; set; }

    public double? ReceiverLateralDots { get; set; }

    public double? ReceiverVerticalDots { get; set; }

    /// <summary>Receiver integrity flag. False means the navigation function is
    /// unavailable; null means there is no receiver evidence either way.</summary>
    public bool? IntegrityAvailable { get; set; }

    public bool LateralEstablished { get; set; }
    public bool VerticalEstablished { get; set; }
    public bool HasPassedFaf { get; set; }

    public bool BelowGate { get; set; }
    public bool RunwayInSight { get; set; }
}

public sealed class LpvMonitoringResult
{
    public List<ApproachAlert> Alerts { get; } = new();
    /// <summary>
    /// The highest alert level wins; with no alerts the result is Normal.
    /// </summary>
    public ApproachAlertLevel Level => Alerts.Count == 0 ? ApproachAlertLevel.Normal : Alerts.Max(a => a.Level);

    public double? LateralDots { get; set; }
    public double? VerticalDots { get; set; }

    /// <summary>False when only lateral guidance is available.</summary>
    public bool HasVerticalGuidance { get; set; } = true;
    public double LateralFullScaleM { get; set; }
    public double VerticalFullScaleM { get; set; }
    public double CrossTrackM { get; set; }
    public double VerticalDeviationFt { get; set; }

    public bool LateralEstablished { get; set; }
    public bool VerticalEstablished { get; set; }
    public bool VerticalIgnoredLow { get; set; }
}
