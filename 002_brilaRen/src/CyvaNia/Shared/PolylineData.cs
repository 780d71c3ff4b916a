using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace CyvaNia.Shared;

/// <summary>
/// Represents a named polyline with vertices for radar visualization
/// </summary>
public class PolylineData
{
    /// <summary>
    /// Human-readable name for the polyline (e.g., "Caajai TMA Upper")
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// List of lat/lon coordinates defining the polyline vertices
    /// </summary>
    public List<PolylineLocation> Locations { get; set; } = new();
    
    /// <summary>
    /// Hex color code for rendering (e.g., "#2196F3")
    /// </summary>
    public string Color { get; set; } = "#2196F3";
    
    /// <summary>
    /// Stroke width in pixels
    /// </summary>
    public int StrokeWidth { get; set; } = 3;
    
    /// <summary>
    /// Opacity (0.0 - 1.0)
    /// </summary>
    public double Opacity { get; set; } = 0.7;
    
    /// <summary>
    /// Whether polyline should be rendered dashed
    /// </summary>
    public bool IsDashed { get; set; } = false;
    
    /// <summary>
    /// Layer grouping for visibility control (e.g., "base", "terrain", "restricted", "custom")
    /// </summary>
    public string Layer { get; set; } = "default";
}
