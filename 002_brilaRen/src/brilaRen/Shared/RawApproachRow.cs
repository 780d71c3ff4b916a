/*
 * Carries one approach leg as raw columns, which the approach processor orders by SequenceNumber
 * and decodes into an approach waypoint.
 */
namespace brilaRen.Shared;

/// <summary>
/// An approach row read from the database or from the ARINC stream.
/// </summary>
public class RawApproachRow
{
    public string? FixIdentifier { get; set; }
    public double FixLatitude { get; set; }
    public double FixLongitude { get; set; }
    public int Altitude_1 { get; set; }
    public int SequenceNumber { get; set; }
    /// <summary>
    /// Only the first trimmed character of each description code is read.
    /// </summary>
    public string? WaypointDescriptionCode1 { get; set; }
    public string? WaypointDescriptionCode2 { get; set; }
    public string? WaypointDescriptionCode3 { get; set; }
    public string? WaypointDescriptionCode4 { get; set; }
    public string? PathAndTermination { get; set; }
    public string? TurnDirection { get; set; }
    public double CenterLat { get; set; }
    public double CenterLon { get; set; }
    /// <summary>
    /// Hundredths of a degree; zero means no glide path angle.
    /// </summary>
    public double VerticalAngle { get; set; }
}
