using System.Net.Http.Json;
using Microsoft.JSInterop;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// The edition check comes before IsEnabled: outside Community every feature is shown, even if it
/// is disabled.
/// </summary>
public interface IFeatureGate
{
    /// <summary>
    /// VISIBILITY, as distinct from IsEnabled (which also gates usability — the toggle's
    /// disabled state). COMMUNITY: a feature that is not enabled is HIDDEN rather than
    /// shown as a pointless disabled stub.
    /// </summary>
    bool IsShown(Feature feature) => !Edition.IsCommunity || IsEnabled(feature);

    Tier CurrentTier { get; }

    /// <summary>
    /// Whether a feature is usable at the current tier with quota remaining. Does NOT
    /// consume quota — quota is consumed only when the feature actually succeeds (call
    /// TryConsumeQuota at that point).
    /// </summary>
    bool IsEnabled(Feature feature);

    /// <summary>Consume one use of a quota-metered feature; false if it has none left.</summary>
    Task<bool> TryConsumeQuota(Feature feature);

    // For "• Licensed to <name> · expires to <date>" in the footer — from the same license validation.
    string? LicenseHolder { get; }
    /// <summary>
    /// Null when no expiry is available; the footer then has no date to show.
    /// </summary>
    DateTime? ExpiresAt { get; }
}
