using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Neutral confirmation asked before approach/descent guidance is calculated for an airport.
/// </summary>
public partial class ApproachCalcConfirmDialog
{
    /// <summary>
    /// Supplied by MudBlazor's dialog service when this component is shown as a dialog. If it is
    /// rendered any other way, this stays null and both buttons throw when pressed.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// An empty value still renders, producing "Calculate approach/descent guidance for ?".
    /// </summary>
    [Parameter]
    public string AirportIdent { get; set; } = "";

    /// <summary>
    /// The caller awaits the dialog result. Only this path gives a non-canceled result, with Data
    /// set to true.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));

    /// <summary>
    /// This gives a canceled result, the same outcome as closing the dialog by other means, so
    /// callers only need to test for Canceled.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
