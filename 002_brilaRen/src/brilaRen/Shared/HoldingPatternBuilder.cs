/*
 * Builds a holding racetrack as named PlaceMark points on a spherical Earth.
 * CalculateHoldingDimensions estimates true airspeed from IAS and altitude, chooses the leg time,
 * and derives the turn radius and leg length. BuildHoldingPatternFromFlightState passes those
 * rounded values to BuildHoldingPattern, which walks from the fix through the first arc, the
 * outbound leg end and the second arc back to the fix, placing each point with
 * CalculateRadialDestination.
 */
using CyvaNia.Shared;

namespace brilaRen.Shared;

/// <summary>
/// TAS is rounded to 0.1 kt and radius and leg to 0.01 nm; leg time is not rounded.
/// </summary>
public class HoldingDynamicParameters
{
    public double CalculatedTas { get; set; }
    public double TurnRadiusNM { get; set; }
    public double LegLengthNM { get; set; }
    public double LegTimeMinutes { get; set; }
}

public static class HoldingPatternBuilder
{
    /// <summary>
    /// Mean Earth radius in nautical miles turns a distance into an angle.
    /// </summary>
    private const double EarthRadiusNM = 3440.065;

    /// <summary>
    /// Calcola i parametri dinamici per la regola dell'1' su 1.5' in base a IAS e quota.
    /// </summary>
    public static HoldingDynamicParameters CalculateHoldingDimensions(double iasKnots, double altitudeFT, double? customLegTimeMin = null)
    {
        // TAS grows by 2% per 1,000 ft, e.g. 200 kt at 10,000 ft gives 240 kt.
        double calculatedTas = iasKnots * (1.0 + (0.02 * (altitudeFT / 1000.0)));
        // A supplied leg time wins; otherwise 1 minute at or below 14,000 ft and 1.5 minutes
        // above.
        double legTime = customLegTimeMin ?? (altitudeFT <= 14000 ? 1.0 : 1.5);
        // Standard rate turn, e.g. 240 kt covers 8 nm in 120 s, so the radius is 8 / 2π ≈ 1.27 nm.
        double turnRadiusNM = calculatedTas / 3600.0 * 120.0 / (2.0 * Math.PI);
        // At 240 kt and 1 minute, the leg is 4 nm.
        double legLengthNM = (calculatedTas / 60.0) * legTime;

        return new HoldingDynamicParameters
        {
            CalculatedTas = Math.Round(calculatedTas, 1),
            TurnRadiusNM = Math.Round(turnRadiusNM, 2),
            LegLengthNM = Math.Round(legLengthNM, 2),
            LegTimeMinutes = legTime
        };
    }

    public static List<PlaceMark> BuildHoldingPatternFromFlightState(
        double fixLat, double fixLon, double inboundCourseDeg,
        double iasKnots, double altitudeFT, bool isRightTurn = true, int arcSubSegments = 20)
    {
        // No custom leg time is passed here, so the altitude rule always sets the leg time.
        var dims = CalculateHoldingDimensions(iasKnots, altitudeFT);
        return BuildHoldingPattern(fixLat, fixLon, inboundCourseDeg, isRightTurn, dims.LegLengthNM, dims.TurnRadiusNM, arcSubSegments);
    }

