// The Setup tab against the server stand-in on a real port: Utils' airport and runway calls make
// their own HttpClient from NavigationManager.BaseUri.
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Drives the Workspace page's Setup tab through bUnit against a WebApplicationFactory host bound
/// to a real Kestrel port, then checks the shared state singletons rather than only the markup. The
/// constructor registers a NavigationManager whose base URI is that port's address, so code that
/// builds its own HttpClient from it reaches the same host as the injected client. ChooseAsync
/// fills departure and arrival in a fixed order, awaiting each pick so its cascading loads finish
/// before the next select is looked up. The last test calls AirportState.LoadAsync directly, with
/// no rendering.
/// </summary>
public class SetupTests : BunitContext, IClassFixture<SetupTests.Server>, IAsyncLifetime
{
    // MudBlazor's popover services are disposed only asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Turns the context's ValueTask into the Task that xUnit's IAsyncLifetime expects.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    public class Server : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, and StartServer has to run here, because the
        /// addresses feature read by Address is only filled once the server is listening.
        /// </summary>
        public Server() { UseKestrel(0); StartServer(); }
        /// <summary>
        /// The trailing slash makes relative paths such as "workspace" resolve under the host
        /// instead of replacing its last segment.
        /// </summary>
        public string Address => Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    private class Nav : NavigationManager
    {
        /// <summary>
        /// The page starts out as if it had been opened on the workspace route under the host.
        /// </summary>
        public Nav(string baseUri) => Initialize(baseUri, baseUri + "workspace");
        /// <summary>
        /// Only the current Uri is updated and no location-changed notification is raised, so
        /// navigation from a component never leaves the page under test.
        /// </summary>
        protected override void NavigateToCore(string uri, NavigationOptions options) => Uri = ToAbsoluteUri(uri).ToString();
    }

    private readonly HttpClient _http;

    public SetupTests(Server server)
    {
        // Points at the same running host as Nav, so the injected client and clients built from
        // the base URI share one server.
        _http = new HttpClient { BaseAddress = new Uri(server.Address) };
        // Loose mode answers the JS calls MudBlazor makes with default values instead of throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton<NavigationManager>(new Nav(server.Address));
        Services.AddSingleton(_http);
        Services.AddSingleton<MapState>();
        Services.AddSingleton<Utils>();
        Services.AddSingleton<SetupState>();
        Services.AddSingleton<AirportState>();
        Services.AddSingleton<FlightPlanState>();
        Services.AddScoped<SetupAirports>();
    }

    /// <summary>
    /// Read from the same singleton the page writes to, so assertions see the page's state
    /// directly.
    /// </summary>
    private SetupState State => Services.GetRequiredService<SetupState>();

    /// <summary>
    /// Selects are matched by their label, and side 0 or 1 is the departure or arrival control in
    /// render order; invoking ValueChanged on the renderer's thread acts like a user's choice.
    /// </summary>
    private Task Pick(IRenderedComponent<Workspace> page, string label, int side, string value) =>
        page.InvokeAsync(() => page.FindComponents<MudSelect<string>>().Where(s => s.Instance.Label == label)
            .ElementAt(side).Instance.ValueChanged.InvokeAsync(value));

    private async Task<IRenderedComponent<Workspace>> ChooseAsync()
    {
        Render<MudPopoverProvider>();
        var page = Render<Workspace>();
        // The departure selects appear only after the first render settles, and picking earlier
        // would find no control.
        page.WaitForState(() => page.FindAll(".setup-departure .mud-select").Count > 0);
        // Country comes before region and airport, because each choice fills the list the next
        // select offers.
        await Pick(page, "Country", 0, "Portugal");
        await Pick(page, "Region", 0, "Porto");
        await Pick(page, "Airport", 0, "LPPR");
        // Arrival gets no region pick here; the first test shows the region is filled in from the
        // chosen airport.
        await Pick(page, "Country", 1, "United States");
        await Pick(page, "Airport", 1, "KJFK");
        await Pick(page, "Runway", 1, "13R");
        return page;
    }

