// A stand-in for the CyvaNia server: saved IFR routes (kept in memory), a route line expanded over
// the sample airways, and an offline route found along them (Data/navdata.json).
using brilaRen.Shared;

namespace CyvaNiaServer;

public static class RoutesApi
{
    private static readonly List<MyRoute> Saved = new();
    private static int _nextId = 1;

    private static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
        double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 3440.065 * 2 * Math.Asin(Math.Sqrt(a));
    }

    private static RouteWaypoint Wp(NavSample.NavPoint p, string airway = "") =>
        new() { Ident = p.Ident, Lat = p.Latitude, Lon = p.Longitude, Airway = airway };

    /// <summary>"A AWY B" becomes A, the airway's fixes between them, B; DCT, the airports and unknown idents are left out.</summary>
    private static List<RouteWaypoint> Expand(NavSample nav, ExpandRouteRequest req)
    {
        var result = new List<RouteWaypoint>();
        var tokens = (req.Route ?? "").ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Split('/')[0]).Where(t => t != "DCT" && t != req.Dep?.ToUpperInvariant() && t != req.Arr?.ToUpperInvariant()).ToList();
        for (int i = 0; i < tokens.Count; i++)
        {
            var awy = nav.Airways.FirstOrDefault(a => a.Id == tokens[i]);
            if (awy != null && result.Count > 0 && i + 1 < tokens.Count)
            {
                int from = awy.Fixes.IndexOf(result[^1].Ident), to = awy.Fixes.IndexOf(tokens[i + 1]);
                if (from < 0 || to < 0) continue;
                var between = from < to ? awy.Fixes.GetRange(from + 1, to - from - 1) : awy.Fixes.GetRange(to + 1, from - to - 1).AsEnumerable().Reverse().ToList();
                result.AddRange(between.Select(f => Wp(nav.Point(f)!, awy.Id)));
            }
            else if (nav.Point(tokens[i], req.Arr) is { } p)
                result.Add(Wp(p, i > 0 && nav.Airways.Any(a => a.Id == tokens[i - 1]) ? tokens[i - 1] : ""));
        }
        return result;
    }

    /// <summary>The shortest way along the airways from the fix nearest the start to the one nearest the end.</summary>
    private static RouteGenResponse Find(NavSample nav, RouteGenRequest req)
    {
        var nodes = new Dictionary<string, Node>();
        Node NodeOf(string ident)
        {
            if (nodes.TryGetValue(ident, out var n)) return n;
            var p = nav.Point(ident)!;
            return nodes[ident] = new Node(p.Latitude, p.Longitude);
        }
        var names = new Dictionary<Node, string>();
        var edges = new Dictionary<Node, List<Edge>>();
        List<Edge> Out(Node n) => edges.TryGetValue(n, out var l) ? l : edges[n] = new();
        foreach (var awy in nav.Airways)
            for (int i = 0; i + 1 < awy.Fixes.Count; i++)
            {
                Node a = NodeOf(awy.Fixes[i]), b = NodeOf(awy.Fixes[i + 1]);
                names[a] = awy.Fixes[i]; names[b] = awy.Fixes[i + 1];
                double w = Nm(a.Lat, a.Lon, b.Lat, b.Lon);
                Out(a).Add(new Edge { Target = b, Weight = w, TaxiwayName = awy.Id });
                Out(b).Add(new Edge { Target = a, Weight = w, TaxiwayName = awy.Id });
            }
        Node Nearest(string? ident, double lat, double lon) => ident is { Length: > 0 } && nodes.TryGetValue(ident, out var n) ? n
            : nodes.Values.MinBy(n => Nm(lat, lon, n.Lat, n.Lon))!;
        var response = new RouteGenResponse { EdgesLoaded = edges.Values.Sum(l => l.Count) / 2 };
        if (nodes.Count == 0) return new RouteGenResponse { Status = "inputs", Error = "No airways in the sample." };
        Node start = Nearest(req.SidExitIdent, req.SidExitLat != 0 ? req.SidExitLat : req.DepLat, req.SidExitLon != 0 ? req.SidExitLon : req.DepLon);
        Node goal = Nearest(req.StarEntryIdent, req.StarEntryLat != 0 ? req.StarEntryLat : req.ArrLat, req.StarEntryLon != 0 ? req.StarEntryLon : req.ArrLon);

        // A*: the distance flown plus the great-circle distance still to go.
        var open = new PriorityQueue<Node, double>();
        var via = new Dictionary<Node, string>();
        foreach (var n in nodes.Values) { n.G = double.MaxValue; n.Parent = null; }
        start.G = 0;
        open.Enqueue(start, Nm(start.Lat, start.Lon, goal.Lat, goal.Lon));
        var closed = new HashSet<Node>();
        while (open.TryDequeue(out var cur, out _))
        {
            if (!closed.Add(cur)) continue;
            if (cur == goal) break;
            foreach (var e in Out(cur).Where(e => cur.G + e.Weight < e.Target.G))
            {
                e.Target.G = cur.G + e.Weight;
                e.Target.Parent = cur;
                via[e.Target] = e.TaxiwayName;
                open.Enqueue(e.Target, e.Target.G + Nm(e.Target.Lat, e.Target.Lon, goal.Lat, goal.Lon));
            }
        }
        response.NodesVisited = closed.Count;
        if (goal != start && goal.Parent == null) { response.Status = "no_path"; response.Error = "The airways do not connect."; return response; }
        for (var n = goal; n != null; n = n.Parent)
            response.Waypoints.Insert(0, new RouteWaypoint { Ident = names[n], Lat = n.Lat, Lon = n.Lon, Airway = via.GetValueOrDefault(n, "") });
        response.TotalDistanceNm = goal.G;
        return response;
    }

    public static void MapRoutesApi(this WebApplication app)
    {
        app.MapGet("/api/Routes/ifr", (string dep, string arr) =>
        {
            lock (Saved) return Results.Ok(Saved.Where(r => r.Deparr == dep.ToUpperInvariant() + "-" + arr.ToUpperInvariant()).ToList());
        });
        app.MapPost("/api/Routes/saved", (SaveRouteRequest req) =>
        {
            lock (Saved)
                Saved.Add(new MyRoute { Id = _nextId++, Deparr = req.Dep.ToUpperInvariant() + "-" + req.Arr.ToUpperInvariant(), Route = req.Route,
                    Altitude = req.Altitude, Aircraft = req.Aircraft, Source = req.Source, WaypointsJson = req.WaypointsJson });
            return Results.Ok();
        });
        app.MapDelete("/api/Routes/saved/{id:int}", (int id) =>
        {
            lock (Saved) return Saved.RemoveAll(r => r.Id == id) > 0 ? Results.Ok() : Results.NotFound();
        });
        app.MapPost("/api/Routes/expand", (ExpandRouteRequest req, NavSample nav) => Results.Ok(Expand(nav, req)));
        app.MapPost("/api/RouteGen/find", (RouteGenRequest req, NavSample nav) => Results.Ok(Find(nav, req)));
    }
}
