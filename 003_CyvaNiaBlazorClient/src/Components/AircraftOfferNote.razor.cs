using Microsoft.AspNetCore.Components;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Notice for pilots whose aircraft is not in SFM yet: it can be added for a one-time fee, or built by the
/// pilot and sent for review.
/// </summary>
public partial class AircraftOfferNote
{
    /// <summary>
    /// Passed straight to the alert's Class, so a caller's value replaces the "mb-4" default
    /// entirely rather than adding to it.
    /// </summary>
    [Parameter]
    public string Class { get; set; } = "mb-4";
}
