/*
 * Holds one airport's coordinates plus country, region and ISO region names; every string property
 * starts empty rather than null.
 */
namespace CyvaNia.Shared;

/// <summary>Coordinate / country / region for one airport.</summary>
public class AirportLocationInfo
{
    public string CountryName { get; set; } = string.Empty;

    public string RegionName { get; set; } = string.Empty;

    public string IsoRegion { get; set; } = string.Empty;

    public double Latitude { get; set; }

    public double Longitude { get; set; }
}
