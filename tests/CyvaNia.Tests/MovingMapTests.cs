// The Moving Map tab as the program joins it, against the server stand-in served by Kestrel, so that
// the page's own hub connection reaches it.
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using CyvaNiaServer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Its Live fixture is a real Kestrel host shared by the class; the page's hub connection and the
/// tests' clients all reach it by address.
/// </summary>
public class MovingMapTests : BunitContext, IClassFixture<MovingMapTests.Live>, IAsyncLifetime
{
    public class Live : WebApplicationFactory<Program>
    {
        public Live()
        {
            // Port 0 lets the system pick a free port; the address can only be read after
            // StartServer has bound it.
            UseKestrel(0);
            StartServer();
            Address = new Uri(Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/");
        }

        public Uri Address { get; }

        public async Task<HubConnection> HubAsync()
        {
            // A plain network connection with no handler override or transport choice, opened as a
            // separate client beside the page.
            var hub = new HubConnectionBuilder().WithUrl(new Uri(Address, "flightHub")).Build();
            await hub.StartAsync();
            return hub;
        }
    }

    /// <summary>
    /// Its base URI is the server address, so the page's relative URLs resolve there;
    /// NavigateToCore does nothing, so a navigation neither moves nor throws.
    /// </summary>
    private sealed class At : NavigationManager
    {
        public At(Uri baseUri) => Initialize(baseUri.ToString(), baseUri.ToString());
        protected override void NavigateToCore(string uri, NavigationOptions options) { }
    }

    /// <summary>Plays the events server for api/Events/traffic, which is not in this stand-in.</summary>
    private sealed class Traffic(string json) : HttpMessageHandler
    {
        /// <summary>
        /// Every request, whatever its URL, gets the same JSON answer with status 200.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    private readonly Live _server;
    private readonly HttpClient _http;

    public MovingMapTests(Live server)
    {
        _server = server;
        // A real HttpClient on the Kestrel address, shared by the pages and the tests.
        _http = new HttpClient { BaseAddress = server.Address };
        JSInterop.Mode = JSRuntimeMode.Loose;
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Services.AddMudServices();
        // ActivatorUtilities builds the SnackbarService from the container, and the QuietSnackbar
        // wrapping it is what pages and tests resolve as ISnackbar, ShownSnackbars included.
        Services.AddScoped<ISnackbar>(sp => new QuietSnackbar(ActivatorUtilities.CreateInstance<SnackbarService>(sp)));
        Services.AddLogging();
        Services.AddSingleton(_http);
        Services.AddSingleton<NavigationManager>(new At(server.Address));
        // Each state and service is registered scoped under its own type, so a test that resolves
        // one gets the instance the page uses.
        foreach (var t in new[] { typeof(SignalRFlightService), typeof(MapState), typeof(FlightPlanState), typeof(SetupState), typeof(PlaceMarkState),
                     typeof(ApproachCalcState), typeof(Fr24TrackState), typeof(DemoRecorderService), typeof(Automation) })
            Services.AddScoped(t);
        // EventTrafficState gets its own client whose handler always returns the one pilot TAP123;
        // the base address only lets relative request URLs form.
        Services.AddScoped(_ => new EventTrafficState(new HttpClient(new Traffic(
            """[{"callsign":"TAP123","departure":"LPPT","arrival":"LPPR","latitude":39.5,"longitude":-8.9}]""")) { BaseAddress = server.Address }));
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    async Task IAsyncLifetime.DisposeAsync() => await DisposeAsync();

    /// <summary>
    /// Tests prepare state through it before Show and read the results after.
    /// </summary>
    private T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    private IRenderedComponent<MudDialogProvider>? _dialogs;

    /// <summary>
    /// Popover and dialog providers are rendered before the page so its popovers and dialogs have a
    /// host; _dialogs holds the provider of the latest Show.
    /// </summary>
    private IRenderedComponent<MovingMap> Show()
    {
        Render<MudPopoverProvider>();
        _dialogs = Render<MudDialogProvider>();
        return Render<MovingMap>();
    }

    /// <summary>Finds and clicks on the renderer's thread; the click's handler may still be running (a dialog open).</summary>
    private static Task Click<T>(IRenderedComponent<T> cut, string text) where T : IComponent
    {
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == text));
        // Last takes the last match in render order when several buttons share a label; the
        // trimmed text must match exactly.
        return cut.InvokeAsync(() => cut.FindAll("button").Last(b => b.TextContent.Trim() == text).ClickAsync(new()));
    }

    private async Task<IRenderedComponent<MovingMap>> ConnectedAsync()
    {
        var cut = Show();
        await Click(cut, "Connect");
        cut.WaitForAssertion(() => Assert.Contains("Simulator connected", cut.Find("#sim-status").TextContent));
        return cut;
    }

