/*
 * Turns the flat rows of one procedure into a StarTree of coloured branches for the map.
 * BuildStarTree groups rows by route type and trimmed transition name, orders each group by
 * sequence number and converts it through ConvertToPlaceMark. CleanAndSmoothBranch then drops
 * points stacked on the previous one and, unless expansion is off, replaces them with
 * FlightRouteMapRenderer.CompileSmoothRoute output. The route type code picks the tree list and
 * drawing style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Shared;

namespace brilaRen.Shared
{
    public static class StarTreeBuilder
    {
        // BuildStarTree accepts the raw Data Access Layer dataset
        // Sorts each branch by sequence and runs it through the smoothing engine
        public static StarTree BuildStarTree(string starName, List<RawStarRow> rawRows, bool expandGeometryForRendering = true)
        {
            StarTree tree = new() { StarName = starName };

            // 1. Group rows by BOTH Route Type AND Transition Identifier
            var groupedByGeometryID = rawRows
                .GroupBy(r => new { RouteType = r.RouteType, TransId = (r.TransitionIdentifier ?? "").Trim() })
                .ToList();

            // Groups whose route type matches none of the three code sets below are skipped, so
            // their rows never reach the tree.
            foreach (var group in groupedByGeometryID)
            {
                string routeTypeStr = group.Key.RouteType;
                string transName = group.Key.TransId;

                StarBranch branch = new();
                var waypoints = group
                                    .OrderBy(g => g.SequenceNumber)
                                    .Select(ConvertToPlaceMark)
                                    .ToList();

                // Map routing codes accurately
                if (new[] { "1", "4", "7", "F" }.Contains(routeTypeStr))
                {
                    branch.Type = BranchType.EnrouteTransition;
                    // A null or blank transition identifier was trimmed to empty in the group key,
                    // which gives the fallback name.
                    branch.Name = string.IsNullOrEmpty(transName) ? "ENROUTE" : transName;
                    branch.HexColor = "#00BCFF"; // CyanBlue
                    branch.LineThickness = 2.0;
                    branch.IsDashed = true;

                    branch.Waypoints = CleanAndSmoothBranch(waypoints, expandGeometryForRendering);
                    tree.EnrouteBranches.Add(branch);
                }

                // Common route
                else if (new[] { "2", "5", "8", "M" }.Contains(routeTypeStr))
                {
                    branch.Type = BranchType.CommonRoute;
                    branch.Name = "COMMON TRUNK";
                    branch.HexColor = "#FF00FF"; // Magenta
                    branch.LineThickness = 3.5;
                    branch.IsDashed = false;

                    branch.Waypoints = CleanAndSmoothBranch(waypoints, expandGeometryForRendering);
                    // Only one common route is kept: if several groups carry a common code, for
                    // example with different transition names, the last one processed replaces the
                    // earlier ones.
                    tree.CommonRoute = branch;
                }

                // Runway transition branches
                else if (new[] { "3", "6", "9", "S" }.Contains(routeTypeStr))
                {
                    branch.Type = BranchType.RunwayTransition;
                    branch.Name = string.IsNullOrEmpty(transName) ? "RUNWAY" : transName;
                    branch.HexColor = "#FFC800"; // FlowYellow
                    branch.LineThickness = 2.0;
                    branch.IsDashed = true;

                    branch.Waypoints = CleanAndSmoothBranch(waypoints, expandGeometryForRendering);
                    tree.RunwayBranches.Add(branch);
                }
            }

            return tree;
        }

        // Data Cleaner helper - Interpolates precise curvature before passing it to ActiveMapView
        static List<PlaceMark> CleanAndSmoothBranch(List<PlaceMark> waypoints, bool expandGeometry = true)
        {
            if (waypoints == null || waypoints.Count == 0)
            {
                return [];
            }

            // Step 1: Deduplicate stacked database vertices before compilation
            List<PlaceMark> uniqueWaypoints = [];
            // Each point is compared only with the last kept point, so a stack of near-equal fixes
            // collapses to its first row, keeping that row's name, altitude and arc flags, while a
            // repeat further along the route stays.
            foreach (var wp in waypoints)
            {
                if (!uniqueWaypoints.Any())
                {
                    uniqueWaypoints.Add(wp);
                    continue;
                }

                var last = uniqueWaypoints.Last();
                // Both coordinates must differ by under 0.00005 degrees: (10.00000, 20.00000)
                // followed by (10.00003, 20.00001) is dropped, but (10.00000, 20.00006) is kept.
                if (Math.Abs(last.Latitude - wp.Latitude) < 0.00005 &&
                    Math.Abs(last.Longitude - wp.Longitude) < 0.00005)
                {
                    continue; // Skip duplicate points
                }
                uniqueWaypoints.Add(wp);
            }

            if (!expandGeometry)
            {
                // Without expansion the deduplicated points are returned as they are, still
                // carrying altitude, sequence and arc data; the expanded path below builds new
                // points with only name, position and distance.
                return uniqueWaypoints;
            }

            // Step 2: Run the clean points through the smoothing algorithm
            var smoothedResults = FlightRouteMapRenderer.CompileSmoothRoute(
                uniqueWaypoints,
                rfSegments: 25
            );

            // Map it back to standard models
            return smoothedResults.Select(rp => new PlaceMark
            {
                Name = rp.WaypointName,
                Latitude = rp.Latitude,
                Longitude = rp.Longitude,
                distance = rp.DistanceToRunway
            }).ToList();
        }

        static PlaceMark ConvertToPlaceMark(RawStarRow row)
        {
            // Both center coordinates at exactly zero mean no arc center, so an RF row without a
            // center is not treated as an arc.
            bool hasCenter = row.CenterLat != 0.0 || row.CenterLon != 0.0;
            // Math.Round rounds halves to even by default, so 4500.5 ft becomes 4500 and 4501.5
            // becomes 4502; any turn direction other than exactly "R" counts as not right.
            return new PlaceMark
            {
                Name = row.FixIdentifier,
                Latitude = row.FixLatitude,
                Longitude = row.FixLongitude,
                Altitude = (int)Math.Round(row.Altitude_1),
                ordem = row.SequenceNumber,

                // Propagate arc metadata
                IsRfLeg = row.PathAndTermination == "RF" && hasCenter,
                IsRightTurn = row.TurnDirection == "R",
                CenterLatitude = row.CenterLat,
                CenterLongitude = row.CenterLon
            };
        }
    }
}
