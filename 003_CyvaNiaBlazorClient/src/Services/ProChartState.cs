namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Shared display state for the 2D and 3D charts; it holds data and flags only and does not raise
/// change events.
/// </summary>
public class ProChartState
{
    public bool ShowChart2D { get; set; } // Toggle states for the right dock
    public bool ShowChart3D { get; set; }

    // Overall state variables
    public bool DataLoaded { get; set; }
    public string StatusMessage { get; set; } = "Loading...";

    // Filtered FR24 datasets for 2D and 3D lines
    public List<object> Fr24AltData { get; set; } = new();
    /// <summary>
    /// Each list is plotted as a series, so matching 2D or 3D series must stay the same length and
    /// in the same order.
    /// </summary>
    public List<object> Fr24SpdData { get; set; } = new();
    public List<object> Fr24_3d_X { get; set; } = new();
    public List<object> Fr24_3d_Y { get; set; } = new();
    public List<object> Fr24_3d_Z { get; set; } = new();
    public List<object> Fr24_3d_Zspd { get; set; } = new();

    // Filtered Live Stream datasets for 2D and 3D lines
    public List<object> LiveAltData2D { get; set; } = new();
    public List<object> LiveSpdData2D { get; set; } = new();

    /// <summary>
    /// Live series mirror the FR24 ones so the two tracks can be drawn on the same axes.
    /// </summary>
    public List<object> Live_3d_X { get; set; } = new();
    public List<object> Live_3d_Y { get; set; } = new();
    public List<object> Live_3d_Z { get; set; } = new();
    public List<object> Live_3d_Zspd { get; set; } = new();

    // Arrival reference coordinates
    public double ArrLat { get; set; }
    public double ArrLon { get; set; }
    /// <summary>
    /// Used with ArrLat and ArrLon as the reference for placing tracks relative to the arrival.
    /// </summary>
    public double RefBearing { get; set; }
    public DateTimeOffset LandingTime { get; set; }
}
