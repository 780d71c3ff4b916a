/*
 * Holds one runway as start and end coordinates plus an altitude in feet.
 */
namespace CyvaNia.Shared
{
	public sealed record AutomationRunway(double StartLat, double StartLon, double EndLat, double EndLon, double AltitudeFeet);
}
