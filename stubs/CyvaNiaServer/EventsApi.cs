// A stand-in for the CyvaNia server: the Events and Flight Reports routes (api/Events/*), the METAR
// sample (api/Weather/metar) and the X-Plane folder. No network (IVAO, VATSIM), weather, debrief
// site or X-Plane install can be had here: events, bookings, ATIS runways, traffic, recordings and
// the outbox come from Data/events.json (kept in memory from there), METARs from Data/metar.json.
using System.Net;
using System.Text.Json;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaServer;

public class EventsStore
{
    public class Booking : AtcBookingDto { public string Network { get; set; } = ""; }
    public class Atis : RunwayInUseDto { public string Network { get; set; } = ""; }

    public class EventsData
    {
        public DateTime Reference { get; set; }
        public List<NetworkEvent> Events { get; set; } = new();
        public List<Booking> Bookings { get; set; } = new();
        public List<Atis> Atis { get; set; } = new();
        public List<EventTrafficPilot> Traffic { get; set; } = new();
        public List<EventRecordingDto> Recordings { get; set; } = new();
        public List<EventOutboxRow> Outbox { get; set; } = new();
    }

    public readonly object Lock = new();
    public EventsData Data { get; }
    public List<MetarReport> Metars { get; }
    public bool AutoOn { get; set; }
    public string XPlaneFolder { get; set; } = "";

    /// <summary>
    /// The sample's times are moved by whole days so that its Reference day is today: its events
    /// stay upcoming.
    /// </summary>
    public EventsStore(IConfiguration config, IWebHostEnvironment env)
    {
        string folder = NavData.DataPath(env, config);
        Data = JsonSerializer.Deserialize<EventsData>(File.ReadAllText(Path.Combine(folder, "events.json")))!;
        Metars = JsonSerializer.Deserialize<List<MetarReport>>(File.ReadAllText(Path.Combine(folder, "metar.json")))!;
        var days = TimeSpan.FromDays((DateTime.UtcNow.Date - Data.Reference.ToUniversalTime().Date).Days);
        foreach (var e in Data.Events) { e.StartUtc += days; e.EndUtc += days; }
        foreach (var b in Data.Bookings) { b.StartUtc += days; b.EndUtc += days; }
        foreach (var r in Data.Recordings) { r.StartUtc += days; r.EndUtc += days; r.StoppedUtc += days; }
        foreach (var o in Data.Outbox) { o.StartUtc += days; o.LastSentUtc += days; }
    }

    /// <summary>What the outbox sends: contacts kept, a report marked sent or skipped, or an
    /// organiser that wants no more reports.</summary>
    public void Send(EventOutboxSend m)
    {
        lock (Lock)
        {
            var contact = Data.Outbox.Where(o => o.Network == m.Network && o.ContactKey == m.ContactKey).ToList();
            foreach (var o in contact)
            {
                (o.Website, o.Email1, o.Email2, o.Email3) = (m.Website, m.Email1, m.Email2, m.Email3);
                if (m.OptOut) o.Sent = true;
                else if (!m.SaveOnly && !m.Skip) (o.LastSentUtc, o.LastEvent) = (DateTime.UtcNow, m.Title);
            }
            if (!m.SaveOnly && !m.OptOut)
                foreach (var o in Data.Outbox.Where(o => o.File == m.File)) o.Sent = true;
        }
    }
}

public static class EventsApi
{
    private const string NoDebrief = "The debrief site can't be reached here: there is nothing to compare your flight with.";

