/*
 * Plain data holder with no logic: nullable text fields, an integer _altitude, a position, a
 * _begrunwayLat/_begrunwayLon pair and integer sizes _length, _width and _lengthMeters.
 */
namespace CyvaNia.Shared;

public class LGravaNavRunw
{
    public string? _ident { get; set; }
    public string? _nome { get; set; }
    public int _altitude { get; set; }
    public double _latitude { get; set; }
    public double _longitude { get; set; }
    public string? _runwident { get; set; }
    public double _begrunwayLat { get; set; }
    public double _begrunwayLon { get; set; }
    public int _length { get; set; }
    public int _width { get; set; }
    public int _lengthMeters { get; set; }
    public string? _country_nome { get; set; }
    public string? _region_nome { get; set; }
    public string? _iso_country { get; set; }
}
