using System.Collections.Generic;

namespace CyvaNia.Shared;

// -----------------------------------------------------------------------------
// Import fixes & airways from X-Plane's native data (Resources/default data
// CIFP/*.dat + earth_nav.dat / earth_awy.dat) into flymins/flymin.
// -----------------------------------------------------------------------------

public class XPlaneImportRequest
{
    public string Folder { get; set; } = "";          // X-Plane 12 root (contains Resources/...)
    /// <summary>
    /// Starts empty rather than null, so it can be enumerated without a null check.
    /// </summary>
    public List<string> Airports { get; set; } = new();
    /// <summary>
    /// Defaults to true, so a request built without setting it still includes airways.
    /// </summary>
    public bool Airways { get; set; } = true;
}

/// <summary>
/// Counts start at zero and lists start empty, so any field left unset reads as zero or an empty
/// list, never null.
/// </summary>
public class XPlaneImportResult
{
    public int ProcFixes { get; set; }
    public int AirwayFixes { get; set; }
    public int UserFixes { get; set; }
    public int Inserted { get; set; }
    public int AlreadyKnown { get; set; }
    public string Error { get; set; } = "";
    public List<string> Sources { get; set; } = new();
    public List<string> AirportsAdded { get; set; } = new();
    public List<string> AirportsKnown { get; set; } = new();
    public List<string> AirportsNotFound { get; set; } = new(); // typed ICAO did not resolve
    public List<string> Unresolved { get; set; } = new();  // fix idents still unknown
    public List<string> InsertedIdents { get; set; } = new();  // fixes newly added (for the toast)
}

/// <summary>
/// Every string and list defaults to empty, never null, so a partly filled listing can still be
/// read.
/// </summary>
public class XPlaneFolderListing
{
    public string Path { get; set; } = "";
    public string Parent { get; set; } = "";
    public List<string> Folders { get; set; } = new();
    public List<string> XPlaneFiles { get; set; } = new();  // known X-Plane data file names present in this folder
    public string Error { get; set; } = "";
}
