// A stand-in for the CyvaNia server: the Setup tab's airport routes, each answered by filtering the
// sample navigation data (NavData), and its Procedures panel's api/SimNavdata routes.
using CyvaNia.Shared;

namespace CyvaNiaServer;

public static class SetupApi
{
    private const double MetersPerFoot = 0.3048;

    public static void MapSetupApi(this WebApplication app)
    {
        app.MapGet("/api/Countries", (NavData nav) =>
            new { data = nav.Airports.Select(a => a.Country).Distinct().Order() });

        app.MapGet("/api/AirportsRegions/{country}", (string country, NavData nav) =>
            new { data = nav.Airports.Where(a => Same(a.Country, country)).Select(a => a.Region).Distinct().Order() });

        // One row per runway end: the airports of the country (and region, unless "none") whose
        // runways are at least (or, with smallerm, at most) the given metres long, plus the rows
        // of the departure and destination airports named.
        app.MapGet("/api/AirportsByCountry/{country}/{dep}/{dest}/{region}/{smallerm}/{meters}",
            (string country, string dep, string dest, string region, bool smallerm, int meters, NavData nav) =>
            {
                var rows = from a in nav.Airports
                           from r in a.Runways
                           let m = (int)Math.Round(r.Length * MetersPerFoot)
                           where Same(a.ICAO, dep) || Same(a.ICAO, dest) ||
                                 (Same(a.Country, country) && (region == "none" || Same(a.Region, region)) &&
                                  (smallerm ? m <= meters : m >= meters))
                           select new LGravaNavRunw
                           {
                               _ident = a.ICAO, _nome = a.Name, _altitude = (int)a.Elevation,
                               _latitude = a.Latitude, _longitude = a.Longitude, _runwident = r.Identifier,
                               _begrunwayLat = r.StartLatitude, _begrunwayLon = r.StartLongitude,
                               _length = r.Length, _width = r.Width, _lengthMeters = m,
                               _country_nome = a.Country, _region_nome = a.Region, _iso_country = a.IsoRegion.Split('-')[0]
                           };
                return new { data = rows };
            });

        app.MapGet("/api/Runways/{icao}", (string icao, NavData nav) =>
            nav.Find(icao)?.Runways.Select(r => r.Identifier) ?? []);

        app.MapGet("/api/AirportInfo/{icao}", (string icao, NavData nav) =>
            nav.Find(icao) is { } a
                ? Results.Ok(new AirportLocationInfo { CountryName = a.Country, RegionName = a.Region, IsoRegion = a.IsoRegion, Latitude = a.Latitude, Longitude = a.Longitude })
                : Results.NotFound());

        // The airports chosen in Setup; nothing here reads them back.
        app.MapPost("/api/Config/globals", () => Results.Ok());

        // The Setup tab's Procedures panel (SimNavdataPanel). The stand-in plays MSFS and has no
        // simulator and no Little Navmap reader, so no procedures are ever loaded: only the switch
        // and the last load's message are kept.
        bool enabled = true;
        string message = "";
        object Status() => new
        {
            activeSim = Sim, enabled, inUse = false, readerBundled = false, busy = false, message,
            simulators = new[] { new { sim = Sim, loaded = false, converted = "", airports = 0, rows = 0, littleNavmapDb = (string?)null } },
        };
        var navdata = app.MapGroup("/api/SimNavdata");
        navdata.MapGet("status", Status);
        navdata.MapPost("enabled", (EnabledRequest r) => { enabled = r.Enabled; return Status(); });
        navdata.MapPost("load", (LoadRequest r) =>
        {
            message = string.IsNullOrWhiteSpace(r.Path)
                ? $"Nothing loaded: no {Sim} and no Little Navmap reader can be reached from this server."
                : $"Nothing loaded: this server has no Little Navmap reader, so {r.Path} was not read.";
            return Status();
        });
    }

    private const string Sim = "MSFS";
    private sealed record EnabledRequest(bool Enabled);
    private sealed record LoadRequest(string? Sim, string? Path);

    private static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
