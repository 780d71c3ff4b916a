/*
 * Converts latitude/longitude waypoints into a flat metre grid centred on the first waypoint and
 * precomputes the cumulative distance along the path. Each Update call then tracks how far along
 * the path the aircraft has got and returns a target point a speed-dependent distance ahead.
 * Progress is kept between calls and never decreases, so one instance is meant to be updated
 * repeatedly as the aircraft flies the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared;

/// <summary>
/// Curved path that is followed by projecting a look-ahead target point ahead of the aircraft.
/// </summary>
public sealed class CtlArcPath
{
    /// <summary>Geographic waypoint in the CTL trajectory. Altitude remains outside this XZ helper.</summary>
    public readonly record struct Point(double Latitude, double Longitude);

    /// <summary>Selected projected trajectory point ahead of the aircraft.</summary>
    public readonly record struct Guidance(Point Target, double RemainingMeters, bool Complete);

    private readonly Point[] _points;
    /// <summary>
    /// Waypoints in metres, with X to the east and Z to the north, relative to the first waypoint.
    /// </summary>
    private readonly (double X, double Z)[] _xy;
    /// <summary>
    /// Cumulative path length up to each waypoint; the first entry stays 0 and the last entry is
    /// the total length.
    /// </summary>
    private readonly double[] _distance;
    private readonly double _longitudeScale;
    /// <summary>
    /// Furthest distance along the path reached so far; Update only ever raises it.
    /// </summary>
    private double _progress;

    public CtlArcPath(IEnumerable<Point> points)
    {
        _points = points.ToArray();
        if (_points.Length < 2 || _points.Any(p => !double.IsFinite(p.Latitude) || !double.IsFinite(p.Longitude)))
            throw new ArgumentException("CTL needs a finite path with at least two points.");

        // Uses 111,195 metres per degree, scaled by the cosine of the first waypoint's latitude
        // for the whole path; at 60° latitude, one degree of longitude is about 55,598 m.
        _longitudeScale = 111_195 * Math.Cos(_points[0].Latitude * Math.PI / 180);
        _xy = _points.Select(Project).ToArray();
        _distance = new double[_points.Length];
        for (int i = 1; i < _xy.Length; i++)
            _distance[i] = _distance[i - 1] + Length(_xy[i].X - _xy[i - 1].X, _xy[i].Z - _xy[i - 1].Z);
        // Rejects paths shorter than one metre, such as repeated identical points.
        if (_distance[^1] < 1) throw new ArgumentException("CTL path has no length.");
    }

    private (double X, double Z) Project(Point p)
        => ((p.Longitude - _points[0].Longitude) * _longitudeScale, (p.Latitude - _points[0].Latitude) * 111_195);

    private static double Length(double x, double z) => Math.Sqrt(x * x + z * z);

    public Guidance Update(Point position, double groundSpeedKt)
    {
        var p = Project(position);
        double closest = double.PositiveInfinity, progress = _progress;
        for (int i = 1; i < _xy.Length; i++)
        {
            double segmentLength = _distance[i] - _distance[i - 1];
            // Skips segments that have almost no length or that end before the current progress,
            // so the match cannot jump backwards.
            if (segmentLength < .01 || _distance[i] < _progress) continue;
            var a = _xy[i - 1]; var b = _xy[i];
            // On the segment that holds the current progress, the projection is kept from landing
            // behind it.
            double lower = Math.Clamp((_progress - _distance[i - 1]) / segmentLength, 0, 1);
            double t = Math.Clamp(((p.X - a.X) * (b.X - a.X) + (p.Z - a.Z) * (b.Z - a.Z)) / (segmentLength * segmentLength), lower, 1);
            double r = Length(p.X - a.X - t * (b.X - a.X), p.Z - a.Z - t * (b.Z - a.Z));
            if (r < closest) { closest = r; progress = _distance[i - 1] + t * segmentLength; }
        }
        _progress = Math.Max(_progress, progress);
        double remaining = _distance[^1] - _progress;
        // Completion needs both little path left and the aircraft within 100 m of the final
        // waypoint.
        bool complete = remaining <= 60 && Length(p.X - _xy[^1].X, p.Z - _xy[^1].Z) <= 100;
        // Knots become m/s, times four seconds, clamped to 80–250 m; 100 kt gives about 206 m, and
        // 30 kt gives 62 m, which is raised to 80.
        double lookahead = Math.Clamp(Math.Max(0, groundSpeedKt) * .514_444 * 4, 80, 250);
        double target = Math.Min(_distance[^1], _progress + lookahead);
        for (int i = 1; i < _points.Length; i++)
        {
            double segment = _distance[i] - _distance[i - 1];
            if (segment < .01 || _distance[i] < target) continue;
            // Interpolates latitude and longitude with the same fraction as along the projected
            // segment.
            double t = (target - _distance[i - 1]) / segment;
            return new Guidance(new Point(_points[i - 1].Latitude + t * (_points[i].Latitude - _points[i - 1].Latitude),
                                         _points[i - 1].Longitude + t * (_points[i].Longitude - _points[i - 1].Longitude)), remaining, complete);
        }
        return new Guidance(_points[^1], remaining, complete);
    }
}
