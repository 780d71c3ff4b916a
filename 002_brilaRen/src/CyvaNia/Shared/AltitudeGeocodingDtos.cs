/*
 * Data carriers without logic: a labelled coordinate with a source string, a named point with a
 * kilometre distance, and a locate result that pairs a found flag and locality with matching
 * points.
 */
using System.Collections.Generic;

namespace CyvaNia.Shared;

public class GeoResult
{
    public string Label { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Source { get; set; } = "";
}

public class LocalityPoint
{
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double DistanceKm { get; set; }
}

public class ImageLocateResult
{
    public bool Found { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string LocalityName { get; set; } = "";
    public double DistanceKm { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<LocalityPoint> Matches { get; set; } = new();
}
