// A stand-in for the CyvaNia server: the routes the Flight Plans tab calls when it opens and marks
// its departure and arrival airports, answered from the sample airports.
namespace CyvaNiaServer;

public static class FlightPlansApi
{
    public static void MapFlightPlansApi(this WebApplication app)
    {
        // One threshold per runway end: where the runway starts.
        app.MapGet("/api/Runways/thresholds/{icao}", (string icao, NavData nav) =>
            nav.Find(icao) is { } airport
                ? Results.Ok(airport.Runways.Select(r => new { ident = r.Identifier, lat = r.StartLatitude, lon = r.StartLongitude }))
                : Results.NotFound());
    }
}
