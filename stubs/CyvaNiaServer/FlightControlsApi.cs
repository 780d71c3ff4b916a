// A stand-in for the CyvaNia server: api/FlightControls (input events, RPN, MobiFlight output, SimConnect
// events, the saved PritaZa mappings) and api/AAO, answered from the plain simulator state and the
// sample of Data/flightcontrols.json. There is no simulator, MobiFlight or AAO link here: a send sets
// the state, which later reads and the hub's watchers see.
using System.Globalization;
using System.Text.RegularExpressions;
using brilaRen.Shared;
using CyvaNia.Shared;
using Microsoft.AspNetCore.SignalR;

namespace CyvaNiaServer;

public static class FlightControlsApi
{
    record TriggerBody(ulong? EventHash, ulong? Hash, string? Name, string? EventName, double Value);
    record RpnBody(string? Command, string? Rpn, string? RpnCode);
    record OutputBody(string? Variable, int Index);
    record SimEventBody(string? EventName, double Value);

    /// <summary>"1 (>L:NAME)": a number stored into a variable.</summary>
    static readonly Regex Assignment = new(@"(-?\d+(?:\.\d+)?)\s*\(>([A-Za-z]):([^,)]+)[^)]*\)");
    /// <summary>"(L:NAME, unit)" or "(>L:NAME)": a variable the script reads or writes.</summary>
    static readonly Regex Variable = new(@"\(>?([A-Za-z]):([^,)]+)");

    static List<string> VariablesOf(string script) =>
        Variable.Matches(script).Select(m => m.Groups[1].Value.ToUpperInvariant() + ":" + m.Groups[2].Value.Trim()).Distinct().ToList();

