// The Variables and Tools2 tabs as the program joins them, against the server stand-in served by
// Kestrel, so that the pages' own hub connection reaches it.
using AngleSharp.Dom;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using CyvaNiaServer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Starts Kestrel in its constructor so that real HTTP and SignalR clients can reach the app at
/// Address. As a class fixture, one instance and its state are shared by every test in
/// VariablesTools2Tests.
/// </summary>
public class LiveStandIn : WebApplicationFactory<Program>
{
    public LiveStandIn()
    {
        // Port 0 lets the operating system pick a free port.
        UseKestrel(0);
        // The server must be started before the addresses are read, since they are known only once
        // Kestrel has bound.
        StartServer();
        // The trailing slash makes relative URIs such as "flightHub" resolve beneath the address
        // instead of replacing its last segment.
        Address = new Uri(Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
    }

    public Uri Address { get; }

    /// <summary>
    /// Writing to this state directly skips the hub path that SetAsync uses.
    /// </summary>
    public SimulatorState Sim => Services.GetRequiredService<SimulatorState>();

    /// <summary>Sets a value as a simulator would, through the hub, so that watchers get it.</summary>
    public async Task SetAsync(string variable, double value)
    {
        // Each call opens its own connection and disposes it afterwards. Awaiting InvokeAsync
        // returns only after the server has handled the call.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(Address, "flightHub")).Build();
        await hub.StartAsync();
        await hub.InvokeAsync("SetSimulationParameter", variable, value);
    }
}

public class VariablesTools2Tests : BunitContext, IClassFixture<LiveStandIn>, IAsyncLifetime
{
    private readonly LiveStandIn _server;
    private readonly HttpClient _http;

    /// <summary>
    /// Fixes the base URI at the Kestrel address, so the pages' hub connections reach this server.
    /// Navigation requests do nothing.
    /// </summary>
    private sealed class At : NavigationManager
    {
        public At(Uri baseUri) => Initialize(baseUri.ToString(), baseUri.ToString());
        protected override void NavigateToCore(string uri, NavigationOptions options) { }
    }

    public VariablesTools2Tests(LiveStandIn server)
    {
        _server = server;
        _http = new HttpClient { BaseAddress = server.Address };
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Services.AddMudServices();
        Services.AddSingleton(_http);
        Services.AddSingleton<SetupState>();
        Services.AddSingleton<Utils>();
        Services.AddSingleton<NavigationManager>(new At(server.Address));
        Services.AddScoped<SignalRFlightService>();
    }

    private SetupState Setup => Services.GetRequiredService<SetupState>();

