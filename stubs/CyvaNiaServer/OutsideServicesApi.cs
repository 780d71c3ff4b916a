// A stand-in for the CyvaNia server: the outside services the Flight Plans tab reaches through it
// (SimBrief, IVAO, FR24, terrain, airspace, winds, sectional charts, image location) can't be had
// here. Each route says so plainly, in the shape its caller reads.
using CyvaNia.Shared;

namespace CyvaNiaServer;

public static class OutsideServicesApi
{
    private static IResult NotHere(string service) =>
        Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: $"The {service} service is not here.");

    public static void MapOutsideServicesApi(this WebApplication app)
    {
        app.MapGet("/api/SimBrief/latest", (string? user) => Results.Ok(new SimBriefResponse
        {
            Success = false,
            Message = string.IsNullOrWhiteSpace(user) ? "NO_SIMBRIEF_USER" : "the SimBrief service is not here"
        }));
        app.MapGet("/api/SimBrief/latest/DepartureIcao/ArrivalIcao", () => Results.Ok(new List<string>()));

        // Not configured: the page says IVAO is not set up and goes no further.
        app.MapGet("/api/Ivao/status", () => Results.Ok(new IvaoStatus { Configured = false, SignedIn = false }));
        app.MapGet("/api/Ivao/login-url", () => NotHere("IVAO"));
        app.MapGet("/api/Ivao/flightplan", () => NotHere("IVAO"));
        app.MapPost("/api/Ivao/complete", () => Results.Text("The IVAO service is not here.", statusCode: StatusCodes.Status503ServiceUnavailable));
        app.MapPost("/api/Ivao/logout", () => Results.Ok());

        app.MapGet("/api/fr24/flight-summary", () => NotHere("FR24"));
        app.MapGet("/api/fr24/route-track", () => NotHere("FR24"));
        app.MapGet("/api/Terrain/elevations", () => NotHere("terrain"));
        app.MapPost("/api/Airspace/vfr-altitudes", () => NotHere("airspace"));
        app.MapPost("/api/Weather/winds-along-route", () => NotHere("winds aloft"));
        app.MapPost("/api/Geo/image-locate", () => NotHere("image location"));
        // No sectional charts in the sample.
        app.MapGet("/api/Sectional/list", () => Results.Ok(Array.Empty<object>()));
    }
}
