// A stand-in for the CyvaNia server: keeps the aircraft, their MobiFlight details and the aircraft
// that have a folder in Panels, in memory, starting from the sample file Data/aircraft.json.
using System.Text.Json;
using brilaRen.Shared;

namespace CyvaNiaServer;

public class AircraftStore
{
    private sealed class Sample
    {
        public List<AircraftDto> Aircraft { get; set; } = new();
        public List<string> MobiFlightNames { get; set; } = new();
        public List<string> Panels { get; set; } = new();
        public List<AircraftMobiFlightDetailDto> MobiFlightDetails { get; set; } = new();
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, AircraftDto> _aircraft = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<AircraftMobiFlightDetailDto> _details = new();
    private readonly HashSet<string> _panels = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId = 1;

    public List<string> MobiFlightNames { get; }

    public AircraftStore(IConfiguration config, IWebHostEnvironment env)
    {
        string path = NavData.DataPath(env, config, "aircraft.json");
        var sample = JsonSerializer.Deserialize<Sample>(File.ReadAllText(path),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new();
        foreach (var a in sample.Aircraft) Add(a);
        foreach (var d in sample.MobiFlightDetails) AddDetail(d);
        _panels.UnionWith(sample.Panels);
        MobiFlightNames = sample.MobiFlightNames;
    }

    public List<string> Names() { lock (_lock) return _aircraft.Keys.Order(StringComparer.OrdinalIgnoreCase).ToList(); }

    public List<string> NamesWithPanels() { lock (_lock) return _panels.Order(StringComparer.OrdinalIgnoreCase).ToList(); }

    public AircraftDto? Find(string name) { lock (_lock) return _aircraft.GetValueOrDefault(name.Trim()); }

    /// <summary>False when an aircraft of that name is already held. Saving creates its Panels folder.</summary>
    public bool Add(AircraftDto aircraft)
    {
        lock (_lock)
        {
            aircraft.Name = aircraft.Name.Trim();
            if (!_aircraft.TryAdd(aircraft.Name, aircraft)) return false;
            aircraft.Id = _nextId++;
            _panels.Add(aircraft.Name);
            return true;
        }
    }

    /// <summary>False when no aircraft of that name is held.</summary>
    public bool Update(string name, AircraftDto aircraft)
    {
        lock (_lock)
        {
            if (!_aircraft.TryGetValue(name.Trim(), out var held)) return false;
            aircraft.Id = held.Id;
            aircraft.Name = held.Name;
            _aircraft[held.Name] = aircraft;
            _panels.Add(held.Name);
            return true;
        }
    }

    public List<AircraftMobiFlightDetailDto> Details(string canonicalCode)
    {
        lock (_lock)
            return _details.Where(d => d.CanonicalCode.Equals(canonicalCode.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void AddDetail(AircraftMobiFlightDetailDto detail)
    {
        lock (_lock)
        {
            detail.Id = _details.Count == 0 ? 1 : _details.Max(d => d.Id) + 1;
            _details.Add(detail);
        }
    }

    public bool DeleteDetail(int id) { lock (_lock) return _details.RemoveAll(d => d.Id == id) > 0; }
}
