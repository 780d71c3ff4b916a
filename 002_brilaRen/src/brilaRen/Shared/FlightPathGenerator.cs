using System;
using System.Collections.Generic;
using CyvaNia.Shared;

namespace brilaRen.Shared
{
    /// <summary>
    /// Flight path generator for fly-by turns, equal-radius arc with entry/exit
    /// tangent points at the legs, no altitude change.
    /// </summary>
    public class FlightPathGenerator
    {
        /// <summary>
        /// Generate fly-by turn arc at a single waypoint.
        /// Arc is tangent to legs, connecting pA to pC through radius 'radiusNauticalMiles'.
        /// Returns points along the arc (useful for visualization/verification).
        /// </summary>
        public List<Location> GenerateFlyByArc(Location pA, Location pB, Location pC, double radiusNauticalMiles, int segments = 16)
        {
            var path = new List<Location>();
            // Convert radius to meters
            double radiusMeters = radiusNauticalMiles * 1852.0;

            // Project to local tangent plane (equirectangular at pB latitude)
            double latB = pB.Latitude * Math.PI / 180.0;
            // A flat projection about pB, so accuracy falls off with distance from pB and near the
            // poles, where metersPerLon tends to zero.
            double metersPerLat = 111132.9; // approx meters per degree latitude
            double metersPerLon = 111412.8 * Math.Cos(latB); // approx meters per degree longitude

            Point2D Project(Location l)
            {
                double x = (l.Longitude - pB.Longitude) * metersPerLon;
                double y = (l.Latitude - pB.Latitude) * metersPerLat;
                return new Point2D(x, y);
            }

            Location Unproject(Point2D p)
            {
                double lon = pB.Longitude + p.X / metersPerLon;
                double lat = pB.Latitude + p.Y / metersPerLat;
                return new Location(lat, lon, pB.Altitude);
            }

            // Because the projection is centred on pB, B is always (0,0); the leg to A uses A
            // directly for that reason.
            Point2D A = Project(pA);
            Point2D B = Project(pB);
            Point2D C = Project(pC);

            // Leg vectors
            double lenAB = Math.Sqrt(A.X * A.X + A.Y * A.Y);
            double lenBC = Math.Sqrt((C.X - B.X) * (C.X - B.X) + (C.Y - B.Y) * (C.Y - B.Y));

            // Legs shorter than 0.1 m give no direction, so nothing is returned.
            if (lenAB < 0.1 || lenBC < 0.1)
            {
                // degenerate, return empty
                return path;
            }

            Point2D dAB = new Point2D(A.X / lenAB, A.Y / lenAB); // from B to A direction
            Point2D dBC = new Point2D((C.X - B.X) / lenBC, (C.Y - B.Y) / lenBC); // from B to C direction

            // Interior turn angle between previous direction (dAB) and next direction (dBC)
            double dot = dAB.X * dBC.X + dAB.Y * dBC.Y;
            // clamp
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            // theta is the angle between the two legs as seen from B. It nears pi for a
            // straight-through path and nears 0 for a full reversal; both cases return empty.
            double theta = Math.Acos(dot); // interior turn angle between vectors

            // If vectors are nearly opposite (straight-through) skip
            if (theta > Math.PI - 1e-2 || theta < 1e-2)
            {
                return path;
            }

            // Distance from B to tangent points along each leg
            double t = radiusMeters / Math.Tan(theta / 2.0);

            // Keep tangent points inside legs to avoid overshoot
            double maxT = Math.Min(lenAB, lenBC) * 0.5;
            // If t is capped at half the shorter leg, the radius shrinks to fit, so the caller's
            // radius is an upper bound. For example, at theta 90° a 1 NM radius gives t of 1852 m;
            // with legs of 3000 m, t is capped to 1500 m and the radius becomes 1500 m.
            if (t > maxT)
            {
                t = maxT;
                // adjust radius accordingly
                radiusMeters = t * Math.Tan(theta / 2.0);
            }

            // Tangent points
            Point2D Pp = new Point2D(B.X + dAB.X * t, B.Y + dAB.Y * t); // on previous leg
            Point2D Pn = new Point2D(B.X + dBC.X * t, B.Y + dBC.Y * t); // on next leg

            // Bisector direction
            double bx = dAB.X + dBC.X;
            // dAB and dBC are unit vectors, so their sum points along the bisector into the turn.
            // The sum is non-zero because the theta checks rule out opposite vectors.
            double by = dAB.Y + dBC.Y;
            double blen = Math.Sqrt(bx * bx + by * by);
            Point2D bisector = new Point2D(bx / blen, by / blen);

            // Distance from B to center along bisector
            double d = radiusMeters / Math.Sin(theta / 2.0);

            Point2D O = new Point2D(B.X + bisector.X * d, B.Y + bisector.Y * d);

            // Start and end angles
            double startAngle = Math.Atan2(Pp.Y - O.Y, Pp.X - O.X);
            // The arc lies on the side of the centre facing B, so the short sweep from Pp to Pn is
            // the correct one; the normalisation below picks it.
            double endAngle = Math.Atan2(Pn.Y - O.Y, Pn.X - O.X);

            // Compute angle difference choose direction with shortest sweep that matches turn
            double angleDiff = endAngle - startAngle;
            // normalize between -pi and pi
            while (angleDiff < -Math.PI) angleDiff += 2 * Math.PI;
            while (angleDiff > Math.PI) angleDiff -= 2 * Math.PI;

            // segments+1 points are produced, with both tangent points included; segments must be
            // positive or frac divides by zero.
            for (int i = 0; i <= segments; i++)
            {
                double frac = (double)i / segments;
                double ang = startAngle + angleDiff * frac;
                double x = O.X + radiusMeters * Math.Cos(ang);
                double y = O.Y + radiusMeters * Math.Sin(ang);
                var pt2 = new Point2D(x, y);
                var loc = Unproject(pt2);
                path.Add(loc);
            }

            return path;
        }

