// A stand-in for the CyvaNia server: serves the Blazor client, maps /flightHub and answers the
// api/ calls below. It calls no outside address. Start:
//   dotnet run --project stubs/CyvaNiaServer -- --urls http://127.0.0.1:5000
using CyvaNiaServer;

var builder = WebApplication.CreateBuilder(args);
// Serves the referenced client's files from the build output in any environment, not only
// Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddSignalR();
builder.Services.AddSingleton<SimulatorState>();
builder.Services.AddSingleton<NavData>();
builder.Services.AddSingleton<NavSample>();
builder.Services.AddSingleton<AircraftStore>().AddSingleton<ChecklistStore>();
builder.Services.AddSingleton<FlightControlsStore>();
builder.Services.AddSingleton<RulesStore>();
builder.Services.AddSingleton<HelpChatStore>();
builder.Services.AddSingleton<VariablesStore>();
builder.Services.AddSingleton<ChartStore>();
builder.Services.AddSingleton<EventsStore>();
builder.Services.AddSingleton<PanelStore>();

var app = builder.Build();

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();

app.MapHub<FlightHub>("/flightHub");

// The licence server can't be had here: every licence call is refused and no token is issued, so
// the client runs as Free. 403, not 401, which would make the client wait for a new token.
var licence = app.MapGroup("/api/license");
IResult Refuse() => Results.Json(new { ok = false, message = "No licence server is available; running as Free." }, statusCode: 403);
licence.MapGet("machine-id", Refuse);
foreach (string route in new[] { "free-token", "verify", "start-trial", "activate", "consume" })
    licence.MapPost(route, Refuse);

// A provider named in the query is echoed when the settings know it; otherwise the default one.
app.MapGet("/api/config/mapconfig", (string? provider, IConfiguration config) =>
{
    var map = config.GetSection("MapConfig");
    string[] known = map.GetSection("Providers").Get<string[]>() ?? [];
    string chosen = known.FirstOrDefault(p => p.Equals(provider, StringComparison.OrdinalIgnoreCase)) ?? map["Provider"] ?? "";
    return new { provider = chosen, key = map["Key"] ?? "", tileUrl = map["TileUrl"] ?? "" };
});

app.MapHelpChatApi();
app.MapChartsApi();

app.MapAircraftApi();
app.MapFlightControlsApi();
app.MapRulesApi();
app.MapVariablesApi();
app.MapSetupApi();
app.MapFlightPlansApi();
app.MapNavaidsApi();
app.MapRoutesApi();
app.MapOutsideServicesApi();
app.MapEventsApi();
app.MapDemoApi();
app.MapAutomationApi();
app.MapChecklistsApi();

// Unknown api/ routes get a 404 rather than index.html; every other deep link
// (/workspace?tab=setup, /ivao/callback…) gets the client's index.html.
app.MapFallback("/api/{**rest}", () => Results.NotFound());
app.MapFallbackToFile("index.html");

app.Run();

public partial class Program { }
