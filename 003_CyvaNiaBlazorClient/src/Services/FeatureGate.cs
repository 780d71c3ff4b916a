using Microsoft.JSInterop;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Client-side feature gate. The tier is fixed at Free; a few features are unlocked for
/// every tier or depending on the edition (<see cref="Edition.IsCommunity"/>).
/// </summary>
public class FeatureGate : IFeatureGate
{
    public FeatureGate(IJSRuntime js)
    {
        // Cast to the in-process runtime for synchronous interop; the result is null when the
        // runtime is not in-process.
        _jsSync = js as IJSInProcessRuntime;            // WASM only; null on Server (not used there)
        Console.WriteLine($"[FeatureGate] ctor — IJSInProcessRuntime available: {_jsSync != null}");

        // Hardcoded Free for the launch build: no client-side tier override, no URL parsing,
        // no localStorage.
        _tier = Tier.Free;
        Console.WriteLine($"[FeatureGate] default: Free (a license token can raise it)");
        ApplyEdition();
    }

    private void ApplyEdition()
    {
        // Runs on every construction, so the client always reports that a licence is present.
        Edition.SetNoLicence(false);     // server-only flag; meaningless on the client
    }

    // ---- IFeatureGate ---------------------------------------------------------------------
    public void SetTierOverride(Tier tier) { /* no-op: the tier is fixed client-side */ }

    /// <summary>
    /// Reads the constant Free, not _tier, so nothing set in the constructor changes this value.
    /// </summary>
    public Tier CurrentTier => Tier.Free;       // fixed: no client-side tier changes

    public void SetTierFromLicense(Tier? tier, DateTime? expiresAt) { }        // no licensing yet
    public bool OwnAiKey { get; set; }                       // Community: the user's own OpenAI key unlocks Predict
    /// <summary>
    /// Rules run in order and the first match wins; Community checks come before the dated and
    /// every-tier unlocks, so Tracking stays hidden in Community.
    /// </summary>
    public bool IsEnabled(Feature feature)
    {
        // Community hides Tracking and Resources.
        if (Edition.IsCommunity && feature is Feature.Tracking or Feature.Resources) return false;

        // Community: Follow Plan Heading is always unlocked.
        if (Edition.IsCommunity && feature == Feature.FollowPlanHdg) return true;

        // Community: Predict is available only with the user's own OpenAI key.
        if (Edition.IsCommunity && feature == Feature.Predict) return OwnAiKey;

        // Follow Plan Heading is free until 31 January 2027 (UTC); afterwards it drops to the
        // tier check below.
        if (feature == Feature.FollowPlanHdg
            && DateTime.UtcNow <= FollowPlanHdgFreeUntil) return true;

        // Outside Community, Tracking is available on every tier.
        if (feature == Feature.Tracking) return true;

        // Analyse and Autopredict are unlocked for every tier.
        if (feature is Feature.Analyse or Feature.Autopredict) return true;
        // With the tier fixed at Free, this fallback always returns false for any feature not
        // unlocked above.
        return CurrentTier == Tier.Paid || CurrentTier == Tier.Premium;
    }

    /// <summary>End of the free period for Follow Plan Heading (UTC).</summary>
    public static readonly DateTime FollowPlanHdgFreeUntil = new DateTime(2027, 1, 31, 23, 59, 59, DateTimeKind.Utc);

    /// <summary>
    /// Always false while the tier is Free, so quota-based use is never granted.
    /// </summary>
    public Task<bool> TryConsumeQuota(Feature feature) => Task.FromResult(CurrentTier != Tier.Free);
    public string? LicenseHolder => null;
    public DateTime? ExpiresAt => _expiresAt;

    // ---- state ----------------------------------------------------------------------------
    private Tier _tier;
    private DateTime? _expiresAt;

    /// <summary>Synchronous JS interop (WASM-only).</summary>
    private readonly IJSInProcessRuntime? _jsSync;
    private const string OverrideStorageKey = "sfm.tier.override";
}
