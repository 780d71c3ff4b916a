namespace CyvaNia.Shared;

/// <summary>Livery details the sim reports for the loaded aircraft.</summary>
public class SimLiveryInfo
{
    /// <summary>
    /// Each field defaults to "" so matching code can concatenate them without null checks.
    /// </summary>
    public string Title { get; set; } = "";

    public string Livery { get; set; } = "";

    public string Folder { get; set; } = "";

    public string Airline { get; set; } = "";
}