    [Fact]
    public async Task TheWorkspaceOpensOnSetupAndTheChosenAirportsAndRunwaysReachTheOtherTabs()
    {
        await ChooseAsync();

        Assert.Equal(new[] { "Faro", "Lisboa", "Porto" }, State.RegionsDep);
        // The departure runway is never picked, yet the plan below holds "17", the first entry in
        // this list.
        Assert.Equal(new[] { "17", "35" }, State.DepartureRunways);
        Assert.Equal(new[] { "04L", "22R", "13R", "31L" }, State.ArrivalRunways);
        var plan = Services.GetRequiredService<FlightPlanState>();
        Assert.Equal(("LPPR", "17", "KJFK", "13R"), (plan.DepartureIcao, plan.DepartureRunway, plan.ArrivalIcao, plan.ArrivalRunway));
        Assert.Equal("New York", State.SelectedRegionArr);
        Assert.Contains(Services.GetRequiredService<AirportState>().Airports, a => a._ident == "KBOS");
    }

    [Fact]
    public async Task AnUnknownIcaoTypedByHandLeavesThatSidesRunwaysAsTheyWere()
    {
        var page = await ChooseAsync();
        await page.InvokeAsync(() => page.FindComponents<MudTextField<string>>().Where(t => t.Instance.Label == "ICAO")
            .ElementAt(1).Instance.ValueChanged.InvokeAsync("zzzz"));

        Assert.Equal("ZZZZ", State.DestinationIcao);
        Assert.Equal(("13R", "United States"), (State.SelectedArrivalRunway, State.SelectedCountryArr));
        Assert.Contains(Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Message == "Airport 'ZZZZ' not found");
    }

    [Fact]
    public async Task TheAirportListsFollowTheRunwayFilterAndAnIcaoTypedForAnotherCountry()
    {
        Render<MudPopoverProvider>();
        var page = Render<Workspace>();
        page.WaitForState(() => page.FindAll(".setup-departure .mud-select").Count > 0);
        await Pick(page, "Country", 0, "Portugal");
        IEnumerable<string> Airports() => page.FindComponents<MudSelect<string>>().First(s => s.Instance.Label == "Airport")
            .FindComponents<MudSelectItem<string>>().Select(i => i.Instance.Value!);
        page.WaitForAssertion(() => Assert.Equal(new[] { "LPPT", "LPPR", "LPFR" }, Airports()));

        // The page's only integer field is the runway-length filter; at 3000 LPFR leaves the list.
        await page.InvokeAsync(() => page.FindComponent<MudNumericField<int>>().Instance.ValueChanged.InvokeAsync(3000));
        page.WaitForAssertion(() => Assert.Equal(new[] { "LPPT", "LPPR" }, Airports()));

        // Typing an ICAO from another country into the departure field moves country and region to
        // that airport, as the asserts below show.
        await page.InvokeAsync(() => page.FindComponents<MudTextField<string>>().Where(t => t.Instance.Label == "ICAO")
            .ElementAt(0).Instance.ValueChanged.InvokeAsync("EGLL"));
        Assert.Equal(("United Kingdom", "England"), (State.SelectedCountryDep, State.SelectedRegionDep));
        Assert.Equal(new[] { "England", "Scotland" }, State.RegionsDep);
        page.WaitForAssertion(() => Assert.Equal(new[] { "EGLL" }, Airports()));
    }

    [Fact]
    public async Task TheProceduresPanelOnSetupEndsALoadFromTheSimulatorInTheServersMessage()
    {
        Render<MudPopoverProvider>();
        var page = Render<Workspace>();
        // Waits until the outlined button is rendered and enabled before it is read.
        var load = page.WaitForElement("button:not([disabled]).mud-button-outlined");
        Assert.Contains("Load from simulator", load.TextContent);

        await load.ClickAsync(new());

        const string message = "Nothing loaded: no MSFS and no Little Navmap reader can be reached from this server.";
        var said = Assert.Single(Services.GetRequiredService<ISnackbar>().ShownSnackbars);
        Assert.Equal((Severity.Warning, message), (said.Severity, said.Message));
        Assert.Contains(message, page.Markup);
    }

    [Fact]
    public async Task TheRunwayLengthFilterKeepsOnlyTheRunwaysOnItsSide()
    {
        var airports = new AirportState();
        // Called without rendering; the expected result below holds LPFR's runways even though the
        // country passed is "United States".
        await airports.LoadAsync(_http, new Utils(), "United States", "", "LPFR", "none", true, 1000);

        Assert.Equal(new[] { "LPFR 10", "LPFR 28", "KBOS 15R", "KBOS 33L" }, airports.Airports.Select(a => $"{a._ident} {a._runwident}"));
    }
}
