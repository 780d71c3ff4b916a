// A stand-in for the CyvaNia server: the routes the Flight Plans tab calls when it opens, marks its
// departure and arrival airports and loads the procedures of their runways, answered by filtering
// the sample airports and the sample procedures (Data/procedures.json); and the newest PLN, which is
// the one the client saved last (kept in memory).
using System.Text.Json;
using CyvaNia.Shared;

namespace CyvaNiaServer;

public static class FlightPlansApi
{
    /// <summary>One fix of a procedure: Kind is SID, STAR or IAP; Runway the runway it serves ("" = all).</summary>
    private sealed class ProcedureRow : Transition
    {
        public string Kind { get; set; } = "";
        public string Runway { get; set; } = "";
    }

    private static List<ProcedureRow>? _procedures;

    private static List<ProcedureRow> Procedures(IConfiguration config, IWebHostEnvironment env) =>
        _procedures ??= JsonSerializer.Deserialize<List<ProcedureRow>>(
            File.ReadAllText(Path.Combine(env.ContentRootPath, config["DataFolder"] ?? "Data", "procedures.json")),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new();

    private static string Rw(string? r) => (r ?? "").Trim().ToUpperInvariant() is var s && s.StartsWith("RW") ? s[2..] : s;

    // The rows of one kind at the airport, for the runway ("ALL" or none = every runway).
    private static IEnumerable<ProcedureRow> Rows(HttpContext http, string kind, string icao, string? runway) =>
        Procedures(http.RequestServices.GetRequiredService<IConfiguration>(), http.RequestServices.GetRequiredService<IWebHostEnvironment>())
            .Where(p => p.Kind == kind && p.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase)
                && (Rw(runway) is "" or "ALL" || p.Runway == "" || Rw(p.Runway) == Rw(runway)))
            .OrderBy(p => p.Proc).ThenBy(p => p.MyTransition).ThenBy(p => p.SequenceNumber);

    private sealed record StarRequest(string DestIcao, string Runway);

    /// <summary>The plan the client saved last (SaveSimbriefFlightPlan), which "load the newest PLN" reads back.</summary>
    private sealed record PlnFile(string Filename, string Content, DateTime SavedAt);

    private static PlnFile? _latestPln;

    public static void MapFlightPlansApi(this WebApplication app)
    {
        app.MapGet("/api/PROC/GetSIDProcedures/{icao}/{runway}", (string icao, string runway, HttpContext http) =>
            Results.Ok(new { data = Rows(http, "SID", icao, runway).Cast<Transition>() }));

        app.MapPost("/api/PROC/GetSTARProcedures", (StarRequest req, HttpContext http) =>
            Results.Ok(Rows(http, "STAR", req.DestIcao ?? "", req.Runway).Cast<Transition>()));

        // The names of the approaches to a runway.
        app.MapGet("/api/Transition/approach/by-runway/{icao}/{runway}", (string icao, string runway, HttpContext http) =>
            Results.Ok(Rows(http, "IAP", icao, runway).Select(p => p.Proc).Distinct()));

        app.MapPost("/api/Utility/latest-pln", (PlnFile pln) =>
        {
            _latestPln = pln with { SavedAt = DateTime.UtcNow };
            return Results.Ok();
        });
        app.MapGet("/api/Utility/latest-pln", () => _latestPln is null ? Results.NotFound() : Results.Ok(_latestPln));
    }
}
