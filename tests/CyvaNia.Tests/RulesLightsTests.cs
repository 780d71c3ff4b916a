// The Rules Engine and Preventive Lights tabs against the server stand-in.
using System.Net;
using System.Net.Http.Json;
using brilaRen.Shared;
using Bunit;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Models;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// One WebApplicationFactory serves every test of the class, so a test asserting a single matching
/// rule relies on no other test leaving a rule with its aircraft or target variable.
/// </summary>
public class RulesLightsTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    // MudBlazor's services can only be disposed asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    async Task IAsyncLifetime.DisposeAsync() => await DisposeAsync();

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Kept so the lights test can open a hub connection on the in-memory server.
    /// </summary>
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _server;

    public RulesLightsTests(WebApplicationFactory<Program> factory)
    {
        _factory = factory;
        _server = factory.CreateClient();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddLogging();
        Services.AddSingleton(_server);
        Services.AddSingleton<IFeatureGate, FeatureGate>();
        Services.AddScoped<LicenseService>();
        foreach (var t in new[] { typeof(FlightPhaseState), typeof(FlightRuleState), typeof(SetupState), typeof(FlightPlanState),
                     typeof(MutedAlertsState), typeof(PlaceMarkState), typeof(SignalRFlightService), typeof(CalculatedVariablesState),
                     typeof(PreventiveLightsState), typeof(AircraftDataState), typeof(ChecklistCommandLight) })
            Services.AddScoped(t);
    }

    [Fact]
    public void RulesEngineLoadsTheRulesButFreeGetsTheWall()
    {
        var page = Render<RulesEngine>();

        var rules = Services.GetRequiredService<FlightRuleState>();
        // The rules land in the scoped FlightRuleState the page fills; the missing "New rule" is
        // the Free tier's wall.
        page.WaitForAssertion(() => Assert.Contains(rules.Rules, r => r.Name == "Fast below 10000"), Wait);
        Assert.Contains("Rules Engine", page.Markup);
        Assert.DoesNotContain("New rule", page.Markup);
    }

    [Fact]
    public async Task FlightRulesAreFilteredCreatedEditedAndDeleted()
    {
        var rule = new FlightRule { Name = "Low and slow", Simulador = "MSFS", Aircraft = "C172", TargetVar = "IAS", Var1 = "IAS", Op1 = "<", Value1 = 50, Color = "red" };
        var created = await (await _server.PostAsJsonAsync("api/flightrule", rule)).Content.ReadFromJsonAsync<FlightRule>();
        // Lower-case "c172" still finds the C172 rule with all three filters set, so the aircraft
        // filter ignores case.
        var listed = await _server.GetFromJsonAsync<List<FlightRule>>("api/flightrule?aircraft=c172&targetVar=IAS&simulador=MSFS");
        Assert.Equal("Low and slow", Assert.Single(listed!).Name);

        created!.Value1 = 45;
        // The full rule is sent back with only Value1 changed.
        await _server.PutAsJsonAsync($"api/flightrule/{created.Id}", created);
        Assert.Equal(45, (await _server.GetFromJsonAsync<List<FlightRule>>("api/flightrule?aircraft=C172"))!.Single().Value1);

        Assert.True((await _server.DeleteAsync($"api/flightrule/{created.Id}")).IsSuccessStatusCode);
        Assert.Empty((await _server.GetFromJsonAsync<List<FlightRule>>("api/flightrule?aircraft=C172"))!);
        Assert.Equal(HttpStatusCode.NotFound, (await _server.DeleteAsync($"api/flightrule/{created.Id}")).StatusCode);
    }

    [Fact]
    public async Task ARuleUpdatedInTheEditorKeepsItsSequenceAndNotes()
    {
        // Sequence, Comment and Comments are set so the test can show they survive a save through
        // the editor.
        var rule = new FlightRule { Name = "Steep descent", Simulador = "MSFS", Aircraft = "A321", TargetVar = "VS", Var1 = "VS", Op1 = "<", Value1 = -2500,
            Color = "red", Active = true, Sequence = 7, Comment = "from the SOP", Comments = "checked" };
        (await _server.PostAsJsonAsync("api/flightrule", rule)).EnsureSuccessStatusCode();
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        // The dialog is opened through IDialogService on the provider's thread, for the VS
        // variable.
        await dialogs.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<RuleEditorDialog>("Rules",
            new DialogParameters<RuleEditorDialog> { { d => d.TargetVar, "VS" } }));
        dialogs.WaitForAssertion(() => Assert.Contains("Steep descent", dialogs.Markup), Wait);

        // The first button of the rule's row opens it for editing, as "Editing rule #" confirms.
        await dialogs.InvokeAsync(() => dialogs.FindAll("tr").Single(r => r.TextContent.Contains("Steep descent")).QuerySelectorAll("button")[0].ClickAsync(new()));
        dialogs.WaitForAssertion(() => Assert.Contains("Editing rule #", dialogs.Markup), Wait);
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Update rule").ClickAsync(new()));
        dialogs.WaitForAssertion(() => Assert.Contains(Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Message == "Rule saved"), Wait);

        // Exactly one VS rule exists, still carrying sequence 7 and both notes.
        var saved = Assert.Single((await _server.GetFromJsonAsync<List<FlightRule>>("api/flightrule?targetVar=VS"))!);
        Assert.Equal((7, "from the SOP", "checked"), (saved.Sequence, saved.Comment, saved.Comments));
    }

    [Fact]
    public async Task ALightTurnsRedWhenTheSimulatorCrossesItsCondition()
    {
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_factory.Server.BaseAddress, "flightHub"), o =>
            {
                // The handler factory routes the hub's HTTP requests into the in-memory server,
                // and long polling needs nothing but those requests.
                o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        var updates = System.Threading.Channels.Channel.CreateUnbounded<FlightUpdate>();
        // Registered before StartAsync and buffered by the channel, so no update is lost between a
        // set and its read.
        hub.On<FlightUpdate>("ReceiveFlightUpdate", u => updates.Writer.TryWrite(u));
        await hub.StartAsync();
        var engine = new PreventiveLightsEngine();
        // The engine runs inside the test, fed the server's rules under the pack name
        // "CareerRules".
        engine.SetRules((await _server.GetFromJsonAsync<List<AcarsRuleDto>>("api/AcarsRules"))!, "CareerRules");
        var overspeed = engine.Statuses.Single(s => s.Action.Name == "Overspeed below 10000 ft");

        async Task SetAsync(string variable, double value)
        {
            await hub.InvokeAsync("SetSimulationParameter", variable, value);
            // The next update received after each set is fed to the engine; if none arrives within
            // ten seconds, the test fails.
            engine.Update(await updates.Reader.ReadAsync().AsTask().WaitAsync(Wait));
        }
        // At 4000 ft, below 10000, 240 kt keeps the light green and 270 kt turns it red, so its
        // limit lies between the two.
        await SetAsync("PLANE ALTITUDE", 4000);
        await SetAsync("AIRSPEED INDICATED", 240);
        Assert.Equal(LightState.Green, overspeed.State);
        await SetAsync("AIRSPEED INDICATED", 270);
        Assert.Equal(LightState.Red, overspeed.State);
    }

    [Fact]
    public async Task PreventiveLightsShowsThePackLightsAndRestoresDeletedRules()
    {
        var page = Render<PreventiveLights>();
        var lights = Services.GetRequiredService<PreventiveLightsState>();
        // The CareerRules pack draws four rule rows.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("tr.lights-rule").Count), Wait);
        Assert.Contains("Rule pack: CareerRules", page.Markup);     // Free: no pack picker
        Assert.Contains("Flight score: <b>0</b>", page.Markup);
        Assert.Empty(page.FindAll("#sfm-lights-bar"));               // Free: no lights bar

        // The row's delete, beside its edit pencil.
        await page.InvokeAsync(() => page.FindAll("tr.lights-rule")[0].QuerySelectorAll("button")[1].ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("tr.lights-rule").Count), Wait);
        Assert.DoesNotContain("Overspeed below 10000 ft", page.Markup);
        // Restore defaults brings back all four rows, the deleted one included.
        page.FindAll("button").Single(b => b.TextContent.Contains("Restore defaults")).Click();
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("tr.lights-rule").Count), Wait);

        // The range input's value 0.5 reaches JS as the double 0.5 in setSfmVolume.
        page.Find("input[type=range]").Input("0.5");
        page.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "setSfmVolume" && (double)i.Arguments[0]! == 0.5), Wait);
    }

    [Fact]
    public async Task ImportSaysThereIsNoAiAndTheEditorAsksForThePhase()
    {
        // The import answers ServiceUnavailable, 503, and its body says "no AI".
        var answer = await _server.PostAsJsonAsync("api/AcarsRules/import-ai", new AcarsRulesImportRequest { Text = "Hard landing: -20" });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.StatusCode);
        Assert.Contains("no AI", await answer.Content.ReadAsStringAsync());

        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        await dialogs.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<RuleEditorDialog>("Rules",
            new DialogParameters<RuleEditorDialog> { { d => d.TargetVar, "IAS" } }));
        dialogs.WaitForAssertion(() => Assert.Contains("Fast below 10000", dialogs.Markup), Wait);
        // Add is clicked with no phase chosen, so the editor asks for one through a snackbar.
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Add").ClickAsync(new()));
        dialogs.WaitForAssertion(() => Assert.Contains(Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Message == "Choose the phase"), Wait);
    }
}
