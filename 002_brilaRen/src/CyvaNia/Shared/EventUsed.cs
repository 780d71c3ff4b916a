using System.Collections.Generic;

namespace CyvaNia.Shared;

// One arrival airfield of a tracked event: the routines used there.
public class EventUsedDto
{
    public string Icao { get; set; } = "";
    /// <summary>
    /// Number of flights counted arriving at this airfield.
    /// </summary>
    public int Arriving { get; set; }
    public List<EventUsedRunway> Runways { get; set; } = new();
    public List<EventUsedProcedure> Procedures { get; set; } = new();
    public List<EventUsedPath> Paths { get; set; } = new();
}

/// <summary>
/// One STAR, approach and runway combination, with the number of flights that flew it.
/// </summary>
public class EventUsedPath
{
    public string Star { get; set; } = "";
    public string App { get; set; } = "";
    public string Runway { get; set; } = "";
    public int Flights { get; set; }
}

public class EventUsedRunway
{
    public string Runway { get; set; } = "";
    public int Landings { get; set; }
}

// The logged use of one kind of procedure at the airfield.
public class EventUsedProcedure
{
    /// <summary>
    /// Names holds the distinct procedures of this kind; Flights counts flights across all of them.
    /// </summary>
    public string Kind { get; set; } = "";          // IAP / SID / STAR / APPTR
    public List<string> Names { get; set; } = new();
    public int Flights { get; set; }
}
