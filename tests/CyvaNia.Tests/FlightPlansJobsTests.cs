// The Flight Plans jobs against the server stand-in's sample (LPPT -> LPFR): procedures drawn, a
// route typed in the box made a plan, a saved PLN loaded back, a VFR plan by double-clicks, and the
// stand-in's IFR routes and offline route finding.
using System.Net.Http.Json;
using System.Reflection;
using brilaRen.Shared;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Exercises the Flight Plans page's planning jobs, and then the routing endpoints of the app
/// directly over HTTP. Rendering tests first call OpenAsync, which sets the departure and arrival
/// globals and renders the page with the external map. It waits for the page to register with JS,
/// hands on the flight plan and picks both runways, then opens the Route panel. Progress is judged
/// from recorded JS calls (named polylines, markers, badges) and from the shared PlaceMarkState and
/// FlightPathViewState singletons, which the page updates. The last two tests skip the page and
/// post route requests straight to the server, checking what is saved, expanded and found.
/// </summary>
public class FlightPlansJobsTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    private readonly HttpClient _http;

    public FlightPlansJobsTests(WebApplicationFactory<Program> factory)
    {
        _http = factory.CreateClient();
        // Reuses the shared registration, so these tests get the same services and the same JS
        // answers the page waits for on opening.
        FlightPlansTests.Register(this, _http);
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Set by OpenAsync; the VFR test answers the naming dialog through it.
    /// </summary>
    private IRenderedComponent<MudDialogProvider> _dialogs = null!;

    private PlaceMarkState Marks => Services.GetRequiredService<PlaceMarkState>();

    // The page with LPPT RW20 -> LPFR RW28 chosen as Setup hands them on, the route panel open.
    private async Task<IRenderedComponent<FlightPlans>> OpenAsync()
    {
        Render<MudPopoverProvider>();
        _dialogs = Render<MudDialogProvider>();
        // Static globals read by the page on rendering, each in "ident,lat,lon" form; set before
        // the page is rendered.
        MyGlobalsConn.airportorigin = "LPPT,38.7813,-9.1359";
        MyGlobalsConn.airportdestino = "LPFR,37.0144,-7.9659";
        // With the external map the page draws on the Workspace's map rather than starting its
        // own.
        var page = Render<FlightPlans>(p => p.Add(f => f.UseExternalMap, true));
        // The flight plan is only handed on once the page has registered with JS, so it is not
        // sent before the page listens.
        await page.WaitForAssertionAsync(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "registerFlightPlansComponent"));
        await page.InvokeAsync(() => Services.GetRequiredService<FlightPlanState>().SetFlightPlan("LPPT", "20", "LPFR", "28"));
        // Picked once the page has taken the airports in (both marked), as a user would.
        await page.WaitForAssertionAsync(() => Assert.Equal(2, JSInterop.Invocations.Count(i => i.Identifier == "drawAirportMarker")));
        await Click(page, "Plan");
        await Pick(page, "Dep runway", "20");
        // The arrival runway is picked only after the departure SID lines are drawn, so the
        // departure procedures have loaded first.
        await page.WaitForAssertionAsync(() => Assert.Contains(Lines(), n => n.StartsWith("LPPT_sid_")));
        await Pick(page, "Arr runway", "28");
        await Click(page, "Route");
        return page;
    }

    private static Task Click(IRenderedComponent<FlightPlans> page, string text) =>
        page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new()));

    /// <summary>
    /// Single throws if no select, or more than one, carries that label.
    /// </summary>
    private static Task Pick(IRenderedComponent<FlightPlans> page, string label, string value) =>
        page.InvokeAsync(() => page.FindComponents<MudSelect<string>>().Single(s => s.Instance.Label == label).Instance.ValueChanged.InvokeAsync(value));

    /// <summary>
    /// Names of every polyline drawn so far, repeats included, read from each call's first
    /// argument.
    /// </summary>
    private IEnumerable<string> Lines() => JSInterop.Invocations.Where(i => i.Identifier == "drawNamedPolyline").Select(i => (string)i.Arguments[0]!);

    private async Task MakePlanAsync(IRenderedComponent<FlightPlans> page, string text)
    {
        // Approach lines mean the arrival procedures are in, so fixes near the arrival can be
        // resolved before the route is typed.
        await page.WaitForAssertionAsync(() => Assert.Contains(Lines(), n => n.StartsWith("LPFR_iap_")));
        await page.InvokeAsync(() => page.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "Flight plan").Instance.ValueChanged.InvokeAsync(text));
        await Click(page, "Make plan");
    }

    [Fact]
    public async Task TheRunwaysSidStarAndApproachOfTheSampleAirportsAreDrawn()
    {
        var page = await OpenAsync();
        await page.WaitForAssertionAsync(() =>
        {
            Assert.Contains(Lines(), n => n.StartsWith("LPPT_sid_ESP1U_RW20"));
            Assert.Contains(Lines(), n => n.StartsWith("LPFR_star_ABAL1F_ABALO"));
            Assert.Contains(Lines(), n => n.StartsWith("LPFR_iap_I28_VFA"));
        });
        // The hold of the approach is marked at its fix.
        await page.WaitForAssertionAsync(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "drawWaypointBadge" && (string)i.Arguments[0]! == "HOLD FR280 (I28)"));
    }

    [Fact]
    public async Task ARouteTypedInTheBoxBecomesThePlanOnTheMap()
    {
        var page = await OpenAsync();
        await MakePlanAsync(page, "LPPT PT201 ESP NAKOS ABALO FAR LPFR");
        // Every token of the route, airway included, becomes a place mark in the order typed.
        await page.WaitForAssertionAsync(() => Assert.Equal(new[] { "LPPT", "PT201", "ESP", "NAKOS", "ABALO", "FAR", "LPFR" }, Marks.PlaceMarks.Select(m => m.Name)));
        // The finished route is drawn as one polyline under this name.
        Assert.Contains("ifr_route_plan", Lines());
    }

    [Fact]
    public async Task ARouteWithAnUnknownFixLeavesThePlanAsItWas()
    {
        var page = await OpenAsync();
        await MakePlanAsync(page, "LPPT ESP NOFIX FAR LPFR");
        // The message names the airports near which the unknown fix was searched, and no partial
        // plan is kept.
        await page.WaitForAssertionAsync(() => Assert.Contains(Services.GetRequiredService<ISnackbar>().ShownSnackbars, s => s.Message.StartsWith("Not found near LPFR or LPPT: NOFIX")));
        Assert.Empty(Marks.PlaceMarks);
    }

    [Fact]
    public async Task APlanSavedAsPlnLoadsBack()
    {
        var page = await OpenAsync();
        await MakePlanAsync(page, "LPPT ESP ABALO FAR LPFR");
        // Five marks show that the plan was made before saving.
        await page.WaitForAssertionAsync(() => Assert.Equal(5, Marks.PlaceMarks.Count));
        await Click(page, "Save PLN");
        // Polls the server until the saved file can be fetched, since the save completes after the
        // click returns.
        await page.WaitForAssertionAsync(async () => Assert.True((await _http.GetAsync("api/Utility/latest-pln")).IsSuccessStatusCode));

        await Click(page, "Clear");
        await page.WaitForAssertionAsync(() => Assert.Empty(Marks.PlaceMarks));
        await Click(page, "Newest PLN");
        // Distinct, as the loaded plan may repeat a name across marks.
        await page.WaitForAssertionAsync(() => Assert.Equal(new[] { "LPPT", "ESP", "ABALO", "FAR", "LPFR" }, Marks.PlaceMarks.Select(m => m.Name).Distinct()));
        // Written with the types the sample knows them by, so the departure comes back as the airport, not as a
        // second point with an altitude badge.
        await page.WaitForAssertionAsync(() => Assert.Equal(new[] { "ESP", "ABALO", "FAR" },
            Services.GetRequiredService<FlightPathViewState>().NormalBadges.Select(b => b.Label.Split(':')[0])));
    }

    [Fact]
    public async Task AVfrPlanBuiltByDoubleClicksShowsItsWaypoints()
    {
        var page = await OpenAsync();
        // Setup loads the airports of the chosen countries.
        await Services.GetRequiredService<AirportState>().LoadAsync(_http, Services.GetRequiredService<Utils>(), "Portugal", "LPPT", "LPFR", "Faro", false, 0);
        // Switches the IFR/VFR radio group to VFR by raising its ValueChanged.
        await page.InvokeAsync(() => page.FindComponents<MudRadioGroup<string>>().First(g => g.Instance.Value == "ifr").Instance.ValueChanged.InvokeAsync("vfr"));

        // Not awaited yet: the double-click handler waits for the naming dialog to be answered.
        var dbl = page.InvokeAsync(() => page.Instance.MyMapMouseDoubleClick(38.0, -8.6));
        await _dialogs.WaitForAssertionAsync(() => Assert.Contains("Name this point", _dialogs.Markup));
        await _dialogs.InvokeAsync(() => _dialogs.FindAll("button").First(b => b.TextContent.Trim().Equals("ok", StringComparison.OrdinalIgnoreCase)).ClickAsync(new()));
        await dbl;
        // Departure, the new waypoint and the arrival, drawn and labelled.
        await page.WaitForAssertionAsync(() => Assert.Equal(3, ((System.Collections.ICollection)JSInterop.Invocations.Last(i => i.Identifier == "drawFlightPath").Arguments[0]!).Count));
        Assert.Equal(new[] { "LPPT", "LPFR" }, JSInterop.Invocations.Where(i => i.Identifier == "drawWaypointLabel").Select(i => (string)i.Arguments[0]!).Where(n => n.StartsWith("LP")).Distinct());
        // Accepting the dialog unchanged keeps the default name of the first waypoint.
        Assert.Equal("WP01", Assert.Single(Marks.PlaceMarks, m => m.tipo == "wp").Name);
    }

    [Fact]
    public async Task IfrRoutesAreSavedListedAndDeletedPerAirportPair()
    {
        var save = new SaveRouteRequest { Dep = "LPPT", Arr = "LPFR", Source = "Route", Route = "ESP UN873 ABALO" };
        (await _http.PostAsJsonAsync("api/Routes/saved", save)).EnsureSuccessStatusCode();
        var listed = Assert.Single((await _http.GetFromJsonAsync<List<MyRoute>>("api/Routes/ifr?dep=LPPT&arr=LPFR"))!);
        Assert.Equal("ESP UN873 ABALO", listed.Route);

        var expanded = await (await _http.PostAsJsonAsync("api/Routes/expand", new ExpandRouteRequest { Dep = "LPPT", Arr = "LPFR", Route = listed.Route }))
            .Content.ReadFromJsonAsync<List<RouteWaypoint>>();
        // Expanding the saved route inserts the fix on the airway between its two named points.
        Assert.Equal(new[] { "ESP", "NAKOS", "ABALO" }, expanded!.Select(w => w.Ident));

        (await _http.DeleteAsync($"api/Routes/saved/{listed.Id}")).EnsureSuccessStatusCode();
        // After deleting by id the pair has no routes left.
        Assert.Empty((await _http.GetFromJsonAsync<List<MyRoute>>("api/Routes/ifr?dep=LPPT&arr=LPFR"))!);
    }

    [Fact]
    public async Task AnOfflineRouteFollowsTheAirwaysFromTheSidExitToTheStarEntry()
    {
        // The coordinates are close to the two sample airports; the route must start at the SID
        // exit and end at the STAR entry.
        var req = new RouteGenRequest { DepLat = 38.78, DepLon = -9.13, ArrLat = 37.01, ArrLon = -7.96, SidExitIdent = "ESP", StarEntryIdent = "VFA" };
        var route = await (await _http.PostAsJsonAsync("api/RouteGen/find", req)).Content.ReadFromJsonAsync<RouteGenResponse>();
        Assert.Equal("ok", route!.Status);
        Assert.Equal(new[] { "ESP", "NAKOS", "ABALO", "VFA" }, route.Waypoints.Select(w => w.Ident));
        // Each waypoint carries the airway flown to reach it, so the first one has none.
        Assert.Equal(new[] { "", "UN873", "UN873", "UZ218" }, route.Waypoints.Select(w => w.Airway));
    }
}
