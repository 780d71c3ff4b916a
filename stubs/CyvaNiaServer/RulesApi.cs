// A stand-in for the CyvaNia server: the routes of the Rules Engine and the Preventive Lights
// (api/flightrule, api/AcarsRules, api/LightsVariables, api/FlightReports rule events and the
// flight under way), answered from RulesStore.
using brilaRen.Shared;

namespace CyvaNiaServer;

public static class RulesApi
{
    public static void MapRulesApi(this WebApplication app)
    {
        // A rule matches a filter that is not given, and a simulator filter also keeps the rules
        // that name no simulator.
        static bool Match(string? value, string? filter) =>
            string.IsNullOrWhiteSpace(filter) || string.Equals(value?.Trim(), filter.Trim(), StringComparison.OrdinalIgnoreCase);

        var rules = app.MapGroup("/api/flightrule");
        rules.MapGet("", (string? aircraft, string? targetVar, string? simulador, RulesStore s) =>
        {
            lock (s.Lock)
                return s.FlightRules.Where(r => Match(r.Aircraft, aircraft) && Match(r.TargetVar, targetVar)
                    && (string.IsNullOrWhiteSpace(r.Simulador) || Match(r.Simulador, simulador))).ToList();
        });
        rules.MapGet("phase-rules", (string? aircraft, RulesStore s) =>
        {
            lock (s.Lock)
                return s.FlightRules.Where(r => !string.IsNullOrWhiteSpace(r.Phase) && Match(r.Aircraft, aircraft)).ToList();
        });
        MapWrites(rules, s => s.FlightRules, r => r.Id, (r, id) => r.Id = id);

        var acars = app.MapGroup("/api/AcarsRules");
        acars.MapGet("", (RulesStore s) => { lock (s.Lock) return s.AcarsRules.ToList(); });
        MapWrites(acars, s => s.AcarsRules, r => r.Id, (r, id) => r.Id = id);
        acars.MapPost("reset", (RulesStore s) => { lock (s.Lock) s.ResetAcarsRules(); return Results.Ok(); });
        // The conversion is the work of an AI service, which is not here.
        acars.MapPost("import-ai", (AcarsRulesImportRequest _) =>
            Results.Json(new { error = "There is no AI here: rules can't be converted from text on this server." }, statusCode: 503));

        var lights = app.MapGroup("/api/LightsVariables");
        lights.MapGet("pack", (RulesStore s) => new { pack = s.Pack });
        lights.MapPut("pack", (Setting<string?> body, RulesStore s) => { s.Pack = body.Value ?? ""; return Results.Ok(); });
        lights.MapGet("training-scores", (RulesStore s) => new { on = s.TrainingScores });
        lights.MapPut("training-scores", (Setting<bool> body, RulesStore s) => { s.TrainingScores = body.Value; return Results.Ok(); });

        var reports = app.MapGroup("/api/FlightReports");
        reports.MapPost("rule-event", (RuleEventDto e, RulesStore s) =>
        {
            lock (s.Lock)
                s.CurrentFlight().Events.Add(new CurrentFlightEventDto { RuleId = e.RuleId, Phase = e.Phase, Kind = e.Kind, Points = e.Points });
            return Results.Ok();
        });
        // The flight under way is the one this server has been following since it started.
        reports.MapGet("current", (RulesStore s, SimulatorState sim) =>
        {
            lock (s.Lock)
            {
                var flight = s.CurrentFlight();
                if (sim.Texts.TryGetValue("FlightPhase", out var phase) && phase.Length > 0) flight.LastPhase = phase;
                return flight;
            }
        });
        reports.MapPost("current/first-phase", (FirstPhase body, RulesStore s) =>
        {
            lock (s.Lock) s.CurrentFlight().FirstPhase = body.Phase;
            return Results.Ok();
        });
    }

    /// <summary>
    /// POST gives a new rule the next id; PUT and DELETE answer 404 for an id the store does not hold.
    /// </summary>
    private static void MapWrites<T>(RouteGroupBuilder group, Func<RulesStore, List<T>> list, Func<T, int> id, Action<T, int> setId)
    {
        group.MapPost("", (T rule, RulesStore s) =>
        {
            lock (s.Lock)
            {
                var rules = list(s);
                setId(rule, rules.Count == 0 ? 1 : rules.Max(id) + 1);
                rules.Add(rule);
            }
            return Results.Ok(rule);
        });
        group.MapPut("{ruleId:int}", (int ruleId, T rule, RulesStore s) =>
        {
            lock (s.Lock)
            {
                var rules = list(s);
                int i = rules.FindIndex(r => id(r) == ruleId);
                if (i < 0) return Results.NotFound($"There is no rule {ruleId}.");
                setId(rule, ruleId);
                rules[i] = rule;
            }
            return Results.Ok(rule);
        });
        group.MapDelete("{ruleId:int}", (int ruleId, RulesStore s) =>
        {
            lock (s.Lock)
                return list(s).RemoveAll(r => id(r) == ruleId) > 0 ? Results.Ok() : Results.NotFound($"There is no rule {ruleId}.");
        });
    }

    /// <summary>
    /// The bodies the client sends: { value } for the lights settings, { phase } for the first phase.
    /// </summary>
    private sealed record Setting<T>(T Value);
    private sealed record FirstPhase(string? Phase);
}
