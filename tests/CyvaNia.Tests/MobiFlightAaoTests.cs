// The MobiFlight and AAO pages against the server stand-in, and the api/FlightControls sends they rest on.
using System.Net.Http.Json;
using System.Threading.Channels;
using AngleSharp.Dom;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Its module initializer runs once when the test assembly loads, before any test, so every bUnit
/// wait given no timeout, in all these classes, allows ten seconds.
/// </summary>
internal static class BusyMachine
{
    // Each test class starts its own server: on a busy machine a first answer can take longer than
    // bUnit's one-second wait.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LongerWaits() => BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
}

public class MobiFlightAaoTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    /// <summary>
    /// Kept beside the client so the SignalR test can reach the factory's in-memory server with its
    /// own handler.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _server;
    /// <summary>
    /// One event hash shared by the saved mapping and by the trigger and read sends, which must use
    /// the same value to meet.
    /// </summary>
    private const ulong Beacon = 3148556622185512289;

    public MobiFlightAaoTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _server = factory.CreateClient();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_server);
        Services.AddSingleton<IFeatureGate, FeatureGate>();
        Services.AddScoped<SignalRFlightService>();
    }

    // MudBlazor's popover service disposes only asynchronously.
    public Task InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    // The page re-renders on its own (the MobiFlight poll): find and act in one dispatch.
    private static void Act<T>(IRenderedComponent<T> page, Action action) where T : IComponent =>
        page.InvokeAsync(action).GetAwaiter().GetResult();

    /// <summary>
    /// Exact match on trimmed text, so "Send" never picks "Send RPN"; the lookup runs inside Act,
    /// in one dispatch with the click.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        Act(page, () => page.FindAll("button").First(b => b.TextContent.Trim() == text).Click());

    /// <summary>
    /// The label is matched by exact trimmed text and its for attribute names the id of the field;
    /// Field itself is not dispatched, so callers that act on it wrap it in Act.
    /// </summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.Find("#" + page.FindAll("label").First(l => l.TextContent.Trim() == label).GetAttribute("for"));

    /// <summary>
    /// Substring match on a body row's text; when several rows match, the first one in the table
    /// wins.
    /// </summary>
    private static IElement Row<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("tbody tr").First(r => r.TextContent.Contains(text));

    [Fact]
    public void MobiFlightEnumeratesPicksAndReadsTheHeadingWhileTheGateHidesTheSends()
    {
        Render<MudPopoverProvider>();
        var page = Render<MobiFlight>();
        Click(page, "Enumerate Events");
        page.WaitForAssertion(() => Assert.Contains("4 events loaded", page.Markup));

        // "beacon" filters out the strobe switch, and the beacon row that is left is clicked to
        // fill Selected Event.
        Act(page, () => Field(page, "Filter events").Input("beacon"));
        page.WaitForAssertion(() => Assert.DoesNotContain("OVHD_EXTLT_STROBE_SWITCH", page.Markup));
        Act(page, () => Row(page, "OVHD_EXTLT_BEACON_SWITCH").Click());
        Assert.Equal("OVHD_EXTLT_BEACON_SWITCH", Field(page, "Selected Event").GetAttribute("value"));

        Click(page, "Read Heading");
        page.WaitForAssertion(() => Assert.Contains("Heading: 272°", page.Markup));

        // Free: every PremiumGate of the page answers with nothing drawn.
        var buttons = page.FindAll("button").Select(b => b.TextContent.Trim()).ToList();
        foreach (var gated in new[] { "Trigger", "Send RPN", "Save RPN", "Send with Value", "Register", "Transmit", "Insert" })
            Assert.DoesNotContain(gated, buttons);
    }

    [Fact]
    public async Task MobiFlightListsFiltersLoadsAndSwitchesSavedMappings()
    {
        // Two mappings are saved before the page renders: one an RPN command for aircraft Test A,
        // the other only a hash for Test B.
        await _server.PostAsJsonAsync("api/FlightControls/PritaZa", new PritaZaDto { Name = "MF rpn", Aircraft = "Test A", CommandType = "RPN", RpnCommand = "2 (>L:MF_TEST)" });
        await _server.PostAsJsonAsync("api/FlightControls/PritaZa", new PritaZaDto { Name = "MF hash", Aircraft = "Test B", HashValue = Beacon });
        Render<MudPopoverProvider>();
        var page = Render<MobiFlight>();
        page.WaitForAssertion(() => Assert.Contains("MF hash", page.Markup));

        var selects = page.FindComponents<MudSelect<string>>();
        // Setting a select through ValueChanged inside the dispatcher skips its popover; "test a"
        // in lower case still keeps the Test A row, which is clicked next.
        await page.InvokeAsync(() => selects.Single(s => s.Instance.Label == "Filter").Instance.ValueChanged.InvokeAsync("test a"));
        page.WaitForAssertion(() => Assert.DoesNotContain("MF hash", page.Markup));
        Act(page, () => Row(page, "MF rpn").Click());
        // The markup HTML-encodes ">" as "&gt;".
        Assert.Contains("Loaded RPN: 2 (&gt;L:MF_TEST)", page.Markup);
        Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Trim() is "Edit" or "Delete");

        // Switching Table to "staging" lists that table's rows, such as "Strobe auto", in place of
        // the saved ones.
        await page.InvokeAsync(() => selects.Single(s => s.Instance.Label == "Table").Instance.ValueChanged.InvokeAsync("staging"));
        page.WaitForAssertion(() => Assert.Contains("Strobe auto", page.Markup));
        Assert.DoesNotContain("MF rpn", page.Markup);
    }

    /// <summary>
    /// A null body becomes an empty list, so the assertions can always enumerate.
    /// </summary>
    private async Task<List<PritaZaDto>> Rows(string url) => await _server.GetFromJsonAsync<List<PritaZaDto>>(url) ?? new();

    [Fact]
    public async Task SavedMappingsAreEditedDeletedAndMovedFromStaging()
    {
        // The POST answers with the saved row carrying the Id the server gave it; the edit, the
        // delete and the lookups all use that Id.
        var saved = await (await _server.PostAsJsonAsync("api/FlightControls/PritaZa", new PritaZaDto { Name = "edit me", Aircraft = "Test C" }))
            .Content.ReadFromJsonAsync<PritaZaDto>();
        saved!.Comments = "edited";
        Assert.True((await _server.PutAsJsonAsync($"api/FlightControls/PritaZa/{saved.Id}", saved)).IsSuccessStatusCode);
        Assert.Equal("edited", (await Rows("api/FlightControls/PritaZa")).Single(r => r.Id == saved.Id).Comments);

        await _server.DeleteAsync($"api/FlightControls/PritaZa/{saved.Id}");
        Assert.DoesNotContain(await Rows("api/FlightControls/PritaZa"), r => r.Id == saved.Id);

        // Row 1 of the staging table is moved: afterwards it is missing from staging and listed in
        // the main table under the same Id.
        Assert.True((await _server.PostAsync("api/FlightControls/PritaZa/1/Move", null)).IsSuccessStatusCode);
        Assert.DoesNotContain(await Rows("api/FlightControls/PritaZa?source=staging"), r => r.Id == 1);
        Assert.Contains(await Rows("api/FlightControls/PritaZa"), r => r.Id == 1);
    }

    [Fact]
    public async Task SendsChangeTheStateThatLaterReadsShow()
    {
        // The MobiFlight page's {eventHash, value} and the experiments panel's {Hash, Value} both trigger.
        await _server.PostAsJsonAsync("api/FlightControls/TriggerInputEvent", new { eventHash = Beacon, value = 1.0 });
        // Reading right after each trigger, getting 1 and then 0, shows both body shapes reached
        // the same event.
        var read = await (await _server.PostAsJsonAsync("api/FlightControls/ReadInputEvents", new List<ulong> { Beacon })).Content.ReadFromJsonAsync<List<InputEventValueDto>>();
        Assert.Equal(1, read!.Single().Number);
        await _server.PostAsJsonAsync("api/FlightControls/TriggerInputEvent", new { Hash = Beacon, Value = 0.0 });
        read = await (await _server.PostAsJsonAsync("api/FlightControls/ReadInputEvents", new List<ulong> { Beacon })).Content.ReadFromJsonAsync<List<InputEventValueDto>>();
        Assert.Equal(0, read!.Single().Number);

        // The variable is registered as output 0 before the RPN writes it; the last response's raw
        // text then carries the written 7.5.
        await _server.PostAsJsonAsync("api/FlightControls/RegisterMobiFlightOutput", new { variable = "L:SEND_TEST, Number", index = 0 });
        await _server.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { command = "7.5 (>L:SEND_TEST)" });
        var output = await _server.GetFromJsonAsync<System.Text.Json.JsonElement>("api/FlightControls/MobiFlightLastResponse");
        Assert.Equal("7.5", output.GetProperty("raw").GetString());
        // Transmit is only checked for a success status.
        Assert.True((await _server.PostAsJsonAsync("api/FlightControls/TransmitSimConnectEvent", new { eventName = "HEADING_SLOT_INDEX_SET", value = 1 })).IsSuccessStatusCode);
    }

    [Fact]
    public async Task AWatchedLVarIsPushedWhenASendChangesIt()
    {
        var hub = new HubConnectionBuilder().WithUrl(new Uri(_factory.Server.BaseAddress, "flightHub"), o =>
        {
            o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
            // The handler factory routes the hub's HTTP requests into the in-memory server, and
            // long polling is a transport that needs nothing but those requests.
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        await using var _ = hub;
        await hub.StartAsync();
        var updates = Channel.CreateUnbounded<Dictionary<string, double>>();
        // Registered before SetMonitorVariables is invoked, so the first push, with the variable's
        // current value, is not missed; the channel buffers pushes until they are read.
        hub.On<Dictionary<string, double>>("ReceiveMonitorVariablesUpdate", u => updates.Writer.TryWrite(u));
        await hub.InvokeAsync("SetMonitorVariables", new List<DynamicVarDefinition> { new() { Variable = "L:S_OH_EXT_LT_STROBE", Unit = "Number", Abbreviation = "MFL" } });
        // Values arrive keyed by the abbreviation, "MFL", not by the variable name.
        Assert.Equal(0, (await updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)))["MFL"]);

        await _server.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { command = "1 (>L:S_OH_EXT_LT_STROBE)" });
        // The RPN write to the watched variable causes the next push, now carrying 1.
        Assert.Equal(1, (await updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10)))["MFL"]);
    }

    [Fact]
    public void AaoListsReadsSavesSendsAndDeletes()
    {
        var page = Render<AAO>();
        Click(page, "Load Script LVars");
        page.WaitForAssertion(() => Assert.Contains("L:S_OH_EXT_LT_BEACON", page.Markup));
        Act(page, () => Field(page, "Filter LVars").Input("beacon"));
        // One matching LVar out of the loaded total.
        page.WaitForAssertion(() => Assert.Matches(@"1 / \d+ LVars", page.Markup));

        Click(page, "Enumerate Fenix Scripts");
        page.WaitForAssertion(() => Assert.Contains("3 Fenix AAO scripts loaded", page.Markup));
        Act(page, () => Row(page, "Beacon on").Click());
        Assert.Equal("L:S_OH_EXT_LT_BEACON", Field(page, "LVar name").GetAttribute("value"));

        Click(page, "Send");
        page.WaitForAssertion(() => Assert.Contains("Sent AAO script: Beacon on", page.Markup));
        Click(page, "Read");
        // The read follows the Send, so the 1 shows the state after the script was sent.
        page.WaitForAssertion(() => Assert.Contains("Read L:S_OH_EXT_LT_BEACON = 1", page.Markup));

        // Save adds an AAO_LVAR row and Register an AAO_SCRIPT row; the first button in that row
        // then removes it.
        Click(page, "Save");
        page.WaitForAssertion(() => Assert.Contains("AAO_LVAR", page.Markup));
        Click(page, "Register");
        page.WaitForAssertion(() => Assert.Contains("AAO_SCRIPT", page.Markup));
        Act(page, () => Row(page, "AAO_SCRIPT").QuerySelector("button")!.Click());
        page.WaitForAssertion(() => Assert.DoesNotContain("AAO_SCRIPT", page.Markup));
    }
}
