/*
 * Turns a list of waypoints, taken in the given order, into a dense list of points for drawing,
 * and maps latitude and longitude to screen pixels. CompileSmoothRoute walks each consecutive
 * pair. A leg whose first waypoint is flagged as RF is sampled along a circular arc, which
 * GenerateArcCoordinates builds from bearings and a destination formula. Any other leg is cut into
 * roughly equal great-circle steps by InterpolateGeodesic, with leg lengths from the haversine
 * helper. Every inserted point gets an interpolated distance to the runway. ProjectToScreen stands
 * apart, and all methods are static with no shared state.
 */
using System;
using System.Collections.Generic;

namespace CyvaNia.Shared
{
    public class ScreenPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class MapRenderPoint
    {
        public string? WaypointName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double DistanceToRunway { get; set; }
        public bool IsWaypointNode { get; set; }
    }

    public class FlightRouteMapRenderer
    {
        /// <summary>
        /// Mean Earth radius in nautical miles, used by the distance, interpolation and destination
        /// helpers; 3440.065 × π/180 gives about 60.04 NM per degree of arc.
        /// </summary>
        private const double EarthRadiusNM = 3440.065;
        private const double FeetPerNM = 6076.115;

        public static ScreenPoint ProjectToScreen(
            double lat, double lon,
            double centerLat, double centerLon,
            double pixelsPerNM,
            double screenWidth, double screenHeight,
            double headingDegrees = 0)
        {
            // These differences are in degrees, and the lines below multiply them by 60 to get
            // nautical miles.
            double deltaLatNM = lat - centerLat;
            double deltaLonNM = lon - centerLon;

            // One degree of latitude counts as 60 NM, so a point 0.5° north of the center sits 30
            // NM up.
            double grossDeltaY = deltaLatNM * 60.0;
            double latInRadians = centerLat * (Math.PI / 180.0);
            // Degrees of longitude shrink with the cosine of latitude, taken at the center for
            // every point; at 60° latitude the cosine is 0.5, so 1° of longitude counts as 30 NM.
            double grossDeltaX = deltaLonNM * 60.0 * Math.Cos(latInRadians);

            if (headingDegrees != 0)
            {
                // Turns the map counter-clockwise by the heading so that the heading points up on screen.
                double rotationRadians = headingDegrees * (Math.PI / 180.0);
                double cosTheta = Math.Cos(rotationRadians);
                double sinTheta = Math.Sin(rotationRadians);

                // Example with heading 90: a point 10 NM due east (X 10, Y 0) becomes X 0, Y 10,
                // so east is drawn straight up.
                double rotatedDeltaX = grossDeltaX * cosTheta - grossDeltaY * sinTheta;
                double rotatedDeltaY = grossDeltaX * sinTheta + grossDeltaY * cosTheta;

                grossDeltaX = rotatedDeltaX;
                grossDeltaY = rotatedDeltaY;
            }

            // The center coordinate lands in the middle of the screen, and screen Y grows
            // downward, so northward offsets are subtracted; on an 800×600 screen at 2 px/NM, a
            // point 30 NM north gets Y = 300 − 60 = 240.
            double pixelX = (screenWidth / 2) + (grossDeltaX * pixelsPerNM);
            double pixelY = (screenHeight / 2) - (grossDeltaY * pixelsPerNM);

            return new ScreenPoint { X = pixelX, Y = pixelY };
        }

