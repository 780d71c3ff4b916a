/*
 * Describes a flight plan as departure and arrival airports, a waypoint list kept in insertion
 * order and cruise figures; each airport carries its runways, and each runway both end
 * coordinates.
 */
using System.Collections.Generic;

namespace CyvaNiaBlazorClient.Models;

public class Waypoint
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Altitude is nullable, so a waypoint can carry no altitude at all, unlike its coordinates.
    /// </summary>
    public double? Altitude { get; set; }
    public string Name { get; set; } = "";
    public WaypointType Type { get; set; }
}

public class Airport
{
    public string ICAO { get; set; } = "";
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Elevation { get; set; }
    public List<Runway> Runways { get; set; } = new();
}

public class Runway
{
    public string Identifier { get; set; } = "";
    public int Length { get; set; }
    public int Width { get; set; }
    public double Heading { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double EndLatitude { get; set; }
    public double EndLongitude { get; set; }
}

public class FlightPlan
{
    /// <summary>
    /// Departure and Arrival have no default and stay null until set, whereas the list properties
    /// start empty.
    /// </summary>
    public Airport Departure { get; set; }
    public Airport Arrival { get; set; }
    public List<Waypoint> Waypoints { get; set; } = new();
    public double CruiseAltitude { get; set; }
    public double CruiseSpeed { get; set; }
}

/// <summary>What kind of fix a waypoint is; no caller names a kind yet.</summary>
public enum WaypointType { }
