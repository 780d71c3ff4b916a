// The client's start as the program joins it: the Workspace screen, its tab bar and the licence
// check against the server stand-in.
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Layout;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Renders the Workspace page and MainLayout with bUnit, over client services registered in the
/// constructor and an HttpClient aimed at the in-process app from WebApplicationFactory. Each test
/// picks a tab by navigating the bUnit NavigationManager to a query-string address, then checks the
/// markup. It also checks the JS calls the component made, which loose interop mode records in
/// JSInterop.Invocations. Tab switches re-render asynchronously, so later checks wait through
/// WaitForAssertion or polling. The licence test skips rendering and drives LicenseService
/// directly, then reads the tier back from both it and IFeatureGate.
/// </summary>
public class ClientStartTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    // MudBlazor's popover services are disposed only asynchronously.
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    /// <summary>
    /// Hands xUnit's async teardown to BunitContext's own DisposeAsync, so the services it holds
    /// are released asynchronously.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    private readonly HttpClient _server;

    public ClientStartTests(WebApplicationFactory<Program> factory)
    {
        // The client's base address points at the in-memory server, so every service that resolves
        // HttpClient from the container talks to the app under test.
        _server = factory.CreateClient();
        // Loose mode answers unplanned JS calls with defaults instead of throwing, and still
        // records each call for the assertions below.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_server);
        Services.AddSingleton<MapState>();
        Services.AddSingleton<IFeatureGate, FeatureGate>();
        Services.AddScoped<LicenseService>();
        Services.AddSingleton<Utils>();
        Services.AddSingleton<SetupState>();
        Services.AddSingleton<AirportState>();
        Services.AddSingleton<FlightPlanState>();
        Services.AddScoped<SetupAirports>();
        Services.AddScoped<DemoRecorderService>();
    }

    /// <summary>
    /// Resolved on each use from the test container; navigating it raises the location change that
    /// the rendered Workspace and layout follow.
    /// </summary>
    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    [Fact]
    public void WorkspaceShowsTheTabTheAddressNamesAndFollowsASwitch()
    {
        // Navigating before rendering makes the page read its first tab from the address on its
        // first render.
        Navigation.NavigateTo("/workspace?tab=Introduction");
        // Gives MudBlazor popovers inside the page a host; rendered before the page.
        Render<MudBlazor.MudPopoverProvider>();
        var workspace = Render<Workspace>();
        Assert.Contains("Credits", workspace.Markup);
        Assert.Single(workspace.FindAll("#mapContainer"));

        // The tab name is matched whatever its case: "Introduction" above, lower case here.
        Navigation.NavigateTo("/workspace?tab=upgrade");
        workspace.WaitForAssertion(() => Assert.Contains("Current tier: Free", workspace.Markup));
        // The map target is switched to the tab name as given in the address.
        Assert.Contains(JSInterop.Invocations, i => i.Identifier == "setActiveMapTargetForTab" && (string?)i.Arguments[0] == "upgrade");

        // An unknown tab falls back to Setup.
        Navigation.NavigateTo("/workspace?tab=nowhere");
        // "setup-departure" only shows when the Setup tab is drawn, so its presence proves the
        // fallback.
        workspace.WaitForAssertion(() => Assert.Contains("setup-departure", workspace.Markup));
    }

    [Fact]
    public void WorkspaceAsksTheServerForTheMapKeyAndStartsTheMap()
    {
        Navigation.NavigateTo("/workspace?tab=introduction");
        var workspace = Render<Workspace>();

        // The call comes after the last render, which is when WaitForState looks: poll instead, on the
        // renderer's thread; a call recorded from another thread while looking only means look again.
        IReadOnlyList<object?> Init()
        {
            // Reads the recorded calls on the renderer's dispatcher and blocks for the result; no
            // call yet gives null, which becomes an empty list.
            try { return workspace.InvokeAsync(() => JSInterop.Invocations.Where(i => i.Identifier == "initializeMapWhenReady").Select(i => i.Arguments).FirstOrDefault()).GetAwaiter().GetResult() ?? []; }
            catch (InvalidOperationException) { return []; }
        }
        IReadOnlyList<object?> init = [];
        // Polls for up to ten seconds; the assignment inside the lambda keeps the last arguments
        // read so they can be checked after the wait.
        Assert.True(SpinWait.SpinUntil(() => (init = Init()).Count > 0, TimeSpan.FromSeconds(10)));
        Assert.Equal("local", init[0]);
        Assert.Equal("Osm", init[1]);
    }

    [Fact]
    public void TheTabBarListsTheWorkspaceTabsAndMarksTheActiveOne()
    {
        Navigation.NavigateTo("/workspace?tab=help");
        Render<MudBlazor.MudPopoverProvider>();
        var layout = Render<MainLayout>();

        var links = layout.FindAll("a.app-tab");
        Assert.Equal(MainLayout.Tabs.Length, links.Count);
        // Links are relative and carry the tab name in lower case.
        Assert.Equal("workspace?tab=introduction", links[0].GetAttribute("href"));
        Assert.Equal("Help", layout.Find("a.app-tab--active").TextContent);

        Navigation.NavigateTo("/workspace?tab=other-charts");
        // The "other-charts" address marks the tab labelled Charts, so one tab can cover more than
        // one address.
        layout.WaitForAssertion(() => Assert.Equal("Charts", layout.Find("a.app-tab--active").TextContent));
    }

    [Fact]
    public async Task ARefusedLicenceLeavesTheAppRunningAsFree()
    {
        var license = Services.GetRequiredService<LicenseService>();

        // Initialised first, as the app would on start, before activating.
        await license.InitializeAsync();
        // A refused key makes ActivateAsync return null rather than throw.
        Assert.Null(await license.ActivateAsync("ANY-KEY"));

        Assert.Equal(Tier.Free, license.CurrentTier);
        Assert.Equal(Tier.Free, Services.GetRequiredService<IFeatureGate>().CurrentTier);
        // No licence token may be stored in localStorage after a refusal.
        Assert.DoesNotContain(JSInterop.Invocations, i => i.Identifier == "localStorage.setItem"
            && (string?)i.Arguments[0] == "sfm.license.token");
    }
}