        /// <summary>
        /// A null or empty list gives an empty path, and a single waypoint gives one node.
        /// Otherwise the first waypoint is emitted, then each leg's inserted points followed by its
        /// end waypoint, so every waypoint appears once as a node in the given order.
        /// </summary>
        public static List<MapRenderPoint> CompileSmoothRoute(List<PlaceMark> sortedWaypoints, int rfSegments = 30, double tfSegmentStepNM = 1.0)
        {
            var renderPath = new List<MapRenderPoint>();
            if (sortedWaypoints == null || sortedWaypoints.Count == 0) return renderPath;

            renderPath.Add(new MapRenderPoint
            {
                WaypointName = sortedWaypoints[0].Name,
                Latitude = sortedWaypoints[0].Latitude,
                Longitude = sortedWaypoints[0].Longitude,
                DistanceToRunway = sortedWaypoints[0].distance,
                IsWaypointNode = true
            });

            for (int i = 0; i < sortedWaypoints.Count - 1; i++)
            {
                var prev = sortedWaypoints[i];
                var next = sortedWaypoints[i + 1];

                // The arc's shape comes from the leg's starting waypoint: its center point and its
                // turn direction.
                if (prev.IsRfLeg)
                {
                    var arc = GenerateArcCoordinates(prev.Latitude, prev.Longitude, next.Latitude, next.Longitude, prev.CenterLatitude, prev.CenterLongitude, prev.IsRightTurn, rfSegments);

                    // The first and last arc samples are skipped because prev and next are emitted
                    // as nodes; with the default 30 segments the arc has 31 samples and 29 are
                    // kept.
                    for (int s = 1; s < arc.Count - 1; s++)
                    {
                        // Distance is interpolated linearly between the two waypoints' values;
                        // with prev at 10 NM, next at 6 NM and s at 15 of 30, the point gets 8 NM.
                        double validatedProgressFraction = (double)s / (arc.Count - 1);
                        double estimatedVerticalDistanceNM = prev.distance - (validatedProgressFraction * (prev.distance - next.distance));

                        renderPath.Add(new MapRenderPoint
                        {
                            WaypointName = $"{prev.Name}-ARC-{s}",
                            Latitude = arc[s].Latitude,
                            Longitude = arc[s].Longitude,
                            DistanceToRunway = estimatedVerticalDistanceNM,
                            IsWaypointNode = false
                        });
                    }
                }
                else
                {
                    double directNM = CalculateDistanceNM(prev.Latitude, prev.Longitude, next.Latitude, next.Longitude);

                    // There is at least one subdivision, so a zero-length leg adds no inserted
                    // points; a 3.4 NM leg at the 1 NM step gives 4, and f = 1..3 places points at
                    // fractions 0.25, 0.5 and 0.75.
                    int subDivisions = (int)Math.Max(1, Math.Ceiling(directNM / tfSegmentStepNM));

                    for (int f = 1; f < subDivisions; f++)
                    {
                        double fractionalRatio = (double)f / subDivisions;

                        var interpolated = InterpolateGeodesic(prev.Latitude, prev.Longitude, next.Latitude, next.Longitude, fractionalRatio);

                        // Here distance drops by the fraction of the leg's great-circle length,
                        // not by the fraction of the gap between the two waypoints' distance
                        // values as in the arc branch; prev at 12 NM on a 3.4 NM leg gives 11.15
                        // NM at fraction 0.25.
                        double interpolatedVerticalDistanceNM = prev.distance - (fractionalRatio * directNM);

                        renderPath.Add(new MapRenderPoint
                        {
                            WaypointName = $"{prev.Name}-TF-{f}",
                            Latitude = interpolated.Latitude,
                            Longitude = interpolated.Longitude,
                            DistanceToRunway = interpolatedVerticalDistanceNM,
                            IsWaypointNode = false
                        });
                    }
                }

                renderPath.Add(new MapRenderPoint
                {
                    WaypointName = next.Name,
                    Latitude = next.Latitude,
                    Longitude = next.Longitude,
                    DistanceToRunway = next.distance,
                    IsWaypointNode = true
                });
            }

            return renderPath;
        }

        /// <summary>
        /// Haversine great-circle distance in nautical miles; two points one degree of latitude
        /// apart on the same meridian come out at about 60.04 NM.
        /// </summary>
        private static double CalculateDistanceNM(double lat1, double lon1, double lat2, double lon2)
        {
            double phi1 = lat1 * (Math.PI / 180.0);
            double phi2 = lat2 * (Math.PI / 180.0);
            double deltaPhi = (lat2 - lat1) * (Math.PI / 180.0);
            double deltaLambda = (lon2 - lon1) * (Math.PI / 180.0);

            double a = Math.Sin(deltaPhi / 2) * Math.Sin(deltaPhi / 2) +
                       Math.Cos(phi1) * Math.Cos(phi2) *
                       Math.Sin(deltaLambda / 2) * Math.Sin(deltaLambda / 2);

            // 2·asin(√a) is the central angle in radians, scaled here by the Earth radius.
            return EarthRadiusNM * (2 * Math.Asin(Math.Sqrt(a)));
        }

        /// <summary>
        /// Returns segments + 1 points with only latitude and longitude set, all at the
        /// center-to-start radius; the end point supplies only its bearing, so the last sample lies
        /// on that bearing at the start radius.
        /// </summary>
        private static List<MapRenderPoint> GenerateArcCoordinates(double startLat, double startLon, double endLat, double endLon,
            double centerLat, double centerLon, bool isRightTurn, int segments)
        {
            var points = new List<MapRenderPoint>();
            double radiusNM = CalculateDistanceNM(centerLat, centerLon, startLat, startLon);

            double startBearing = CalculateBearingDegrees(centerLat, centerLon, startLat, startLon);
            double endBearing = CalculateBearingDegrees(centerLat, centerLon, endLat, endLon);

            // The sign of the sweep sets the direction: right turns sweep clockwise (positive) and
            // left turns sweep counter-clockwise (negative). From 350° to 10°, the raw −340
            // becomes +20 for a right turn; from 10° to 350°, the raw 340 becomes −20 for a left
            // turn. Equal bearings give a full 360° circle either way.
            double turnDelta = endBearing - startBearing;

            if (isRightTurn)
            {
                if (turnDelta <= 0) turnDelta += 360.0;
            }
            else
            {
                if (turnDelta >= 0) turnDelta -= 360.0;
            }

            for (int s = 0; s <= segments; s++)
            {
                double t = (double)s / segments;
                double currentBearing = startBearing + (turnDelta * t);
                // The start bearing lies in [0, 360) and the sweep within ±360, so adding 360
                // before the remainder lands in [0, 360); 10° swept by −20° gives −10, which wraps
                // to 350.
                currentBearing = (currentBearing + 360.0) % 360.0;

                var pt = ProjectCoordinate(centerLat, centerLon, currentBearing, radiusNM);
                points.Add(new MapRenderPoint
                {
                    Latitude = pt.Latitude,
                    Longitude = pt.Longitude
                });
            }

            return points;
        }

