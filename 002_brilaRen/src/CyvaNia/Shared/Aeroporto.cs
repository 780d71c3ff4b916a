namespace CyvaNia.Shared;

/// <summary>Airport: ICAO code, description and location.</summary>
public class Aeroporto
{
    /// <summary>
    /// ICAO code of the airport.
    /// </summary>
    public string ICAO { get; set; }

    public string Description { get; set; }

    public Location Location { get; set; }

}