    public static void MapEventsApi(this WebApplication app)
    {
        var events = app.MapGroup("/api/Events");
        events.MapGet("upcoming", (EventsStore s) => s.Data.Events);

        // Bookings of the network at the airports or their area centres (same first two letters)
        // that overlap the event's time.
        events.MapGet("atc-bookings", (DateTimeOffset startUtc, DateTimeOffset endUtc, string? airports, string? network, EventsStore s) =>
            s.Data.Bookings.Where(b => b.Network == network && b.StartUtc < endUtc.UtcDateTime && b.EndUtc > startUtc.UtcDateTime
                && Icaos(airports).Any(i => b.Position.StartsWith(i[..2], StringComparison.OrdinalIgnoreCase))));
        events.MapGet("runways-in-use", (string? network, string? airports, EventsStore s) =>
            s.Data.Atis.Where(a => a.Network == network && Icaos(airports).Contains(a.Icao)));
        events.MapGet("traffic", (string? network, string? airports, EventsStore s) =>
            s.Data.Traffic.Where(p => p.Network == network && (Icaos(airports).Contains(p.Departure) || Icaos(airports).Contains(p.Arrival))));

        // The site's debriefs: the recordings with a report, named as the site names them.
        events.MapGet("site-reports", (EventsStore s) => s.Data.Recordings.Where(r => r.Reports.Count > 0).Select(r => new
        {
            r.Network, File = EventReportFile.SiteName(r.Network, r.Title, r.StartUtc, "", false),
            Label = r.Title, r.Pilots, Date = r.StartUtc.ToString("dd MMM yyyy")
        }));
        events.MapPost("debrief/compare-site", () => Results.Text(NoDebrief, statusCode: 503));
        events.MapPost("debrief/compare", () => Results.Text(NoDebrief, statusCode: 503));

        events.MapGet("recordings", (EventsStore s) => { lock (s.Lock) return s.Data.Recordings.ToList(); });
        events.MapPost("recordings", (NetworkEvent e, EventsStore s) =>
        {
            lock (s.Lock)
                s.Data.Recordings.Add(new EventRecordingDto { Id = $"{e.Network}-{e.Id}", Network = e.Network, Title = e.Title,
                    Airports = e.Airports, StartUtc = e.StartUtc, EndUtc = e.EndUtc, Status = "Scheduled" });
        });
        events.MapPost("recordings/auto", (bool on, EventsStore s) => s.AutoOn = on);
        events.MapDelete("recordings/{id}", (string id, EventsStore s) => { lock (s.Lock) s.Data.Recordings.RemoveAll(r => r.Id == id); });
        events.MapPost("recordings/{id}/stop", (string id, EventsStore s) =>
        {
            lock (s.Lock)
                foreach (var r in s.Data.Recordings.Where(r => r.Id == id)) (r.Status, r.StoppedUtc) = ("Done", DateTime.UtcNow);
        });
        // This stand-in records nothing itself (recordsHere false).
        events.MapGet("recordings/health", (EventsStore s) =>
        {
            lock (s.Lock)
                return new
                {
                    recordsHere = false, autoOn = s.AutoOn, build = "stand-in", nowUtc = DateTime.UtcNow,
                    scheduled = s.Data.Recordings.Count(r => r.Status == "Scheduled"),
                    recording = s.Data.Recordings.Where(r => r.Status == "Recording").Select(r => r.Title).ToList()
                };
        });
        // A report: the recording's figures for the airport.
        events.MapGet("recordings/{id}/report/{icao}", (string id, string icao, EventsStore s) =>
        {
            var r = s.Data.Recordings.FirstOrDefault(r => r.Id == id && r.Reports.Contains(icao, StringComparer.OrdinalIgnoreCase));
            if (r == null) return Results.NotFound();
            string E(string t) => WebUtility.HtmlEncode(t);
            return Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(r.Title)} {E(icao)}</title></head><body>"
                + $"<h1>{E(r.Network)} {E(r.Title)}: {E(icao.ToUpperInvariant())}</h1>"
                + $"<p>{r.StartUtc:dd MMM yyyy HH:mm}Z to {r.EndUtc:HH:mm}Z · {r.Pilots} pilots · {r.Rows} positions recorded</p></body></html>", "text/html");
        });

        events.MapGet("outbox", (EventsStore s) => { lock (s.Lock) return s.Data.Outbox.ToList(); });
        events.MapPost("outbox/send", (EventOutboxSend m, EventsStore s) => s.Send(m));

        app.MapGet("/api/Weather/metar", (string? icaos, EventsStore s) =>
            new MetarResponse { Reports = s.Metars.Where(m => Icaos(icaos).Contains(m.Icao)).ToList() });

        // The folder is kept as "folder, file", the way the client reads it.
        app.MapGet("/api/Cache/xplaneFolder", (EventsStore s) => new { data = s.XPlaneFolder });
        app.MapPost("/api/Cache/xplaneFolder", (FolderDto f, EventsStore s) => s.XPlaneFolder = $"{f.Folder}, {f.Fix}");
        const string NoXPlane = "X-Plane's files can't be read here: no X-Plane install is on this server.";
        app.MapGet("/api/XPlaneNavdata/browse", (string? path) => new XPlaneFolderListing { Path = path ?? "", Error = NoXPlane });
        app.MapPost("/api/XPlaneNavdata/{what}", (string what) => new XPlaneImportResult { Error = NoXPlane });
    }

    private record FolderDto(string Folder, string Fix);

    private static List<string> Icaos(string? list) =>
        (list ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(i => i.ToUpperInvariant()).ToList();
}
