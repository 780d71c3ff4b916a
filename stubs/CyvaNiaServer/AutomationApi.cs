// A stand-in for the CyvaNia server: api/FlightAutomation. No simulator is here to fly the aircraft: a
// started automation moves the plain simulator state along its waypoints once a second, at each
// point's speed, and every move reaches the clients as a flight update (SimulatorState.SetAsync).
using System.Globalization;
using CyvaNia.Shared;
using Microsoft.AspNetCore.SignalR;

namespace CyvaNiaServer;

public static class AutomationApi
{
    /// <summary>One automation at a time: its waypoints, the one being flown to, and its timer.</summary>
    sealed class Run
    {
        public List<FlightAutomationPoint> Points = new();
        public int Point;
        public bool Active;
        public string Status = "idle";
        public Timer? Timer;
        public int Busy;
    }

    static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

    /// <summary>
    /// One waypoint per CSV row, in FlightAutomationPoint's order: latitude,longitude[,altitude,speedKt];
    /// rows that don't start with two numbers (a header, a blank line) are skipped. A point with no
    /// speed flies at the request's approach speed.
    /// </summary>
    static List<FlightAutomationPoint> Points(string? csv, int defaultKt)
    {
        double? N(string[] f, int i) => f.Length > i && double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
        var points = new List<FlightAutomationPoint>();
        var rows = (csv ?? "").Split('\n');
        for (int row = 0; row < rows.Length; row++)
        {
            var f = rows[row].Trim().Split(',', StringSplitOptions.TrimEntries);
            if (N(f, 0) is not { } lat || N(f, 1) is not { } lon) continue;
            points.Add(new FlightAutomationPoint(lat, lon, (int)(N(f, 2) ?? 0), N(f, 3) is > 0 and var kt ? kt : defaultKt, row + 1));
        }
        return points;
    }

    public static void MapAutomationApi(this WebApplication app)
    {
        var sim = app.Services.GetRequiredService<SimulatorState>();
        var clients = app.Services.GetRequiredService<IHubContext<FlightHub>>().Clients;
        string Name(string key) => SimulatorVariableMappings.Get(key).Msfs.Name;
        var run = new Run();

        FlightAutomationStatus Status(bool waypoints) =>
            new(run.Active, false, false, false, run.Status, run.Point, waypoints ? run.Points : null);

        void Finish(string status)
        {
            run.Active = false;
            run.Status = status;
            run.Timer?.Dispose();
            run.Timer = null;
        }

        async Task SetPositionAsync(double lat, double lon, double alt, double heading, double kt)
        {
            foreach (var (key, value) in new[] { ("HEADING", heading), ("GROUNDSPEED", kt), ("ALTITUDE", alt), ("LATITUDE", lat), ("LONGITUDE", lon) })
                await sim.SetAsync(clients, Name(key), value);
        }

        // One second of flight towards the current waypoint; reaching it moves on to the next.
        async Task StepAsync()
        {
            if (Interlocked.Exchange(ref run.Busy, 1) == 1) return;
            try
            {
                if (!run.Active) return;
                var to = run.Points[run.Point];
                double lat = sim.Values.GetValueOrDefault(Name("LATITUDE")), lon = sim.Values.GetValueOrDefault(Name("LONGITUDE"));
                double alt = sim.Values.GetValueOrDefault(Name("ALTITUDE"));
                double left = FlightRelocation.Nm(lat, lon, to.Latitude, to.Longitude), step = to.SpeedKt / 3600;
                double heading = left > 0 ? Utils.BearingDegrees(lat, lon, to.Latitude, to.Longitude) : sim.Values.GetValueOrDefault(Name("HEADING"));
                double f = left <= step ? 1 : step / left;
                await SetPositionAsync(lat + (to.Latitude - lat) * f, lon + (to.Longitude - lon) * f, alt + (to.Altitude - alt) * f, heading, to.SpeedKt);
                if (f < 1) return;
                if (++run.Point < run.Points.Count)
                    run.Status = $"flying to point {run.Point + 1} of {run.Points.Count}";
                else
                {
                    run.Point = run.Points.Count - 1;
                    Finish("arrived at the last point");
                }
            }
            finally { run.Busy = 0; }
        }

        var api = app.MapGroup("/api/FlightAutomation");
        api.MapGet("status", (bool includeWaypoints) => Status(includeWaypoints));
        api.MapPost("preview", (FlightAutomationPreviewRequest r) =>
            Points(r.Csv, 0) is { Count: > 0 } points ? Results.Json(points) : Error("The route has no rows of latitude,longitude."));
        api.MapPost("start", (FlightAutomationRequest r) =>
        {
            if (!sim.Connected) return Error("The simulator is not connected.", 409);
            var points = Points(r.Csv, r.ApproachSpeedKt);
            if (points.Count == 0) return Error("The route has no rows of latitude,longitude.");
            Finish("stopped");
            run.Points = points;
            run.Point = 0;
            // With no position held yet, the aircraft starts at the first point (pushed with the first step).
            if (!sim.Values.ContainsKey(Name("LATITUDE")))
                (sim.Values[Name("LATITUDE")], sim.Values[Name("LONGITUDE")]) = (points[0].Latitude, points[0].Longitude);
            run.Active = true;
            run.Status = $"flying to point 1 of {points.Count}";
            run.Timer = new Timer(_ => _ = StepAsync(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            return Results.Json(Status(true));
        });
        api.MapPost("direct-to", (int index) =>
        {
            if (!run.Active) return Error("No automation is running.", 409);
            if (index < 0 || index >= run.Points.Count) return Error($"There is no point {index}.");
            run.Point = index;
            run.Status = $"direct to point {index + 1} of {run.Points.Count}";
            return Results.Json(Status(false));
        });
        api.MapPost("stop", () =>
        {
            Finish("stopped");
            return Results.Json(Status(false));
        });
    }
}
