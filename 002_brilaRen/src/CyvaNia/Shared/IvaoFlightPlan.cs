/*
 * Holds one flight plan as flat fields. Text fields default to empty strings rather than null,
 * while person count, EET and endurance are nullable integers, so a missing value stays null
 * instead of zero.
 */
namespace CyvaNia.Shared;

/// <summary>Normalized IVAO flight plan sent from server to browser.</summary>
public class IvaoFlightPlan
{
    public string Callsign { get; set; } = "";
    public string DepartureIcao { get; set; } = "";
    public string ArrivalIcao { get; set; } = "";
    public string AlternateIcao { get; set; } = "";
    public string Alternate2Icao { get; set; } = "";
    public string Route { get; set; } = "";
    public string Level { get; set; } = "";
    public string CruisingSpeed { get; set; } = "";
    public string AircraftIcao { get; set; } = "";
    public string FlightRules { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string Eobt { get; set; } = ""; // e.g. "14:30" — may be empty
    public int? PersonsOnBoard { get; set; }
    /// <summary>
    /// Both durations are whole seconds.
    /// </summary>
    public int? EetSeconds { get; set; }
    public int? EnduranceSeconds { get; set; }
}
