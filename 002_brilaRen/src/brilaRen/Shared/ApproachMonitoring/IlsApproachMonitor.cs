using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>ILS station geometry as read from a CIFP localizer record.</summary>
public sealed class IlsStationData
{
    public string LocalizerIdentifier { get; set; } = "";
    public string RunwayIdentifier { get; set; } = "";

    /// <summary>ILS category character as given in CIFP.</summary>
    public char Category { get; set; } = '1';

    public double LocalizerLatitude { get; set; }
    public double LocalizerLongitude { get; set; }

    /// <summary>Magnetic localizer bearing, in degrees.</summary>
    public double LocalizerBearingMagDeg { get; set; }

    public double LocalizerWidthDeg { get; set; } = 5.0;
    public double GlideSlopeAngleDeg { get; set; } = 3.0;

    public double StationDeclinationDeg { get; set; }

    /// <summary>True bearing when CIFP supplied one; otherwise the course is
    /// magnetic bearing plus declination.</summary>
    public double? LocalizerTrueBearingDeg { get; set; }

    public double ThresholdCrossingHeightFt { get; set; } = 50;

    public double? GlideSlopeLatitude { get; set; }

    public double? GlideSlopeLongitude { get; set; }

    /// <summary>Elevation of the glide slope antenna, used by the geometric
    /// fallback when no receiver-computed dots exist.</summary>
    public double GlideSlopeElevationFt { get; set; }

    /// <summary>Glide slope full-scale angle when known; when absent or not positive
    /// 0.24 times the path angle is used.</summary>
    public double? GlideSlopeFullScaleDeg { get; set; }

    /// <summary>Categories '0', 'A' and 'F', and stations without a path angle or
    /// antenna position, are localizer-only.</summary>
    public bool HasGlideSlope =>
        Category is not ('0' or 'A' or 'F')
        && GlideSlopeAngleDeg > 0
        && GlideSlopeLatitude is not null
        && GlideSlopeLongitude is not null;

    public double TrueCourseDeg =>
        Norm360(LocalizerTrueBearingDeg ?? LocalizerBearingMagDeg + StationDeclinationDeg);

    /// <summary>
    /// With a 3.0 degree path and no explicit value, full scale is 0.72 degrees.
    /// </summary>
    public double GlideSlopeFullScaleAngleDeg =>
        GlideSlopeFullScaleDeg is > 0 ? GlideSlopeFullScaleDeg.Value : 0.24 * GlideSlopeAngleDeg;

    /// <summary>Builds station data from the text fields of a CIFP ILS record.
    /// Unparsable numbers read as zero.</summary>
    public static IlsStationData FromCifp(
        string localizerIdent, string runway, string? category,
        double locLat, double locLon, string? locBearing, string? locWidth,
        double? gsLat, double? gsLon, string? gsAngle,
        string? declination, string? tch, string? gsElevation)
    {
        var data = new IlsStationData
        {
            LocalizerIdentifier = (localizerIdent ?? "").Trim(),
            RunwayIdentifier = (runway ?? "").Trim(),
            Category = string.IsNullOrWhiteSpace(category) ? '1' : char.ToUpperInvariant(category.Trim()[0]),
            LocalizerLatitude = locLat, LocalizerLongitude = locLon,
            GlideSlopeLatitude = gsLat, GlideSlopeLongitude = gsLon,
        };
        var bearing = (locBearing ?? "").Trim();
        // A trailing T marks a true bearing; the magnetic bearing then stays at zero, so
        // TrueCourseDeg uses the true value.
        if (bearing.EndsWith("T", StringComparison.OrdinalIgnoreCase))
            data.LocalizerTrueBearingDeg = Num(bearing[..^1]);   // true is authoritative; mag not derivable
        else data.LocalizerBearingMagDeg = Num(bearing) / 10.0;
        var width = Num(locWidth);
        // Width is in hundredths of a degree; a zero or unparsable width keeps the 5.0 degree
        // default.
        if (width > 0) data.LocalizerWidthDeg = width / 100.0;
        // Path angle in hundredths, so 300 reads as 3.00 degrees; an unparsable value gives zero,
        // which makes HasGlideSlope false.
        data.GlideSlopeAngleDeg = Num(gsAngle) / 100.0;
        var dm = (declination ?? "").Trim().ToUpperInvariant();
        // First character is the hemisphere, W negative; the rest is tenths, so W125 gives -12.5
        // degrees. One character or less leaves declination at zero.
        if (dm.Length > 1)
            data.StationDeclinationDeg = (dm[0] == 'W' ? -1 : 1) * Num(dm[1..]) / 10.0;
        var crossing = Num(tch);
        // A zero or unparsable crossing height keeps the 50 ft default.
        if (crossing > 0) data.ThresholdCrossingHeightFt = crossing;
        data.GlideSlopeElevationFt = Num(gsElevation);
        return data;
    }

