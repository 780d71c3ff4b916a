// Tests of the stand-in for the CyvaNia server.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using CyvaNia.Shared;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace CyvaNia.Tests;

public class ServerStandInTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private async Task<HubConnection> ConnectAsync()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(factory.Server.BaseAddress, "flightHub"), o =>
            {
                o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        await connection.StartAsync();
        return connection;
    }

    [Fact]
    public async Task ATaxiMeshRequestGoesThroughTheBridgeAndBack()
    {
        await using var browser = await ConnectAsync();
        await using var bridge = await ConnectAsync();
        var lines = new List<string> { "T,LPPT,1,38.77,-9.13", "T,LPPT,2,38.78,-9.14" };
        bridge.On<string>("RequestAirportTaxiMesh", icao => bridge.InvokeAsync("ReceiveTaxiMeshFromBridge", icao, lines));
        var received = new TaskCompletionSource<(string, List<string>)>();
        browser.On<string, List<string>>("TaxiMeshReceived", (icao, l) => received.TrySetResult((icao, l)));

        await browser.InvokeAsync("RequestTaxiMesh", "LPPT");

        var (icao, got) = await received.Task.WaitAsync(Wait);
        Assert.Equal("LPPT", icao);
        Assert.Equal(lines, got);
    }

    [Fact]
    public async Task EveryLicenceRouteRefusesWithoutAToken()
    {
        var client = factory.CreateClient();
        var answers = new List<HttpResponseMessage> { await client.GetAsync("/api/license/machine-id") };
        foreach (var route in new[] { "free-token", "verify", "start-trial", "activate", "consume" })
            answers.Add(await client.PostAsJsonAsync($"/api/license/{route}", new { Hwid = "0123456789abcdef0123456789abcdef" }));

        foreach (var answer in answers)
        {
            Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
            Assert.DoesNotContain("token", await answer.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);
        }
    }

    [Fact]
    public async Task MapConfigNamesAProviderAndAKey()
    {
        var config = await factory.CreateClient().GetFromJsonAsync<JsonElement>("api/config/mapconfig?provider=Azure");

        Assert.Equal("Osm", config.GetProperty("provider").GetString());
        Assert.False(string.IsNullOrEmpty(config.GetProperty("key").GetString()));
    }

    [Fact]
    public async Task MonitoredVariablesArePushedUnderTheirAbbreviation()
    {
        await using var hub = await ConnectAsync();
        var updates = Channel.CreateUnbounded<Dictionary<string, double>>();
        hub.On<Dictionary<string, double>>("ReceiveMonitorVariablesUpdate", u => updates.Writer.TryWrite(u));

        await hub.InvokeAsync("SetSimulationParameter", "PLANE ALTITUDE", 1500.0);
        await hub.InvokeAsync("SetMonitorVariables", new List<DynamicVarDefinition>
        {
            new() { Variable = "PLANE ALTITUDE", Unit = "feet", Abbreviation = "ALT" },
            new() { Variable = "L:NOT_SET", Unit = "Number", Abbreviation = "NS" },
        });
        Assert.Equal(new Dictionary<string, double> { ["ALT"] = 1500 }, await updates.Reader.ReadAsync().AsTask().WaitAsync(Wait));

        await hub.InvokeAsync("SetSimulationParameter", "PLANE ALTITUDE", 2000.0);
        Assert.Equal(new Dictionary<string, double> { ["ALT"] = 2000 }, await updates.Reader.ReadAsync().AsTask().WaitAsync(Wait));
    }

    [Fact]
    public async Task AirportDataComesFromTheSampleFile()
    {
        await using var hub = await ConnectAsync();

        var lisbon = await hub.InvokeAsync<JsonElement>("GetAirportData", "lppt");
        var unknown = await hub.InvokeAsync<JsonElement>("GetAirportData", "ZZZZ");

        Assert.Equal("LPPT", lisbon.GetProperty("icao").GetString());
        Assert.NotEmpty(lisbon.GetProperty("runways").EnumerateArray());
        Assert.Equal(JsonValueKind.Null, unknown.ValueKind);
    }
}
