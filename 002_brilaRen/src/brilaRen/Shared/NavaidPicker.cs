using System.Globalization;

namespace brilaRen.Shared;

/// <summary>
/// One station that an ident may resolve to. The ident alone is ambiguous, so several
/// candidates can share it.
/// </summary>
public sealed record NavaidCandidate(string Ident, double Lat, double Lon, string Region, double Altitude, string Owner)
{
    /// <summary>
    /// Owner is left out, so a ParseCsv round trip gives back an empty Owner. Invariant culture
    /// keeps '.' as the decimal mark, so numbers never add extra commas to the row.
    /// </summary>
    public string Csv => string.Join(",",
        Ident, Lat.ToString(CultureInfo.InvariantCulture), Lon.ToString(CultureInfo.InvariantCulture),
        Region, Altitude.ToString(CultureInfo.InvariantCulture));
}

public static class NavaidPicker
{
    /// <summary>
    /// Choose one candidate for an ident that more than one station shares.
    ///
    /// <para>Candidates in <paramref name="region"/> are preferred; with
    /// <paramref name="strictRegion"/> set and none in the region, nothing is returned.
    /// Among those, candidates owned by <paramref name="near"/> are preferred.</para>
    ///
    /// <para>With a <paramref name="reference"/> position the nearest remaining candidate wins,
    /// unless it lies farther than <paramref name="maxKm"/>. Without one, the first candidate
    /// with no owner is returned, else the first candidate.</para>
    /// </summary>
    public static NavaidCandidate? Pick(
        IReadOnlyList<NavaidCandidate> candidates,
        string region,
        string near,
        (double Lat, double Lon)? reference,
        double? maxKm,
        bool strictRegion = false)
    {
        var pool = candidates;
        // A null or blank region or near means no filter. Upper-casing here is only for the length
        // checks, since the comparisons ignore case anyway.
        region = (region ?? "").Trim().ToUpperInvariant();
        near = (near ?? "").Trim().ToUpperInvariant();

        if (region.Length > 0)
        {
            var inRegion = pool.Where(x => string.Equals(x.Region, region, StringComparison.OrdinalIgnoreCase)).ToList();
            // This is a soft filter. With no match the full list stays, unless strictRegion is
            // set.
            if (inRegion.Count > 0) pool = inRegion;
            else if (strictRegion) return null;
        }
        if (near.Length > 0)
        {
            var owned = pool.Where(x => string.Equals(x.Owner, near, StringComparison.OrdinalIgnoreCase)).ToList();
            // Owner matching only narrows the pool. If no owner matches, the region-filtered pool
            // is kept.
            if (owned.Count > 0) pool = owned;
        }

        var all = pool.ToList();
        // An empty candidate list gives null here, whatever the other arguments.
        if (all.Count == 0) return null;

        if (reference is (var lat, var lon))
        {
            // OrderBy is stable, so on equal distance the earlier candidate wins.
            var nearest = all.OrderBy(x => Km(lat, lon, x.Lat, x.Lon)).First();
            // A null maxKm means no distance cap.
            return maxKm is { } capKm && Km(lat, lon, nearest.Lat, nearest.Lon) > capKm
                ? null
                : nearest;
        }

        // With no position, candidates without an owner win over owned ones, and list order breaks
        // ties.
        return all.FirstOrDefault(x => x.Owner.Length == 0) ?? all[0];
    }

    /// <summary>The route path for one ident, complete with query string.</summary>
    public static string Url(string ident, string? region = null, string? near = null, double? lat = null, double? lon = null)
        => $"api/Navaid/{Uri.EscapeDataString((ident ?? "").Trim())}{Query(region, near, lat, lon)}";

    /// <summary>
    /// The optional query suffix alone, for callers that build their own path;
    /// <see cref="Url"/> uses it for the rest.
    /// </summary>
    public static string Query(string? region = null, string? near = null, double? lat = null, double? lon = null)
    {
        var q = new List<string>();
        if (!string.IsNullOrWhiteSpace(region)) q.Add("region=" + Uri.EscapeDataString(region.Trim()));
        if (!string.IsNullOrWhiteSpace(near)) q.Add("near=" + Uri.EscapeDataString(near.Trim()));
        // A position of exactly (0,0) is treated as no position.
        if (lat is { } la && lon is { } lo && double.IsFinite(la) && double.IsFinite(lo) && (la != 0 || lo != 0))
        {
            q.Add("lat=" + la.ToString(CultureInfo.InvariantCulture));
            q.Add("lon=" + lo.ToString(CultureInfo.InvariantCulture));
        }
        // This returns an empty string, not a lone "?", when no parameter applies.
        return q.Count > 0 ? "?" + string.Join("&", q) : "";
    }

    /// <summary>Inverse of <see cref="NavaidCandidate.Csv"/>. Null on a malformed row.</summary>
    public static NavaidCandidate? ParseCsv(string csv)
    {
        var p = (csv ?? "").Split(',');
        // Ident, lat and lon are required. Region and altitude are optional, and a bad or missing
        // altitude becomes 0.
        if (p.Length < 3
            || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var la)
            || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
            return null;
        return new NavaidCandidate(
            p[0].Trim(), la, lo,
            p.Length > 3 ? p[3].Trim() : "",
            p.Length > 4 && double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var al) ? al : 0,
            "");
    }

    /// <summary>Great-circle distance, km.</summary>
    public static double Km(double la1, double lo1, double la2, double lo2)
    {
        var dL = (la2 - la1) * Math.PI / 180;
        var dO = (lo2 - lo1) * Math.PI / 180;
        var a = Math.Sin(dL / 2) * Math.Sin(dL / 2)
              + Math.Cos(la1 * Math.PI / 180) * Math.Cos(la2 * Math.PI / 180)
              * Math.Sin(dO / 2) * Math.Sin(dO / 2);
        // Math.Min keeps rounding from pushing Asin's input past 1, which would give NaN. For
        // example, one degree of latitude is about 111.2 km.
        return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
