/*
 * Groups descent and approach figures as mutable properties; the descent distance is kept twice
 * under two suffixes, and RunwayLength is text, empty by default.
 */
namespace CyvaNiaBlazorClient.Models;

public class FlightParameters
{
    public double AirportAltitude { get; set; }
    public double TargetAltitude { get; set; }
    public double DescendRate { get; set; }
    public double VerticalSpeed { get; set; }
    public double NewHeading { get; set; }
    public double FeetToDescend { get; set; }
    public double DistanceToDescentMT { get; set; }
    public double DistanceToDescentNM { get; set; }
    public string RunwayLength { get; set; } = "";
}
