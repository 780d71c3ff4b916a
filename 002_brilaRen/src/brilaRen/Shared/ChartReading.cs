using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

// Turning what the model SEES into coordinates.
//
// READING is split from MEASURING: the model only names what it can see in a fixed JSON
// shape (missed approach, frequencies, minimums, the DME table) and reports each fix with
// its printed coordinates, read back as text, plus the PIXEL position it finds for it.
// The four-corner geometry is then DERIVED in code from those pixel positions and their
// printed lat/lon, north up, and judged against the plate's own scale before the caller
// ever sees one.
public static class ChartReading
{
    // Cross-check on the derived corners: across and down the derived map must run at the
    // same scale to this fraction, or a symbol was taken from the wrong line.
    public const double MaxScaleMismatch = 0.08;

    // Each fix's printed coordinates are placed by the derived geometry; a fix that falls
    // further than this from its printed position means that geometry is wrong.
    public const double MaxCheckErrorNm = 2.0;
    public record PlateFix(string Name, double Lat, double Lon, double PixelX, double PixelY);

    /// <summary>
    /// The corners of the image, north up, derived from FIXES: pixels where the plate itself
    /// gives coordinates, each with the lat/lon printed against it. The pixel-to-ground
    /// scale comes from those printed coordinates, never from the file's pixel size; then
    /// every corner follows from the ground position of a pixel:
    ///   (0, 0)             top-left
    ///   (width, 0)         top-right
    ///   (width, height)    bottom-right
    ///   (0, height)        bottom-left
    /// in that order: corners[0]=TL, corners[1]=TR, [2]=BR, [3]=BL.
    /// Returns NULL -- and says why -- when the fixes do not determine a consistent,
    /// plausible map: the caller must then name the failure, not pin a chart anywhere.
    /// </summary>
    public static ChartGeoref.ChartCorners? NorthUpCorners(IReadOnlyList<PlateFix> fixes,
        double width, double height, out string reason)
    {
        // On success the reason stays empty; it is set only on a null return.
        reason = "";
        if (fixes == null || fixes.Count < 2 || width <= 0 || height <= 0)
        {
            reason = "fewer than 2 fixes with printed coordinates"; return null;
        }

        // Two points that the plate places FAR apart: take the pair that is widest in
        // pixels, and demand a sensible span in both directions.
        ChartReading.PlateFix f1 = null, f2 = null;
        double widest = 0;
        for (int i = 0; i < fixes.Count; i++)
            for (int j = i + 1; j < fixes.Count; j++)
            {
                // The product of the horizontal and vertical spans is the score, so a pair lined
                // up on one axis scores zero and the chosen pair is spread in both directions at
                // once.
                double extent = Math.Abs(fixes[i].PixelX - fixes[j].PixelX) * Math.Abs(fixes[i].PixelY - fixes[j].PixelY);
                if (extent > widest) { widest = extent; f1 = fixes[i]; f2 = fixes[j]; }
            }
        // Both spans must be at least 10% of the image; the divisions below rely on this, since it
        // rules out a zero pixel difference.
        if (f1 == null || f2 == null
            || Math.Abs(f1.PixelX - f2.PixelX) < width * 0.10
            || Math.Abs(f1.PixelY - f2.PixelY) < height * 0.10)
        {
            reason = "the fixes are too close together on the image"; return null;
        }

        // A point's ground position: the first fix's printed lat/lon, extended by degrees
        // per pixel MEASURED between the two. Across: east positive; down: south positive.
        // North up is asserted.
        double lonPerPx = (f2.Lon - f1.Lon) / (f2.PixelX - f1.PixelX);
        // Negated because pixel y grows downward while latitude grows northward, so on a north-up
        // plate both rates come out positive.
        double latPerPx = -(f2.Lat - f1.Lat) / (f2.PixelY - f1.PixelY);
        // A zero or negative rate means the fixes contradict east-right / north-up, whichever axis
        // it is on.
        if (lonPerPx <= 0 || latPerPx <= 0)
        {
            reason = "the fixes are not placed east-right / north-up"; return null;
        }

        (double Lon, double Lat) Ground(double px, double py) =>
            (f1.Lon + (px - f1.PixelX) * lonPerPx, f1.Lat - (py - f1.PixelY) * latPerPx);

        // Sanity: across and down must agree on scale, and the plate must be a PLAUSIBLE size
        // (the implied plate height in NM, not the pixel size, is what is checked).
        double lat = (f1.Lat + f2.Lat) / 2;
        // A degree of latitude is 60 NM and a degree of longitude shrinks by cos(lat). At 60°N,
        // 0.001°/px of longitude is 0.06 × 0.5 = 0.03 NM/px.
        double nmDown = latPerPx * 60, nmAcross = lonPerPx * 60 * Math.Cos(lat * Math.PI / 180);
        // This is relative to the larger scale, so it runs from 0 to 1. For example, 0.10 against
        // 0.11 NM/px gives 0.01 / 0.11 ≈ 9%, which exceeds the 8% limit and is rejected.
        double mismatch = Math.Abs(nmAcross - nmDown) / Math.Max(nmAcross, nmDown);
        if (mismatch > MaxScaleMismatch)
        {
            reason = $"the scales across and down differ by {mismatch:P0} (a symbol misplaced)"; return null;
        }
        // This is the implied plate height in NM; for example, 0.05 NM/px × 1000 px = 50 NM.
        double diameter = nmDown * height;
        if (diameter is < 3 or > 300)
        {
            reason = $"implausible plate size ({diameter:F0} NM)"; return null;
        }

        // Any fixes beyond the two that fix the map are CHECKS on it: each is placed back
        // by this geometry and must land near its printed coordinates.
        foreach (ChartReading.PlateFix extra in fixes.Where(f => !ReferenceEquals(f, f1) && !ReferenceEquals(f, f2)))
        {
            // The two fixes that defined the map are excluded by reference, so they are never
            // checked against themselves.
            var landed = Ground(extra.PixelX, extra.PixelY);
            // Flat-plane distance in NM, with longitude scaled at the extra fix's own latitude;
            // this is adequate over plate-sized spans.
            double nm = Math.Sqrt(Math.Pow((landed.Lon - extra.Lon) * 60 * Math.Cos(extra.Lat * Math.PI / 180), 2)
                + Math.Pow((landed.Lat - extra.Lat) * 60, 2));
            // A single misplaced check fix rejects the whole map rather than being dropped.
            if (nm > MaxCheckErrorNm)
            {
                reason = $"{extra.Name} falls {nm:F1} NM from its printed position"; return null;
            }
        }

        // The order must stay TL, TR, BR, BL, matching the summary above.
        return new ChartGeoref.ChartCorners(Ground(0, 0), Ground(width, 0), Ground(width, height), Ground(0, height));
    }

