// A stand-in for the CyvaNia server: the routes the Flight Plans tab calls when it opens, marks its
// departure and arrival airports and loads the procedures of their runways, answered by filtering
// the sample airports and the sample procedures (Data/procedures.json); and the newest PLN, which is
// the one the client saved last (kept in memory).
using System.Text.Json;
using CyvaNia.Shared;
using PlnFixDto = CyvaNiaBlazorClient.Pages.FlightPlans.PlnFixDto;

namespace CyvaNiaServer;

public static class FlightPlansApi
{
    /// <summary>One fix of a procedure: Kind is SID, STAR or IAP; Runway the runway it serves ("" = all).</summary>
    private sealed class ProcedureRow : Transition
    {
        public string Kind { get; set; } = "";
        public string Runway { get; set; } = "";
        /// <summary>A holding at this fix: its inbound magnetic course (0 = none) and turn side.</summary>
        public double HoldCourse { get; set; }
        public bool HoldRight { get; set; }
    }

    private static List<ProcedureRow>? _procedures;

    // Each row takes its position from the sample fixes/navaids, or the runway threshold for RWnn.
    private static List<ProcedureRow> Procedures(HttpContext http) => _procedures ??= Load(http.RequestServices.GetRequiredService<IConfiguration>(),
        http.RequestServices.GetRequiredService<IWebHostEnvironment>(), http.RequestServices.GetRequiredService<NavSample>(), http.RequestServices.GetRequiredService<NavData>());

    private static List<ProcedureRow> Load(IConfiguration config, IWebHostEnvironment env, NavSample nav, NavData airports) =>
        (JsonSerializer.Deserialize<List<ProcedureRow>>(
            File.ReadAllText(NavData.DataPath(env, config, "procedures.json")),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new())
            .Select(p =>
            {
                var rw = airports.Find(p.Icao)?.Runways.FirstOrDefault(r => "RW" + r.Identifier == p.Waypoint);
                (p.Latitude, p.Longitude) = rw != null ? (rw.StartLatitude, rw.StartLongitude)
                    : nav.Point(p.Waypoint, p.Icao) is { } f ? (f.Latitude, f.Longitude) : (0, 0);
                p.MyLocation = new Location(p.Latitude, p.Longitude, p.Altitude);
                return p;
            }).ToList();

    private static string Rw(string? r) => (r ?? "").Trim().ToUpperInvariant() is var s && s.StartsWith("RW") ? s[2..] : s;

    // The rows of one kind at the airport, for the runway ("ALL" or none = every runway).
    private static IEnumerable<ProcedureRow> Rows(HttpContext http, string kind, string icao, string? runway) =>
        Procedures(http)
            .Where(p => p.Kind == kind && p.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase)
                && (Rw(runway) is "" or "ALL" || p.Runway == "" || Rw(p.Runway) == Rw(runway)))
            .OrderBy(p => p.Proc).ThenBy(p => p.MyTransition).ThenBy(p => p.SequenceNumber);

