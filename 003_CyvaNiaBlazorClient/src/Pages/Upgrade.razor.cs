/*
 * Code-behind for a license upgrade page that starts a trial, activates a typed key, clears the
 * license and opens the pricing page in a new tab. The trial and activation handlers set a busy
 * flag around the awaited service call and reset it in finally, even if the call throws. They show
 * the result's message, or a fallback, in a snackbar, and on success force a full reload of the
 * current address so the app restarts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages;

public partial class Upgrade : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private IFeatureGate Gate { get; set; } = null!;

    private string _keyInput = "";
    private bool _busy;
    private const string PricingPageUrl = "https://www.vendor-site.example/pricing.html";

    private async Task OpenPricingPage()
    {
        // Calls the browser's window.open through JS interop, with "_blank" for a new tab.
        await JS.InvokeVoidAsync("open", PricingPageUrl, "_blank");
    }

    /// <summary>
    /// Training maps to Warning and Premium to Success; any other tier falls to Normal.
    /// </summary>
    private Severity StatusSeverity() => Gate.CurrentTier switch
    {
        Tier.Training => Severity.Warning,
        Tier.Premium => Severity.Success,
        _ => Severity.Normal,
    };

    private async Task OnStartTrial()
    {
        _busy = true;
        try
        {
            var result = await License.StartTrialAsync();
            // A null result compares unequal to true, so it counts as failure and takes the
            // fallback message.
            if (result?.Ok == true)
            {
                Snackbar.Add(result.Message ?? "Trial started.", Severity.Success);
                Nav.NavigateTo(Nav.Uri, forceLoad: true);
            }
            else
            {
                Snackbar.Add(result?.Message ?? "Could not start trial.", Severity.Error);
            }
        }
        finally { _busy = false; }
    }

    private async Task OnActivate()
    {
        // A blank or whitespace-only key stops here, before the busy flag is set or the service is
        // called.
        if (string.IsNullOrWhiteSpace(_keyInput))
        {
            Snackbar.Add("Enter a license key first.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            var result = await License.ActivateAsync(_keyInput);
            if (result?.Ok == true)
            {
                Snackbar.Add(result.Message ?? "License activated.", Severity.Success);
                Nav.NavigateTo(Nav.Uri, forceLoad: true);
            }
            else
            {
                Snackbar.Add(result?.Message ?? "Activation failed.", Severity.Error);
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Runs synchronously without touching _busy, and reloads whatever Deactivate did.
    /// </summary>
    private void OnDeactivate()
    {
        License.Deactivate();
        Snackbar.Add("License cleared.", Severity.Info);
        Nav.NavigateTo(Nav.Uri, forceLoad: true);
    }
}
