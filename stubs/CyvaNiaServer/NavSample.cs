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
    public NavPoint? Point(string ident, string? nearIcao = null) =>
        airports.Find(nearIcao ?? "") is { } a
            ? Nearest(ident, a.Latitude, a.Longitude)
            : Navaids.Concat(Fixes).FirstOrDefault(p => Same(p.Ident, ident));

    /// <summary>The navaid or fix of that ident nearest the position.</summary>
    public NavPoint? Nearest(string ident, double latitude, double longitude) =>
        Navaids.Concat(Fixes).Where(p => Same(p.Ident, ident))
            .MinBy(p => Math.Pow(p.Latitude - latitude, 2) + Math.Pow(p.Longitude - longitude, 2));
}
