using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CyvaNiaBlazorClient.Layout;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages;

#pragma warning disable 1591

/// <summary>
/// Hosts a fixed map layer under a content layer that shows one tab at a time; the active tab is
/// taken from the "tab" query value, so a refresh or a back navigation returns to the same tab.
/// </summary>
[Route("/workspace")]
public class Workspace : ComponentBase, IDisposable
{
    [Inject] private MudBlazor.ISnackbar Snackbar { get; set; } = default!;
    [Inject] private MapState MapState { get; set; }
    [Inject] NavigationManager Navigation { get; set; }
    [Inject] HttpClient Http { get; set; }
    [Inject] IJSRuntime JS { get; set; }

    private bool _mapReady = false;
    /// <summary>
    /// Index into _tabKeys; 1 ("setup") is the fallback whenever the address names no known tab.
    /// </summary>
    private int _activeTabIndex;

    // 5 Nov - The Moving Map is now built once with the page (hidden while another tab shows) and survives a switch, where
    // a fresh Moving Map believed - wrongly - that the simulator had fled. Built on the first visit to this tab only.
    private bool _movingMapSeen = false;

    // Tab ids in the same order as they appear in MainLayout's Tabs list - "moving-map" included: the Moving Map is now one
    // of the app's tabs.
    private readonly string[] _tabKeys = new string[]
    {
        "introduction",
        "setup",
        "flight-plans",
        "moving-map",
        "variables",
        "charts",
        "help",
        "chat",
        "checklists",
        "preventive-lights",
        "rules-engine",
        "flight-reports",
        "mobiflight",
        "upgrade",
        "tools",
        "tools2",
        "events",
        "new-aircraft",
        "new-aircraft-2"
    };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, "Workspace");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        __builder.AddMarkupContent(4, "<div class=\"workspace-map\"><div id=\"mapContainer\" class=\"workspace-map__canvas\"></div></div>\r\n\r\n");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "workspace-content");
        // The Moving Map stays in the tree once it has been visited and is only hidden with
        // display:none, so a switch to another tab keeps its state instead of building a fresh
        // instance.
        if (this._movingMapSeen)
        {
            __builder.OpenElement(7, "div");
            // ElementAtOrDefault returns null for an index outside _tabKeys, so a bad index hides
            // the Moving Map instead of throwing.
            __builder.AddAttribute(8, "style", _tabKeys.ElementAtOrDefault(_activeTabIndex) == "moving-map" ? "" : "display:none");
            __builder.OpenComponent<CyvaNiaBlazorClient.Pages.MovingMap>(9);
            __builder.AddComponentParameter(10, "UseExternalMap", (object)(true));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        // Tabs that MainLayout reports as hidden render Setup, so a typed address cannot open
        // them.
        switch (MainLayout.IsHiddenTab(_tabKeys.ElementAtOrDefault(_activeTabIndex)) ? "setup" : _tabKeys.ElementAtOrDefault(_activeTabIndex))
        {
            case "introduction":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Introduction>(11);
                __builder.CloseComponent();
                break;
            case "setup":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Setup>(12);
                __builder.CloseComponent();
                break;
            case "flight-plans":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.FlightPlans>(13);
                __builder.AddComponentParameter(14, "UseExternalMap", (object)(true));
                __builder.CloseComponent();
                break;
            case "variables":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Variables>(15);
                __builder.CloseComponent();
                break;
            case "charts":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.ChartsTab>(16);
                __builder.CloseComponent();
                break;
            case "help":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Help>(17);
                __builder.CloseComponent();
                break;
            case "chat":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Chat>(18);
                __builder.CloseComponent();
                break;
            case "checklists":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Checklists>(19);
                __builder.CloseComponent();
                break;
            case "preventive-lights":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.PreventiveLights>(20);
                __builder.CloseComponent();
                break;
            case "rules-engine":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.RulesEngine>(21);
                __builder.CloseComponent();
                break;
            case "flight-reports":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.FlightReports>(22);
                __builder.CloseComponent();
                break;
            case "mobiflight":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.MobiFlight>(23);
                __builder.CloseComponent();
                break;
            case "upgrade":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Upgrade>(24);
                __builder.CloseComponent();
                break;
            case "tools":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Tools>(25);
                __builder.CloseComponent();
                break;
            case "tools2":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Tools2>(26);
                __builder.CloseComponent();
                break;
            case "events":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Events>(27);
                __builder.CloseComponent();
                break;
            case "new-aircraft":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.NewAircraft>(28);
                __builder.CloseComponent();
                break;
            case "new-aircraft-2":
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.NewAircraft2>(29);
                __builder.CloseComponent();
                break;
            // Renders nothing here: the Moving Map is drawn by the persistent block above, and a
            // second instance would duplicate it.
            case "moving-map":
                break;
            default:
                __builder.OpenComponent<CyvaNiaBlazorClient.Pages.Setup>(30);
                __builder.CloseComponent();
                break;
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n\r\n");
        // The map sits at z-index 1 under the content at 150, and its top offset of 38px leaves
        // room for the tab bar; the transparent content background lets the map show through.
        __builder.AddMarkupContent(32, "<style>\r\n    .workspace-map {\r\n        position: fixed;\r\n        top: 38px;\r\n        left: 0;\r\n        right: 0;\r\n        bottom: 0;\r\n        z-index: 1;\r\n        /* 11 Nov: no background here let the page's white show through every part of the map canvas not painted yet (tiles\r\n           still coming, a resize): the white strips over the Moving Map's lower part \"for months\" - Ctrl+Alt+click found only\r\n           the map canvas there, no element and no map layer. Dark, as the satellite map. */\r\n        background-color: #0f1418;\r\n    }\r\n\r\n    /* 11 Nov - the strips over the map: opening the altitude profile left a big unpainted band that a mouse move (the\r\n       chart redrawing on hover) cleared, all but a thin one; no element and no map layer there, and neither a full map\r\n       redraw nor removing the resize watcher helped - the browser's compositing, not the drawing. Chrome / Edge on Windows\r\n       may hand a WebGL canvas to the GPU as an overlay plane, with known stripes when something over it appears / goes.\r\n       An opacity just under 1 keeps the canvases out of that path (no visible change). */\r\n    .workspace-map .maplibregl-canvas,\r\n    #altitudeChart {\r\n        opacity: 0.999;\r\n    }\r\n\r\n    .workspace-map__canvas {\r\n        width: 100%;\r\n        height: 100%;\r\n        position: relative;\r\n    }\r\n\r\n    .workspace-content {\r\n        position: relative;\r\n        z-index: 150;\r\n        background: transparent;\r\n    }\r\n</style>");
    }

    protected override void OnInitialized()
    {
        // Reads the tab before the first render so the page never flashes the default tab before
        // the right one.
        _activeTabIndex = GetTabIndexFromUri(Navigation.Uri);
        if (_tabKeys.ElementAtOrDefault(_activeTabIndex) == "moving-map")
            _movingMapSeen = true;
        Console.WriteLine($"[Tabs] {DateTime.Now:HH:mm:ss.fff} workspace opens on {_tabKeys.ElementAtOrDefault(_activeTabIndex)}");
        // Unsubscribed in Dispose; leaving it would keep this page alive and re-render a disposed
        // component.
        Navigation.LocationChanged += OnLocationChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after every render until a key arrives, so an empty-key answer is fetched again on
        // the next render; _mapProblemShown keeps the notice to one.
        if (!_mapReady)
        {
            // Read the saved map provider from browser storage (15 Oct).
            string savedProvider = await JS.InvokeAsync<string>("localStorage.getItem", "mapProvider");
            // With no saved provider, the query is left off and the server picks the provider.
            string configUri = string.IsNullOrEmpty(savedProvider)
                ? "api/config/mapconfig"
                : $"api/config/mapconfig?provider={savedProvider}";

            // The server now chooses between the pre-configured Azure Maps and the free OpenStreetMap (shared quotas: when Azure
            // is busy, OSM commonly is free); we load the map with the key and the provider it returns.
            MapConfigResponse mapConfig = null;
            try { mapConfig = await Http.GetFromJsonAsync<MapConfigResponse>(configUri); } catch { }
            // A null response or a null Key both end up as empty, which takes the "no map key"
            // branch below.
            string azureMapsKey = mapConfig?.Key ?? string.Empty;
            string provider = mapConfig?.Provider ?? "Azure";
            if (!string.IsNullOrWhiteSpace(azureMapsKey))
            {
                // Set before the awaits below so a render that happens meanwhile does not start a
                // second initialization.
                _mapReady = true;
                MapState.MapProvider = provider;
                // Register the shared-map key / GPU problem receivers BEFORE the map initializes: the JS handlers need the
                // instance, and having them log into the global array before the map comes to life gives a complete log when
                // something goes wrong (the reason for this pass - reports of black strips over the map at times).
                if (_mapProblemRef == null)
                    _mapProblemRef = DotNetObjectReference.Create(this);
                // A failure here is swallowed so that map initialization still runs even when the
                // problem handler cannot be registered.
                try { await JS.InvokeVoidAsync("sfmRegisterMapProblemHandler", _mapProblemRef); } catch { }
                await JS.InvokeVoidAsync("initializeMapWhenReady", azureMapsKey, provider);
            }
            else if (!_mapProblemShown)
            {
                // The key service (or Azure Maps itself) did not answer: say so once, the rest of the app keeps working.
                _mapProblemShown = true;
                ShowMapKeyProblem("No map key is available, so the map cannot be shown.");
            }
        }
    }

    /// <summary>
    /// Per page instance: a new Workspace can show the key notice again.
    /// </summary>
    private bool _mapProblemShown = false;
    private DotNetObjectReference<Workspace> _mapProblemRef;
    /// <summary>
    /// Static, so the graphics warning appears at most once per app session, across page instances.
    /// </summary>
    private static bool _gpuProblemShown = false;

    // 5 Nov - The tab name now comes from the URL query (?tab=setup) instead of the history: a page refresh replaces the URL
    // ("/workspace?tab=setup"), so remembering the previous real entry with history.scrollRestoration wrongly returned to a
    // tab used that morning. The query always holds the currently active tab.
    private void OnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        // Only a change of index triggers work, so navigations that keep the same tab cause no
        // re-render or map retargeting.
        int newIndex = GetTabIndexFromUri(e.Location);
        if (newIndex != _activeTabIndex)
        {
            _activeTabIndex = newIndex;
            if (_tabKeys.ElementAtOrDefault(newIndex) == "moving-map")
                _movingMapSeen = true;
            Console.WriteLine($"[Tabs] {DateTime.Now:HH:mm:ss.fff} -> {_tabKeys.ElementAtOrDefault(newIndex)}");
            // 5 Nov - Map T2 (tabs are the map targets now): every map never shown defers its work until it is.
            JS.InvokeVoidAsync("setActiveMapTargetForTab", _tabKeys.ElementAtOrDefault(newIndex));
            // LocationChanged may not arrive on the renderer's context, so the re-render is
            // marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }
    }

    private void OnActiveTabChanged(int index)
    {
        // Out-of-range indexes are ignored so that _tabKeys[index] below cannot throw.
        if (index < 0 || index >= _tabKeys.Length)
            return;

        _activeTabIndex = index;

        // URL-based navigation rebuilds the page and doesn't fill the history list the way the tab component used to, so we
        // navigate explicitly. forceLoad = false: this stays a client-side navigation and does not reload the page.
        Navigation.NavigateTo("/workspace?tab=" + _tabKeys[index], forceLoad: false, replace: true);
    }

    private int GetTabIndexFromUri(string uri)
    {
        try
        {
            var tabValue = GetQueryValue(uri, "tab");
            if (!string.IsNullOrWhiteSpace(tabValue))
            {
                // Matching ignores case, so "?tab=Charts" opens charts.
                int index = Array.FindIndex(_tabKeys, t => string.Equals(t, tabValue, StringComparison.OrdinalIgnoreCase));
                if (index < 0 &&
                    (string.Equals(tabValue, "faa-charts", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tabValue, "other-charts", StringComparison.OrdinalIgnoreCase)))
                {
                    // 11 Nov - The charts source reaches the Charts tab as a query value, not an id in _tabKeys: Setup's charts
                    // buttons send ?tab=faa-charts (AFIS) and ?tab=other-charts (Charts+), and without pinning the source here
                    // Setup would reset the next visit to the FAA default.
                    ChartsTab.RequestSource(string.Equals(tabValue, "other-charts", StringComparison.OrdinalIgnoreCase) ? "other" : "faa");
                    // Both chart aliases open the charts tab, after the source has been passed to
                    // ChartsTab.
                    index = Array.FindIndex(_tabKeys, t => t == "charts");
                }
                if (index >= 0)
                    return index;
            }
        }
        catch
        {
            // Fall through to the default below.
        }
        // Also reached when the URI cannot be parsed, since the catch above falls through to here.
        return 1; // Setup
    }

    internal static string GetQueryValue(string uri, string key)
    {
        var query = new Uri(uri).Query;
        if (string.IsNullOrWhiteSpace(query))
            return null;

        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // With RemoveEmptyEntries, "tab=" gives a single piece, so an empty value counts as
            // absent. Splitting at most into 2 keeps any '=' inside the value.
            var pair = part.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length == 2 && pair[0].Equals(key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pair[1]);
        }

        return null;
    }

    /// <summary>Called from the map script when Azure Maps refused the key (429 = shared quota reached, other = problem). The
    /// notice is shown once; the rest of the app keeps working.</summary>
    [JSInvokable]
    public Task OnMapKeyProblem(int status)
    {
        if (_mapProblemShown)
            return Task.CompletedTask;
        _mapProblemShown = true;
        // 429 gets a quota-specific message; every other status gets the generic one.
        string why = status == 429
            ? "The shared map has reached its usage limit for now."
            : "The shared map is not available right now.";
        // Called from JavaScript outside the renderer's context, so the Snackbar call is
        // marshalled through InvokeAsync.
        return InvokeAsync(() => ShowMapKeyProblem(why));
    }

    private void ShowMapKeyProblem(string why)
    {
        Snackbar.Add(why + " Flight data, checklists and the preventive lights keep working; try again later.",
            MudBlazor.Severity.Warning, o =>
            {
                // The notice stays until the user dismisses it or presses Retry.
                o.RequireInteraction = true;
                o.Action = "Retry";
                o.ActionColor = MudBlazor.Color.Primary;
                // Retry forces a full reload of the same address, so the whole map setup runs
                // again from scratch.
                o.OnClick = _ => { Navigation.NavigateTo(Navigation.Uri, forceLoad: true); return Task.CompletedTask; };
            });
    }

    // 15 Nov - Map white / black strips; most likely the browser draws without the graphics card.
    [JSInvokable]
    public Task OnMapGpuProblem(string renderer)
    {
        if (_gpuProblemShown)
            return Task.CompletedTask;
        _gpuProblemShown = true;
        return InvokeAsync(() => Snackbar.Add(
            "Your browser draws the map without graphics acceleration: the map can be slow and show black or white strips. " +
            "Edge: Settings > System and performance > System > 'Use graphics acceleration when available' ON, then Restart. " +
            "Chrome: Settings > System > 'Use hardware acceleration when available'.",
            MudBlazor.Severity.Warning, o => o.RequireInteraction = true));
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
        // Releases the reference handed to the map script; the script must not call back after
        // this.
        _mapProblemRef?.Dispose();
    }

    record AzureMapsKeyResponse(string Key);

    // 17 Nov: Provider says which service the key belongs to ("Azure" / "Osm") so the map is initialized for it - usually Azure,
    // OpenStreetMap when the Azure quota is used. An empty Key means no map is available: the user is told so once.
    record MapConfigResponse(string Provider, string Key);
}
