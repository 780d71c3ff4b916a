// The Charts tab as the program joins it: FAACharts and OtherCharts against the server stand-in's
// chart sample, with the georeference and chart-access dialogs they open.
using System.Reflection;
using Bunit;
using Bunit.Rendering;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Each test gets its own instance of this class and so its own bUnit context, while the
/// WebApplicationFactory fixture is shared by all tests in the class. The components' HTTP calls go
/// through the single HttpClient registered below, which reaches the in-process server.
/// </summary>
public class ChartsTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    /// <summary>
    /// Registered as a singleton, so FAAChartService, ChartGeorefClientService and the pages all
    /// send their requests through _late.
    /// </summary>
    private readonly HttpClient _server;
    private readonly LateReplies _late = new();

    public ChartsTests(WebApplicationFactory<Program> factory)
    {
        // CreateDefaultClient puts _late in front of the in-memory server handler, so every
        // request the pages make passes through LateReplies.
        _server = factory.CreateDefaultClient(_late);
        // In Loose mode, JS calls that have no setup return default values instead of failing the
        // render. The georeference test sets up the one reply it needs explicitly.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Replies come over HTTP, so each WaitFor call allows up to ten seconds before it fails.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        Services.AddMudServices();
        Services.AddLogging();
        Services.AddSingleton(_server);
        Services.AddScoped<FAAChartService>();
        Services.AddScoped<ChartGeorefClientService>();
    }

    // Holds a country's chart-access reply until the test lets it go.
    private sealed class LateReplies : DelegatingHandler
    {
        /// <summary>
        /// While this is null, nothing is held. While it is set, only requests whose path ends with
        /// chart-access/Brazil wait until the test completes it.
        /// </summary>
        public TaskCompletionSource? Gate;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // The gate is checked once, when a request starts. A request that began before Gate
            // was set is not held.
            if (Gate != null && request.RequestUri!.AbsolutePath.EndsWith("chart-access/Brazil")) await Gate.Task;
            return await base.SendAsync(request, token);
        }
    }

    // MudBlazor's popover service is disposed only asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// xUnit awaits this after each test, so the context and its services are disposed through the
    /// asynchronous path.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    // The page with the popover and dialog providers, as App.razor hosts it.
    private IRenderedComponent<ContainerFragment> RenderWithDialogs<T>() where T : IComponent => Render(b =>
    {
        // Sequence numbers 0 to 2 are render-tree positions. Because the providers render in the
        // same fragment as the page, dialog content appears in the same markup the tests search.
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        b.OpenComponent<T>(2);
        b.CloseComponent();
    });

    /// <summary>
    /// The first input on the page is taken as the airport field. The code is passed exactly as
    /// typed: the tests use both "kjfk" and "KJFK".
    /// </summary>
    private static void List<T>(IRenderedComponent<T> page, string icao) where T : IComponent
    {
        page.Find("input").Input(icao);
        Click(page, "List charts");
    }

    /// <summary>
    /// Single throws on zero or on several matches. So a row text that fits two charts, or a button
    /// text that fits two buttons in one row, fails the test.
    /// </summary>
    private static void ClickIn<T>(IRenderedComponent<T> page, string row, string button) where T : IComponent =>
        page.WaitForElements(".faa-chart").Single(r => r.TextContent.Contains(row))
            .QuerySelectorAll("button").Single(b => b.TextContent.Contains(button)).Click();

    /// <summary>
    /// Retries until exactly one button's trimmed text equals the given text. The click happens
    /// once, after the retry loop, so a retry never clicks twice.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string text) where T : IComponent
    {
        AngleSharp.Dom.IElement? button = null;
        // The assignment keeps the element found on the passing attempt. If no attempt passes,
        // WaitForAssertion throws, so button is never null when it is clicked.
        page.WaitForAssertion(() => button = Assert.Single(page.FindAll("button"), b => b.TextContent.Trim() == text));
        button!.Click();
    }

    /// <summary>
    /// RequestSource is static, so the chosen source outlives a component. The test sets FAA before
    /// and after so that other tests start from FAA whatever order they run in; the reset at the
    /// end is skipped if an assertion fails.
    /// </summary>
    [Fact]
    public void TheSourceSwitchIsRememberedForTheNextVisit()
    {
        ChartsTab.RequestSource(ChartsTab.SourceFaa);
        var tab = RenderWithDialogs<ChartsTab>();
        Assert.Contains("FAA Charts", tab.Markup);

        tab.FindAll("button").Single(b => b.TextContent == "Other countries").Click();
        tab.WaitForAssertion(() => Assert.Contains("Other Charts", tab.Markup));
        // A fresh ChartsTab, rendered without providers, must open on the other-countries view.
        // The choice is held beyond the first instance.
        Assert.Contains("Other Charts", Render<ChartsTab>().Markup);
        ChartsTab.RequestSource(ChartsTab.SourceFaa);
    }

    [Fact]
    public async Task FaaListsAnAirportsChartsAndOpensOneAsAnImage()
    {
        var page = RenderWithDialogs<FAACharts>();
        List(page, "kjfk");
        // The sample data has exactly two charts for KJFK.
        Assert.Equal(2, page.WaitForElements(".faa-chart").Count);

        ClickIn(page, "AIRPORT DIAGRAM", "Open");
        var img = page.WaitForElement("img");
        page.WaitForAssertion(() => Assert.Contains("Not georeferenced", page.Markup));
        // The img src is a relative URL on the same server, so the test's own client can fetch it
        // and check that it is a PNG.
        var file = await _server.GetAsync(img.GetAttribute("src"));
        Assert.Equal("image/png", file.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public void AnUnknownAirportHasNoFaaChartsAndItsOfficialSourceIsNamed()
    {
        var page = RenderWithDialogs<FAACharts>();
        List(page, "EGLL");
        page.WaitForAssertion(() => Assert.Contains("No FAA charts for EGLL", page.Markup));
        // The banner for a non-FAA airport names that country's official chart source.
        Assert.Contains("NATS", page.Find(".chart-source-banner").TextContent);
    }

    [Fact]
    public void AGeoreferenceMarkedOnTheRunwayEndsIsSavedAndReadBack()
    {
        // The image is drawn at its own size (300 x 400), so a click's offset is its pixel.
        var size = typeof(ChartGeorefDialog).GetNestedType("ElementSize", BindingFlags.NonPublic)!;
        // ElementSize is non-public, so the generic Setup<T>(JSInterop, identifier, matcher)
        // overload cannot be called by name. It is found by its three parameters, closed over
        // ElementSize, and invoked with a matcher that accepts any arguments.
        var handler = typeof(BunitJSInteropSetupExtensions).GetMethods().Single(m => m.Name == "Setup"
                && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(string)
                && m.GetParameters()[2].ParameterType == typeof(InvocationMatcher))
            .MakeGenericMethod(size).Invoke(null, [JSInterop, "getElementRenderedSize", (InvocationMatcher)(_ => true)])!;
        // SetResult makes every getElementRenderedSize call return an ElementSize built from 300
        // and 400, the image's drawn size.
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [Activator.CreateInstance(size, 300d, 400d)]);

        var page = RenderWithDialogs<FAACharts>();
        List(page, "KJFK");
        ClickIn(page, "ILS OR LOC RWY 04L", "Georeference");
        // The runway threshold label appears only once the dialog has loaded the chart's runway
        // data, so the double-clicks below hit a ready image.
        page.WaitForAssertion(() => Assert.Contains("22R (THR)", page.Markup));
        // 04L is selected first, then 22R: each double-click marks the selected one.
        page.Find(".chart-georef-image img").DoubleClick(new MouseEventArgs { OffsetX = 163.2, OffsetY = 255.4 });
        // The second double-click lands on the runway end that is selected after the first one is
        // marked.
        page.Find(".chart-georef-image img").DoubleClick(new MouseEventArgs { OffsetX = 230.7, OffsetY = 143.0 });
        Click(page, "Apply");

        // The chart was drawn from 40.687 N 73.84 W (top left) to 40.586 N 73.74 W (bottom right).
        var saved = "";
        // The corners text is captured into saved on the passing attempt, so it can be compared
        // exactly after the chart is reopened.
        page.WaitForAssertion(() => Assert.StartsWith("Georeferenced: top left 40.687", saved = page.Find(".faa-chart-corners").TextContent.Trim()));
        Assert.Contains("bottom right 40.586", saved);
        // A second FAACharts is rendered without providers and the same chart is opened. Its
        // corners must equal saved, so the georeference is read back rather than kept only in the
        // first component.
        var again = Render<FAACharts>();
        List(again, "KJFK");
        ClickIn(again, "ILS OR LOC RWY 04L", "Open");
        again.WaitForAssertion(() => Assert.Equal(saved, again.Find(".faa-chart-corners").TextContent.Trim()));
    }

    [Fact]
    public async Task ACountrysPackageDownloadsAfterItsRulesAndIsIndexed()
    {
        var page = RenderWithDialogs<OtherCharts>();
        // Brazil's reply arrives after Portugal was chosen: Portugal's empty link stays.
        _late.Gate = new();
        // Not awaited: Brazil's selection handler starts, and its chart-access request blocks at
        // the gate.
        var brazil = page.InvokeAsync(() => page.FindComponent<MudSelect<string>>().Instance.ValueChanged.InvokeAsync("Brazil"));
        // Portugal's selection runs to completion while Brazil's reply is still held.
        await page.InvokeAsync(() => page.FindComponent<MudSelect<string>>().Instance.ValueChanged.InvokeAsync("Portugal"));
        // Releases Brazil's reply. Clearing Gate lets later Brazil requests through at once.
        _late.Gate.SetResult();
        _late.Gate = null;
        await brazil;
        // Empty means the late Brazil reply did not overwrite the link of the country now
        // selected.
        Assert.Equal("", page.FindComponent<MudTextField<string>>().Instance.Value);

        await page.InvokeAsync(() => page.FindComponent<MudSelect<string>>().Instance.ValueChanged.InvokeAsync("Brazil"));
        // This time Brazil's request is not held, so its package link from the sample fills the
        // field.
        page.WaitForAssertion(() => Assert.Equal("sample/BR.zip", page.FindComponent<MudTextField<string>>().Instance.Value));

        Click(page, "Download");
        // Download first shows a warning that the official site could not be checked. Continue
        // goes on with the download and indexing.
        page.WaitForAssertion(() => Assert.Contains("Could not verify the official site", page.Markup));
        Click(page, "Continue");
        page.WaitForAssertion(() => Assert.Contains("Done — 3 charts indexed", page.Markup));
    }

    [Fact]
    public async Task TheOfficialSiteChoiceShowsTheGuideInsteadOfDownloading()
    {
        var page = RenderWithDialogs<OtherCharts>();
        await page.InvokeAsync(() => page.FindComponent<MudSelect<string>>().Instance.ValueChanged.InvokeAsync("Portugal"));
        // Sets a link by invoking ValueChanged directly, as if the user had typed it.
        await page.InvokeAsync(() => page.FindComponent<MudTextField<string>>().Instance.ValueChanged.InvokeAsync("https://example.invalid/pt.zip"));

        Click(page, "Download");
        // Choosing the official site in the download prompt opens a guide instead of starting a
        // download.
        Click(page, "Open official site");
        page.WaitForAssertion(() => Assert.Contains("Official charts for Portugal", page.Markup));
        Assert.Contains("Open AD 2 (aerodromes)", page.Markup);
        Click(page, "Open official site in new tab");
        // openOfficialChartSite must be called exactly once, with the country's site address and
        // an airport code.
        page.WaitForAssertion(() => Assert.Equal(new object[] { "https://www.nav.pt/nav/aip-portugal", "LPPR" },
            Assert.Single(JSInterop.Invocations["openOfficialChartSite"]).Arguments));
        // The download status for PT is still idle, so choosing the guide started no download.
        Assert.Contains("\"idle\"", await _server.GetStringAsync("api/OtherCharts/download-status/PT"));
    }
}
