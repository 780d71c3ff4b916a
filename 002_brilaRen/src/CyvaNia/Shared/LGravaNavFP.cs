/*
 * A named point with latitude, longitude, altitude and _distancia, without logic.
 */
namespace CyvaNia.Shared;

public class LGravaNavFP
{
    public string? Name { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double _distancia { get; set; }
}