        /// <summary>
        /// Hairpin turn: a reversal at pB built from two equal-radius arcs joined by a
        /// straight segment. The first arc is tangent to the inbound course (pA to pB) at pB
        /// and turns towards pC; the second arc ends tangentially on the outbound course
        /// (pB to pC) at the rejoin point, 'rejoinMeters' from pB. Both turn directions for
        /// the second arc are tried and the shorter path is kept. Returns an empty list when
        /// the input is degenerate or no path exists.
        /// </summary>
        /// <param name="pA">Inbound waypoint.</param>
        /// <param name="pB">Turn fix.</param>
        /// <param name="pC">Waypoint giving the outbound course from pB.</param>
        /// <param name="radiusNauticalMiles">Common turn radius, equal on both arcs.</param>
        /// <param name="rejoinMeters">Distance from pB along the outbound course where the path ends.</param>
        public List<Location> GenerateHairpinTurn(Location pA, Location pB, Location pC, double radiusNauticalMiles, double rejoinMeters)
        {
            var path = new List<Location>();
            double r = radiusNauticalMiles * 1852.0;

            // Project to local tangent plane (equirectangular at pB latitude)
            double latB = pB.Latitude * Math.PI / 180.0;
            double metersPerLat = 111132.9;
            double metersPerLon = 111412.8 * Math.Cos(latB);

            Point2D Project(Location l)
            {
                return new Point2D((l.Longitude - pB.Longitude) * metersPerLon, (l.Latitude - pB.Latitude) * metersPerLat);
            }

            Location Unproject(Point2D p)
            {
                return new Location(pB.Latitude + p.Y / metersPerLat, pB.Longitude + p.X / metersPerLon, pB.Altitude);
            }

            // Left rotates a heading 90° counter-clockwise in the east/north plane.
            static Point2D Left(Point2D h)
            {
                return new Point2D(-h.Y, h.X);
            }

            // Center of the circle of radius r tangent to heading h at p, on side dir (1 = left, -1 = right)
            Point2D Center(Point2D p, Point2D h, int dir)
            {
                Point2D n = Left(h);
                return new Point2D(p.X + dir * r * n.X, p.Y + dir * r * n.Y);
            }

            static double Ang(Point2D center, Point2D p)
            {
                return Math.Atan2(p.Y - center.Y, p.X - center.X);
            }

            // Sweep in [0, 2pi) from one angle to another in the given direction
            static double Sweep(double from, double to, int dir)
            {
                double sweep = dir * (to - from);
                while (sweep < 0.0) sweep += 2 * Math.PI;
                while (sweep >= 2 * Math.PI) sweep -= 2 * Math.PI;
                return sweep;
            }

            void AddArc(List<Point2D> pts, Point2D center, double start, double sweep, int dir)
            {
                // Each step spans at most 7.5°, so a half turn takes 24 steps; a zero sweep still
                // adds two points.
                int steps = Math.Max(1, (int)Math.Ceiling(sweep / (Math.PI / 24.0)));
                for (int k = 0; k <= steps; k++)
                {
                    double ang = start + dir * sweep * k / steps;
                    pts.Add(new Point2D(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang)));
                }
            }

