// A stand-in for the CyvaNia server: the /flightHub SignalR hub used by the client and the bridge.
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;
using Microsoft.AspNetCore.SignalR;

namespace CyvaNiaServer;

public class FlightHub(SimulatorState sim, NavData nav, IHubContext<FlightHub> hub) : Hub
{
    public async Task<bool> ConnectToSimulator(string simType)
    {
        sim.Connected = true;
        await Clients.Caller.SendAsync("SimulatorConnected", true);
        // A simulator's first frame: the position held so far, if there is one.
        if (sim.Values.ContainsKey(SimulatorVariableMappings.Get("LATITUDE").Msfs.Name))
            await Clients.Caller.SendAsync("ReceiveFlightUpdate", sim.ToFlightUpdate());
        return true;
    }

    public async Task DisconnectFromSimulator(string simType)
    {
        sim.Connected = false;
        await Clients.Caller.SendAsync("SimulatorDisconnected");
    }

    public Task SetMonitorVariables(List<DynamicVarDefinition> variables) => Watch("Monitor", variables);

    public Task SetDynamicVariables(List<DynamicVarDefinition> variables, string simType) => Watch("Dynamic", variables);

    public async Task SetFlightPlan(string departureIcao, string arrivalIcao)
    {
        sim.Texts["Departure"] = departureIcao ?? "";
        sim.Texts["Arrival"] = arrivalIcao ?? "";
        await Clients.Caller.SendAsync("FlightPlanSet");
    }

    public Task SetSimulationParameter(string parameter, double value) => SetValue(parameter, value);

    /// <summary>
    /// Stored under the MSFS name of the shared library's HEADING mapping.
    /// </summary>
    public Task SetHeading(int heading) => SetValue(SimulatorVariableMappings.Get("HEADING").Msfs.Name, heading);

    public void SetFlightPhase(string phase) => sim.Texts["FlightPhase"] = phase ?? "";

    /// <summary>
    /// There is no audio capture here, so the caller is told so and gets false.
    /// </summary>
    public async Task<bool> StartAtcCapture(string callsign)
    {
        await Clients.Caller.SendAsync("Error", "ATC capture is not available: this server has no audio capture.");
        return false;
    }

    public void StopAtcCapture() { }

    public Airport? GetAirportData(string icao) => nav.Find(icao);

    /// <summary>
    /// The taxi mesh comes from a bridge: the request goes to every other connection, and the bridge
    /// (the one that has the taxiways file) answers with ReceiveTaxiMeshFromBridge.
    /// </summary>
    public Task RequestTaxiMesh(string icao) => Clients.Others.SendAsync("RequestAirportTaxiMesh", icao);

    public Task ReceiveTaxiMeshFromBridge(string icao, List<string> lines) =>
        Clients.Others.SendAsync("TaxiMeshReceived", icao, lines ?? new List<string>());

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        sim.Watches.TryRemove((Context.ConnectionId, "Monitor"), out _);
        sim.Watches.TryRemove((Context.ConnectionId, "Dynamic"), out _);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// As from a simulator, the first values come on its next frame, after the request has
    /// returned to the caller.
    /// </summary>
    private Task Watch(string kind, List<DynamicVarDefinition> variables)
    {
        variables ??= new();
        sim.Watches[(Context.ConnectionId, kind)] = variables;
        var caller = hub.Clients.Client(Context.ConnectionId);
        _ = Task.Delay(500).ContinueWith(_ => sim.PushAsync(caller, kind, variables));
        return Task.CompletedTask;
    }

    private Task SetValue(string variable, double value) => sim.SetAsync(Clients, variable, value);
}
