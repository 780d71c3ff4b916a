using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// The event (runway-in-use) chart pack: from what ATIS says is active, or else from the wind, work out which runway directions to load and the procedures on them.
/// </summary>
public static class EventChartPack {
    public sealed record Item(string Kind, string Name, string Runways, string Why);

    // Groups the runways by number (leading zeros dropped, e.g. 07L and 07R -> "7"), then returns the chosen direction and its opposite.
    private static List<(string Dir, List<string> Rws)> Directions(IReadOnlyList<string> runways, string inUse, (int Deg, int Kt)? wind, out string why) {
        // Entries of two characters or fewer are dropped, and so is any entry with no digits
        // (empty key). Sorting inside each group gives a stable L/C/R order.
        var dirs = runways.Select(r => r.Trim().ToUpperInvariant()).Where(r => r.Length > 2)
            .GroupBy(r => Regex.Match(r, @"\d+").Value.TrimStart('0')).Where(g => g.Key.Length > 0)
            .Select(g => (Dir: g.Key, Rws: g.OrderBy(x => x, StringComparer.Ordinal).ToList())).ToList();
        why = "";
        if (dirs.Count == 0) {
            return dirs;
        }
        (string Dir, List<string> Rws)? pick = null;
        // 1) the ATIS: 'landing/departing runway 25R'
        string use = Regex.Match(inUse ?? "", @"\d+").Value.TrimStart('0');
        if (use.Length > 0) {
            var d = dirs.FirstOrDefault(d => d.Dir == use);
            // A default tuple has a null list, so this is how a miss from FirstOrDefault is
            // detected.
            if (d.Rws != null) {
                pick = d;
                why = "in use (ATIS)";
            }
        }
        // 2) else, with a wind of 3 kt or more, the direction facing into the wind
        if (pick is null && wind is { Kt: >= 3 } w) {
            // Runway numbers are tens of degrees, so "25" faces 250°. The cosine peaks at 1 for
            // the direction whose heading matches the wind's origin, e.g. wind 240° picks 25 over
            // 7.
            pick = dirs.OrderByDescending(d => Math.Cos((w.Deg - int.Parse(d.Dir) * 10) * Math.PI / 180)).First();
            why = $"into the wind now ({w.Deg:000}° {w.Kt} kt)";
        }
        if (pick is null) {
            why = "no ATIS and no wind to choose by: both directions";
            // With nothing to choose by, the lowest runway number is taken, and its reciprocal is
            // added below.
            pick = dirs.OrderBy(d => int.Parse(d.Dir)).First();
        }
        var two = new List<(string, List<string>)> { pick.Value };
        // Wraps the reciprocal into 1..36 rather than 0..35: 9 -> 27, 27 -> 9, 18 -> 36 and 36 ->
        // 18.
        int opp = (int.Parse(pick.Value.Dir) + 18 - 1) % 36 + 1;
        // The opposite direction may be missing, for example a one-way runway. The result then has
        // only the picked direction.
        var other = dirs.FirstOrDefault(d => int.Parse(d.Dir) == opp);
        if (other.Rws != null) {
            two.Add(other);
        }
        return two;
    }

