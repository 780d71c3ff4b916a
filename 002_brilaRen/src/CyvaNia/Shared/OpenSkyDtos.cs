/*
 * Mutable carriers for a flight record, a track summary with its point list and CSV text, and
 * single track points.
 */
namespace CyvaNia.Shared;

public sealed class OpenSkyArrivalDto
{
    public string Icao24 { get; set; } = "";
    public string? Callsign { get; set; }
    public string? EstDepartureAirport { get; set; }
    public string? EstArrivalAirport { get; set; }
    /// <summary>
    /// FirstSeen and LastSeen are long while OpenSkyPointDto.Timestamp is an int, so a value moved
    /// into a point's Timestamp must fit in an int.
    /// </summary>
    public long FirstSeen { get; set; }
    public long LastSeen { get; set; }
    /// <summary>ICAO aircraft type designator (may be absent).</summary>
    public string? AircraftTypeCode { get; set; }
    public string? AircraftModel { get; set; }
    public string? Registration { get; set; }
}

public sealed class OpenSkyTrackDto
{
    public string Icao24 { get; set; } = "";
    public string Callsign { get; set; } = "";
    public int Accepted { get; set; }
    public int Rejected { get; set; }
    public int MissingAltitude { get; set; }
    public long LargestGapSeconds { get; set; }
    /// <summary>
    /// Points starts empty and Csv as "", so a track with no data can be read without null checks.
    /// </summary>
    public List<OpenSkyPointDto> Points { get; set; } = new();

    public string Csv { get; set; } = "";
}

public sealed class OpenSkyPointDto
{
    public int Timestamp { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double AltitudeFeet { get; set; }
    public double SpeedKnots { get; set; }
}
