/*
 * Carries one aircraft's stored figures, checklist folder, MobiFlight names and an Automation map
 * of named integers between the parts of the program; it holds data only.
 */
namespace brilaRen.Shared;

public class AircraftDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string FolderCHK { get; set; } = "";
    public int MaxTakeoffWeight { get; set; }
    public int MaxLandingWeight { get; set; }
    public int TOLength { get; set; }
    public int LandingLenght { get; set; }
    public int Flaps1 { get; set; }
    public int Flaps2 { get; set; }
    public int Flaps3 { get; set; }
    public int Flaps4 { get; set; }
    public int Flaps5 { get; set; }
    public int MaxClimbRateFpm { get; set; }
    public int CruiseSpeed { get; set; }
    public string MobiFlight { get; set; } = "";
    public string MobiFlightName { get; set; } = "";
    public string Comment { get; set; } = "";

    /// <summary>
    /// Automation starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, int> Automation { get; set; } = new();
}
