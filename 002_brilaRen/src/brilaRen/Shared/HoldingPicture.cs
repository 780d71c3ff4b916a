using System.Globalization;
using System.Text;

namespace brilaRen.Shared;

/// <summary>
/// The holding requester's picture as a self-contained SVG: the official holding pattern with
/// the expected entry track and the protected sectors, and the aircraft's actual flown track
/// drawn over it with the outcome. No third-party map and nothing to download.
/// </summary>
public static class HoldingPicture
{
    /// <summary>
    /// Null and unrecognised names both give null, and parsing ignores case, so "teardrop" and
    /// "Teardrop" match alike.
    /// </summary>
    public static HoldEntryKind? Kind(string? name)
        => Enum.TryParse(name ?? "", ignoreCase: true, out HoldEntryKind k) ? k : null;

    /// <summary>
    /// Build the picture for a detail. <paramref name="size"/> is the square side in pixels;
    /// <paramref name="track"/> the position breadcrumbs (ts, lat, lon), or empty
    /// (the picture then shows the definition only).
    /// </summary>
    public static string Svg(HoldReportDetail d, IEnumerable<(long ts, double lat, double lon)> track, int size = 380)
    {
        var def = new HoldDefinition(d.Fix, d.Lat, d.Lon, d.InboundTrueDeg, d.RightTurns, d.Source, d.MissedApproach);
        // An unknown or missing expected entry falls back to the enum's default member rather than
        // failing.
        var kind = Kind(d.Expected).GetValueOrDefault();
        // Speeds of 60 kt or less are taken as not really flown, and the geometry uses 200 kt
        // instead; for example a breadcrumb speed of 0 draws a 200 kt hold.
        var hold = HoldingGeometry.Build(def, kind, d.SpeedKt > 60 ? d.SpeedKt : 200, d.AltFt,
                                         d.ArrivalTrueDeg, 4, d.LegMinutes, d.LegNm);

        // The flown track: from just before passing the fix until it was left (at most an
        // hour later), or six minutes on when it was not.
        long until = d.LeftTs is long left && left > d.PassedTs ? Math.Min(left, d.PassedTs + 3600)
            : d.PassedTs + 360;
        // Ninety seconds before passing the fix are kept so the line visibly arrives at the fix.
        // The points are sorted by time so the polyline never doubles back on out-of-order
        // breadcrumbs.
        var flown = track.Where(p => p.ts >= d.PassedTs - 90 && p.ts <= until)
            .OrderBy(p => p.ts)
            .Select(p => (p.lat, p.lon))
            .ToList();

        // Scale: fit the whole hold (arrival included) plus a margin.
        double k = Math.Cos(d.Lat * Math.PI / 180);
        (double x, double y) P((double lat, double lon) p)      // x,y in NM relative to the fix
            => ((p.lon - d.Lon) * 60 * k, (p.lat - d.Lat) * 60);
        // Every point that will be drawn is measured, or a line could run off the edge of the
        // picture.
        var allPts = hold.Racetrack.Concat(hold.EntryPath).Concat(flown)
            .Concat(hold.SectorLines.SelectMany(l => l))
            .Select(P).ToList();
        // The floor of 2 NM keeps a tiny or empty hold from zooming in without limit, and 8 % is
        // the margin. For example, a farthest point at 5 NM gives 5.4 NM.
        double maxNm = Math.Max(2, allPts.Max(p => Math.Max(Math.Abs(p.x), Math.Abs(p.y)))) * 1.08;
        // With size 380 and maxNm 5.4, the scale is about 35.2 pixels per NM, which is also the
        // length of the 1 NM scale bar.
        double scale = size / (2.0 * maxNm);   // pixels per NM

        (double px, double py) Px((double lat, double lon) p)
        {
            var (x, y) = P(p);
            // SVG y grows downward, so north (positive y) is subtracted from the centre.
            return (size / 2.0 + x * scale, size / 2.0 - y * scale); // north up
        }
        string Pl(IEnumerable<(double, double)> pts, string style)
            => $"<polyline points=\"{string.Join(" ", pts.Select(p => Px(p) is var (px, py) ? $"{Pj(px)},{Pj(py)}" : ""))}\" style=\"{style}\"/>";
        // The invariant culture keeps the decimal point a dot, since a comma would break the SVG
        // number lists.
        static string Pj(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        var s = new StringBuilder();
        s.Append(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {size} {size}\" width=\"{size}\" height=\"{size}\" " +
            $"style=\"background:#f6f8fa;border:1px solid #ccc;border-radius:6px;font-family:sans-serif\">");

        // Protected airspace sectors and sector names — in grey, so the eye goes to the
        // stuff that matters: the racetrack and the flown track.
        foreach (var line in hold.SectorLines)
            s.Append(Pl(line, "fill:none;stroke:#9aa5b1;stroke-width:1.2;stroke-dasharray:5 4"));
        foreach (var (name, lat, lon) in hold.SectorLabels)
        {
            var (px, py) = Px((lat, lon));
            s.Append($"<text x=\"{Pj(px)}\" y=\"{Pj(py)}\" text-anchor=\"middle\" " +
                     $"style=\"font-size:11px;fill:#7b8794;font-weight:600\">{name}</text>");
        }

        // Published pattern and entry path.
        s.Append(Pl(hold.Racetrack, "fill:none;stroke:#0097a7;stroke-width:3"));
        s.Append(Pl(hold.EntryPath, "fill:none;stroke:#f9a825;stroke-width:3;stroke-dasharray:7 5"));

        // The flown track and the fix symbol.
        if (flown.Count > 1)
            s.Append(Pl(flown, "fill:none;stroke:#c51162;stroke-width:2.2"));

        var fix = Px((d.Lat, d.Lon));
        s.Append(
            $"<path d=\"M{Pj(fix.px)} {Pj(fix.py - 7)} l-6 11 h12 z\" style=\"fill:#111\"/>" +
            $"<text x=\"{Pj(fix.px + 8)}\" y=\"{Pj(fix.py - 8)}\" " +
            $"style=\"font-size:13px;font-weight:700;fill:#111\">{d.Fix}</text>");

        // North + scale + the legend.
        s.Append($"<text x=\"{size - 16}\" y=\"18\" text-anchor=\"middle\" style=\"font-size:12px;font-weight:700;fill:#444\">N</text>" +
                 $"<path d=\"M{size - 16} 22 v14\" style=\"stroke:#444;stroke-width:2\"/>");
        // The bar is drawn exactly scale pixels long, so it always spans one nautical mile.
        s.Append($"<path d=\"M10 {size - 12} h{Pj(scale)}\" style=\"stroke:#444;stroke-width:3\"/>" +
                 $"<text x=\"{Pj(14 + scale)}\" y=\"{size - 8}\" style=\"font-size:11px;fill:#444\">1 NM</text>");
        s.Append($"<text x=\"10\" y=\"18\" style=\"font-size:11px;fill:#0097a7;font-weight:600\">" +
                 $"hold: inbound {d.InboundMagDeg:000}°, {(d.RightTurns ? "right" : "left")} turns</text>");
        s.Append($"<text x=\"10\" y=\"32\" style=\"font-size:11px;fill:#b7791f;font-weight:600\">" +
                 $"expected: {d.Expected}{(d.Alternative is null ? "" : $" ({d.Alternative} also fine)")}</text>");
        s.Append($"<text x=\"10\" y=\"46\" style=\"font-size:11px;fill:#c51162;font-weight:600\">" +
                 $"flown: {(flown.Count > 1 ? d.Flown ?? "not recognised" : "no positions recorded")}</text>");
        s.Append("</svg>");
        return s.ToString();
    }
}
