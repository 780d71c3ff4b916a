/*
 * Holds the server's reply when a metered feature use is counted.
 */
namespace CyvaNiaBlazorClient.Services;

public class ConsumeResult
{
    /// <summary>
    /// When the reply is missing, the caller treats it as allowed.
    /// </summary>
    public bool   Ok        { get; set; }
    public int    Remaining { get; set; }
    public string? Message  { get; set; }
}
