// A stand-in for the CyvaNia server: what it holds for the Checklists tab besides the rows: panel
// images (Data/Panels/<aircraft>/<panel>.png), manuals (Data/Manuals/<aircraft>/<QRH|SOP>.pdf),
// each aircraft's failures and their QRH pages (Data/failures.json), and the labels written on the
// panel images, kept in memory.
using System.Buffers.Binary;
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace CyvaNiaServer;

public class PanelStore
{
    public record FailurePage(string Failure, string Page);

    private record Label(string Text, float X, float Y, string Box);

    private readonly string _data;
    private readonly Dictionary<string, List<FailurePage>> _failures;
    private readonly Dictionary<string, List<Label>> _labels = new(StringComparer.OrdinalIgnoreCase);

    public PanelStore(IConfiguration config, IWebHostEnvironment env)
    {
        _data = NavData.DataPath(env, config);
        _failures = new(JsonSerializer.Deserialize<Dictionary<string, List<FailurePage>>>(
            File.ReadAllText(Path.Combine(_data, "failures.json")),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!, StringComparer.OrdinalIgnoreCase);
    }

    public List<FailurePage> Failures(string aircraft) => _failures.GetValueOrDefault(aircraft.Trim()) ?? new();

    /// <summary>The file of the aircraft's folder under Data/&lt;kind&gt; whose name matches, or null.</summary>
    private string? FileOf(string kind, string aircraft, string name, string extension)
    {
        var dir = Directory.GetDirectories(Path.Combine(_data, kind))
            .FirstOrDefault(d => Path.GetFileName(d).Equals(aircraft.Trim(), StringComparison.OrdinalIgnoreCase));
        return dir == null ? null : Directory.GetFiles(dir, "*" + extension)
            .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The panels the aircraft has an image of.</summary>
    public List<string> Panels(string aircraft) =>
        Directory.GetDirectories(Path.Combine(_data, "Panels"))
            .Where(d => Path.GetFileName(d).Equals(aircraft.Trim(), StringComparison.OrdinalIgnoreCase))
            .SelectMany(d => Directory.GetFiles(d, "*.png")).Select(f => Path.GetFileNameWithoutExtension(f)).Order().ToList();

    /// <summary>The image's path ("aircraft/panel"), or null when no image of the panel is held.</summary>
    public string? PathOf(string aircraft, string panel) =>
        FileOf("Panels", aircraft, panel, ".png") is { } f ? $"{aircraft.Trim()}/{Path.GetFileNameWithoutExtension(f)}" : null;

    /// <summary>
    /// The panel image as an SVG data URL: the PNG with its labels written on it and the box
    /// ("x,y,width,height" in image pixels), when given, outlined. Null for a path not held.
    /// </summary>
    public string? Image(string? path, string? box = null)
    {
        var parts = (path ?? "").Split('/');
        if (parts.Length != 2 || FileOf("Panels", parts[0], parts[1], ".png") is not { } file) return null;
        byte[] png = File.ReadAllBytes(file);
        int w = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), h = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        var svg = new StringBuilder(Inv($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\">"))
            .Append(Inv($"<image href=\"data:image/png;base64,{Convert.ToBase64String(png)}\" width=\"{w}\" height=\"{h}\"/>"));
        var b = (box ?? "").Split(',').Select(v => float.TryParse(v, CultureInfo.InvariantCulture, out var n) ? n : float.NaN).ToArray();
        if (b.Length == 4 && !b.Any(float.IsNaN))
            svg.Append(Inv($"<rect x=\"{b[0]}\" y=\"{b[1]}\" width=\"{b[2]}\" height=\"{b[3]}\" fill=\"none\" stroke=\"red\" stroke-width=\"3\"/>"));
        lock (_labels)
            foreach (var l in _labels.GetValueOrDefault(path!) ?? new())
                svg.Append(Inv($"<text x=\"{l.X}\" y=\"{l.Y}\" font-family=\"sans-serif\" font-size=\"20\" font-weight=\"bold\" fill=\"yellow\" stroke=\"black\" stroke-width=\"0.8\" text-anchor=\"middle\" dominant-baseline=\"middle\">{SecurityElement.Escape(l.Text)}</text>"));
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg.Append("</svg>").ToString()));
    }

    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>Writes the text centred on (x, y) of the image; gives back the box around it.</summary>
    public string AddLabel(string path, string text, float x, float y)
    {
        float w = text.Length * 12 + 8;
        var label = new Label(text, x, y, Inv($"{x - w / 2:0},{y - 14:0},{w:0},28"));
        lock (_labels)
        {
            if (!_labels.TryGetValue(path, out var list)) _labels[path] = list = new();
            list.Add(label);
        }
        return label.Box;
    }

    /// <summary>Takes back the last label written on the image.</summary>
    public void UndoLabel(string path)
    {
        lock (_labels)
            if (_labels.TryGetValue(path, out var list) && list.Count > 0) list.RemoveAt(list.Count - 1);
    }

    /// <summary>The panel (of the one named, or of any panel of the aircraft) that has the text
    /// written on it, with the label's box.</summary>
    public (string Panel, string Path, string Box)? Find(string aircraft, string text, string? panel)
    {
        foreach (var p in Panels(aircraft).Where(p => string.IsNullOrWhiteSpace(panel) || p.Equals(panel.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            string path = PathOf(aircraft, p)!;
            lock (_labels)
                if (_labels.GetValueOrDefault(path)?.FirstOrDefault(l => l.Text.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)) is { } l)
                    return (p, path, l.Box);
        }
        return null;
    }

    /// <summary>Pages first..last (1-based, cut to the manual's length) of the aircraft's manual as a
    /// new PDF; null when the manual is not held or no page is in the range.</summary>
    public byte[]? Pages(string aircraft, string manual, int first, int last)
    {
        if (FileOf("Manuals", aircraft, manual, ".pdf") is not { } file) return null;
        using var document = PdfDocument.Open(file);
        int from = Math.Max(first, 1), to = Math.Min(last, document.NumberOfPages);
        if (from > to) return null;
        var builder = new PdfDocumentBuilder();
        for (int n = from; n <= to; n++) builder.AddPage(document, n);
        return builder.Build();
    }

    /// <summary>The first page of the aircraft's manual whose text holds the words, or null.</summary>
    public int? PageWith(string aircraft, string manual, string words)
    {
        if (FileOf("Manuals", aircraft, manual, ".pdf") is not { } file) return null;
        using var document = PdfDocument.Open(file);
        return document.GetPages().FirstOrDefault(p => p.Text.Contains(words.Trim(), StringComparison.OrdinalIgnoreCase))?.Number;
    }
}
