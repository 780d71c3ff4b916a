/*
 * Node holds a position and A* search state (G cost so far, H estimate, F their sum, Parent
 * back-link); Edge links to a target node with a weight and taxiway name.
 */
using System.Globalization;
using System.Linq;

namespace brilaRen.Shared;

public class Node
{
    public double Lat { get; set; }
    public double Lon { get; set; }
    /// <summary>
    /// Invariant culture keeps this key locale-independent, so equal coordinates always give equal
    /// ids.
    /// </summary>
    public string Id => Lat.ToString(CultureInfo.InvariantCulture) + "," + Lon.ToString(CultureInfo.InvariantCulture);
    
    // A* metrics
    public double G { get; set; } // Actual cost from start
    public double H { get; set; } // Estimated cost to destination
    public double F => G + H;
    public Node? Parent { get; set; }

    public Node(double lat, double lon)
    {
        Lat = lat;
        Lon = lon;
    }
}

public class Edge
{
    public Node Target { get; set; } = null!;
    public double Weight { get; set; }
    public string TaxiwayName { get; set; } = null!; // e.g. "A", "C"
}
