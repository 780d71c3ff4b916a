using Microsoft.JSInterop;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Whether the browser user has chosen to show the advanced tabs (Rules engine / MobiFlight /
/// Tools / Tools 2).
///
/// The choice is held in memory for the current visit only, and it starts off.
/// </summary>
public class AdvancedToolsState
{
    /// <summary>
    /// Key under which an earlier choice may remain in localStorage; LoadAsync removes it so an old
    /// value is never read back.
    /// </summary>
    private const string StorageKey = "sfm.advancedTools";

    /// <summary>The Flight Controls tab keys that are advanced.</summary>
    public static readonly string[] TabKeys = { "rules-engine", "mobiflight", "tools", "tools2" };

    /// <summary>True when <paramref name="key"/> is one of the advanced tab keys. The community
    /// edition does not count Tools as advanced.</summary>
    public static bool IsAdvancedTab(string? key)
        => Array.Exists(TabKeys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
           && !(Edition.IsCommunity && string.Equals(key, "tools", StringComparison.OrdinalIgnoreCase));

    /// <summary>True once <see cref="LoadAsync"/> has placed the choice.</summary>
    public bool Loaded { get; private set; }

    /// <summary>True when the visitor has chosen to show the advanced tabs.</summary>
    public bool Enabled { get; private set; }

    /// <summary>
    /// Raised after LoadAsync places the choice and after every SetAsync; it carries no arguments,
    /// so listeners read Enabled and Loaded themselves.
    /// </summary>
    public event Action? Changed;

    /// <summary>Places the choice (off) and clears any stored leftover of an earlier choice.
    /// Idempotent - later calls return at once.</summary>
    public async Task LoadAsync(IJSRuntime js)
    {
        // Once loaded, later calls return here, so a choice made through SetAsync is never reset
        // to off by another load.
        if (Loaded)
            return;

        Enabled = false;
        try
        {
            await js.InvokeVoidAsync("localStorage.removeItem", StorageKey);
        }
        catch
        {
            // No localStorage (private mode, storage off): advanced stays off, as designed.
        }

        Loaded = true;
        // Raised only after Loaded is true, so listeners never see a half-placed state.
        Changed?.Invoke();
    }

    /// <summary>Applies the toggle for the current visit. Nothing is persisted.</summary>
    public async Task SetAsync(IJSRuntime js, bool enabled)
    {
        Enabled = enabled;
        // SetAsync also marks the state loaded, so a LoadAsync that comes after it returns at once
        // and keeps this choice.
        Loaded = true;
        await Task.CompletedTask;
        Changed?.Invoke();
    }
}
