// A stand-in for the CyvaNia server: the sample aircraft of Data/flightcontrols.json and the saved
// mappings (PritaZa rows), kept in memory.
using System.Text.Json;
using CyvaNia.Shared;

namespace CyvaNiaServer;

public class FlightControlsStore
{
    public record ScriptRow(string Group, string Label, string Script);

    public record Sample(string AircraftTitle, List<InputEventDto> InputEvents, Dictionary<string, double> Values,
        List<ScriptRow> Scripts, List<PritaZaDto> Staging);

    public Sample Data { get; }
    public List<PritaZaDto> Main { get; } = new();
    public List<PritaZaDto> Staging { get; }
    private int _lastId;

    /// <summary>The MobiFlight output variable last registered, and the last RPN command sent.</summary>
    public string OutputVariable { get; set; } = "";
    public string LastCommand { get; set; } = "";

    /// <summary>
    /// Reads the sample from the data folder named by the "DataFolder" setting and seeds the simulator
    /// state with its values and aircraft title (a value already held is kept).
    /// </summary>
    public FlightControlsStore(IConfiguration config, IWebHostEnvironment env, SimulatorState sim)
    {
        string path = NavData.DataPath(env, config, "flightcontrols.json");
        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
        Data = JsonSerializer.Deserialize<Sample>(File.ReadAllText(path), options)!;
        foreach (var (name, value) in Data.Values)
            sim.Values.TryAdd(name, value);
        sim.Texts.TryAdd("AircraftTitle", Data.AircraftTitle);
        Staging = Data.Staging.ToList();
        _lastId = Staging.Select(r => r.Id).DefaultIfEmpty().Max();
    }

    public List<PritaZaDto> Table(string? source) =>
        string.Equals(source, "staging", StringComparison.OrdinalIgnoreCase) ? Staging : Main;

    public PritaZaDto Add(PritaZaDto row)
    {
        lock (this)
        {
            row.Id = ++_lastId;
            row.DtInsert = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            Main.Add(row);
            return row;
        }
    }

    /// <summary>The table that holds the row of that id, or null.</summary>
    public List<PritaZaDto>? TableOf(int id) =>
        Main.Any(r => r.Id == id) ? Main : Staging.Any(r => r.Id == id) ? Staging : null;
}
