/*
 * Starts the Blazor WebAssembly client. It first reads assembly metadata to log a build time,
 * converted to Lisbon time when possible. It then registers the root components, an HttpClient
 * that sends every request through AuthHeaderHandler, and the app's state and service types.
 * Finally it builds the host, resolves the chart prefetcher, initializes licensing, and runs. A
 * separate GFG class holds a cross-product test that reports which side of a line a point lies on.
 */
using CyvaNia.Shared;
using CyvaNiaBlazorClient;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Services;
using CyvaNiaBlazorClient.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;

// ToDictionary throws if two AssemblyMetadata attributes share a key.
var metadata = typeof(Program).Assembly
    .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
    .OfType<AssemblyMetadataAttribute>()
    .ToDictionary(a => a.Key, a => a.Value);

metadata.TryGetValue("BuildTime", out var buildTime);
metadata.TryGetValue("BuildNote", out var buildNote);

string buildTimeDisplay = "(unknown)";
// A value that doesn't parse is shown raw. A missing value leaves "(unknown)".
if (DateTime.TryParse(buildTime, null, DateTimeStyles.RoundtripKind, out var parsedBuildTime))
{
    // SpecifyKind treats the parsed value as UTC before conversion, whatever kind RoundtripKind
    // gave it.
    try
    {
        var lisbonZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Lisbon");
        buildTimeDisplay = TimeZoneInfo
            .ConvertTimeFromUtc(DateTime.SpecifyKind(parsedBuildTime, DateTimeKind.Utc), lisbonZone)
            .ToString("HH:mm:ss");
    }
    catch (TimeZoneNotFoundException)
    {
        // This runs when the time zone lookup throws, for example without time zone data. It keeps
        // the unconverted time and labels it UTC.
        buildTimeDisplay = parsedBuildTime.ToString("HH:mm:ss") + " UTC";
    }
}
else if (!string.IsNullOrEmpty(buildTime))
{
    buildTimeDisplay = buildTime;
}

Console.WriteLine("[Build] CyvaNiaBlazorClient — built at " + buildTimeDisplay + " (Lisbon)");

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// A missing ApiBaseUrl setting falls back to the host's own base address.
string apiBaseUrl = builder.Configuration["ApiBaseUrl"] ?? builder.HostEnvironment.BaseAddress;

builder.Services.AddScoped(sp =>
{
    // Requests pass through AuthHeaderHandler first, then the inner HttpClientHandler. The scoped
    // registration gives each scope its own client and its own IJSRuntime.
    var client = new HttpClient(new AuthHeaderHandler(sp.GetRequiredService<IJSRuntime>())
    {
        InnerHandler = new HttpClientHandler()
    });
    client.BaseAddress = new Uri(apiBaseUrl);
    return client;
});

builder.Services.AddSingleton<AppState>();
builder.Services.AddSingleton<Utils>();
builder.Services.AddSingleton<MapState>();
builder.Services.AddSingleton<AirportState>();
builder.Services.AddSingleton<FlightPlanState>();
builder.Services.AddSingleton<MutedAlertsState>();
builder.Services.AddSingleton<PlaceMarkState>();
builder.Services.AddSingleton<FlightPathViewState>();
builder.Services.AddSingleton<SetupState>();
builder.Services.AddSingleton<AdvancedToolsState>();
builder.Services.AddSingleton<ApproachCalcState>();
builder.Services.AddSingleton<ChecklistState>();
builder.Services.AddSingleton<ChecklistHardwareInputState>();
builder.Services.AddSingleton<FlightRuleState>();
builder.Services.AddSingleton<FlightPhaseState>();
builder.Services.AddSingleton<IFeatureGate, FeatureGate>();
builder.Services.AddScoped<LicenseService>();
builder.Services.AddSingleton<ProChartState>();
builder.Services.AddSingleton<Fr24TrackState>();
builder.Services.AddSingleton<ScreenInfo>();
builder.Services.AddScoped<PritaZaState>();
builder.Services.AddScoped<DemoRecorderService>();

builder.Services.AddMudServices();

// This must run after AddMudServices, so the default ISnackbar registrations exist to remove. Then
// only the QuietSnackbar-wrapped service stays.
foreach (var descriptor in builder.Services.Where(x => x.ServiceType == typeof(ISnackbar)).ToList())
{
    builder.Services.Remove(descriptor);
}
builder.Services.AddScoped<ISnackbar>(sp => new QuietSnackbar(ActivatorUtilities.CreateInstance<SnackbarService>(sp)));

builder.Services.AddScoped<SignalRFlightService>();
builder.Services.AddScoped<PreventiveLightsState>();
builder.Services.AddScoped<CalculatedVariablesState>();
builder.Services.AddScoped<ChecklistProgressState>();
builder.Services.AddScoped<ChecklistCommandLight>();
builder.Services.AddScoped<AircraftDataState>();
builder.Services.AddScoped<SetupAirports>();
builder.Services.AddScoped<EventReportMaker>();
builder.Services.AddScoped<FAAChartService>();
builder.Services.AddScoped<ChartGeorefClientService>();
builder.Services.AddScoped<SpainChartsPrefetch>();
builder.Services.AddScoped<EventTrafficState>();
builder.Services.AddScoped<Automation>();

var host = builder.Build();

// The result is discarded. Resolving it only forces the instance to be constructed before the app
// runs.
host.Services.GetRequiredService<SpainChartsPrefetch>();
// This is awaited so license initialization finishes before RunAsync starts rendering.
await host.Services.GetRequiredService<LicenseService>().InitializeAsync();

await host.RunAsync();

class GFG {
    private static int RIGHT = 1, LEFT = -1, ZERO = 0;
    public class point {
        public int x;
        public int y;
    }

    /// <summary>
    /// Shifts B and P by A, so the caller's B and P objects are changed in place. It then returns
    /// the sign of the cross product of B and P as RIGHT, LEFT or ZERO.
    /// </summary>
    private static int directionOfPoint(point A, point B, point P)
    {       
        B.x -= A.x;
        B.y -= A.y;
        P.x -= A.x;
        P.y -= A.y;
      
        int cross_product = B.x * P.y - B.y * P.x;
      
        if (cross_product > 0)
            return RIGHT;
      
        if (cross_product < 0)
            return LEFT;
        return ZERO;
    }

    public static void Main(string[] args)
    {
        point d = new point();
        point a = new point();
        point b = new point();
      
        d.x = -30;
        d.y = 10;
      
        a.x = 29;
        a.y = -15;
      
        b.x = 15;
        b.y = 28;
      
        // Here B becomes (59,-25) and P becomes (45,18). The cross product is 59*18 - (-25*45) =
        // 2187, which is positive, so RIGHT (1) is returned.
        int direction = GFG.directionOfPoint(d, a, b);
      
        if (direction == 1)
            Console.WriteLine("Right Direction");

      
        else if (direction == -1)
            Console.WriteLine("Left Direction");
      
        else
            Console.WriteLine("Point is on the Line");
    }
}
