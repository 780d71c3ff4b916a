// A stand-in for the CyvaNia server: api/Weather/metar. No weather service can be reached here: the
// reports come from the sample Data/metars.json, filtered by the airports asked for.
using System.Text.Json;
using brilaRen.Shared;

namespace CyvaNiaServer;

public static class WeatherApi
{
    public static void MapWeatherApi(this WebApplication app)
    {
        var config = app.Services.GetRequiredService<IConfiguration>();
        string path = Path.Combine(app.Environment.ContentRootPath, config["DataFolder"] ?? "Data", "metars.json");
        var reports = new Lazy<List<MetarReport>>(() => JsonSerializer.Deserialize<List<MetarReport>>(File.ReadAllText(path),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new());

        // Airports the sample has no report for are left out, as a weather service without a report would.
        app.MapGet("/api/Weather/metar", (string? icaos) => new MetarResponse
        {
            Reports = (icaos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .SelectMany(i => reports.Value.Where(r => r.Icao.Equals(i, StringComparison.OrdinalIgnoreCase))).ToList(),
        });
    }
}
