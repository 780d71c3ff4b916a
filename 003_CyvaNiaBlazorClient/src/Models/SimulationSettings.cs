namespace CyvaNiaBlazorClient.Models;

public class SimulationSettings
{
    public int SimulatedAltitude { get; set; }
    public int SimulatedSpeed { get; set; }
    public CoordinateSystem CoordinateSystem { get; set; }
    public int ZoomLevel { get; set; }
    /// <summary>
    /// Off unless it is set explicitly.
    /// </summary>
    public bool AutoFollow { get; set; } = false;
}

/// <summary>How coordinates are shown; no caller names a system yet.</summary>
public enum CoordinateSystem { }
