// A stand-in for the CyvaNia server: answers airport queries by filtering a small sample data file.
using System.Text.Json;

namespace CyvaNiaServer;

/// <summary>
/// Same JSON shape as the client's Airport (ICAO, Name, Latitude, Longitude, Elevation, Runways).
/// </summary>
public class Airport
{
    public string ICAO { get; set; } = "";
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Elevation { get; set; }
    public List<Runway> Runways { get; set; } = new();
}

public class Runway
{
    public string Identifier { get; set; } = "";
    public int Length { get; set; }
    public int Width { get; set; }
    public double Heading { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double EndLatitude { get; set; }
    public double EndLongitude { get; set; }
}

/// <summary>
/// Reads airports.json from the data folder named by the "DataFolder" setting (relative to the
/// content root) once, on first use.
/// </summary>
public class NavData(IConfiguration config, IWebHostEnvironment env)
{
    private readonly Lazy<List<Airport>> _airports = new(() =>
    {
        string path = Path.Combine(env.ContentRootPath, config["DataFolder"] ?? "Data", "airports.json");
        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
        return JsonSerializer.Deserialize<List<Airport>>(File.ReadAllText(path), options) ?? new();
    });

    /// <summary>
    /// Null when the sample data has no airport of that code.
    /// </summary>
    public Airport? Find(string icao) =>
        _airports.Value.FirstOrDefault(a => a.ICAO.Equals(icao?.Trim(), StringComparison.OrdinalIgnoreCase));
}
