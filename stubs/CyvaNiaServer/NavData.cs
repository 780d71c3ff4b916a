// A stand-in for the CyvaNia server: answers airport queries by filtering a small sample data file.
using System.Text.Json;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaServer;

/// <summary>
/// Reads airports.json from the data folder named by the "DataFolder" setting (relative to the
/// content root) once, on first use.
/// </summary>
public class NavData(IConfiguration config, IWebHostEnvironment env)
{
    private readonly Lazy<List<NavAirport>> _airports = new(() =>
    {
        string path = DataPath(env, config, "airports.json");
        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
        return JsonSerializer.Deserialize<List<NavAirport>>(File.ReadAllText(path), options) ?? new();
    });

    /// <summary>
    /// A path in the data folder named by the "DataFolder" setting, relative to the content root.
    /// </summary>
    public static string DataPath(IHostEnvironment env, IConfiguration config, params string[] names) =>
        Path.Combine([env.ContentRootPath, config["DataFolder"] ?? "Data", .. names]);

    /// <summary>
    /// Null when the sample data has no airport of that code.
    /// </summary>
    public NavAirport? Find(string icao) =>
        _airports.Value.FirstOrDefault(a => a.ICAO.Equals(icao?.Trim(), StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<NavAirport> Airports => _airports.Value;
}

/// <summary>
/// An airport of the sample with the country and region it lies in.
/// </summary>
public class NavAirport : Airport
{
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public string IsoRegion { get; set; } = "";
}
