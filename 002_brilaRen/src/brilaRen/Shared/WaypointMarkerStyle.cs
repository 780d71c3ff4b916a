namespace brilaRen.Shared;

/// <summary>
/// A flight-plan waypoint marker's presentation: a colour (a hex string,
/// "#RRGGBB"), a shape symbol, its size and label.
/// <see cref="WaypointStyleResolver.GetStyle"/> returns one per waypoint.
/// </summary>
public class WaypointMarkerStyle
{
    /// <summary>Hex color string, e.g. "#RRGGBB".</summary>
    public string? ColorHex { get; set; }

    /// <summary>The marker's shape symbol - see <see cref="MarkerShape"/>.
    /// Defaults to <see cref="MarkerShape.Circle"/>.</summary>
    public MarkerShape Shape { get; set; }

    /// <summary>Marker size in pixels.</summary>
    public double MarkerSize { get; set; }

    /// <summary>The marker's name label, drawn next to it (and, with
    /// <see cref="ShowAltitudeLabel"/> on, the altitude under it).</summary>
    public string? LabelText { get; set; }

    /// <summary>Whether to draw the altitude under the name label (when the
    /// waypoint has an altitude).</summary>
    public bool ShowAltitudeLabel { get; set; }
}