    /// <summary>
    /// Invariant culture so a decimal point parses the same on every machine locale.
    /// </summary>
    static double Num(string? s) =>
        double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Maps any angle, including negative ones, into [0, 360); -10 becomes 350.
    /// </summary>
    internal static double Norm360(double deg) => (deg % 360 + 360) % 360;
}

/// <summary>Localizer and glide slope telemetry for an ILS final approach.</summary>
public sealed class IlsTelemetry
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeMsl { get; set; }
    public double HeightAboveThresholdFt { get; set; }

    /// <summary>Receiver localizer deviation in dots. When absent, station geometry
    /// is used as the fallback.</summary>
    public double? ReceiverLocalizerDots { get; set; }

    /// <summary>Receiver glide slope deviation in dots. Positive means above the path.</summary>
    public double? ReceiverGlideSlopeDots { get; set; }

    public bool LocalizerEstablished { get; set; }
    public bool GlideSlopeEstablished { get; set; }

    /// <summary>False when the receiver reports no localizer or glide slope signal.</summary>
    public bool LocalizerReceived { get; set; } = true;
    public bool GlideSlopeReceived { get; set; } = true;

    public bool BelowGate { get; set; }

    public bool RunwayInSight { get; set; }
    public bool IsBackCourse { get; set; }
}

public sealed class IlsMonitoringResult
{
    public List<ApproachAlert> Alerts { get; } = new();

    /// <summary>
    /// The highest alert level wins; with no alerts the result is Normal.
    /// </summary>
    public ApproachAlertLevel Level =>
        Alerts.Count == 0 ? ApproachAlertLevel.Normal : Alerts.Max(a => a.Level);

    public double MaxLocalizerDots { get; set; } = 1.0;

    public bool LocalizerEstablished { get; set; }
    public bool GlideSlopeEstablished { get; set; }
    public bool IsLocalizerOnlyMode { get; set; }

    /// <summary>False while the approach is flown localizer-only or the localizer is lost.</summary>
    public bool HasVerticalGuidance => !IsLocalizerOnlyMode && !LocalizerLost;

    /// <summary>True when the localizer signal was lost. When established, below
    /// the gate and with no runway in sight this calls for a go-around.</summary>
    public bool LocalizerLost { get; set; }

    public bool GlideSlopeIgnoredLow { get; set; }

    public double? DistanceToLocalizerNm { get; set; }
    public double? LocalizerDeviationDeg { get; set; }
    public double? LocalizerDots { get; set; }

    public double? GlideSlopeAngleNowDeg { get; set; }
    public double? GlideSlopeDeviationDeg { get; set; }
    public double? GlideSlopeDots { get; set; }
}

/// <summary>Monitors ILS localizer and glide slope using CIFP-derived station
/// geometry or receiver-computed deviations.
///
/// - CAT II/III stations limit localizer deviation to 0.5 dots, others to 1.0.
/// - Full scale: 2.0 dots.
/// - Established within 1.0 dot.
/// - Glide slope is ignored below 100 ft above the threshold.</summary>
public sealed class IlsApproachMonitor
{
    public const double FullScaleDots = 2.0;
    public const double GlideSlopeCutoffFt = 100.0;
    private const double EarthRadiusM = 6_371_000.0;
    private const double MToFt = 3.280839895;
    private const double MToNm = 0.0005399568034557236;

