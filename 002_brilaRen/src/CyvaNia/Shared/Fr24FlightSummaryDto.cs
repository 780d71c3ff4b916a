namespace CyvaNia.Shared;

/// <summary>
/// Short summary of a FlightRadar24 flight returned to the browser.
/// </summary>
public class Fr24FlightSummaryDto
{
    /// <summary>
    /// All fields are preformatted strings and default to empty, never null.
    /// </summary>
    public string Fr24Id { get; set; } = "";
    public string Flight { get; set; } = "";
    public string Callsign { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string DepTimeUtc { get; set; } = "";
    public string ArrTimeUtc { get; set; } = "";
    public string Status { get; set; } = "";
}
