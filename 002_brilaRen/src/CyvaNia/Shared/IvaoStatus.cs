namespace CyvaNia.Shared;

/// <summary>IVAO sign-in state for the UI. VID/Name only when signed in.</summary>
public class IvaoStatus
{
    /// <summary>
    /// Configured tells whether IVAO sign-in is set up at all, apart from whether a user is signed
    /// in.
    /// </summary>
    public bool Configured { get; set; }
    public bool SignedIn { get; set; }
    public string Vid { get; set; } = "";
    public string Name { get; set; } = "";
}
