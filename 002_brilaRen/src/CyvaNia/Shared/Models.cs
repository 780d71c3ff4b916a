/*
 * Plain data classes that carry a flight-plan lookup result: a success flag with an optional
 * message, the route as waypoints with origin, destination and runways, and an optional plan block
 * of fuel, weights, times, weather text and per-fix speeds. The types hold no logic. They link
 * only by containment: the response owns the waypoint list and the plan, and the plan owns its
 * fix-speed list. Non-nullable strings start empty and lists start as new empty lists, so readers
 * need no null checks; the nullable members can stay null.
 */
namespace CyvaNia.Shared;

public class SimBriefResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Starts as an empty list, so a failed response still enumerates as zero waypoints rather than
    /// null.
    /// </summary>
    public List<SimBriefWaypoint> Waypoints { get; set; } = new();

    public string? Origin { get; set; }
    public string? Destination { get; set; }
    public string? depRunway { get; set; }
    public string? arrRunway { get; set; }
    /// <summary>
    /// Null when no plan block is attached, so check it before reading any of the figures.
    /// </summary>
    public SimBriefOfp? Ofp { get; set; }
}

public class SimBriefOfp
{
    /// <summary>
    /// Starts empty; the fuel and weight numbers below carry no unit in their names, so this string
    /// is what tells their unit.
    /// </summary>
    public string Units { get; set; } = "";
    public bool FromAirlineDispatch { get; set; }

    public double FuelTaxi { get; set; }
    public double FuelEnroute { get; set; }
    public double FuelContingency { get; set; }
    public double FuelAlternate { get; set; }

    public double FuelReserve { get; set; }
    public double FuelExtra { get; set; }

    public double FuelTakeoff { get; set; }
    public double FuelRamp { get; set; }
    public double FuelLanding { get; set; }

    public double Oew { get; set; }
    public double Payload { get; set; }
    public double Zfw { get; set; }
    public double MaxZfw { get; set; }
    public double Tow { get; set; }
    public double MaxTow { get; set; }
    public double Ldw { get; set; }
    public double MaxLdw { get; set; }

    public int Passengers { get; set; }
    public double Cargo { get; set; }
    public string AircraftIcao { get; set; } = "";
    public string AircraftName { get; set; } = "";
    public string Registration { get; set; } = "";

    public int InitialAltitude { get; set; }
    public string FlightNumber { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string AirlineIcao { get; set; } = "";
    public string CostIndex { get; set; } = "";

    public double AirDistanceNm { get; set; }
    /// <summary>
    /// Seconds since the Unix epoch held as long, like the four out, off, on and in times below,
    /// while the two durations are seconds held as int.
    /// </summary>
    public long GeneratedUnix { get; set; }

    public long OutUnix { get; set; }
    public long OffUnix { get; set; }
    public long OnUnix { get; set; }
    public long InUnix { get; set; }
    public int EnrouteSeconds { get; set; }
    public int BlockSeconds { get; set; }

    public string Route { get; set; } = "";
    public string AtcRoute { get; set; } = "";
    public string SidIdent { get; set; } = "";
    public string StarIdent { get; set; } = "";
    public string StepClimbs { get; set; } = "";
    public string RequestId { get; set; } = "";

    public string AlternateIcao { get; set; } = "";

    public string OriginMetar { get; set; } = "";
    public string DestinationMetar { get; set; } = "";
    public string AlternateMetar { get; set; } = "";

    public string OriginTaf { get; set; } = "";
    public string DestinationTaf { get; set; } = "";

    public string PdfUrl { get; set; } = "";
    public string OriginIcao { get; set; } = "";
    public string DestinationIcao { get; set; } = "";
    public string IvaoPrefileUrl { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so the plan can be walked without a null check when no speeds were
    /// supplied.
    /// </summary>
    public List<SimBriefFixSpeed> FixSpeeds { get; set; } = new();
}

public class SimBriefFixSpeed
{
    public string Ident { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int AltitudeFt { get; set; }

    public int GroundSpeedKt { get; set; }
    public int TrueAirspeedKt { get; set; }
    public int IndicatedAirspeedKt { get; set; }
    public string Stage { get; set; } = "";
}

public class AirportData
{
    public string? Icao_Code { get; set; }
    /// <summary>
    /// The attribute binds only this member to the JSON name planned_runway; the underscore name
    /// above stays exactly as declared.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("planned_runway")]
    public string? PlannedRunway { get; set; }
}

public class SimBriefWaypoint
{
    public string Ident { get; set; } = "";
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Type { get; set; } = "";
    /// <summary>
    /// Held as text rather than a bool, unlike IsSidStar below, so readers must compare strings.
    /// </summary>
    public string IsVia { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the other text fields here, so a waypoint without a runway leaves it null
    /// rather than empty.
    /// </summary>
    public string? Runway { get; set; }
    public int Altitude { get; set; }
    public bool IsSidStar { get; set; }
}
