// A stand-in for the CyvaNia server: keeps the flight rules, the ACARS rules and their packs, the
// lights settings and the rule events of the flight under way, in memory. The rules start from
// the sample file rules.json in the data folder.
using System.Text.Json;
using brilaRen.Shared;

namespace CyvaNiaServer;

public class RulesStore
{
    private sealed record Sample(string Pack, List<FlightRule> FlightRules, List<AcarsRuleDto> AcarsRules);

    private readonly string _path;
    public object Lock { get; } = new();
    public List<FlightRule> FlightRules { get; }
    public List<AcarsRuleDto> AcarsRules { get; private set; }
    public string Pack { get; set; }
    public bool TrainingScores { get; set; }

    private CurrentFlightDto? _flight;

    public RulesStore(IConfiguration config, IWebHostEnvironment env)
    {
        _path = NavData.DataPath(env, config, "rules.json");
        var sample = Load();
        FlightRules = sample.FlightRules;
        AcarsRules = sample.AcarsRules;
        Pack = sample.Pack;
    }

    private Sample Load() =>
        JsonSerializer.Deserialize<Sample>(File.ReadAllText(_path), JsonSerializerOptions.Web)!;

    /// <summary>
    /// Restore defaults: the ACARS rules go back to the sample file's.
    /// </summary>
    public void ResetAcarsRules() => AcarsRules = Load().AcarsRules;

    /// <summary>
    /// The flight under way, with its rule events and first phase; begun on first use.
    /// </summary>
    public CurrentFlightDto CurrentFlight() =>
        _flight ??= new CurrentFlightDto { FlightId = 1, StartUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
}
