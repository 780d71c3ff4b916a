/*
 * Wraps the HTTP calls used to georeference a chart. It reads and saves chart corners, renders a
 * chart PDF to an image, reads idents, the procedure and printed coordinates from that image,
 * locates idents on it, resolves idents to coordinates and fetches runway thresholds. The only
 * shared state is the injected HttpClient, and every path is relative, so it resolves against that
 * client's BaseAddress. Each network method catches exceptions, logs a warning and returns null,
 * an empty result or nothing. Callers therefore test the result instead of catching errors.
 * GuessIcaoFromChartUrl gives the ICAO that ResolveIdentsAsync and GetRunwayThresholdsAsync
 * accept.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using brilaRen.Shared;
using static brilaRen.Shared.ChartGeoref;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Cliente HTTP del georreferenciado de cartas. Hace cuatro cosas: lee y guarda las
/// esquinas de la carta (/api/ChartGeoref/corners), renderiza y lee la carta por
/// visión, resuelve fijos (/api/Navaid/&lt;ident&gt;) y obtiene las cabeceras de pista.
/// </summary>
public class ChartGeorefClientService
{
    private readonly HttpClient _http;
    private readonly ILogger<ChartGeorefClientService> _logger;

    public ChartGeorefClientService(HttpClient http, ILogger<ChartGeorefClientService> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Deduce el ICAO del aeropuerto desde la URL de la carta. La URL debe seguir el patrón
    /// ".../&lt;ICAO&gt;_&lt;Nombre&gt;.pdf". Devuelve null si no encuentra el patrón.
    /// </summary>
    public static string? GuessIcaoFromChartUrl(string? chartUrl)
    {
        if (string.IsNullOrWhiteSpace(chartUrl)) return null;
        // Decodifica '%2F', '%20', etc.
        var normalized = Uri.UnescapeDataString(chartUrl);
        // The ICAO must start the string or follow '/', '\' or '=' (as in a query parameter), and
        // the rest of the name cannot cross a path separator. For example,
        // "charts/KLAX_ILS%20RWY%2025L.pdf" unescapes to "charts/KLAX_ILS RWY 25L.pdf" and yields
        // "KLAX". Only the first match is used.
        var match = Regex.Match(normalized, @"(?:^|[/\\=])(?<icao>[A-Za-z]{4})_[^/\\]*\.pdf", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["icao"].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Imagen raster de la primera página de un PDF de carta. La genera
    /// RenderChartImageAsync, que delega en el servidor
    /// (/api/ChartGeoref/render-chart-image). Esa llamada devuelve null si no se pudo
    /// renderizar.
    /// </summary>
    public record RenderedChartImage(byte[] ImageBytes, string MimeType, int Width, int Height);

    public async Task<RenderedChartImage?> RenderChartImageAsync(string pdfUrl)
    {
        try
        {
            // The PDF URL is escaped so that it travels as a single query parameter value.
            var response = await _http.GetAsync($"api/ChartGeoref/render-chart-image?pdfUrl={Uri.EscapeDataString(pdfUrl)}");
            // The body is read before the status check so that it can be logged when the call
            // fails.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("[ChartGeoref] render-chart-image HTTP {Code}: {Body}", (int)response.StatusCode, body);
                return null;
            }

            var obj = JObject.Parse(body);
            // A missing or empty imageBase64 gives null. Malformed base64 makes FromBase64String
            // throw, which the catch also turns into null.
            var b64 = obj["imageBase64"]?.ToString() ?? "";
            if (string.IsNullOrEmpty(b64)) return null;
            // When the fields are absent, the MIME type defaults to image/jpeg and the width and
            // height default to 0.
            return new RenderedChartImage(
                Convert.FromBase64String(b64),
                obj["mimeType"]?.ToString() ?? "image/jpeg",
                obj["width"]?.ToObject<int>() ?? 0,
                obj["height"]?.ToObject<int>() ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] render-chart-image failed");
            return null;
        }
    }

    /// <summary>Devuelve solo los idents leídos de la carta (ver ReadChartAsync).</summary>
    public async Task<List<string>> ExtractFixNamesAsync(byte[] imageBytes, string fileName)
    {
        // The procedure and printed coordinates of the read are discarded here.
        var read = await ReadChartAsync(imageBytes, fileName);
        return read.Idents;
    }

    /// <summary>Lee de la carta, en una sola pasada, los idents de los fijos, el
    /// procedimiento y las coordenadas impresas.</summary>
    public async Task<ChartRead> ReadChartAsync(byte[] imageBytes, string fileName)
    {
        try
        {
            // Disposing the multipart content at the end of the try block also disposes the image
            // part added to it.
            using var content = new MultipartFormDataContent();
            var imageContent = new ByteArrayContent(imageBytes);
            // The type comes only from the extension. "chart.PNG" is sent as image/png, while any
            // other name, such as "chart.webp", is labelled image/jpeg.
            imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            content.Add(imageContent, "image", fileName);
            var response = await _http.PostAsync("api/ChartGeoref/extract-fix-names", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("[ChartGeoref] extract-fix-names HTTP {Code}: {Body}", (int)response.StatusCode, body);
                // On failure Printed is left null, whereas a successful read always gives a list,
                // possibly empty.
                return new ChartRead(new List<string>(), "");
            }

            var obj = JObject.Parse(body);
            // A missing or non-array "printed" counts as empty, and entries lacking either a name
            // or coordinates are dropped.
            var printed = (obj["printed"] as JArray ?? new JArray())
                .Select(p => new PrintedPoint(p["name"]?.ToString() ?? "", p["coords"]?.ToString() ?? ""))
                .Where(p => p.Name.Length > 0 && p.Coords.Length > 0).ToList();
            return new ChartRead(
                obj["idents"]?.ToObject<List<string>>() ?? new List<string>(),
                obj["procedure"]?.ToString() ?? "",
                printed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] extract-fix-names failed");
            return new ChartRead(new List<string>(), "");
        }
    }

    /// <summary>Coordenada impresa de un fijo, ej. Name="FAREN", Coords="N33-48.84/W118-20.94".</summary>
    public record PrintedPoint(string Name, string Coords);
    /// <summary>
    /// Printed defaults to null, which ReadChartAsync returns only from its failure paths.
    /// </summary>
    public record ChartRead(List<string> Idents, string Procedure, List<PrintedPoint>? Printed = null);

    /// <summary>Caja de un ident en la imagen de la carta, tal como la devuelve
    /// /api/ChartGeoref/locate-idents.</summary>
    public record IdentBox(string Ident, double X, double Y, double W, double H);

    public async Task<List<IdentBox>> LocateIdentsAsync(byte[] imageBytes, string fileName, IEnumerable<string> idents)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            var imageContent = new ByteArrayContent(imageBytes);
            imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            content.Add(imageContent, "image", fileName);
            // All idents go in one form field named "idents", joined with commas.
            content.Add(new StringContent(string.Join(",", idents)), "idents");

            var response = await _http.PostAsync("api/ChartGeoref/locate-idents", content);
            // Unlike the other calls, a non-success status here returns an empty list without
            // logging.
            if (!response.IsSuccessStatusCode) return new List<IdentBox>();
            var body = await response.Content.ReadAsStringAsync();
            // Newtonsoft builds each IdentBox through its constructor, matching JSON property
            // names to parameter names case-insensitively.
            return JsonConvert.DeserializeObject<List<IdentBox>>(body) ?? new List<IdentBox>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] locate-idents failed");
            return new List<IdentBox>();
        }
    }

    public async Task<ChartCorners?> GetSavedCornersAsync(string chartUrl)
    {
        try
        {
            var url = $"api/ChartGeoref/corners?chartUrl={Uri.EscapeDataString(chartUrl)}";
            var response = await _http.GetAsync(url);
            // Any non-success status, including one meaning no corners are stored, gives null, the
            // same result as a failure.
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            var dto = JsonConvert.DeserializeObject<ChartGeorefCornersDto>(json);
            return dto?.ToCorners();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] GetSavedCornersAsync failed");
            return null;
        }
    }

    /// <summary>
    /// Failure is only logged; the caller gets no signal that the corners were not saved.
    /// </summary>
    public async Task SaveCornersAsync(string chartUrl, ChartCorners corners)
    {
        try
        {
            var dto = ChartGeorefCornersDto.From(chartUrl, corners);
            var json = JsonConvert.SerializeObject(dto);
            var response = await _http.PostAsync("api/ChartGeoref/corners",
                new StringContent(json, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("[ChartGeoref] save corners HTTP {Code}", (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] SaveCornersAsync failed");
        }
    }

    /// <summary>
    /// Resuelve un fix por ident obteniendo (lon, lat). Sin ICAO usa /api/Navaid/&lt;ident&gt;;
    /// con ICAO usa /api/Navaid/resolve, que busca cerca de ese aeropuerto.
    /// </summary>
    public async Task<(double Lon, double Lat)?> ResolveIdentAsync(string ident, string? nearIcao = null)
    {
        try
        {
            // Both ident and ICAO are escaped, since they become a path segment or query values.
            var url = string.IsNullOrWhiteSpace(nearIcao)
                ? $"api/Navaid/{Uri.EscapeDataString(ident)}"
                : $"api/Navaid/resolve?ident={Uri.EscapeDataString(ident)}&nearIcao={Uri.EscapeDataString(nearIcao)}";
            var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync();
            var obj = JObject.Parse(body);
            var data = obj["data"]?.ToString();
            if (string.IsNullOrWhiteSpace(data)) return null;

            // The data string is comma-separated with latitude in field 1 and longitude in field
            // 2. For example, "FAREN,33.814,-118.349" returns (Lon -118.349, Lat 33.814). Fewer
            // than three fields gives null.
            var parts = data.Split(',');
            if (parts.Length < 3) return null;
            // Parsing uses the invariant culture, so '.' is the decimal separator whatever the
            // locale. A non-numeric field throws, and the catch turns that into null.
            var lat = double.Parse(parts[1], CultureInfo.InvariantCulture);
            var lon = double.Parse(parts[2], CultureInfo.InvariantCulture);
            return (Lon: lon, Lat: lat);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] ResolveIdentAsync failed for {Ident}", ident);
            return null;
        }
    }

    public async Task<Dictionary<string, (double Lon, double Lat)>> ResolveIdentsAsync(IEnumerable<string> idents, string? nearIcao = null)
    {
        // Duplicates are removed case-insensitively, keeping the first spelling, so "faren" and
        // "FAREN" trigger one request. All lookups run concurrently and are awaited together.
        var results = await Task.WhenAll(idents.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            .Select(async ident =>
            {
                var pos = await ResolveIdentAsync(ident, nearIcao);
                return (ident, pos);
            }));
        // Idents that did not resolve are left out. The dictionary is keyed by the kept spelling
        // and looked up case-insensitively.
        return results.Where(r => r.pos != null)
            .ToDictionary(r => r.ident, r => r.pos!.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Posición de cada cabecera de pista del aeropuerto (/api/Runways/thresholds),
    /// por ident de cabecera. Diccionario vacío si no hay ICAO o si la llamada falla.
    /// </summary>
    public async Task<Dictionary<string, (double Lon, double Lat)>> GetRunwayThresholdsAsync(string? icao)
    {
        if (string.IsNullOrWhiteSpace(icao)) return new Dictionary<string, (double Lon, double Lat)>();
        try
        {
            // GetStringAsync throws on a non-success status, so such a response reaches the catch
            // and gives an empty dictionary. The ICAO is trimmed before escaping.
            var json = await _http.GetStringAsync($"api/Runways/thresholds/{Uri.EscapeDataString(icao.Trim())}");
            var list = JsonConvert.DeserializeObject<List<Threshold>>(json) ?? new List<Threshold>();
            // When several thresholds share an ident (ignoring case), only the first one listed is
            // kept.
            return list.GroupBy(t => t.Ident, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => { var t = g.First(); return (t.Lon, t.Lat); }, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ChartGeoref] thresholds of {Icao} failed", icao);
            return new Dictionary<string, (double Lon, double Lat)>();
        }
    }

    /// <summary>
    /// Lat precedes Lon here, but the returned tuples are ordered (Lon, Lat).
    /// </summary>
    private sealed record Threshold(string Ident, double Lat, double Lon);
}