    static readonly Regex Numbers = new(@"\d+(?:[.,]\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// This matches only a double quote right after a digit and before a hemisphere letter, so the
    /// JSON's own string quotes are left alone.
    /// </summary>
    static readonly Regex SecondsQuote = new(@"(?<=\d)""(?=\s*[NSEWnsew])", RegexOptions.Compiled);

    static readonly Regex MissedApproachField =
        new(@"""missedApproach""\s*:\s*""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);

    // One FIX as read from the plate: a name, its printed latitude and longitude, and the
    // pixel position the model found for the point those coordinates describe.
    public record PlateFixRead(string Name, double Lat, double Lon, double X, double Y);

    public record PlateAnswer(string Text, string Approach, string Tower, string Atis,
        List<PlateFixRead> Fixes, string FixesJson, string MinimumsJson = "", string DmeTableJson = "");

    public static PlateAnswer ParseAnswer(string raw)
    {
        raw ??= "";
        // The model may wrap its JSON in prose; the span runs from the first brace to the last.
        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        // With no brace at all, the whole reply is treated as plain missed-approach text.
        if (start < 0)
            return new PlateAnswer(raw.Trim(), "", "", "", new List<PlateFixRead>(), "");

        // With no closing brace after the opening one, the rest is taken, and a truncated reply
        // falls to the catch below.
        string json = end > start ? raw.Substring(start, end - start + 1) : raw.Substring(start);
        json = SecondsQuote.Replace(json, "''");   // a bare seconds quote would end the JSON string: 37°10'57"N -> ''
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // When "frequencies" is absent this is an Undefined element, and Str then yields ""
            // for each frequency.
            JsonElement names = root.TryGetProperty("frequencies", out var n) ? n : default;

            // A fix's printed coordinates, read back as TEXT or as numbers; text is parsed
            // with the application's own coordinate reader.
            static double? Coord(JsonElement e, string name, bool latitude)
            {
                if (!e.TryGetProperty(name, out var v)) return null;
                // A numeric value is taken as signed decimal degrees as given; only text goes
                // through the range checks.
                if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
                if (v.ValueKind == JsonValueKind.String) return ParseCoordinate(v.GetString(), latitude);
                return null;
            }

            static double? Num(JsonElement e, string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

            var list = new List<PlateFixRead>();
            string fxJson = "";
            if (root.TryGetProperty("fixes", out var fx) && fx.ValueKind == JsonValueKind.Array)
            {
                // This keeps the raw array as sent, including entries dropped below.
                fxJson = fx.GetRawText();
                foreach (var f in fx.EnumerateArray())
                {
                    if (f.ValueKind != JsonValueKind.Object) continue;
                    if (Coord(f, "lat", true) is not double lat || Coord(f, "lon", false) is not double lon) continue;
                    if (Num(f, "x") is not double x || Num(f, "y") is not double y) continue;
                    // pixels must lie in the 0..1000 range
                    if (y < 0 || y > 1000 || x < 0 || x > 1000) continue;

                    list.Add(new PlateFixRead(Str(f, "name"), lat, lon, x, y));
                }
            }

            // A missing or non-array value becomes an empty array, so consumers always receive
            // valid JSON.
            string mins = root.TryGetProperty("minimums", out var m) && m.ValueKind == JsonValueKind.Array
                ? m.GetRawText() : "[]";
            string dme = root.TryGetProperty("dmeTable", out var d) && d.ValueKind == JsonValueKind.Object
                ? d.GetRawText() : "{\"station\":\"\",\"points\":[]}";
            return new PlateAnswer(Str(root, "missedApproach"), Str(names, "approach"),
                Str(names, "tower"), Str(names, "atis"), list, fxJson, mins, dme);
        }
        catch (JsonException)
        {
            // A truncated or malformed answer: the missed-approach field up to its closing
            // quote still yields its words; a reply whose shape is lost entirely must not
            // flow to the answer raw as JSON.
            var m = MissedApproachField.Match(json);
            // When the reply begins with '{' and nothing can be recovered, the text is empty so
            // raw JSON is never shown.
            string text = m.Success ? Regex.Unescape(m.Groups[1].Value)
                : raw.TrimStart().StartsWith("{") ? "" : raw.Trim();
            return new PlateAnswer(text, "", "", "", new List<PlateFixRead>(), "");
        }

        static string Str(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? (v.GetString() ?? "").Trim() : "";
    }

    /// <summary>
    /// A printed coordinate the model read as text ("39°06′58″N", "39.3461", "094°30.1'W")
    /// -> signed decimal degrees. Accepts degrees alone, degrees and decimal minutes, or all
    /// three parts; a hemisphere letter (S for latitude, W for longitude) or a minus sign
    /// makes it negative. Returns null when the text holds no readable coordinate, when
    /// minutes or seconds are not below 60, or when the value is outside the valid range.
    /// </summary>
    public static double? ParseCoordinate(string text, bool latitude)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string t = text.Trim().ToUpperInvariant();
        // A comma is accepted as the decimal separator; symbols such as ° ′ ″ only separate the
        // numbers.
        var nums = Numbers.Matches(t).Select(m => double.Parse(m.Value.Replace(',', '.'),
            CultureInfo.InvariantCulture)).ToList();
        // More than three numbers cannot be degrees, minutes and seconds, so the text is rejected.
        if (nums.Count == 0 || nums.Count > 3) return null;

        // For example, 39°06′58″ gives 39 + 6/60 + 58/3600 ≈ 39.1161.
        double value = nums[0] + (nums.Count > 1 ? nums[1] / 60 : 0) + (nums.Count > 2 ? nums[2] / 3600 : 0);

        // Minutes and seconds must be literally below 60.
        if (nums.Count > 1 && (nums[1] >= 60 || nums.Count > 2 && nums[2] >= 60))
            return null;

        // The letter may appear anywhere in the text; a leading minus also negates.
        bool negative = t.Contains(latitude ? 'S' : 'W') || t.TrimStart().StartsWith("-");
        if (negative) value = -value;
        // and within the hemisphere's own range
        return Math.Abs(value) <= (latitude ? 90 : 180) ? value : null;
    }
}
