/*
 * Holds a profile as a list of points, each pairing a distance with actual, target and constraint
 * altitudes; Points starts empty, never null.
 */
using System.Collections.Generic;

namespace CyvaNiaBlazorClient.Models;

public class AltitudeProfile
{
    public List<AltitudePoint> Points { get; set; } = new();
}

public class AltitudePoint
{
    public double Distance { get; set; }
    public double Altitude { get; set; }
    public double TargetAltitude { get; set; }
    public double Constraint { get; set; }
}