            Point2D A = Project(pA);
            Point2D C = Project(pC);

            double lenA = Math.Sqrt(A.X * A.X + A.Y * A.Y);
            double lenC = Math.Sqrt(C.X * C.X + C.Y * C.Y);

            // The hairpin starts at pB itself (the origin), so no inbound arc entry is offset.
            if (lenA < 0.1 || lenC < 0.1 || rejoinMeters <= 0.0)
            {
                // degenerate, return empty
                return path;
            }

            // inbound points from A to B; the first arc is tangent to it at pB.
            Point2D inbound = new Point2D(-A.X / lenA, -A.Y / lenA);   // from A to B direction
            Point2D outbound = new Point2D(C.X / lenC, C.Y / lenC);    // from B to C direction
            Point2D start = new Point2D(0.0, 0.0);
            Point2D rejoin = new Point2D(outbound.X * rejoinMeters, outbound.Y * rejoinMeters);

            // First turn goes towards the outbound course
            int turnDir = inbound.X * outbound.Y - inbound.Y * outbound.X >= 0.0 ? 1 : -1;
            Point2D firstCenter = Center(start, inbound, turnDir);

            double bestLength = double.MaxValue;
            List<Point2D>? bestPoints = null;

            // Same direction gives an outer common tangent, and opposite directions give an inner
            // (crossing) tangent. The inner tangent needs the circles to be at least 2r apart.
            foreach (int secondDir in new[] { turnDir, -turnDir })
            {
                Point2D secondCenter = Center(rejoin, outbound, secondDir);
                double dx = secondCenter.X - firstCenter.X;
                double dy = secondCenter.Y - firstCenter.Y;
                double dist = Math.Sqrt(dx * dx + dy * dy);

                // Direction of the straight segment (common tangent)
                Point2D tangent;
                if (secondDir == turnDir)
                {
                    if (dist < 1e-6) continue;
                    tangent = new Point2D(dx / dist, dy / dist);
                }
                else
                {
                    if (dist < 2.0 * r) continue;
                    // Rotates the line between the centres by asin(2r/dist) so the segment touches
                    // both circles on opposite sides.
                    double rot = Math.Asin(2 * turnDir * r / dist);
                    double cos = Math.Cos(rot);
                    double sin = Math.Sin(rot);
                    tangent = new Point2D(dx / dist * cos - dy / dist * sin, dx / dist * sin + dy / dist * cos);
                }

                Point2D normal = Left(tangent);
                Point2D exitFirst = new Point2D(firstCenter.X - turnDir * r * normal.X, firstCenter.Y - turnDir * r * normal.Y);
                Point2D entrySecond = new Point2D(secondCenter.X - secondDir * r * normal.X, secondCenter.Y - secondDir * r * normal.Y);

                double straight = (entrySecond.X - exitFirst.X) * tangent.X + (entrySecond.Y - exitFirst.Y) * tangent.Y;
                // A straight part more than 1 m negative means the tangent points overlap
                // backwards; that candidate is dropped, with up to 1 m allowed for rounding.
                if (straight < -1.0) continue;

                double firstSweep = Sweep(Ang(firstCenter, start), Ang(firstCenter, exitFirst), turnDir);
                double secondSweep = Sweep(Ang(secondCenter, entrySecond), Ang(secondCenter, rejoin), secondDir);
                // Candidates whose arcs together turn more than 540° are rejected as loops.
                if (firstSweep + secondSweep > 3 * Math.PI) continue;

                double length = r * (firstSweep + secondSweep) + Math.Max(0.0, straight);
                if (length >= bestLength) continue;

                bestLength = length;
                bestPoints = new List<Point2D>();
                AddArc(bestPoints, firstCenter, Ang(firstCenter, start), firstSweep, turnDir);
                AddArc(bestPoints, secondCenter, Ang(secondCenter, entrySecond), secondSweep, secondDir);
                // The last arc point already lands on rejoin, so rejoin is added twice; callers
                // may see a duplicate final point.
                bestPoints.Add(rejoin);
            }

            if (bestPoints == null)
            {
                return path;
            }

            foreach (Point2D p in bestPoints)
            {
                path.Add(Unproject(p));
            }

            return path;
        }

        private struct Point2D
        {
            public double X { get; set; }
            public double Y { get; set; }

            public Point2D(double x, double y)
            {
                X = x;
                Y = y;
            }
        }
    }
}
