/*
 * Holds the record of one flown hold as settable properties: the fix and its position, inbound
 * courses, turn side, the entry flown against the expected one, and the speed, altitude and timing
 * of the hold.
 */
namespace brilaRen.Shared;

/// <summary>Details of one flown hold.</summary>
public sealed class HoldReportDetail
{
    public string Fix { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double InboundTrueDeg { get; set; }
    public double InboundMagDeg { get; set; }
    public bool RightTurns { get; set; }
    public bool MissedApproach { get; set; }
    public string Source { get; set; } = "";
    /// <summary>
    /// Alternative and Flown have no initializer, so they start as null, while the other strings
    /// start empty.
    /// </summary>
    public string Alternative { get; set; }
    public string Flown { get; set; }                 // actual entry maneuver
    public string Expected { get; set; } = "";        // recommended/expected entry maneuver
    public double? ArrivalTrueDeg { get; set; }
    public double SpeedKt { get; set; }
    public double AltFt { get; set; }
    public long PassedTs { get; set; }
    public long? LeftTs { get; set; }
    public double? LegMinutes { get; set; }
    public double? LegNm { get; set; }                // recorded leg length; wins over speed×time
    /// <summary>
    /// Each element may be null, so a missing value keeps its place in the list.
    /// </summary>
    public List<double?> InboundSeconds { get; set; }
    public bool Exam { get; set; }
    public bool Surprise { get; set; }
}
