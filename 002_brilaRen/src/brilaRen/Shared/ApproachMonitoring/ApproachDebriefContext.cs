namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>One point of declared final-approach guidance.</summary>
public sealed record FinalFix(string Ident, double Lat, double Lon, string Role, double? AltFt, string AltDesc);

/// <summary>
/// Everything one approach-debrief scoring pass needs, prepared before the
/// pass starts: the runway threshold, the declared approach minimums, the
/// callout geometry, and the declared final-approach fixes.
/// </summary>
public sealed class ApproachDebriefContext
{
    /// <summary>Selected approach ident, e.g. "I22L", "RNV21X", "L21L".</summary>
    public string ApproachIdent { get; set; } = "";

    /// <summary>Runway designator, e.g. "22L".</summary>
    public string Runway { get; set; } = "";

    /// <summary>Runway threshold position and elevation.</summary>
    public double ThresholdLat { get; set; }
    /// <summary>
    /// Latitude and longitude are in degrees, the same form as DebriefSample.Lat and Lon.
    /// </summary>
    public double ThresholdLon { get; set; }
    /// <summary>
    /// Elevation is in feet, the same unit as DebriefSample.AltFt and MinimumFt.
    /// </summary>
    public double ThresholdElevFt { get; set; }

    /// <summary>Landing runway TRUE heading in degrees (0..360).</summary>
    public double RunwayTrueDeg { get; set; }

    /// <summary>Glide-path datum; null = unknown.</summary>
    public double? StationLat { get; set; }
    /// <summary>
    /// StationLat and StationLon are both null when the datum is unknown.
    /// </summary>
    public double? StationLon { get; set; }

    public string StationIdent { get; set; } = "";

    /// <summary>Effective declared minimum for the debrief verdict.
    /// Null = none known.</summary>
    public double? MinimumFt { get; set; }
    /// <summary>
    /// True when MinimumFt came from an MDA-type line, as ChartMinimums.Pick reports it.
    /// </summary>
    public bool MinimumIsMda { get; set; }
    /// <summary>
    /// Display text for the minimum, for example the label built by ChartMinimums.Pick.
    /// </summary>
    public string MinimumLabel { get; set; } = "";

    /// <summary>Threshold crossing height and glide-path angle.</summary>
    public double TchFt { get; set; } = 50d;
    /// <summary>
    /// Defaults are a 50 ft threshold crossing height and a 3 degree path.
    /// </summary>
    public double PathAngleDeg { get; set; } = 3d;

    /// <summary>Landing-gear/flap setup bands for the profile-parameter rows.</summary>
    public AircraftApproachProfile? Profile { get; set; }

    /// <summary>User's selected landing flap notch.</summary>
    public int? LandingFlapsIndex { get; set; }

    /// <summary>Declared final-approach guidance (FAF/step-downs/MAP).</summary>
    public List<FinalFix> Final { get; set; } = new();

    /// <summary>DME altitude table as returned by
    /// <see cref="ChartDmeTable.Parse"/>: the station label and the
    /// DME/altitude rows, sorted dme descending (furthest fix first).</summary>
    public string DmeTableStation { get; set; } = "";
    /// <summary>
    /// Callers rely on dme-descending order, so the first row is the furthest fix.
    /// </summary>
    public List<(double Dme, double Alt)> DmeTable { get; set; } = new();
}