    public static void MapFlightControlsApi(this WebApplication app)
    {
        var store = app.Services.GetRequiredService<FlightControlsStore>();
        var sim = app.Services.GetRequiredService<SimulatorState>();
        var hub = app.Services.GetRequiredService<IHubContext<FlightHub>>();
        string heading = SimulatorVariableMappings.Get("HEADING").Msfs.Name;
        InputEventDto? Event(ulong? hash, string? name) => store.Data.InputEvents.FirstOrDefault(e =>
            e.Hash == hash || e.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

        var fc = app.MapGroup("/api/FlightControls");
        fc.MapGet("AircraftTitle", () => sim.Texts.GetValueOrDefault("AircraftTitle", ""));
        fc.MapGet("EnumerateInputEvents", () => store.Data.InputEvents);
        fc.MapGet("ReadHeading", () => sim.Values.TryGetValue(heading, out double h)
            ? Results.Json(h) : Results.Text("The simulator has given no heading.", statusCode: 404));

        // A triggered input event is kept under its name.
        fc.MapPost("ReadInputEvents", (List<ulong> hashes) => hashes.Select(h =>
            Event(h, null) is { } e && sim.Values.TryGetValue(e.Name, out double v)
                ? new InputEventValueDto { Hash = h, Type = "Number", Number = v }
                : new InputEventValueDto { Hash = h, Type = "NoReply" }));
        async Task<IResult> Trigger(TriggerBody b)
        {
            if (Event(b.EventHash ?? b.Hash, b.Name ?? b.EventName) is not { } e)
                return Results.Text("The aircraft has no such input event.", statusCode: 404);
            await sim.SetAsync(hub.Clients, e.Name, b.Value);
            return Results.Ok();
        }
        fc.MapPost("TriggerInputEvent", Trigger);
        fc.MapPost("TriggerInputEventByName", Trigger);

        fc.MapPost("ExecuteRpn", async (RpnBody b) =>
        {
            string command = (b.Command ?? b.Rpn ?? b.RpnCode ?? "").Trim();
            if (command.Length == 0) return Results.Text("The RPN command is empty.", statusCode: 400);
            store.LastCommand = command;
            foreach (Match m in Assignment.Matches(command))
                await sim.SetAsync(hub.Clients, m.Groups[2].Value.ToUpperInvariant() + ":" + m.Groups[3].Value.Trim(),
                    double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            return Results.Ok();
        });
        fc.MapPost("RegisterMobiFlightOutput", (OutputBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Variable)) return Results.Text("The output variable is empty.", statusCode: 400);
            store.OutputVariable = b.Variable.Trim();
            return Results.Ok();
        });
        // Null until an output is registered; Raw stays empty until the state holds its variable.
        fc.MapGet("MobiFlightLastResponse", () =>
        {
            if (store.OutputVariable.Length == 0) return Results.Content("null", "application/json");
            string name = store.OutputVariable.Trim('(', ')', ' ').Split(',')[0].Trim();
            bool held = sim.Values.TryGetValue(name, out double v);
            return Results.Json(new
            {
                Variable = store.OutputVariable, store.LastCommand, Parsed = held, Value = v,
                Raw = held ? v.ToString(CultureInfo.InvariantCulture) : ""
            });
        });
        // No PMDG data broadcast here: a field is known only when the state holds a value of that name.
        fc.MapGet("pmdg-field", (string name) => sim.Values.TryGetValue(name, out double v)
            ? new PmdgFieldValue { Receiving = true, Known = true, Value = v, Aircraft = sim.Texts.GetValueOrDefault("AircraftTitle", "") }
            : new PmdgFieldValue());
        fc.MapPost("TransmitSimConnectEvent", async (SimEventBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.EventName)) return Results.Text("The event name is empty.", statusCode: 400);
            await sim.SetAsync(hub.Clients, "K:" + b.EventName.Trim(), b.Value);
            return Results.Text("Transmitted " + b.EventName.Trim());
        });

        fc.MapGet("PritaZa", (string? source) => { lock (store) return store.Table(source).ToList(); });
        fc.MapGet("PritaZa/Aircraft", () => { lock (store) return store.Main.Select(r => r.Aircraft).Distinct().ToList(); });
        fc.MapPost("PritaZa", (PritaZaDto row) => store.Add(row));
        fc.MapPut("PritaZa/{id:int}", (int id, PritaZaDto row) =>
        {
            lock (store)
            {
                var table = store.TableOf(id);
                if (table is null) return Results.NotFound();
                int at = table.FindIndex(r => r.Id == id);
                row.Id = id;
                row.DtInsert = table[at].DtInsert;
                table[at] = row;
                return Results.Ok(row);
            }
        });
        fc.MapDelete("PritaZa/{id:int}", (int id) =>
        {
            lock (store)
                return store.TableOf(id)?.RemoveAll(r => r.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });
        fc.MapPost("PritaZa/{id:int}/Move", (int id) =>
        {
            lock (store)
            {
                var row = store.Staging.FirstOrDefault(r => r.Id == id);
                if (row is null) return Results.Text("No staging row of that id.", statusCode: 404);
                store.Staging.Remove(row);
                store.Main.Add(row);
                return Results.Ok(row);
            }
        });

        var aao = app.MapGroup("/api/AAO");
        aao.MapGet("Config", () => new AaoConfigResponse(""));
        aao.MapGet("Scripts", (string? group) => store.Data.Scripts
            .Select((s, i) => new AaoScriptDto(i, s.Group, s.Label, s.Script, VariablesOf(s.Script)))
            .Where(s => string.IsNullOrEmpty(group) || s.Group.Equals(group, StringComparison.OrdinalIgnoreCase)));
        aao.MapGet("LVars", () => sim.Values.Keys.Concat(store.Data.Scripts.SelectMany(s => VariablesOf(s.Script)))
            .Where(v => v.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase));
        aao.MapGet("LVarValue", (string name) => sim.Values.TryGetValue(name.Trim(), out double v)
            ? Results.Json(new AaoLVarValueResponse(name.Trim(), v.ToString(CultureInfo.InvariantCulture), v))
            : Results.Text(name.Trim() + " has no value in the simulator.", statusCode: 404));
    }
}
