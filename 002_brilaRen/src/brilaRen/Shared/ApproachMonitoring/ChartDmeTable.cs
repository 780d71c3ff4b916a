using System.Text.Json;

namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>
/// Pure parser for the DME minimum-altitude table JSON
/// ({station, points:[{dme,alt}]}).
/// </summary>
public static class ChartDmeTable
{
    /// <summary>
    /// Parses to (station, rows). station is trimmed and upper-cased;
    /// rows are the points with dme &gt; 0 and alt &gt; 0, sorted dme
    /// descending. Null/empty/invalid JSON yields ("", []) — never throws;
    /// unknown keys are ignored.
    /// </summary>
    public static (string Station, List<(double Dme, double Alt)> Rows) Parse(string? json)
    {
        // Created before the try so the early returns and the catch can hand back an empty list.
        var rows = new List<(double Dme, double Alt)>();
        if (string.IsNullOrWhiteSpace(json)) return ("", rows);
        try
        {
            // Malformed JSON throws JsonException here, which the catch turns into ("", []).
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return ("", rows);

            // A missing station, or a station that is not a JSON string, gives "".
            string station = root.TryGetProperty("station", out var sk)
                             && sk.ValueKind == JsonValueKind.String
                           ? (sk.GetString() ?? "").Trim().ToUpperInvariant()
                           : "";

            if (root.TryGetProperty("points", out var pts)
                && pts.ValueKind == JsonValueKind.Array)
            {
                // Point entries of the wrong shape are skipped one by one, so one bad point does
                // not drop the whole table.
                foreach (var p in pts.EnumerateArray())
                {
                    if (p.ValueKind != JsonValueKind.Object) continue;
                    if (!p.TryGetProperty("dme", out var dk) || dk.ValueKind != JsonValueKind.Number) continue;
                    if (!p.TryGetProperty("alt", out var ak) || ak.ValueKind != JsonValueKind.Number) continue;
                    double dme = dk.GetDouble(), alt = ak.GetDouble();
                    // Zero or negative values are dropped, so every row has dme > 0 and alt > 0.
                    if (dme <= 0 || alt <= 0) continue;
                    rows.Add((dme, alt));
                }
            }
            // Duplicate dme values are kept, and each keeps its own altitude.
            return (station, rows.OrderByDescending(x => x.Dme).ToList());
        }
        catch (JsonException)
        {
            return ("", rows);
        }
    }
}
