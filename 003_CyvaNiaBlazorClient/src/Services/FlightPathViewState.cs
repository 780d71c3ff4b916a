using Microsoft.JSInterop;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Shared, lifted state for the Flight Path calculator, kept so it survives page
/// navigation — the view mode and its derived badge data persist and re-paint on the
/// flight path page without recomputation. The page computes badges (it owns the
/// path/profile/filter inputs) and publishes them through SetBadges.
/// </summary>
public class FlightPathViewState
{
    /// <summary>
    /// Mode codes: SetMode turns any other string into Normal.
    /// </summary>
    public const string Normal = "N";
    public const string Symbols = "S";
    public const string ThreeDeg = "3";

    /// <summary>
    /// Pure view state: the full badge set for Normal and 3° modes, and the view mode.
    /// No pins here — the map lives on the Flight Path page. <see cref="SetBadges"/> publishes
    /// new badges and raises the <see cref="PlanDrawn"/> event.
    /// </summary>
    public List<Badge> NormalBadges { get; private set; } = new();
    public List<Badge> ThreeDegBadges { get; private set; } = new();
    /// <summary>
    /// 3° mode is only real once a non-empty 3° badge list has been published.
    /// </summary>
    public bool HasThreeDeg => ThreeDegBadges.Count > 0;
    public string Mode { get; private set; } = Normal;

    /// <summary>Fired when the view mode changes.</summary>
    public event Action? OnChange;

    /// <summary>
    /// Fired every time a filtered plan is freshly published onto the shared view state
    /// (SetBadges). The Flight Path page redraws its map from this; the publisher never
    /// holds a page reference.
    /// </summary>
    public event Action? PlanDrawn;

    public void SetBadges(List<Badge> normal, List<Badge> threeDeg, DescentAnchor? anchor = null)
    {
        // Null inputs become empty lists, so CurrentBadges and HasThreeDeg never see null.
        NormalBadges = normal ?? new List<Badge>();
        ThreeDegBadges = threeDeg ?? new List<Badge>();
        ThreeDegAnchor = anchor;
        // PlanDrawn fires even when the badge lists are unchanged, so each publish leads to a
        // redraw.
        PlanDrawn?.Invoke();
    }

    /// <summary>
    /// The point the 3° path arrives at, published alongside the badges so consumers can
    /// read it.
    /// </summary>
    public DescentAnchor? ThreeDegAnchor { get; private set; }

    public sealed record DescentAnchor(string Name, double Lat, double Lon, double AltitudeFt);

    /// <summary>Symbol inputs for the S overlay (the page owns the filter state).</summary>
    public string ArrivalIcao { get; private set; } = "";
    public string AppProc { get; private set; } = "";
    public string IacTransit { get; private set; } = "";
    public void SetSymbolInputs(string arrivalIcao, string appProc, string iacTransit)
    {
        // Nulls are stored as "", so the symbol builder always gets non-null strings.
        ArrivalIcao = arrivalIcao ?? "";
        AppProc = appProc ?? "";
        IacTransit = iacTransit ?? "";
    }

    /// <summary>
    /// Switch the view: N | S | 3 (3 only meaningful once a 3° plan has been computed),
    /// then let the page redraw its map.
    /// </summary>
    public void SetMode(string mode)
    {
        // For example, "x" or "n" becomes "N". OnChange fires even when the mode is the same as
        // before.
        Mode = mode is Symbols or ThreeDeg ? mode : Normal;
        OnChange?.Invoke();
    }

    /// <summary>
    /// The badge set the current mode resolves to. Mode "3" falls back to normal until a 3° plan
    /// exists (HasThreeDeg) so an odd state never yields an empty write.
    /// </summary>
    public List<Badge> CurrentBadges => Mode != ThreeDeg || !HasThreeDeg ? NormalBadges : ThreeDegBadges;

    /// <summary>
    /// FlightPath badge overlay by tag PREFIX — it owns every fp_* pin and nothing else,
    /// so it can never delete the filter's own badges.
    /// </summary>
    public async Task DrawBadgesAsync(IJSRuntime js, bool onlyIfShown = false)
    {
        // With onlyIfShown, redraw only when fp_ pins are already on the map.
        if (onlyIfShown
            && !await js.InvokeAsync<bool>("hasPinsWithTagPrefix", "fp_"))
        {
            // Skips work when the overlay has been cleared or was never drawn, so a background
            // refresh does not bring the badges back.
            return;
        }
        // Removes every fp_ pin before drawing, which takes out stale tags from an earlier plan
        // with more badges; pins outside the prefix are left alone.
        await js.InvokeVoidAsync("deletePinsbyTagPrefix", "fp_");
        foreach (var b in CurrentBadges)
            if (b.Bearing is double bear)
                await js.InvokeVoidAsync("drawSegmentLabel", b.Label, b.Lat, b.Lon,
                    bear, b.Tip, b.Tag, b.Fg, b.Bg);
            else
                await js.InvokeVoidAsync("drawWaypointBadge", b.Label, b.Lat, b.Lon,
                    b.Bg, "FP", b.Tip, b.Tag, b.Fg);
        // Ownership is stamped after all badges are drawn, so pins added in the loop are included.
        await js.InvokeVoidAsync("stampPinsOwner", "fp_", "fp");
    }

    /// <summary>S view: approach symbols built and drawn by this shell.</summary>
    public async Task DrawSymbolsAsync(IJSRuntime js, HttpClient http, IEnumerable<PlaceMark> placemarks)
    {
        // A failed clear is ignored so symbols are still rebuilt; an old set may stay on the map.
        try { await js.InvokeVoidAsync("clearApproachSymbols"); } catch { }
        var markers = await ApproachSymbolBuilder.BuildRouteAsync(
            http, placemarks, ArrivalIcao, AppProc, IacTransit, Mode == Symbols);
        // An empty result skips the draw call, leaving the map cleared.
        if (markers.Count > 0) await js.InvokeVoidAsync("drawApproachSymbols", markers);
    }

    /// <summary>One descent badge: label + position + badge bg. Tag is stable per
    /// role (fp_faf, fp_safe, fp_out_2 …) so the owner-keyed overlay can replace
    /// exactly this badge set on the next draw and nothing else.</summary>
    public sealed record Badge(
        string Label, double Lat, double Lon, string Bg, string Tip,
        string Tag, string Fg, double? Bearing = null);
}