    private static string Csv(params object[] f) => string.Join(",", f.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));

    private static IEnumerable<string> ApproachRows(HttpContext http, string icao, string proc, string transition) =>
        Rows(http, "IAP", icao, null).Where(p => p.Proc == proc && p.MyTransition == transition)
            .Concat(transition == "" ? [] : Rows(http, "IAP", icao, null).Where(p => p.Proc == proc && p.MyTransition == ""))
            .Select(p => Csv(p.Waypoint, p.Latitude, p.Longitude, p.Altitude));

    private sealed record AltitudeRequest(string Icao, List<string> WaypointNames, string Procedure, string Transition);

    private sealed record StarRequest(string DestIcao, string Runway);

    /// <summary>The plan the client saved last (SaveSimbriefFlightPlan), which "load the newest PLN" reads back.</summary>
    private sealed record PlnFile(string Filename, string Content, DateTime SavedAt);

    private static PlnFile? _latestPln;

    private sealed record PlnPoint(string Name, double Lat, double Lon);

    private sealed record PlnFixRequest(List<string> Names, List<PlnPoint> Points);

    public static void MapFlightPlansApi(this WebApplication app)
    {
        app.MapGet("/api/PROC/GetSIDProcedures/{icao}/{runway}", (string icao, string runway, HttpContext http) =>
            Results.Ok(new { data = Rows(http, "SID", icao, runway).Cast<Transition>() }));

        app.MapPost("/api/PROC/GetSTARProcedures", (StarRequest req, HttpContext http) =>
            Results.Ok(Rows(http, "STAR", req.DestIcao ?? "", req.Runway).Cast<Transition>()));

        // The names of the approaches to a runway.
        app.MapGet("/api/Transition/approach/by-runway/{icao}/{runway}", (string icao, string runway, HttpContext http) =>
            Results.Ok(Rows(http, "IAP", icao, runway).Select(p => p.Proc).Distinct()));

        app.MapGet("/api/PROC/GetIAPProcedures/{icao}/{runway}", (string icao, string runway, HttpContext http) =>
            Results.Ok(new { data = Rows(http, "IAP", icao, runway).Cast<Transition>() }));

        app.MapGet("/api/Transition/approach/transitions/{icao}/{proc}", (string icao, string proc, HttpContext http) =>
            Results.Ok(Rows(http, "IAP", icao, null).Where(p => p.Proc == proc && p.MyTransition != "").Select(p => p.MyTransition).Distinct()));

        // A STAR's fixes "ident,lat,lon,alt,transition,seq" (ALL = every transition).
        app.MapGet("/api/PROC/{icao}/{proc}/{transition}", (string icao, string proc, string transition, string? runway, HttpContext http) =>
            Results.Ok(new { data = Rows(http, "STAR", icao, runway).Where(p => p.Proc == proc && (transition == "ALL" || p.MyTransition == transition))
                .Select(p => Csv(p.Waypoint, p.Latitude, p.Longitude, p.Altitude, p.MyTransition, p.SequenceNumber)) }));

        // Every STAR row of the airport in its coded form; the route type follows the transition
        // (none = common route, RWnn = runway transition, else an en-route transition).
        app.MapGet("/api/PROC/GetAllStarsRaw/{icao}", (string icao, HttpContext http) =>
            Results.Ok(Rows(http, "STAR", icao, null).Select(p => new brilaRen.Shared.RawStarRow
            {
                SIDSTARApproachIdentifier = p.Proc, FixIdentifier = p.Waypoint, FixLatitude = p.Latitude, FixLongitude = p.Longitude,
                Altitude_1 = p.Altitude, SequenceNumber = p.SequenceNumber, TransitionIdentifier = p.MyTransition,
                RouteType = p.MyTransition == "" ? "2" : p.MyTransition.StartsWith("RW") ? "3" : "1", PathAndTermination = "TF", TurnDirection = ""
            })));

        // A SID transition's fixes "ident,lat,lon,alt".
        app.MapGet("/api/PROC/waypoints/{icao}/{proc}/{transition}", (string icao, string proc, string transition, HttpContext http) =>
            Results.Ok(new { data = Rows(http, "SID", icao, null).Where(p => p.Proc == proc && p.MyTransition == transition)
                .Select(p => Csv(p.Waypoint, p.Latitude, p.Longitude, p.Altitude)) }));

        // An approach's fixes "ident,lat,lon,alt": its transition, then the common segment.
        app.MapGet("/api/IAP/route/{icao}/{proc}/{transition}", (string icao, string proc, string transition, HttpContext http) =>
            Results.Ok(new { data = ApproachRows(http, icao, proc, transition) }));
        app.MapGet("/api/IAP/route-ext/{icao}/{proc}", (string icao, string proc, HttpContext http) =>
            Results.Ok(new { data = ApproachRows(http, icao, proc, "") }));

        // The approach's hold (the first of its rows that has one).
        app.MapGet("/api/IAP/holding-pattern/{icao}/{proc}", (string icao, string proc, HttpContext http) =>
            Rows(http, "IAP", icao, null).FirstOrDefault(p => p.Proc == proc && p.HoldCourse > 0) is { } h
                ? Results.Ok(new { found = true, fixIdent = h.Waypoint, lat = h.Latitude, lon = h.Longitude, altitudeFt = h.Altitude, magneticCourseDeg = h.HoldCourse, isRightTurn = h.HoldRight })
                : Results.Ok(new { found = false }));

        // The approach fixes with their role codes (4th column: A = initial, B = intermediate,
        // F = final approach fix; a runway gets G in the 1st).
        app.MapGet("/api/IAP/waypoint-roles/{icao}/{proc}", (string icao, string proc, string? transition, HttpContext http) =>
        {
            var rows = Rows(http, "IAP", icao, null).Where(p => p.Proc == proc && (p.MyTransition == "" || p.MyTransition == (transition ?? ""))).ToList();
            var common = rows.Where(p => p.MyTransition == "").ToList();
            return Results.Ok(new { data = rows.Select(p => new
            {
                ident = p.Waypoint, lat = p.Latitude, lon = p.Longitude, pathAndTermination = "TF", altitude = p.Altitude,
                wdc1 = p.Waypoint.StartsWith("RW") ? "G" : "E", wdc2 = "", wdc3 = "",
                wdc4 = p.MyTransition != "" ? (p.SequenceNumber == 1 ? "A" : "") : p == common.FirstOrDefault() ? "B" : common.Count > 2 && p == common[^2] ? "F" : ""
            }) });
        });

        // The sample's altitudes as "at" constraints of the named fixes of one procedure.
        app.MapPost("/api/PROC/altitude-descriptions", (AltitudeRequest req, HttpContext http) => Results.Ok(new
        {
            data = Procedures(http)
                .Where(p => p.Icao.Equals(req.Icao, StringComparison.OrdinalIgnoreCase) && p.Proc == req.Procedure && req.WaypointNames.Contains(p.Waypoint) && p.Altitude > 0)
                .GroupBy(p => p.Waypoint)
                .ToDictionary(g => g.Key, g => new AltitudeConstraintInfo { RestrictionType = AltitudeRestrictionType.Exact, MinAltitude = g.First().Altitude, MaxAltitude = g.First().Altitude, Symbol = "", Code = "@" })
        }));

        app.MapPost("/api/Utility/latest-pln", (PlnFile pln) =>
        {
            _latestPln = pln with { SavedAt = DateTime.UtcNow };
            return Results.Ok();
        });
        app.MapGet("/api/Utility/latest-pln", () => _latestPln is null ? Results.NotFound() : Results.Ok(_latestPln));

        // How the simulator's database knows each asked point, in order: an airport (its region is the ICAO
        // code's first two letters), else the navaid (VOR/NDB) or fix (Intersection) of that name nearest the
        // point, a fix with the airport whose procedures name it (of the plan's departure and arrival); an unknown
        // name gets an empty type.
        app.MapPost("/api/PlnFix/resolve", (PlnFixRequest req, HttpContext http, NavSample nav, NavData airports) =>
        {
            var procedures = Procedures(http).Where(p => req.Names.Contains(p.Icao, StringComparer.OrdinalIgnoreCase)).ToList();
            PlnFixDto Resolve(PlnPoint pt)
            {
                if (airports.Find(pt.Name) is { } a) return new() { Ident = a.ICAO, Type = "Airport", Region = a.ICAO[..2] };
                if (nav.Nearest(pt.Name, pt.Lat, pt.Lon) is not { } f) return new() { Ident = pt.Name };
                bool navaid = nav.Navaids.Contains(f);
                return new()
                {
                    Ident = f.Ident, Type = !navaid ? "Intersection" : f.Type.StartsWith("NDB") ? "NDB" : "VOR", Region = f.Region,
                    Airport = navaid ? "" : procedures.FirstOrDefault(p => p.Waypoint == f.Ident)?.Icao ?? ""
                };
            }
            return Results.Ok(req.Points.Select(Resolve));
        });
    }
}
