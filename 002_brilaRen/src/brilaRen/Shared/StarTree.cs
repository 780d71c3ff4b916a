/*
 * Holds a STAR as styled waypoint branches: enroute transitions, one common route and runway
 * transitions, which GetAllBranches flattens into that order.
 */
using CyvaNia.Shared;

namespace brilaRen.Shared;

public class StarBranch
{
    public string? Name { get; set; }
    public BranchType Type { get; set; }

    public string? HexColor { get; set; }
    public double LineThickness { get; set; }
    public bool IsDashed { get; set; }

    public List<PlaceMark> Waypoints { get; set; } = new();
}

public class StarTree
{
    public string? StarName { get; set; }

    public List<StarBranch> EnrouteBranches { get; set; } = new();
    public StarBranch CommonRoute { get; set; } = new();
    public List<StarBranch> RunwayBranches { get; set; } = new();

    public List<StarBranch> GetAllBranches()
    {
        var all = new List<StarBranch>();
        all.AddRange(EnrouteBranches);
        // The common route starts as an empty branch, so it is left out until it holds waypoints;
        // enroute and runway branches are always included.
        if (CommonRoute.Waypoints.Count > 0) all.Add(CommonRoute);
        all.AddRange(RunwayBranches);
        return all;
    }
}
