// A stand-in for the CyvaNia server: a plain simulator state in place of the real simulator link.
using System.Collections.Concurrent;
using CyvaNia.Shared;
using Microsoft.AspNetCore.SignalR;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaServer;

/// <summary>
/// Holds only what was set through the hub; it invents no values.
/// </summary>
public class SimulatorState
{
    public bool Connected { get; set; }

    /// <summary>
    /// Numeric variables by simulator variable name, case-insensitive.
    /// </summary>
    public ConcurrentDictionary<string, double> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Text settings: the flight phase, departure and arrival.
    /// </summary>
    public ConcurrentDictionary<string, string> Texts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The variable lists each connection asked for, keyed by connection id and the hub method that
    /// sent them (SetMonitorVariables or SetDynamicVariables).
    /// </summary>
    public ConcurrentDictionary<(string ConnectionId, string Kind), List<DynamicVarDefinition>> Watches { get; } = new();

    /// <summary>
    /// The values held for the listed variables, keyed by abbreviation; variables with no value are
    /// left out.
    /// </summary>
    public Dictionary<string, double> ValuesFor(IEnumerable<DynamicVarDefinition> variables)
    {
        var result = new Dictionary<string, double>();
        foreach (var v in variables)
            if (Values.TryGetValue(v.Variable, out double value))
                result[v.Abbreviation] = value;
        return result;
    }
    /// <summary>
    /// The flight envelope of what is held: each variable of the shared library's mappings, read
    /// under its MSFS name, goes to its field; fields with no value stay 0.
    /// </summary>
    public FlightUpdate ToFlightUpdate()
    {
        var u = new FlightUpdate { Timestamp = DateTime.UtcNow };
        foreach (var (key, set) in UpdateFields)
            if (Values.TryGetValue(SimulatorVariableMappings.Get(key).Msfs.Name, out double value))
                set(u, value);
        // Engine N1 (%), read under MSFS's TURB ENG N1:1 .. :4; the average, least and most are of the engines held.
        var n1 = Enumerable.Range(1, 4).Select(e => Values.TryGetValue($"TURB ENG N1:{e}", out double v) ? v : (double?)null).ToList();
        (u.N1_1, u.N1_2, u.N1_3, u.N1_4) = (n1[0] ?? 0, n1[1] ?? 0, n1[2] ?? 0, n1[3] ?? 0);
        var held = n1.OfType<double>().ToList();
        if (held.Count > 0)
            (u.n1Avg, u.n1Min, u.n1Max) = (held.Average(), held.Min(), held.Max());
        return u;
    }

    private static readonly (string Key, Action<FlightUpdate, double> Set)[] UpdateFields =
    [
        ("LATITUDE", (u, v) => u.Latitude = v), ("LONGITUDE", (u, v) => u.Longitude = v),
        ("ALTITUDE", (u, v) => u.Altitude = v), ("HEADING", (u, v) => u.Heading = v),
        ("GROUNDSPEED", (u, v) => u.GroundSpeed = v), ("IAS", (u, v) => u.IndicatedAirspeed = v),
        ("TAS", (u, v) => u.TrueAirspeed = v), ("VS", (u, v) => u.VerticalSpeed = v),
        ("SPOILERSARMED", (u, v) => u.SpoilersArmed = (int)v), ("ONGROUND", (u, v) => u.Onground = (int)v),
        ("COMBUSTION1", (u, v) => u.Combustion1 = (int)v), ("COMBUSTION2", (u, v) => u.Combustion2 = (int)v),
    ];
}

public static class SimulatorStatePush
{
    /// <summary>
    /// Sets a value and pushes it to every connection as a flight update, and to every connection that
    /// watches that variable; an unchanged value is not pushed again.
    /// </summary>
    public static async Task SetAsync(this SimulatorState sim, IHubClients<IClientProxy> clients, string variable, double value)
    {
        if (sim.Values.TryGetValue(variable, out double old) && old == value)
            return;
        sim.Values[variable] = value;
        var dynamic = sim.Watches.Keys.Where(k => k.Kind == "Dynamic").Select(k => k.ConnectionId).ToList();
        await clients.AllExcept(dynamic).SendAsync("ReceiveFlightUpdate", sim.ToFlightUpdate());
        foreach (var ((connectionId, kind), variables) in sim.Watches)
            if (kind == "Dynamic" || variables.Any(v => v.Variable.Equals(variable, StringComparison.OrdinalIgnoreCase)))
                await sim.PushAsync(clients.Client(connectionId), kind, variables);
    }

    /// <summary>
    /// Monitored values go out as ReceiveMonitorVariablesUpdate; dynamic ones inside the flight
    /// update's DynamicVariables, where the client reads them.
    /// </summary>
    public static Task PushAsync(this SimulatorState sim, IClientProxy client, string kind, List<DynamicVarDefinition> variables)
    {
        if (kind != "Dynamic")
            return client.SendAsync("ReceiveMonitorVariablesUpdate", sim.ValuesFor(variables));
        var update = sim.ToFlightUpdate();
        update.DynamicVariables = sim.ValuesFor(variables);
        return client.SendAsync("ReceiveFlightUpdate", update);
    }
}
