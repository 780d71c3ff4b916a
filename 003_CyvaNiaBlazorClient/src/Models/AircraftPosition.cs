/*
 * Mutable holder for one aircraft state sample: position, altitude, heading and four speed values,
 * all doubles starting at zero.
 */
namespace CyvaNiaBlazorClient.Models;

public class AircraftPosition
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Heading { get; set; }
    public double GroundSpeed { get; set; }
    public double IndicatedAirspeed { get; set; }
    public double TrueAirspeed { get; set; }
    public double VerticalSpeed { get; set; }
}
