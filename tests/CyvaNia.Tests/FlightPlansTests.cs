// The Flight Plans tab as the Workspace opens it (over the shared map), against the server stand-in.
using System.Reflection;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

public class FlightPlansTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    public FlightPlansTests(WebApplicationFactory<Program> factory) => Register(this, factory.CreateClient());

    // The services the page and the Workspace's map hand it, and the JS answers it waits for on opening.
    internal static void Register(BunitContext test, HttpClient http)
    {
        test.JSInterop.Mode = JSRuntimeMode.Loose;
        test.Services.AddMudServices();
        test.Services.AddSingleton(http);
        foreach (var t in new[] { typeof(Utils), typeof(MapState), typeof(AirportState), typeof(FlightPlanState), typeof(PlaceMarkState),
                     typeof(FlightPathViewState), typeof(SetupState), typeof(Fr24TrackState) })
            test.Services.AddSingleton(t);
        test.Services.AddSingleton<IFeatureGate, FeatureGate>();
        test.Services.AddScoped<LicenseService>();
        test.Services.AddScoped<DemoRecorderService>();
        test.Services.AddScoped<ChartGeorefClientService>();

        // The page reads the window size on opening into its own (private) record.
        var size = typeof(FlightPlans).GetNestedType("ScreenSize", BindingFlags.NonPublic)!;
        var handler = typeof(BunitJSInteropSetupExtensions).GetMethods().Single(m => m.Name == "Setup"
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(BunitJSInterop), typeof(string), typeof(object[]) }))
            .MakeGenericMethod(size).Invoke(null, new object[] { test.JSInterop, "blazorSizing.getWindowSize", Array.Empty<object>() })!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, new[] { Activator.CreateInstance(size, 1600d, 900d) });
        test.JSInterop.Setup<bool>("eval", "typeof window.registerFlightPlansComponent === 'function'").SetResult(true);
        test.JSInterop.Setup<bool>("fitMapToBounds", _ => true).SetResult(true);
    }

    // Finds and clicks in one dispatch: the page re-renders as its loads come back.
    private static Task Click(IRenderedComponent<FlightPlans> page, string text) =>
        page.InvokeAsync(() => page.FindAll("button").First(b => b.TextContent.Trim() == text).Click());

    // MudBlazor's popover service is disposed only asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public async Task TheTabOpensOverTheMapWithItsPanelsAndRegistersForTheMapsCallBacks()
    {
        Render<MudBlazor.MudPopoverProvider>();
        var page = Render<FlightPlans>(p => p.Add(f => f.UseExternalMap, true));

        await page.WaitForAssertionAsync(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "registerFlightPlansComponent"));
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "initializeMapWhenReady");   // the Workspace's map
        // IFR by default: the bottom drawer lists the IFR routes of the pair.
        await page.WaitForAssertionAsync(() => Assert.Contains("IFR routes", page.Markup));

        await Click(page, "Plan");
        await Click(page, "Route");
        Assert.Contains("Departure", page.Markup);
        Assert.Contains("Approach transition", page.Markup);
        Assert.Contains(page.FindAll("button"), b => b.TextContent.Trim() == "Make plan");
    }

    [Fact]
    public async Task TheDepartureAndArrivalChosenInSetupFillInAndAreMarkedOnTheMap()
    {
        Render<MudBlazor.MudPopoverProvider>();
        var page = Render<FlightPlans>(p => p.Add(f => f.UseExternalMap, true));
        await page.WaitForAssertionAsync(() => Assert.Contains(JSInterop.Invocations, i => i.Identifier == "registerFlightPlansComponent"));

        // What Setup hands on when both airports and their runways are chosen.
        await page.InvokeAsync(() => Services.GetRequiredService<FlightPlanState>().SetFlightPlan("LPPT", "02", "LPFR", "10"));
        await Click(page, "Plan");

        await page.WaitForAssertionAsync(() => Assert.Equal(new[] { "LPPT", "LPFR" },
            page.FindAll("input").Select(i => i.GetAttribute("value")).Where(v => v is "LPPT" or "LPFR")));
        Assert.Contains("IFR routes LPPT-LPFR", page.Markup);
        // Marked where the stand-in's airports put them, and the map fitted to both.
        await page.WaitForAssertionAsync(() => Assert.Equal(new[] { "LPFR", "LPPT" }, JSInterop.Invocations
            .Where(i => i.Identifier == "drawAirportMarker").Select(i => (string)i.Arguments[2]!).Order()));
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "fitMapToBounds");
    }
}
