/*
 * Immutable records for one navaid's position and region, and a result holding Total, Limit and a
 * list of them.
 */
namespace CyvaNia.Shared;

public record NavaidInBounds(string Navaid, double Latitude, double Longitude, string Region, double Altitude);

public record NavaidsInBoundsResult(int Total, int Limit, List<NavaidInBounds> Items);
