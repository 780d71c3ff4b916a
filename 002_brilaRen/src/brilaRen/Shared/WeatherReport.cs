using System;
using System.Collections.Generic;

namespace brilaRen.Shared;

/// <summary>A single parsed METAR: typed wind/vis/ceiling + flight category.
/// RawText keeps the original report text.</summary>
public class MetarReport
{
    public string Icao { get; set; } = "";
    public DateTime? ObservedUtc { get; set; }
    /// <summary>
    /// Null when the report gives no direction.
    /// </summary>
    public int? WindDirectionDegT { get; set; }
    public int? WindSpeedKt { get; set; }
    public int? WindGustKt { get; set; }
    /// <summary>
    /// Statute miles and may hold a fraction.
    /// </summary>
    public double? VisibilitySm { get; set; }
    /// <summary>
    /// Null when no ceiling is reported.
    /// </summary>
    public int? CeilingFt { get; set; }
    public double? TemperatureC { get; set; }
    public double? DewPointC { get; set; }
    public double? AltimeterInHg { get; set; }
    /// <summary>
    /// Stays UNKNOWN until a category is set.
    /// </summary>
    public string FlightCategory { get; set; } = "UNKNOWN";
    public string RawText { get; set; } = "";
    /// <summary>Place name for the ICAO, if known.</summary>
    public string? Name { get; set; }
}

public class MetarResponse
{
    public List<MetarReport> Reports { get; set; } = new();
}
