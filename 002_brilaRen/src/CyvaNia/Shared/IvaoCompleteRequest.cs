namespace CyvaNia.Shared;

/// <summary>Bridge posts the OAuth code + state back to the server to finish sign-in.</summary>
public class IvaoCompleteRequest
{
    /// <summary>
    /// Code and State are sent back exactly as the OAuth redirect delivered them.
    /// </summary>
    public string Code { get; set; } = "";
    public string State { get; set; } = "";
}