    public static List<PlaceMark> BuildHoldingPattern(
        double fixLat, double fixLon, double inboundCourseDeg,
        bool isRightTurn = true, double legLengthNM = 4.0, double turnRadiusNM = 1.2, int arcSubSegments = 20)
    {
        var points = new List<PlaceMark>();
        points.Add(new PlaceMark { Name = "HOLD_FIX", Latitude = fixLat, Longitude = fixLon });

        double outboundBearing = (inboundCourseDeg + 180.0) % 360.0;
        double turnDirection = isRightTurn ? 1.0 : -1.0;
        // The first turn centre lies one radius abeam the fix on the turn side; adding 360 keeps
        // left-turn sums positive, e.g. inbound 045 left gives 315.
        double firstTurnCenterBearing = (inboundCourseDeg + 90.0 * turnDirection + 360.0) % 360.0;
        var arc1Center = CalculateRadialDestination(fixLat, fixLon, turnRadiusNM, firstTurnCenterBearing);

        // The sweep starts on the radial pointing back at the fix and ends 180° round; with 20
        // sub-segments each step is 9°.
        double startRadialFromArc1Center = (firstTurnCenterBearing + 180.0) % 360.0;
        for (int i = 1; i <= arcSubSegments; i++)
        {
            double sweepAngle = (180.0 / arcSubSegments) * i * turnDirection;
            double currentRadial = (startRadialFromArc1Center + sweepAngle + 360.0) % 360.0;
            var pt = CalculateRadialDestination(arc1Center.lat, arc1Center.lon, turnRadiusNM, currentRadial);
            points.Add(new PlaceMark { Name = $"HOLD_ARC1_{i}", Latitude = pt.lat, Longitude = pt.lon });
        }

        // The outbound leg starts from the last point of the first arc.
        var outboundEndPt = points[points.Count - 1];
        var outboundLegEnd = CalculateRadialDestination(outboundEndPt.Latitude, outboundEndPt.Longitude, legLengthNM, outboundBearing);
        points.Add(new PlaceMark { Name = "HOLD_OUTBOUND_END", Latitude = outboundLegEnd.lat, Longitude = outboundLegEnd.lon });

        // The second centre lies abeam the outbound leg end on the turn side, so this arc ends on
        // the inbound course one leg before the fix.
        double secondTurnCenterBearing = (outboundBearing + 90.0 * turnDirection + 360.0) % 360.0;
        var arc2Center = CalculateRadialDestination(outboundLegEnd.lat, outboundLegEnd.lon, turnRadiusNM, secondTurnCenterBearing);

        double startRadialFromArc2Center = (secondTurnCenterBearing + 180.0) % 360.0;
        for (int i = 1; i <= arcSubSegments; i++)
        {
            double sweepAngle = (180.0 / arcSubSegments) * i * turnDirection;
            double currentRadial = (startRadialFromArc2Center + sweepAngle + 360.0) % 360.0;
            var pt = CalculateRadialDestination(arc2Center.lat, arc2Center.lon, turnRadiusNM, currentRadial);
            points.Add(new PlaceMark { Name = $"HOLD_ARC2_{i}", Latitude = pt.lat, Longitude = pt.lon });
        }

        // The straight from the second arc's end to this repeated fix is the inbound leg.
        points.Add(new PlaceMark { Name = "HOLD_FIX_END", Latitude = fixLat, Longitude = fixLon });
        return points;
    }

    private static (double lat, double lon) CalculateRadialDestination(double lat, double lon, double distanceNM, double bearingDegrees)
    {
        // Distance becomes an angle at the Earth's centre, e.g. 4 nm ≈ 0.00116 rad, for the
        // great-circle destination formula.
        double angularDist = distanceNM / EarthRadiusNM;
        double brngRad = bearingDegrees * (Math.PI / 180.0);
        double latRad = lat * (Math.PI / 180.0);
        double lonRad = lon * (Math.PI / 180.0);

        double lat2Rad = Math.Asin(Math.Sin(latRad) * Math.Cos(angularDist) +
                                   Math.Cos(latRad) * Math.Sin(angularDist) * Math.Cos(brngRad));

        double lon2Rad = lonRad + Math.Atan2(Math.Sin(brngRad) * Math.Sin(angularDist) * Math.Cos(latRad),
                                             Math.Cos(angularDist) - Math.Sin(latRad) * Math.Sin(lat2Rad));

        return (lat2Rad * (180.0 / Math.PI), lon2Rad * (180.0 / Math.PI));
    }
}