    /// <summary>Raw NAV CDI index (127 = full scale) to dots, with the sign reversed.</summary>
    public static double LocalizerDotsFromNavCdi(double navCdi) => -navCdi / 127.0 * FullScaleDots;

    /// <summary>Raw NAV GSI index (119 = full scale) to dots, with the sign reversed.</summary>
    public static double GlideSlopeDotsFromNavGsi(double navGsi) => -navGsi / 119.0 * FullScaleDots;

    public IlsMonitoringResult Evaluate(IlsStationData? station, IlsTelemetry t)
    {
        var result = new IlsMonitoringResult
        {
            MaxLocalizerDots = station?.Category is '2' or '3' ? 0.5 : 1.0,
            LocalizerEstablished = t.LocalizerEstablished,
            GlideSlopeEstablished = t.GlideSlopeEstablished,
        };

        // Loss of the localizer ends evaluation at once: no geometry or glide slope is computed
        // and only LOC_LOST is reported.
        if (!t.LocalizerReceived)
        {
            result.LocalizerLost = true;
            // Go-around only when already established, below the gate and without the runway in
            // sight; otherwise a warning.
            var decisive = t.LocalizerEstablished && t.BelowGate && !t.RunwayInSight;
            result.Alerts.Add(new ApproachAlert("LOC_LOST",
                decisive ? ApproachAlertLevel.GoAround : ApproachAlertLevel.Warning,
                "Localizer signal lost"));
            return result;
        }

        if (station != null)
            result.DistanceToLocalizerNm = Distance(t.Latitude, t.Longitude, station.LocalizerLatitude, station.LocalizerLongitude) * MToNm;

        // Receiver dots take precedence over station geometry; degrees are derived only when the
        // station width is known.
        if (t.ReceiverLocalizerDots is { } dots)
        {
            result.LocalizerDots = dots;
            if (station != null)
                result.LocalizerDeviationDeg = dots / FullScaleDots * (station.LocalizerWidthDeg / 2.0);
        }
        else if (station != null)
        {
            // On a back course the expected course is reversed by 180 degrees before comparing.
            var expectedCourse = IlsStationData.Norm360(station.TrueCourseDeg + (t.IsBackCourse ? 180.0 : 0.0));
            var toAircraftBearing = Bearing(t.Latitude, t.Longitude, station.LocalizerLatitude, station.LocalizerLongitude);
            var deviation = Signed(expectedCourse - toAircraftBearing);
            // A non-positive width falls back to 2.5 degrees half width, avoiding division by
            // zero.
            var fullScaleDeviation = station.LocalizerWidthDeg > 0 ? station.LocalizerWidthDeg / 2.0 : 2.5;
            result.LocalizerDeviationDeg = deviation;
            result.LocalizerDots = deviation / fullScaleDeviation * FullScaleDots;
        }

        if (result.LocalizerDots is { } loc)
        {
            // Establishment latches on from within 1.0 dot and is kept when the input already said
            // established; alerts are raised only once established.
            if (Math.Abs(loc) <= 1.0)
                result.LocalizerEstablished = true;

            if (result.LocalizerEstablished)
            {
                var side = loc > 0 ? "right" : "left";
                // Full scale at 2.0 dots or more is checked first so it yields a go-around instead
                // of only a warning.
                if (Math.Abs(loc) >= FullScaleDots)
                    result.Alerts.Add(new ApproachAlert("LOC_FULL_SCALE", ApproachAlertLevel.GoAround,
                        $"Localizer full scale: {Math.Abs(loc):0.0} dots {side} of the course"));
                else if (Math.Abs(loc) > result.MaxLocalizerDots)
                    result.Alerts.Add(new ApproachAlert("LOC_DEVIATION", ApproachAlertLevel.Warning,
                        $"Localizer {Math.Abs(loc):0.00} dots {side} of the course (max {result.MaxLocalizerDots:0.0})"));
            }
        }

        // Without a station, glide slope availability depends solely on receiver dots; with one,
        // on HasGlideSlope.
        if ((station == null ? t.ReceiverGlideSlopeDots == null : !station.HasGlideSlope))
        {
            result.IsLocalizerOnlyMode = true;
            return result;
        }

        if (!t.GlideSlopeReceived)
        {
            result.IsLocalizerOnlyMode = true;
            result.Alerts.Add(new ApproachAlert("GS_LOST", ApproachAlertLevel.Warning,
                "Glide slope lost: localizer only - the MDA, not the DA"));
            return result;
        }

        // Below 100 ft above threshold the glide slope is not evaluated and no glide slope alert
        // is raised.
        if (t.HeightAboveThresholdFt < GlideSlopeCutoffFt)
        {
            result.GlideSlopeIgnoredLow = true;
            return result;
        }

        if (t.ReceiverGlideSlopeDots is { } gDots)
        {
            result.GlideSlopeDots = gDots;
            if (station != null)
            {
                result.GlideSlopeDeviationDeg = gDots / FullScaleDots * station.GlideSlopeFullScaleAngleDeg;
                result.GlideSlopeAngleNowDeg = station.GlideSlopeAngleDeg + result.GlideSlopeDeviationDeg;
            }
        }
        else if (station != null && station.GlideSlopeLatitude is { } gsLat && station.GlideSlopeLongitude is { } gsLon)
        {
            // Horizontal distance to the antenna in feet, floored at 1 ft so the angle stays
            // defined over the antenna.
            var altitudeAgl = Math.Max(1.0, Distance(t.Latitude, t.Longitude, gsLat, gsLon) * MToFt);
            // Elevation angle from the antenna; 318 ft above it at 1 nm (6076 ft) gives about 3.0
            // degrees.
            var currentAngle = Math.Atan2(t.AltitudeMsl - station.GlideSlopeElevationFt, altitudeAgl) * 180.0 / Math.PI;
            result.GlideSlopeAngleNowDeg = currentAngle;
            result.GlideSlopeDeviationDeg = currentAngle - station.GlideSlopeAngleDeg;
            // Positive dots mean above the path, matching the receiver sign convention.
            result.GlideSlopeDots = result.GlideSlopeDeviationDeg / station.GlideSlopeFullScaleAngleDeg * FullScaleDots;
        }

        if (result.GlideSlopeDots is { } gs)
        {
            if (Math.Abs(gs) <= 1.0)
                result.GlideSlopeEstablished = true;

            if (result.GlideSlopeEstablished)
            {
                var side = gs > 0 ? "above" : "below";
                if (Math.Abs(gs) >= FullScaleDots)
                    result.Alerts.Add(new ApproachAlert("GS_FULL_SCALE", ApproachAlertLevel.GoAround,
                        $"Glide slope full scale: {Math.Abs(gs):0.0} dots {side} the path"));
                else if (Math.Abs(gs) > 1.0)
                    result.Alerts.Add(new ApproachAlert("GS_DEVIATION", ApproachAlertLevel.Warning,
                        $"Glide slope {Math.Abs(gs):0.00} dots {side} the path (max 1.0)"));
            }
        }

        return result;
    }

    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Returns metres; callers convert to nautical miles or feet.
        return EarthRadiusM * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        var dLon = Rad(lon2 - lon1);
        var lat1R = Rad(lat1);
        var lat2R = Rad(lat2);
        var y = Math.Sin(dLon) * Math.Cos(lat2R);
        var x = Math.Cos(lat1R) * Math.Sin(lat2R) - Math.Sin(lat1R) * Math.Cos(lat2R) * Math.Cos(dLon);
        return IlsStationData.Norm360(Math.Atan2(y, x) * 180.0 / Math.PI);
    }

    private static double Signed(double deg) => ((deg % 360) + 540) % 360 - 180;
    private static double Rad(double deg) => deg * Math.PI / 180.0;
}
