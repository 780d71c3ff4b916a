using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Triggers an on-demand ENAIRE unified-charts prefetch for the arrival ICAO when
/// the user opts in. It watches <see cref="FlightPlanState"/>
/// so it runs when a plan is defined, without touching the flight-plan-building UI.
///
/// Opt-in is a localStorage flag (<c>sfm.spain.charts.optin</c>). It is a background
/// prefetch only.
/// </summary>
public sealed class SpainChartsPrefetch : IDisposable
{
    /// <summary>
    /// The stored value "1" means opted in; any other value, or no value, means off.
    /// </summary>
    private const string OptInKey = "sfm.spain.charts.optin";

    private static readonly Regex SpanishIcao = new Regex("^(LE|GC|GE)[A-Z]{2}$", RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly FlightPlanState _state;
    /// <summary>
    /// Null outside an in-process JS runtime, in which case Enabled is always false and SetEnabled
    /// does nothing.
    /// </summary>
    private readonly IJSInProcessRuntime? _js;
    /// <summary>
    /// Last arrival ICAO seen, used to skip repeated state notifications for the same airport.
    /// </summary>
    private string _last = "";

    public SpainChartsPrefetch(HttpClient http, FlightPlanState state, IJSRuntime js)
    {
        _http = http;
        _state = state;
        _js = js as IJSInProcessRuntime;
        _state.OnChange += OnStateChanged;
        // Kick it off on app load if the plan is already set.
        _ = EnsureForCurrentArrivalAsync();
    }

    public bool Enabled
    {
        get
        {
            try
            {
                // Storage access can throw, for example when storage is unavailable, so errors
                // read as not opted in.
                return _js?.Invoke<string>("localStorage.getItem", OptInKey) == "1";
            }
            catch
            {
                return false;
            }
        }
    }

    public void SetEnabled(bool enabled)
    {
        try { _js?.InvokeVoid("localStorage.setItem", OptInKey, enabled ? "1" : "0"); }
        catch { /* private mode / no storage — silent */ }

        if (enabled)
        {
            // Clearing the last ICAO forces a prefetch for the current arrival even if it was seen
            // before opting in.
            _last = "";
            _ = EnsureForCurrentArrivalAsync();
        }
    }

    private void OnStateChanged() => _ = EnsureForCurrentArrivalAsync();

    private async Task EnsureForCurrentArrivalAsync()
    {
        if (!Enabled)
            return;

        var icao = (_state.ArrivalIcao ?? "").Trim().ToUpperInvariant();

        // Re-fire on a real change but not on every state notification.
        if (icao == _last)
            return;
        // Recorded before the Spanish check, so a non-Spanish or failed ICAO is not retried until
        // the arrival changes.
        _last = icao;

        // Only four-letter codes starting LE, GC or GE are prefetched, after trimming and
        // upper-casing.
        if (!SpanishIcao.IsMatch(icao))
            return;

        try
        {
            // Fire-and-forget: the response status is only logged and failures never reach the UI.
            using var resp = await _http.PostAsync(
                $"api/OtherCharts/spain/{icao}/ensure", content: null);
            Console.WriteLine($"[SpainCharts] ensure {icao}: {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpainCharts] ensure {icao} failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _state.OnChange -= OnStateChanged;
    }
}