    /// <summary>
    /// Matching trims the text and ignores case, and the last match wins. If nothing matches, Last
    /// throws, and a caller inside a retry tries again.
    /// </summary>
    private static IElement Button<T>(IRenderedComponent<T> page, string text) where T : IComponent =>
        page.FindAll("button").Last(b => b.TextContent.Trim().Equals(text, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Takes the first input control whose label starts with the given text and returns its input
    /// element.
    /// </summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent =>
        page.FindAll(".mud-input-control").First(c => c.QuerySelector("label")?.TextContent.StartsWith(label) == true).QuerySelector("input")!;

    /// <summary>
    /// Table 0 is the first table on the page. The first row whose text contains the given text is
    /// taken, so a name that is a prefix of another can match the longer one if it comes first.
    /// </summary>
    private static IElement Row<T>(IRenderedComponent<T> page, string text, int table = 0) where T : IComponent =>
        page.FindAll("table")[table].QuerySelectorAll("tbody tr").First(r => r.TextContent.Contains(text));

    /// <summary>
    /// Raises an event on the element as found now, again until the page has settled: the
    /// page's own loads re-render it and renew its handlers.
    /// </summary>
    private static void Fire<T>(IRenderedComponent<T> page, Func<IElement> find, string name, EventArgs args) where T : IComponent =>
        page.WaitForAssertion(() => Assert.False(find().TriggerEventAsync(name, args).IsFaulted));

    /// <summary>
    /// A click with default MouseEventArgs, retried through Fire until the handler accepts it.
    /// </summary>
    private static void Press<T>(IRenderedComponent<T> page, Func<IElement> find) where T : IComponent =>
        Fire(page, find, "onclick", new MouseEventArgs());

    private static void Press<T>(IRenderedComponent<T> page, string button) where T : IComponent =>
        Press(page, () => Button(page, button));

    /// <summary>
    /// Raises oninput by default. Fields that commit their value on change are passed "onchange".
    /// </summary>
    private static void Type<T>(IRenderedComponent<T> page, Func<IElement> find, object value, string name = "oninput") where T : IComponent =>
        Fire(page, find, name, new ChangeEventArgs { Value = value });

    /// <summary>The page; MudBlazor's popover and dialog providers are rendered once beside it.</summary>
    private IRenderedComponent<T> Show<T>() where T : IComponent
    {
        // The providers are rendered once per test instance, each in its own root. Dialogs
        // therefore appear in _dialogs' markup, not in the page's.
        if (_dialogs == null) { Render<MudPopoverProvider>(); _dialogs = Render<MudDialogProvider>(); }
        return Render<T>();
    }

    private IRenderedComponent<MudDialogProvider>? _dialogs;

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The cast reaches BunitContext's asynchronous disposal.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => ((IAsyncDisposable)this).DisposeAsync().AsTask();

    [Fact]
    public void VariablesSearchesTheCatalogueAndASavedProfileLoadsBack()
    {
        var page = Show<Variables>();
        // A known catalogue entry appearing means the catalogue has loaded.
        page.WaitForAssertion(() => Assert.Contains("TRANSPONDER CODE:index", page.Markup));
        // The first toolbar input filters the catalogue. Four rows match "light" in the sample.
        Type(page, () => page.FindAll(".variables-toolbar input")[0], "light");
        Assert.Equal(4, page.FindAll("table")[0].QuerySelectorAll("tbody tr").Length);
        Press(page, () => Row(page, "LIGHT BEACON"));
        Press(page, () => Row(page, "LIGHT TAXI"));
        // Clicking a row in the second table, the selection, removes it, which leaves only the
        // beacon.
        Press(page, () => Row(page, "LIGHT TAXI", 1));
        Assert.Single(page.FindAll("table")[1].QuerySelectorAll("tbody tr"));
        // The third toolbar input holds the profile name, which commits on change and takes effect
        // after confirm.
        Type(page, () => page.FindAll(".variables-toolbar input")[2], "Beacon only", "onchange");
        Press(page, "confirm");
        Press(page, "Save");

        // A second page in the same context must load the saved selection back by its name.
        var again = Show<Variables>();
        Type(again, () => again.FindAll(".variables-toolbar input")[2], "Beacon only", "onchange");
        Press(again, "confirm");
        Press(again, "Load");
        again.WaitForAssertion(() => Assert.Contains("LIGHT BEACON", again.FindAll("table")[1].TextContent));
        Assert.Single(again.FindAll("table")[1].QuerySelectorAll("tbody tr"));
    }

    [Fact]
    public async Task VariablesMonitorsTheSelectionLiveAndHoldsTheDisplayWhilePaused()
    {
        var page = Show<Variables>();
        Press(page, () => Row(page, "AIRSPEED INDICATED"));
        await _server.SetAsync("AIRSPEED INDICATED", 140);

        Press(page, "Connect");
        // 140 was set before Connect, so the row shows the value the variable already had.
        page.WaitForAssertion(() => Assert.Contains("140", Row(page, "AIRSPEED INDICATED", 1).TextContent));
        await _server.SetAsync("AIRSPEED INDICATED", 150);
        page.WaitForAssertion(() => Assert.Contains("150", Row(page, "AIRSPEED INDICATED", 1).TextContent));

        Press(page, "Pause");
        await _server.SetAsync("AIRSPEED INDICATED", 160);
        // A fixed wait is used here, because the check is that nothing changes.
        await Task.Delay(500);
        Assert.Contains("150", Row(page, "AIRSPEED INDICATED", 1).TextContent);
        Press(page, "Resume");
        await _server.SetAsync("AIRSPEED INDICATED", 170);
        page.WaitForAssertion(() => Assert.Contains("170", Row(page, "AIRSPEED INDICATED", 1).TextContent));

        // Two variables with the same initials each keep their own value, and so does the one left.
        Press(page, () => Row(page, "LIGHT LANDING"));
        Press(page, () => Row(page, "LIGHT LOGO"));
        await _server.SetAsync("LIGHT LANDING", 1);
        await _server.SetAsync("LIGHT LOGO", 0);
        Press(page, "Connect");
        // The third cell of a selection row holds the value.
        string Value(string variable) => Row(page, variable, 1).QuerySelectorAll("td")[2].TextContent.Trim();
        page.WaitForAssertion(() => Assert.Equal(("1", "0"), (Value("LIGHT LANDING"), Value("LIGHT LOGO"))));
        // Removing LIGHT LOGO from the selection must leave LIGHT LANDING's value as it was.
        Press(page, () => Row(page, "LIGHT LOGO", 1));
        Assert.Equal("1", Value("LIGHT LANDING"));
    }

    [Fact]
    public void Tools2BuildsAProfileThatSavesLoadsAppliesAndClears()
    {
        // SetupState is a singleton, so the name set here is the one the page uses.
        Setup.VariableProfileName = "Tools2 lights";
        var page = Show<Tools2>();
        page.WaitForAssertion(() => Assert.Contains("Variables (13)", page.Markup));

        Type(page, () => page.Find(".tools2-card input"), "landing");
        Assert.Single(page.FindAll("table")[0].QuerySelectorAll("tbody tr"));
        Press(page, () => Row(page, "LIGHT LANDING"));
        // A custom L: variable is added alongside the catalogue row picked above.
        Type(page, () => Field(page, "Add variable"), "L:S_OH_EXT_LT_STROBE");
        Press(page, "Add");
        // page.Find takes the first edit button, which belongs to the first selected row, LIGHT
        // LANDING.
        Press(page, () => page.Find("button[title='Edit this variable']"));
        Type(page, () => page.FindAll("table")[1].QuerySelector("tbody input")!, "LDG", "onchange");
        Press(page, () => page.Find("button[title='Keep the change']"));
        // The second cell holds the abbreviation.
        Assert.Equal("LDG", Row(page, "LIGHT LANDING", 1).QuerySelectorAll("td")[1].TextContent.Trim());
        Assert.Contains("STROBE", Row(page, "L:S_OH_EXT_LT_STROBE", 1).TextContent);

        Press(page, "Save");
        Press(page, "Clear");
        Assert.Empty(page.FindAll("table")[1].QuerySelectorAll("tbody tr"));
        Press(page, "Load");
        // Load restores both rows after Clear emptied the table.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("table")[1].QuerySelectorAll("tbody tr").Length));
        Assert.Contains("LDG", Row(page, "LIGHT LANDING", 1).TextContent);

        Press(page, "Apply");
        // The server's watches must include a Dynamic entry whose abbreviations are LDG and then
        // LTSTRO, in that order. LTSTRO is the abbreviation the page gave the added variable.
        page.WaitForAssertion(() => Assert.Contains(_server.Sim.Watches, w => w.Key.Kind == "Dynamic"
            && w.Value.Select(v => v.Abbreviation).SequenceEqual(new[] { "LDG", "LTSTRO" })));
    }

    [Fact]
    public void Tools2MapsPhaseVariablesAndPropagatesThePhaseProfiles()
    {
        Setup.SelectedAircraft = "A320";
        var page = Show<Tools2>();
        // The simulator's aircraft, its title matched to a MobiFlight name, is the profile aircraft; its scripts
        // auto-map three phase variables.
        page.WaitForAssertion(() => Assert.Contains("mapped 3 / 7 variables", page.Markup));
        // The profile aircraft comes from the match to the simulator's title, not from
        // SelectedAircraft.
        Assert.Equal("FenixA320 CFM SL", Setup.ProfileAircraft);

        Press(page, () => page.FindAll(".mud-expand-panel-header").First(h => h.TextContent.Contains("Engine Start")));
        // The third table holds the phase mappings of the expanded panel.
        Assert.Contains("L:S_OH_EXT_LT_BEACON", Row(page, "LIGHT BEACON", 2).TextContent);
        Press(page, () => page.Find("button[title='Remove this mapping']"));
        page.WaitForAssertion(() => Assert.Contains("mapped 2 / 7", page.Markup));
        Press(page, "Auto-map");
        // Auto-map restores the one mapping removed above.
        page.WaitForAssertion(() => Assert.Contains("mapped 3 / 7", page.Markup));

        Press(page, () => Row(page, "LIGHT BEACON", 2));
        // Opening the row lists two candidates. Each button press below takes one candidate off
        // the list, after which the mapping names both variables.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tr.tools2-candidate-row").Count));
        Press(page, () => page.FindAll("tr.tools2-candidate-row")[0].QuerySelectorAll("button")[0]);
        page.WaitForAssertion(() => Assert.Single(page.FindAll("tr.tools2-candidate-row")));
        Press(page, () => page.FindAll("tr.tools2-candidate-row")[0].QuerySelectorAll("button")[1]);
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("tr.tools2-candidate-row")));
        Assert.Contains("L:S_OH_EXT_LT_BEACON, LIGHT BEACON", Row(page, "LIGHT BEACON", 2).TextContent);

        Press(page, "Propagate");
        _dialogs!.WaitForAssertion(() => Assert.Contains("Save 4 phase profiles for the A320 model", _dialogs.Markup));
        // The last button in the dialog confirms the propagation.
        Press(_dialogs, () => _dialogs.FindAll(".mud-dialog button").Last());
        // The profiles endpoint must list the four phase profiles in this order. .Result blocks
        // inside the retry until the reply arrives.
        page.WaitForAssertion(() => Assert.Equal(new[] { "CKPTPREP", "ENGSTART", "TAKEOFF", "TAXI" },
            _http.GetFromJsonAsync<JsonElement>("api/DataRefsSel/profiles/MSFS?aircraft=A320").Result.GetProperty("data").EnumerateArray().Select(e => e.GetString())));
    }