    /// <summary>
    /// SimulatorVariableMappings turns a generic name into the simulator's variable name, which the
    /// hub call expects; the taxi test passes raw names instead.
    /// </summary>
    private static string Mark(string name) => SimulatorVariableMappings.Get(name).Msfs.Name;

    [Fact]
    public async Task AfterConnectTheAircraftMovesOnTheMapAsTheSimulatorStateChanges()
    {
        var cut = await ConnectedAsync();
        await using var sim = await _server.HubAsync();
        foreach (var (name, value) in new[] { ("HEADING", 90.0), ("ALTITUDE", 2500.0), ("LATITUDE", 38.9), ("LONGITUDE", -9.3) })
            await sim.InvokeAsync("SetSimulationParameter", Mark(name), value);
        // The marker call carries latitude, longitude, heading and altitude in that order: 38.9,
        // -9.3, 90.0, 2500.0.
        cut.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["updateAircraftMarker"],
            i => i.Arguments.SequenceEqual(new object[] { 38.9, -9.3, 90.0, 2500.0 })));

        await sim.InvokeAsync("SetSimulationParameter", Mark("LATITUDE"), 39.0);
        // Latitude and longitude use four decimals and heading three digits: 39.0 becomes
        // "39.0000" and 90 becomes "090".
        cut.WaitForAssertion(() => Assert.StartsWith("39.0000, -9.3000 · HDG 090 · ALT 2500 ft", cut.Find("#aircraft-readout").TextContent.Trim()));
    }

    [Fact]
    public void TheWeatherCardShowsTheDepartureAndArrivalMetars()
    {
        // The plan is set before render so the weather card asks for both airports; "MVFR" is the
        // flight category shown with them.
        Get<FlightPlanState>().SetFlightPlan("LPPT", "", "EGLL", "");
        var cut = Show();
        cut.WaitForAssertion(() => Assert.Contains("EGLL 131750Z 25015KT", cut.Markup));
        Assert.Contains("LPPT 131800Z 01012KT", cut.Markup);
        Assert.Contains("MVFR", cut.Markup);
    }

    [Fact]
    public async Task AFirstOfficerCalloutIsSpokenIntoTheSpeechHistory()
    {
        var cut = Show();
        // The page's own hub connection must be up before the server broadcasts, or the callout
        // reaches no one.
        cut.WaitForAssertion(() => Assert.True(Get<SignalRFlightService>().IsConnected));
        // Sent from the server's hub context to every client, as the server itself would send it.
        await _server.Services.GetRequiredService<IHubContext<FlightHub>>().Clients.All.SendAsync("FirstOfficerCallout", "V one");
        // Speaking renders nothing: the call is polled for.
        bool Spoken() => JSInterop.Invocations.Any(i => i.Identifier == "speakFirstOfficer"
            && (string)i.Arguments[0]! == "V one" && (string)i.Arguments[1]! == "first officer callout");
        // Up to 100 polls 100 ms apart, about ten seconds, each reading the invocations on the
        // renderer thread; the final assert fails if the call never came.
        for (int n = 0; n < 100 && !await cut.InvokeAsync(Spoken); n++) await Task.Delay(100);
        Assert.True(await cut.InvokeAsync(Spoken));

    }

    [Fact]
    public void EventsChartsAndTrafficReachTheMap()
    {
        var map = Get<MapState>();
        map.ChartsToPrepareByEvent["Lisbon Fly-in"] = [new("LPPR", "IAP", "ILS Z RWY 17")];
        // Event, charts and top drawer are set before Show, so the first render already shows the
        // charts and no wait is needed.
        map.SelectChartsEvent("Lisbon Fly-in");
        map.RequestTopDrawer();
        var cut = Show();
        Assert.Contains("LPPR IAP ILS Z RWY 17", cut.Find("#event-charts").TextContent);

        var traffic = Get<EventTrafficState>();
        // Both state changes run on the renderer thread, since each can re-render the page; the
        // wait below then catches the result.
        cut.InvokeAsync(() => { traffic.Select(new NetworkEvent { Title = "Lisbon Fly-in", Network = "IVAO", Airports = ["LPPT"] }); traffic.SetShowOnMap(true); });
        cut.WaitForAssertion(() =>
        {
            Assert.Contains("Lisbon Fly-in: 1 pilots", cut.Find("#event-traffic").TextContent);
            // The pilot list is passed whole as the first argument, and its single pilot is the
            // one served by Traffic.
            Assert.Contains(JSInterop.Invocations["drawEventTraffic"], i => i.Arguments[0] is List<EventTrafficPilot> { Count: 1 } p && p[0].Callsign == "TAP123");
        });
    }

    [Fact]
    public async Task ARunwayChosenAndConfirmedSetsTheApproachCalculation()
    {
        Get<FlightPlanState>().SetFlightPlan("LPPR", "", "LPPT", "");
        var cut = Show();
        cut.WaitForAssertion(() => Assert.True(Get<SignalRFlightService>().IsConnected));
        // Not awaited yet: the Runway handler waits on its dialogs, so its task ends only after
        // Yes, and it is awaited then.
        var running = Click(cut, "Runway");
        _dialogs!.WaitForAssertion(() => Assert.Contains("02, 20", _dialogs.Markup));
        // "rwy 20" is taken as runway 20, as the ArrivalRunway of "20" below shows.
        await _dialogs.InvokeAsync(() => _dialogs.Find(".mud-dialog input").InputAsync(new ChangeEventArgs { Value = "rwy 20" }));
        await Click(_dialogs, "Ok");
        _dialogs.WaitForAssertion(() => Assert.Contains("Calculate approach/descent guidance for LPPT 20?", _dialogs.Markup));
        await Click(_dialogs, "Yes");
        await running;

        var calc = Get<ApproachCalcState>();
        // The tuple checks four results at once: the plan's arrival runway, the target ident built
        // from airport plus runway, the target latitude 38.7971 and the active flag.
        Assert.Equal(("20", "LPPT 20", 38.7971, true), (Get<FlightPlanState>().ArrivalRunway, calc.TargetIdent, calc.TargetLat, calc.ApproachCalcsActive));
        cut.WaitForAssertion(() => Assert.Contains("LPPT 20", cut.Find("#approach-calc").TextContent));
    }

    [Fact]
    public async Task ARunwayIsRefusedVisiblyAndARefusedOneIsNotKeptInThePlan()
    {
        var cut = Show();
        cut.WaitForAssertion(() => Assert.True(Get<SignalRFlightService>().IsConnected));
        var shown = Get<ISnackbar>();
        // With no arrival airport the handler refuses with a snackbar and opens no dialog, so this
        // click can be awaited at once.
        await Click(cut, "Runway");
        cut.WaitForAssertion(() => Assert.Contains(shown.ShownSnackbars, s => s.Message == "Set the arrival airport first."));

        Get<FlightPlanState>().SetFlightPlan("LPPT", "", "EGLL", "");
        var running = Click(cut, "Runway");
        _dialogs!.WaitForAssertion(() => Assert.Contains("09L, 27R", _dialogs.Markup));
        await _dialogs.InvokeAsync(() => _dialogs.Find(".mud-dialog input").InputAsync(new ChangeEventArgs { Value = "33" }));
        await Click(_dialogs, "Ok");
        // After Ok on a runway missing from the airport data no confirmation follows, so the
        // handler has ended here.
        await running;
        Assert.Contains(shown.ShownSnackbars, s => s.Message == "EGLL has no runway 33 in the airport data.");
        // The refused runway leaves ArrivalRunway empty.
        Assert.Equal("", Get<FlightPlanState>().ArrivalRunway);
    }

    [Fact]
    public async Task TaxiingWithThrustAboveIdleGetsASpokenTaxiCall()
    {
        var cut = await ConnectedAsync();
        await using var sim = await _server.HubAsync();
        // Raw names are used here; N1 values of 35 and 33 are shown as their average, 34 %, beside
        // the 12 kt ground speed.
        foreach (var (name, value) in new[] { ("SIM ON GROUND", 1.0), ("TURB ENG N1:1", 35.0), ("TURB ENG N1:2", 33.0), ("GROUND VELOCITY", 12.0) })
            await sim.InvokeAsync("SetSimulationParameter", name, value);
        cut.WaitForAssertion(() => Assert.Contains(JSInterop.Invocations["speakFirstOfficer"],
            i => (string)i.Arguments[0]! == "Thrust idle" && ((string)i.Arguments[1]!).StartsWith("taxi: Taxi 12 kt · N1 34 %")));

        // Rolling idle goes up to N1 30 %, so back at 28 % it is plain taxiing again.
        foreach (var (name, value) in new[] { ("TURB ENG N1:1", 28.0), ("TURB ENG N1:2", 28.0) })
            await sim.InvokeAsync("SetSimulationParameter", name, value);
        cut.WaitForAssertion(() => Assert.Equal("Taxi 12 kt · N1 28 %", cut.Find("#taxi-advice").TextContent));
    }

    [Fact]
    public async Task AMapDoubleClickSetsTheTargetTracked()
    {
        var cut = Show();
        // Called directly instead of through the map's JS; its task ends once the Map Point dialog
        // is confirmed.
        var running = cut.Instance.MapDoubleClick(38.5, -9.0);
        _dialogs!.WaitForAssertion(() => Assert.Contains("Map Point", _dialogs.Markup));
        await Click(_dialogs, "Ok");
        await running;

        var calc = Get<ApproachCalcState>();
        Assert.Equal((true, "Target", 38.5, -9.0), (calc.IsTrackingTarget, calc.TargetIdent, calc.TargetLat, calc.TargetLon));
        // Drawn with an empty first argument and the label "TARGET" at the clicked point.
        Assert.Contains(JSInterop.Invocations["drawMovingMapPoint"], i => i.Arguments.SequenceEqual(new object[] { "", 38.5, -9.0, "TARGET" }));
    }

    [Fact]
    public async Task ADemoRecordedAroundTheMapsClicksIsExported()
    {
        var cut = Show();
        // The controls are a separate render sharing the scoped DemoRecorderService, so clicks on
        // both the page and the controls are recorded.
        var controls = Render<DemoRecorderControls>();
        await Click(controls, "Start Demo");
        await Click(cut, "Taxi mesh");
        await Click(controls, "Stop Demo");
        controls.WaitForAssertion(() => Assert.Contains("CSV", controls.Markup));

        string csv = await _http.GetStringAsync(Get<DemoRecorderService>().ExportCsvUrl);
        // After the header, columns 2 and 3 of each line are joined and unquoted: a line like
        // a,b,"MovingMap","Taxi mesh" gives "MovingMap,Taxi mesh".
        Assert.Equal(["DemoRecorder,StartDemo", "MovingMap,Taxi mesh", "DemoRecorder,StopDemo"],
            csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(l => string.Join(",", l.Split(',')[2..4]).Replace("\"", "")));
        Assert.Contains("MovingMap / Taxi mesh", await _http.GetStringAsync(Get<DemoRecorderService>().ExportTxtUrl));
    }

    [Fact]
    public async Task TheAutomationStartsGoesDirectAndStops()
    {
        var cut = Show();
        Get<PlaceMarkState>().SetPlaceMarks([new() { Latitude = 38.8, Longitude = -9.1, Altitude = 3000, SpeedKt = 250 },
            new() { Latitude = 39.0, Longitude = -9.0, Altitude = 4000 }, new() { Latitude = 38.0, Longitude = -9.0, Altitude = 5000 }]);
        // The server's own SimulatorState is switched off first, so Start is refused until
        // Connect.
        _server.Services.GetRequiredService<SimulatorState>().Connected = false;
        await Click(cut, "Start");
        cut.WaitForAssertion(() => Assert.Contains("The simulator is not connected.", cut.Find("#automation-status").TextContent));

        await Click(cut, "Connect");
        await Click(cut, "Start");
        cut.WaitForAssertion(() => Assert.Contains("flying to point 1 of 3", cut.Find("#automation-status").TextContent));
        // Value 2 is the zero-based index of the third point, so Direct to reports point 3 of 3.
        await cut.InvokeAsync(() => cut.FindComponent<MudSelect<int>>().Instance.ValueChanged.InvokeAsync(2));
        await Click(cut, "Direct to");
        cut.WaitForAssertion(() => Assert.Contains("direct to point 3 of 3", cut.Find("#automation-status").TextContent));
        // Turned south, to point 3.
        cut.WaitForAssertion(() => Assert.InRange((double)JSInterop.Invocations["updateAircraftMarker"][^1].Arguments[2]!, 160, 190));

        await Click(cut, "Stop");
        cut.WaitForAssertion(() => Assert.Contains("stopped", cut.Find("#automation-status").TextContent));
    }

    [Fact]
    public async Task TheTaxiMeshAnsweredByTheBridgeReachesThePage()
    {
        Get<FlightPlanState>().SetFlightPlan("LPFR", "", "LPPT", "");
        await using var bridge = await _server.HubAsync();
        var rows = new List<string> { "T,LPFR,A,37.0150,-7.9700", "T,LPFR,A,37.0160,-7.9650", "T,LPFR,B,37.0140,-7.9600" };
        // Registered before the page asks, the handler answers with the rows whose second column
        // is the requested code, all three of them for LPFR.
        bridge.On<string>("RequestAirportTaxiMesh", icao => bridge.InvokeAsync("ReceiveTaxiMeshFromBridge", icao, rows.Where(r => r.Split(',')[1] == icao).ToList()));
        var cut = Show();
        await Click(cut, "Taxi mesh");
        // LPFR is the departure airport, so the mesh asked for is the departure's.
        cut.WaitForAssertion(() => Assert.Equal("Taxi mesh LPFR: 3 rows", cut.Find("#taxi-mesh").TextContent));
    }
}
