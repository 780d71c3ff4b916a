using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Shared;

namespace brilaRen.Shared
{
    /// <summary>
    /// A waypoint of the approach with its decoded ARINC description codes:
    /// FAF/MAPt, IAF/IF and the glide path vertical angle.
    /// </summary>
    public class ApproachWaypoint : PlaceMark
    {
        public char FixTypeChar { get; set; }
        public char FlyOverChar { get; set; }
        public char SpecialFuncChar { get; set; }
        public char ApprFuncChar { get; set; }

        /// <summary>
        /// IAF = approach function A, C or D.
        /// </summary>
        public bool IsIAF => ApprFuncChar == 'A' || ApprFuncChar == 'C' || ApprFuncChar == 'D';

        /// <summary>
        /// IF = Intermediate (B).
        /// </summary>
        public bool IsIF => ApprFuncChar == 'B';

        /// <summary>
        /// FAF = Final Approach Fix (F).
        /// </summary>
        public bool IsFAF => ApprFuncChar == 'F';

        /// <summary>
        /// MAPt = Missed Approach Point (M in the approach function or in the special function).
        /// </summary>
        public bool IsMAPt => ApprFuncChar == 'M' || SpecialFuncChar == 'M';

        /// <summary>
        /// Vertical angle (°) of the glidepath fix — 0 = no constraint (stored value / 100).
        /// </summary>
        public double VerticalAngle { get; set; }
    }

    /// <summary>
    /// Result of the processing of an approach: final and missed routes and the
    /// FAF/MAPt waypoints.
    /// </summary>
    public class ApproachRenderResult
    {
        public string ApproachName { get; set; }
        public List<PlaceMark> FinalApproachPath { get; set; } = new List<PlaceMark>();
        public List<PlaceMark> MissedApproachPath { get; set; } = new List<PlaceMark>();

        /// <summary>
        /// FAF fix (or null when the approach has no decodable FAF).
        /// </summary>
        public PlaceMark FafWaypoint { get; set; }

        /// <summary>
        /// MAPt fix (or null when the approach has no decodable MAPt).
        /// </summary>
        public PlaceMark MaptWaypoint { get; set; }
    }

    public static class ArincApproachProcessor
    {
        /// <summary>
        /// Decodes the ARINC approach and separates the route into final and missed approach.
        /// </summary>
        public static ApproachRenderResult ProcessApproach(string approachName, List<RawApproachRow> rawRows)
        {
            var result = new ApproachRenderResult { ApproachName = approachName };
            // Null or empty input returns a result with empty paths and no FAF/MAPt.
            if (rawRows == null || rawRows.Count == 0) return result;

            var allWaypoints = new List<ApproachWaypoint>();
            // Rows are sorted by sequence so the final/missed split follows procedure order,
            // whatever order the rows arrive in.
            foreach (var row in rawRows.OrderBy(r => r.SequenceNumber))
            {
                var wp = ConvertToApproachWaypoint(row);
                allWaypoints.Add(wp);

                // A later FAF overwrites an earlier one, so the last FAF is kept.
                if (wp.IsFAF)
                    result.FafWaypoint = wp;

                // First MAPt only
                if (wp.IsMAPt && result.MaptWaypoint == null)
                    result.MaptWaypoint = wp;
            }

            var isMissed = false;
            var finalApproachWaypoints = new List<PlaceMark>();
            var missedApproachWaypoints = new List<PlaceMark>();

            foreach (var wp in allWaypoints)
            {
                if (!isMissed)
                {
                    // Waypoint is part of the final descent route
                    finalApproachWaypoints.Add(wp);
                    // The MAPt stays in the final path; only the waypoints after it go to the
                    // missed path.
                    if (wp.IsMAPt || wp.SpecialFuncChar == 'M')
                    {
                        isMissed = true;
                    }
                }
                else
                {
                    // Waypoint is part of the missed-approach route
                    wp.IsMissedApproach = true;
                    missedApproachWaypoints.Add(wp);
                }
            }

            result.FinalApproachPath = CleanAndExpandPath(finalApproachWaypoints);
            result.MissedApproachPath = CleanAndExpandPath(missedApproachWaypoints);

            // Along-track distances on the final approach path.
            AeronauticalNavigation.ArincProcedureEngine.CalculateAlongTrackDistances(result.FinalApproachPath);
            return result;
        }

        private static ApproachWaypoint ConvertToApproachWaypoint(RawApproachRow row)
        {
            // First character of the trimmed code, or '\0' when the column is null/empty.
            char FirstCharOrDefault(string s) => string.IsNullOrEmpty(s) ? '\0' : s.Trim().FirstOrDefault();

            double vAngle = 0;
            // Stored in hundredths of a degree; e.g. 300 becomes 3.00°.
            if (row.VerticalAngle != 0)
            {
                vAngle = row.VerticalAngle / 100.0;
            }

            return new ApproachWaypoint
            {
                Name = row.FixIdentifier,
                Latitude = row.FixLatitude,
                Longitude = row.FixLongitude,
                Altitude = row.Altitude_1,
                ordem = row.SequenceNumber,
                PathAndTermination = row.PathAndTermination,
                CenterLatitude = row.CenterLat,
                CenterLongitude = row.CenterLon,
                // 'R' only: anything else counts as a left turn.
                IsRightTurn = row.TurnDirection == "R",
                IsRfLeg = row.PathAndTermination == "RF" && (row.CenterLat != 0 || row.CenterLon != 0),
                VerticalAngle = vAngle,

                FixTypeChar = FirstCharOrDefault(row.WaypointDescriptionCode1),
                FlyOverChar = FirstCharOrDefault(row.WaypointDescriptionCode2),
                SpecialFuncChar = FirstCharOrDefault(row.WaypointDescriptionCode3),
                ApprFuncChar = FirstCharOrDefault(row.WaypointDescriptionCode4)
            };
        }

        /// <summary>
        /// Drops consecutive waypoints at nearly the same position, then builds the
        /// procedure polyline (arc expansion) and returns its points.
        /// </summary>
        private static List<PlaceMark> CleanAndExpandPath(List<PlaceMark> waypoints)
        {
            // Empty input returns an empty list without calling the polyline builder.
            if (waypoints.Count == 0) return new List<PlaceMark>();

            // 1. Drop waypoints that are too close to the previous one.
            var cleanedWaypoints = new List<PlaceMark>();
            foreach (var wp in waypoints)
            {
                if (cleanedWaypoints.Count == 0)
                {
                    cleanedWaypoints.Add(wp);
                    continue;
                }

                var prev = cleanedWaypoints.Last();
                // Compares against the last kept point, not the last input point, so a run of near
                // duplicates collapses into one. 0.00005° is about 5.5 m of latitude.
                if (Math.Abs(prev.Latitude - wp.Latitude) < 0.00005 && Math.Abs(prev.Longitude - wp.Longitude) < 0.00005)
                {
                    // Too close, skip
                    continue;
                }
                cleanedWaypoints.Add(wp);
            }

            // 2. Build the polyline.
            var expanded = AeronauticalNavigation.ArincProcedureEngine.BuildProcedurePolyline(
                cleanedWaypoints, "APP_SEGMENT", "#FF00FF", 2.5);
            // Only the points are returned; the styling passed to the builder is dropped.
            return expanded.Points;
        }
    }
}