    [Fact]
    public void Tools2ImportsAScriptListForTheAircraft()
    {
        // A simulator title no aircraft's MobiFlight name matches: the aircraft kept in localStorage is the profile's.
        string title = _server.Sim.Texts["AircraftTitle"];
        _server.Sim.Texts["AircraftTitle"] = "PMDG 737-800 BW";
        try
        {
            // The setup matches only this key, so other localStorage reads still get Loose
            // defaults.
            JSInterop.Setup<string>("localStorage.getItem", "sfm.profile.aircraft").SetResult("PMDG 737-800");
            var page = Show<Tools2>();
            page.WaitForAssertion(() => Assert.Contains("No script list for PMDG 737-800", page.Markup));

            page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(
                "<presets><preset><label>Beacon on</label><code>4501 (&gt;K:ROTOR_BRAKE)</code></preset></presets>", "lights.xml"));

            page.WaitForAssertion(() => Assert.Contains("Scripts (1 / 1)", page.Markup));
            // InnerHtml keeps the > escaped as &gt;.
            Assert.Contains("4501 (&gt;K:ROTOR_BRAKE)", Row(page, "Beacon on", 2).InnerHtml);
        }
        finally { _server.Sim.Texts["AircraftTitle"] = title; }
    }

    [Fact]
    public async Task Tools2ReadsALiveValueAndFindsWhatASwitchChanged()
    {
        var page = Show<Tools2>();
        page.WaitForAssertion(() => Assert.Contains("Variables (13)", page.Markup));
        Type(page, () => Field(page, "Add variable"), "L:S_OH_EXT_LT_BEACON");
        Press(page, "Add");
        // Setting the value through the hub notifies the watchers.
        await _server.SetAsync("L:S_OH_EXT_LT_BEACON", 0);

        // Selecting the row in the second table puts its live value in the Value field, which then
        // follows later changes.
        Press(page, () => Row(page, "L:S_OH_EXT_LT_BEACON", 1));
        page.WaitForAssertion(() => Assert.Equal("0", Field(page, "Value").GetAttribute("value")));
        await _server.SetAsync("L:S_OH_EXT_LT_BEACON", 1);
        page.WaitForAssertion(() => Assert.Equal("1", Field(page, "Value").GetAttribute("value")));

        // Every watched variable needs a value for a snapshot: the script L-vars and the phase variables.
        foreach (var name in new[] { "L:S_OH_ELEC_BAT1", "L:S_OH_EXT_LT_NOSE", "ELECTRICAL MASTER BATTERY", "BRAKE PARKING POSITION", "LIGHT BEACON", "LIGHT TAXI", "FLAPS HANDLE INDEX", "LIGHT LANDING", "PLANE ALTITUDE" })
            await _server.SetAsync(name, 0);
        // Takes the snapshot that Compare is measured against.
        Press(page, "1 Reference");
        page.WaitForAssertion(() => Assert.Contains("Reference taken", page.Markup));
        await _server.SetAsync("LIGHT TAXI", 1);
        Press(page, "2 Compare");
        page.WaitForAssertion(() => Assert.Contains("1 variables changed", page.Markup));
        // The fourth card lists the changed variables.
        Assert.Contains("LIGHT TAXI", page.FindAll(".tools2-card")[3].QuerySelector("table")!.TextContent);
    }

