// A stand-in for the CyvaNia server: the sample fixes, navaids and airways (Data/navdata.json).
using System.Text.Json;

namespace CyvaNiaServer;

public class NavSample(IConfiguration config, IWebHostEnvironment env, NavData airports)
{
    public sealed record NavPoint(string Ident, string Name, string Type, string Region, double Latitude, double Longitude, int Altitude);
    public sealed record Airway(string Id, List<string> Fixes);
    private sealed record File(List<NavPoint> Navaids, List<NavPoint> Fixes, List<Airway> Airways);

    private readonly Lazy<File> _data = new(() => JsonSerializer.Deserialize<File>(
        System.IO.File.ReadAllText(NavData.DataPath(env, config, "navdata.json")),
        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!);

    public IReadOnlyList<NavPoint> Navaids => _data.Value.Navaids;
    public IReadOnlyList<NavPoint> Fixes => _data.Value.Fixes;
    public IReadOnlyList<Airway> Airways => _data.Value.Airways;

    private static bool Same(string a, string? b) => a.Equals(b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The navaid, else the fix, of that ident nearest the airport (first when the airport is unknown).</summary>
    public NavPoint? Point(string ident, string? nearIcao = null)
    {
        var all = Navaids.Concat(Fixes).Where(p => Same(p.Ident, ident));
        return airports.Find(nearIcao ?? "") is { } a
            ? all.MinBy(p => Math.Pow(p.Latitude - a.Latitude, 2) + Math.Pow(p.Longitude - a.Longitude, 2))
            : all.FirstOrDefault();
    }
}