    // Procedures whose transition (in parentheses) is empty, 'ALL', not a runway, or one of the given runways;
    // a runway transition ending in B serves every parallel runway (L/R/C) of that number.
    private static List<string> Procs(IReadOnlyList<string> procs, List<string> runways) => procs
        .Select(p => (Name: p.Split(' ')[0], Tr: Regex.Match(p, @"\((.*)\)").Groups[1].Value.ToUpperInvariant()))
        .Where(p => p.Name.Length > 0 && (p.Tr.Length == 0 || p.Tr == "ALL" || !p.Tr.StartsWith("RW") || runways.Any(rw => Serves(p.Tr, rw))))
        .Select(p => p.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>
    /// "RW25B" serves RW25L, RW25R and RW25C, because the trailing B is dropped before comparing.
    /// </summary>
    private static bool Serves(string tr, string rw) => tr == rw || tr.EndsWith("B") && rw.Length > 2 && "LRC".Contains(rw[rw.Length - 1]) && tr[..^1] == rw[..^1];

    // Which approach family to open first: I (ILS) > P (GLS) > X (LDA) > L (LOC) > R, H (RNP) > D (VOR/DME) > V, S (VOR) > Q (NDB/DME) > N (NDB) > B (LOC/BC), other letters after those
    private static int ApproachRank(string ident) => ident.Length == 0 ? 99 : "IPXLRHDVSQNB".IndexOf(char.ToUpperInvariant(ident[0])) is var i && i >= 0 ? i : 50;

    /// <summary>
    /// Same type letter and same runway means variants of one approach, e.g. two ILS approaches on
    /// one runway.
    /// </summary>
    private static bool SameApproach(string a, string b) => a.Length > 0 && b.Length > 0 && a[0] == b[0] && Regex.Match(a, @"\d+[LRC]?").Value == Regex.Match(b, @"\d+[LRC]?").Value;

    public static string ApproachName(string ident) {
        var m = Regex.Match(ident, @"^([A-Z])(\d+[LRC]?)"); // the approach type letter, then the runway
        return !m.Success ? ident : (m.Groups[1].Value switch { "I" => "ILS", "L" => "LOC", "R" or "H" => "RNP", "D" => "VOR/DME", "V" => "VOR", "N" => "NDB", "Q" => "NDB/DME", "S" => "VOR", "X" => "LDA", "P" => "GLS", "B" => "LOC/BC", _ => m.Groups[1].Value }) + " " + m.Groups[2].Value;
    }

    private static string Join(List<string> rws) => string.Join("/", rws.Select(r => r.Replace("RW", "")));

    /// <summary>
    /// The whole pack: up to 2 directions each for arrivals and departures. Arrivals prefer runways that have an instrument approach; STARs and the best-ranked
    /// approach go with the landing directions, SIDs with the departure directions. Each item carries why its direction was chosen (ATIS or wind).
    /// </summary>
    public static List<Item> Build(IReadOnlyList<string> sids, IReadOnlyList<string> stars, IReadOnlyList<string> depRunways, IReadOnlyList<string> arrRunways, IReadOnlyDictionary<string, List<string>> approachesByRunway, string depInUse, string arrInUse, (int Deg, int Kt)? depWind, (int Deg, int Kt)? arrWind) {
        var items = new List<Item>();
        var withApch = arrRunways.Where(rw => approachesByRunway.TryGetValue(rw, out var a) && a.Count > 0).ToList();
        // Falls back to all arrival runways when none has an approach, so that STARs can still be
        // listed.
        var arrDirs = Directions(withApch.Count > 0 ? withApch : (IReadOnlyList<string>)arrRunways, arrInUse, arrWind, out var arrWhy);
        var depDirs = Directions(depRunways, depInUse, depWind, out var depWhy);
        for (int i = 0; i < 2; i++) {
            string reason = i == 0 ? arrWhy : "the other direction, if the wind changes";
            if (i < arrDirs.Count) {
                var rws = arrDirs[i].Rws;
                foreach (var s in Procs(stars, rws)) {
                    items.Add(new Item("STAR", s, Join(rws), reason));
                }
                // Only the first runway of the backup direction gets an approach, which keeps the
                // pack short.
                foreach (var rw in i == 0 ? rws : rws.Take(1)) { // every runway of the main direction, only the first of the other
                    if (approachesByRunway.TryGetValue(rw, out var apps) && apps.Count > 0) {
                        // Ties in rank are broken by ordinal name, so the chosen approach does not
                        // depend on list order.
                        var top = apps.OrderBy(a => ApproachRank(a)).ThenBy(a => a, StringComparer.Ordinal).First();
                        int variants = apps.Count(a => SameApproach(a, top));
                        items.Add(new Item("APP", ApproachName(top) + (variants <= 1 ? "" : $" ({variants} variants: {string.Join(", ", apps.Where(a => SameApproach(a, top)).OrderBy(a => a))})"), rw.Replace("RW", ""), reason));
                    }
                }
            }
            if (i < depDirs.Count) {
                foreach (var s in Procs(sids, depDirs[i].Rws)) {
                    items.Add(new Item("SID", s, Join(depDirs[i].Rws), i == 0 ? depWhy : "the other direction, if the wind changes"));
                }
            }
        }
        return items;
    }
}
