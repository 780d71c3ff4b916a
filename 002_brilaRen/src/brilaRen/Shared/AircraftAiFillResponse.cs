namespace brilaRen.Shared;

/// <summary>
/// A draft of an aircraft settings file, filled in by AI.
/// </summary>
public class AircraftAiFillResponse
{
    /// <summary>
    /// Ints default to zero, so a value the fill left out reads as 0 rather than absent.
    /// </summary>
    public int MaxTakeoffWeight { get; set; }

    public int TOLength { get; set; }

    /// <summary>
    /// The property name is kept as spelled, since serialised field names follow it.
    /// </summary>
    public int LandingLenght { get; set; }

    public int Flaps1 { get; set; }

    public int Flaps2 { get; set; }

    public int Flaps3 { get; set; }

    public int Flaps4 { get; set; }

    public int Flaps5 { get; set; }

    public int MaxClimbRateFpm { get; set; }

    public int CruiseSpeed { get; set; }

    /// <summary>A note about anything worth a look in this reading.</summary>
    public string Comment { get; set; } = "";

    /// <summary>
    /// Automation values keyed by the AircraftAutomationColumns names.
    /// </summary>
    public Dictionary<string, int> Automation { get; set; } = [];
}