        /// <summary>
        /// Spherical linear interpolation: fraction 0 gives the first point, 1 gives the second,
        /// and 0.5 gives the great-circle midpoint.
        /// </summary>
        private static MapRenderPoint InterpolateGeodesic(double lat1, double lon1, double lat2, double lon2, double fraction)
        {
            double deltaSigmaNM = CalculateDistanceNM(lat1, lon1, lat2, lon2);
            double deltaSigma = deltaSigmaNM / EarthRadiusNM;

            // Coincident points would make sin(deltaSigma) zero in the weights below, so the first
            // point is returned instead.
            if (deltaSigma == 0) return new MapRenderPoint { Latitude = lat1, Longitude = lon1 };

            double phi1 = lat1 * (Math.PI / 180.0);
            double lambda1 = lon1 * (Math.PI / 180.0);
            double phi2 = lat2 * (Math.PI / 180.0);
            double lambda2 = lon2 * (Math.PI / 180.0);

            // Weights of the two endpoints; at fraction 0.5 they are equal.
            double A = Math.Sin((1.0 - fraction) * deltaSigma) / Math.Sin(deltaSigma);
            double B = Math.Sin(fraction * deltaSigma) / Math.Sin(deltaSigma);

            // The endpoints are summed as weighted 3D unit vectors and turned back into latitude
            // and longitude by the atan2 calls.
            double x = A * Math.Cos(phi1) * Math.Cos(lambda1) + B * Math.Cos(phi2) * Math.Cos(lambda2);
            double y = A * Math.Cos(phi1) * Math.Sin(lambda1) + B * Math.Cos(phi2) * Math.Sin(lambda2);
            double zValue = A * Math.Sin(phi1) + B * Math.Sin(phi2);

            double phiTarget = Math.Atan2(zValue, Math.Sqrt(x * x + y * y));
            double lambdaTarget = Math.Atan2(y, x);

            // Longitude is wrapped into [−180, 180); 190° becomes (730 % 360) − 180 = −170.
            return new MapRenderPoint
            {
                Latitude = phiTarget * (180.0 / Math.PI),
                Longitude = (lambdaTarget * (180.0 / Math.PI) + 540.0) % 360.0 - 180.0
            };
        }

        /// <summary>
        /// Initial great-circle bearing from the first point to the second, clockwise from north;
        /// moving due east along the equator gives y = sin Δλ and x = 0, hence 90°.
        /// </summary>
        private static double CalculateBearingDegrees(double lat1, double lon1, double lat2, double lon2)
        {
            double phi1 = lat1 * (Math.PI / 180.0);
            double phi2 = lat2 * (Math.PI / 180.0);
            double deltaLambda = (lon2 - lon1) * (Math.PI / 180.0);

            double y = Math.Sin(deltaLambda) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(deltaLambda);
            double theta = Math.Atan2(y, x);

            // Atan2 yields −180 to 180 degrees, and adding 360 before the remainder maps, for
            // example, −90 to 270.
            return (theta * (180.0 / Math.PI) + 360.0) % 360.0;
        }

        /// <summary>
        /// Destination point reached from a start by travelling a distance along a bearing; the arc
        /// builder calls it with the arc center and radius.
        /// </summary>
        private static MapRenderPoint ProjectCoordinate(double startLat, double startLon, double bearingDegrees, double distanceNM)
        {
            double delta = distanceNM / EarthRadiusNM;
            double theta = bearingDegrees * (Math.PI / 180.0);
            double phi1 = startLat * (Math.PI / 180.0);
            double lambda1 = startLon * (Math.PI / 180.0);

            double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(delta) + Math.Cos(phi1) * Math.Sin(delta) * Math.Cos(theta));
            // lambda2 can pass ±180°, so the returned longitude is wrapped the same way as in
            // InterpolateGeodesic.
            double lambda2 = lambda1 + Math.Atan2(Math.Sin(theta) * Math.Sin(delta) * Math.Cos(phi1),
                                                  Math.Cos(delta) - Math.Sin(phi1) * Math.Sin(phi2));

            return new MapRenderPoint
            {
                Latitude = phi2 * (180.0 / Math.PI),
                Longitude = (lambda2 * (180.0 / Math.PI) + 540.0) % 360.0 - 180.0
            };
        }
    }
}