    [Fact]
    public void Tools2ReadsInputEventValuesAgainstABaseline()
    {
        var page = Show<Tools2>();
        // These values are written straight into the server's state, without the hub.
        _server.Sim.Values["OVHD_EXTLT_BEACON_SWITCH"] = 0;
        _server.Sim.Values["OVHD_EXTLT_STROBE_SWITCH"] = 0;

        Press(page, "Enumerate Events");
        page.WaitForAssertion(() => Assert.Contains("4 events loaded", page.Markup));
        Press(page, "Read values");
        // Of the four events loaded, two reply in this sample.
        page.WaitForAssertion(() => Assert.Contains("2 read, 2 without reply", page.Markup));
        Press(page, "Set baseline");
        // Only the beacon changes after the baseline, which gives "1 changed".
        _server.Sim.Values["OVHD_EXTLT_BEACON_SWITCH"] = 1;
        Press(page, "Read values");
        page.WaitForAssertion(() => Assert.Contains("1 changed since baseline", page.Markup));

        // Ticking the last checkbox limits the event table to events that changed, which leaves
        // just the beacon.
        Type(page, () => page.FindAll(".mud-checkbox input").Last(), true, "onchange");
        var events = page.FindAll("table").Last().QuerySelectorAll("tbody tr");
        Assert.Equal("OVHD_EXTLT_BEACON_SWITCH", Assert.Single(events).QuerySelector("td")!.TextContent);
    }

    [Fact]
    public async Task DynamicVariablesArriveInsideAFlightUpdate()
    {
        // A separate hub connection with case-insensitive JSON, so FlightUpdate properties bind
        // whatever their casing.
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(_server.Address, "flightHub"))
            .AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNameCaseInsensitive = true).Build();
        // The unbounded channel keeps updates in arrival order, so TryWrite never drops one.
        var updates = System.Threading.Channels.Channel.CreateUnbounded<FlightUpdate>();
        hub.On<FlightUpdate>("ReceiveFlightUpdate", u => updates.Writer.TryWrite(u));
        await hub.StartAsync();

        await hub.InvokeAsync("SetDynamicVariables", new List<DynamicVarDefinition> { new() { Variable = "GEAR HANDLE POSITION", Unit = "bool", Abbreviation = "GEAR" } }, "MSFS");
        // The first update after the definitions arrive carries no dynamic values yet. Each read
        // fails after ten seconds.
        Assert.Empty((await updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).DynamicVariables);
        await _server.SetAsync("GEAR HANDLE POSITION", 1);
        // The next update carries the value under its abbreviation, GEAR, not under the variable
        // name.
        Assert.Equal(1, (await updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).DynamicVariables["GEAR"]);
    }
}
