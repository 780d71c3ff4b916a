namespace CyvaNia.Shared;

/// <summary>A neighbouring airport with its position, runway and distance.</summary>
public class NearbyAirport
{
    /// <summary>
    /// Airport identifier.
    /// </summary>
    public string Ident { get; set; } = "";

    public string Name { get; set; } = "";

    public string Country { get; set; } = "";

    public string Region { get; set; } = "";

    public string Type { get; set; } = "";

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public double Elevation { get; set; }

    /// <summary>
    /// Runway length in feet.
    /// </summary>
    public double LengthFt { get; set; }

    public double RunwayHeading { get; set; }

    /// <summary>
    /// Distance from the reference airport in nautical miles.
    /// </summary>
    public double DistanceNm { get; set; }

    /// <summary>Runway end, or "" when there is none.</summary>
    public string RunwayIdent { get; set; } = "";
}
