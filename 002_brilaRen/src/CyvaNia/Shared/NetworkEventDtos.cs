/*
 * Plain mutable data classes for network events, their routes, ATC bookings, runways in use,
 * traffic pilots and event recordings; every string starts as "" and every list as empty, so a
 * newly built object holds no null in them, and only the nullable members can report an absent
 * value.
 */
namespace CyvaNia.Shared;

public class NetworkEvent
{
    public string Network { get; set; } = "";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public List<string> Airports { get; set; } = new();
    public List<NetworkEventRoute> Routes { get; set; } = new();
    /// <summary>
    /// StartUtc and EndUtc are plain DateTime values; nothing here sets their Kind or checks that
    /// EndUtc follows StartUtc.
    /// </summary>
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Link { get; set; } = "";
    public string Description { get; set; } = "";
    public List<EventChartLink> ChartLinks { get; set; } = new();

    /// <summary>
    /// Divisions defaults to an empty list, like Airports and Routes, so callers can enumerate it
    /// without a null check.
    /// </summary>
    public List<string> Divisions { get; set; } = new();
}

public class NetworkEventRoute
{
    public string Departure { get; set; } = "";
    public string Arrival { get; set; } = "";
    public string Route { get; set; } = "";
}

public class AtcBookingDto
{
    public string Position { get; set; } = "";
    public string Callsign { get; set; } = "";
    /// <summary>
    /// Frequency is held as text, so no number format or range is applied here.
    /// </summary>
    public string Frequency { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

public class RunwayInUseDto
{
    public string Icao { get; set; } = "";
    public string Departure { get; set; } = "";
    public string Arrival { get; set; } = "";
    public string Information { get; set; } = "";
    public string Station { get; set; } = "";
}

public class EventTrafficPilot
{
    public string Network { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string Departure { get; set; } = "";
    public string Arrival { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string State { get; set; } = "";
    public string Route { get; set; } = "";
    public string CruiseLevel { get; set; } = "";
    public string VirtualAirline { get; set; } = "";
    public string PilotRating { get; set; } = "";
    public string Squawk { get; set; } = "";
    /// <summary>
    /// Squawk and AssignedSquawk are separate text values, so the two can differ and both are kept
    /// as given.
    /// </summary>
    public string AssignedSquawk { get; set; } = "";
    public string PlannedDeparture { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int AltitudeFt { get; set; }
    public int GroundSpeedKt { get; set; }
    public int Heading { get; set; }
    public bool OnGround { get; set; }
    /// <summary>
    /// These three nullable values keep "unknown" apart from zero; the non-nullable numbers above
    /// read 0 when never set.
    /// </summary>
    public double? DistanceToArrivalNm { get; set; }
    public int? QnhMb { get; set; }
    public int? PlannedEnrouteMin { get; set; }
}

public class EventRecordingDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Network { get; set; } = "";
    public List<string> Airports { get; set; } = new();
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public string Status { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// StoppedUtc is nullable, unlike StartUtc and EndUtc, so a recording can carry no stop time.
    /// </summary>
    public DateTime? StoppedUtc { get; set; }
    public int Rows { get; set; }
    public int Pilots { get; set; }
    public List<string> Reports { get; set; } = new();

    public List<string> Yours { get; set; } = new();

    public bool ReportBusy { get; set; }
}
