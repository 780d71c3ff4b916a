// A stand-in for the CyvaNia server: the chart routes (api/FAAChart, api/eAIP, api/OtherCharts,
// api/ChartGeoref, api/Runways/thresholds). No chart site or AI reader can be reached here: the
// answers come from the sample under Data/charts, and what would need one of those says so.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaServer;

/// <summary>What the client saves or starts here: chart corners and the country downloads.</summary>
public class ChartStore
{
    public readonly ConcurrentDictionary<string, ChartGeorefCornersDto> Corners = new(StringComparer.OrdinalIgnoreCase);
    public readonly ConcurrentDictionary<string, OtherChartsDownloadStatus> Downloads = new(StringComparer.OrdinalIgnoreCase);
}

public static class ChartsApi
{
    // Pause between two steps of a country download, so its progress can be followed.
    private const int StepMs = 400;

    public static void MapChartsApi(this WebApplication app)
    {
        string charts = NavData.DataPath(app.Environment, app.Configuration, "charts");
        const string noAi = "No AI chart reader is available here.";

        // FAA charts: Data/charts/faa/{ICAO}_{group}_{NAME}.png, one placeholder image per chart.
        IEnumerable<(string File, string Icao, string Group, string Name)> Faa() =>
            Directory.GetFiles(Path.Combine(charts, "faa"), "*.png").Select(Path.GetFileName).Select(f => f!.Split('_', 3))
                .Select(p => (string.Join('_', p), p[0], p[1], Path.GetFileNameWithoutExtension(p[2]).Replace('_', ' ')));
        string? FaaFile(string? chartUrl) => Faa().Select(c => c.File).FirstOrDefault(f => f.Equals(chartUrl, StringComparison.OrdinalIgnoreCase));

        app.MapGet("/api/FAAChart/list/{airportId}", (string airportId, string? chartType) =>
            Faa().Where(c => c.Icao.Equals(airportId, StringComparison.OrdinalIgnoreCase)
                             && (string.IsNullOrEmpty(chartType) || c.Group.Equals(chartType, StringComparison.OrdinalIgnoreCase)))
                 .Select(c => new ComboDataAll { myname = c.Name, mychartC = c.File, mygroup = c.Group }));

        app.MapPost("/api/FAAChart/process", (ChartProcessRequest req) => FaaFile(req.ChartUrl) is { } file
            ? Results.Ok(new ProcessedChart { ImageUrl = $"api/FAAChart/file/{file}", ChartName = req.ChartName, ChartType = req.ChartType })
            : Results.NotFound($"{req.ChartUrl} is not in the chart sample; no chart site can be reached here."));

        app.MapGet("/api/FAAChart/file/{name}", (string name) => FaaFile(name) is { } file
            ? Results.File(Path.Combine(charts, "faa", file), "image/png") : Results.NotFound());

        // The sample charts are already images: "rendering" one reads its size from the PNG header.
        app.MapGet("/api/ChartGeoref/render-chart-image", (string? pdfUrl) =>
        {
            if (FaaFile(pdfUrl) is not { } file)
                return Results.NotFound($"{pdfUrl} is not in the chart sample; no chart site can be reached here.");
            byte[] png = File.ReadAllBytes(Path.Combine(charts, "faa", file));
            return Results.Json(new
            {
                imageBase64 = Convert.ToBase64String(png), mimeType = "image/png",
                width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
                height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)),
            });
        });
        app.MapPost("/api/ChartGeoref/extract-fix-names", () => Results.Problem(noAi, statusCode: 503));
        app.MapPost("/api/ChartGeoref/locate-idents", () => Results.Problem(noAi, statusCode: 503));

        app.MapGet("/api/ChartGeoref/corners", (string chartUrl, ChartStore store) =>
            store.Corners.TryGetValue(chartUrl, out var dto) ? Results.Ok(dto) : Results.NotFound());
        app.MapPost("/api/ChartGeoref/corners", (ChartGeorefCornersDto dto, ChartStore store) =>
        {
            store.Corners[dto.ChartUrl] = dto;
            return Results.Ok();
        });

        // Each runway end of the sample airport, where that runway starts.
        app.MapGet("/api/Runways/thresholds/{icao}", (string icao, NavData nav) =>
            nav.Find(icao) is { } airport
                ? Results.Ok(airport.Runways.Select(r => new { ident = r.Identifier, lat = r.StartLatitude, lon = r.StartLongitude }))
                : Results.NotFound());

        // Countries: Data/charts/countries.json.
        List<ChartAccessResponse> Countries() => JsonSerializer.Deserialize<List<ChartAccessResponse>>(
            File.ReadAllText(Path.Combine(charts, "countries.json")), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new();
        ChartAccessResponse? Country(string name) => Countries().FirstOrDefault(c =>
            c.Country.Equals(name, StringComparison.OrdinalIgnoreCase) || c.CountryCode.Equals(name, StringComparison.OrdinalIgnoreCase));

        app.MapGet("/api/eAIP/playwright-countries", () => Countries().Select(c => c.Country));
        app.MapGet("/api/eAIP/chart-access/{country}", (string country) =>
            Country(country) is { } c ? Results.Ok(c) : Results.NotFound());
        // The official site's robots.txt can't be fetched from here: the answer says so.
        app.MapGet("/api/eAIP/check-restrictions/{country}", (string country, string? chartUrl) =>
            Country(country) is { } c
                ? Results.Ok(string.IsNullOrEmpty(c.ProviderUrl)
                    ? new CheckRestrictionsResponse { Outcome = "no-robots", ChartUrl = chartUrl ?? "" }
                    : new CheckRestrictionsResponse { Outcome = "error", ProviderUrl = c.ProviderUrl, ChartUrl = chartUrl ?? "",
                        ErrorDetail = $"{c.ProviderUrl}robots.txt can't be fetched: this server reaches no outside site." })
                : Results.NotFound());

        app.MapPost("/api/OtherCharts/download", (OtherChartsDownloadRequest req, ChartStore store) =>
        {
            if (Country(req.CountryCode) is not { } country) return Results.NotFound();
            var status = store.Downloads[req.CountryCode] = new OtherChartsDownloadStatus { State = "downloading" };
            _ = Task.Run(() => DownloadAsync(country, req.ZipUrl, Path.Combine(charts, Path.GetFileName(country.BulkChartsUrl)), status));
            return Results.Accepted();
        });
        app.MapGet("/api/OtherCharts/download-status/{countryCode}", (string countryCode, ChartStore store) =>
            store.Downloads.TryGetValue(countryCode, out var s) ? s : new OtherChartsDownloadStatus());
    }

    /// <summary>
    /// "Downloads" the country's sample package in steps, opens it and indexes its charts, one page
    /// each; any other link fails plainly.
    /// </summary>
    private static async Task DownloadAsync(ChartAccessResponse country, string zipUrl, string package, OtherChartsDownloadStatus status)
    {
        if (country.BulkChartsUrl.Length == 0 || !zipUrl.Trim().Equals(country.BulkChartsUrl, StringComparison.OrdinalIgnoreCase))
        {
            status.Error = $"{zipUrl} can't be fetched: this server reaches no outside site; it holds only its sample package"
                           + (country.BulkChartsUrl.Length > 0 ? $" {country.BulkChartsUrl}." : "s, none for " + country.Country + ".");
            status.State = "error";
            return;
        }
        byte[] bytes = await File.ReadAllBytesAsync(package);
        status.TotalBytes = bytes.Length;
        for (int step = 1; step <= 4; step++)
        {
            await Task.Delay(StepMs);
            status.BytesDownloaded = bytes.Length * step / 4;
        }
        status.State = "extracting";
        using var zip = new ZipArchive(new MemoryStream(bytes));
        var files = zip.Entries.Where(e => e.Name.Length > 0).ToList();
        await Task.Delay(StepMs);
        status.State = "indexing";
        status.PagesTotal = files.Count;
        foreach (var file in files)
        {
            await Task.Delay(StepMs);
            status.PagesDone++;
            status.Charts++;
        }
        status.FilesOrganized = files.Count;
        status.State = "done";
    }
}
