namespace brilaRen.Shared;

/// <summary>
/// The styling convention for a flight plan waypoint, shared by the apps.
/// </summary>
public static class WaypointStyleResolver
{
    /// <summary>
    /// Style for a waypoint's marker: meaning from the waypoint's data flags
    /// (runway, FAF, MAPt, IAF, IF, missed approach, navaid, fly-over),
    /// colour chosen here.
    /// </summary>
    public static WaypointMarkerStyle GetStyle(ApproachWaypoint wp)
    {
        var style = new WaypointMarkerStyle
        {
            LabelText = wp.Name,
            ShowAltitudeLabel = wp.Altitude > 0,
            MarkerSize = 12,
            Shape = MarkerShape.Circle,
            ColorHex = "#FFFFFF"
        };
        // The runway test comes first, so a runway that is also flagged as the MAPt still draws as
        // a runway.
        if (wp.FixTypeChar == 'G' || wp.Name.StartsWith("RW"))
        {
            style.ColorHex = "#00FF66";
            style.Shape = MarkerShape.RunwayIcon;
            style.MarkerSize = 18;
            return style;
        }
        // The checks run in a fixed order and the first match wins. A fix that is both FAF and IAF
        // shows as the FAF, so reordering changes markers.
        if (wp.IsFAF)
        {
            style.ColorHex = "#FF3300";      // Red-orange: FAF
            style.Shape = MarkerShape.MalteseCross;
            style.MarkerSize = 16;
            return style;
        }
        if (wp.IsMAPt)
        {
            style.ColorHex = "#FFC800";      // Gold
            style.Shape = MarkerShape.Square;
            style.MarkerSize = 14;
            return style;
        }
        if (wp.IsIAF)
        {
            style.ColorHex = "#00E5FF";      // Cyan
            style.Shape = MarkerShape.Triangle;
            style.MarkerSize = 15;
            return style;
        }
        if (wp.IsIF)
        {
            style.ColorHex = "#0088FF";      // Blue
            style.Shape = MarkerShape.Diamond;
            style.MarkerSize = 15;
            return style;
        }
        // Missed-approach fixes are slightly smaller than the default, and keep the fly-over
        // distinction.
        if (wp.IsMissedApproach)
        {
            style.ColorHex = "#FF5555";      // Red
            style.MarkerSize = 11;
            style.Shape = wp.FlyOverChar == 'Y'
                ? MarkerShape.FilledCircle
                : MarkerShape.Circle;
            return style;
        }
        // Navaids are tested after the approach roles, so a VOR that is the IAF draws as the IAF.
        if (wp.FixTypeChar == 'V' || wp.FixTypeChar == 'N')
        {
            style.ColorHex = "#A066FF";      // Violet; VORTAC/VOR/NDB
            style.Shape = MarkerShape.RadioNavaid;
            style.MarkerSize = 15;
            return style;
        }
        if (wp.SpecialFuncChar == 'S')
        {
            style.ColorHex = "#FFDD44";      // Yellow
            style.MarkerSize = 12;
            return style;
        }
        // Any other fix: plain white circle, filled when it is fly-over
        if (wp.FlyOverChar == 'Y')
        {
            style.Shape = MarkerShape.FilledCircle;
            style.MarkerSize = 14;
        }
        return style;
    }

}
