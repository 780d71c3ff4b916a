namespace brilaRen.Shared;

/// <summary>
/// A MobiFlight name that backs a profile variable.
/// </summary>
public class AircraftMobiFlightDetailDto
{
    public int Id { get; set; }

    /// <summary>
    /// Empty string by default, never null, so callers can compare without a null check.
    /// </summary>
    public string CanonicalCode { get; set; } = "";

    public string MobiFlightName { get; set; } = "";
}
