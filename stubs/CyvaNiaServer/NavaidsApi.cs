// A stand-in for the CyvaNia server: airports, navaids, fixes and airways looked up by ident in the
// sample data (Data/airports.json, Data/navdata.json).
using System.Globalization;
using CyvaNia.Shared;

namespace CyvaNiaServer;

public static class NavaidsApi
{
    private static string Csv(params object[] f) => string.Join(",", f.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));

    private static IResult NavaidCsv(NavSample.NavPoint? p) =>
        p is null ? Results.NotFound() : Results.Ok(new { data = Csv(p.Ident, p.Latitude, p.Longitude, p.Region, p.Altitude) });

    public static void MapNavaidsApi(this WebApplication app)
    {
        // "ident,lat,lon,elev"
        app.MapGet("/api/Airport/{icao}", (string icao, NavData nav) =>
            nav.Find(icao) is { } a ? Results.Ok(new { data = Csv(a.ICAO, a.Latitude, a.Longitude, a.Elevation) }) : Results.NotFound());

        // "ident,lat,lon,region,alt" of the point of that ident nearest the airport.
        app.MapGet("/api/Navaid/resolve", (string ident, string? nearIcao, NavSample nav) => NavaidCsv(nav.Point(ident, nearIcao)));
        app.MapGet("/api/Navaid/{ident}", (string ident, string? near, NavSample nav) => NavaidCsv(nav.Point(ident, near)));

        app.MapGet("/api/Intersections/{fix}", (string fix, NavSample nav) => Results.Ok(new IntersectionResponse
        {
            Data = nav.Fixes.Concat(nav.Navaids).Where(p => p.Ident.Equals(fix, StringComparison.OrdinalIgnoreCase))
                .Select(p => new IntersectionInfo { Identifier = p.Ident, Region = p.Region, Latitude = p.Latitude, Longitude = p.Longitude, Altitude = p.Altitude }).ToList()
        }));

        // The airways through a fix, and the fixes of one airway in order.
        app.MapGet("/api/Airways/findroute/{waypoint}", (string waypoint, NavSample nav) => Results.Ok(new AirwaysResponse
        {
            Data = nav.Airways.Where(a => a.Fixes.Contains(waypoint.ToUpperInvariant())).Select(a => a.Id).ToList()
        }));
        app.MapGet("/api/Airways/waypointsdetail/{airwayId}", (string airwayId, NavSample nav) => Results.Ok(new AirwayWaypointsResponse
        {
            Data = (nav.Airways.FirstOrDefault(a => a.Id.Equals(airwayId, StringComparison.OrdinalIgnoreCase))?.Fixes ?? [])
                .Select(f => nav.Point(f)!).Select(p => new AirwayWaypoint { FixIdentifier = p.Ident, Region = p.Region, Latitude = p.Latitude, Longitude = p.Longitude }).ToList()
        }));
    }
}
