using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Asks before an item with no saved answer is sent to the AI provider and model chosen in Setup, so the
/// call never happens on its own.
/// </summary>
public partial class AskAiConfirmDialog
{
    /// <summary>
    /// Set by MudBlazor's dialog service. Outside a dialog this stays null and Confirm or Cancel
    /// would throw.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// This and the parameters below are display-only. The dialog shows them but never sends
    /// anything itself; the caller does the request only after an Ok result.
    /// </summary>
    [Parameter]
    public string ItemTitle { get; set; } = "";

    /// <summary>
    /// A null, empty or whitespace value hides the parenthesised aircraft name completely.
    /// </summary>
    [Parameter]
    public string Aircraft { get; set; } = "";

    /// <summary>
    /// Provider and Model are shown as "Provider / Model" with no check for empty values. Two
    /// blanks render as just " / ".
    /// </summary>
    [Parameter]
    public string Provider { get; set; } = "";

    [Parameter]
    public string Model { get; set; } = "";

    /// <summary>
    /// Ok(true) is the only result that tells the caller to go ahead with the AI request.
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(true));

    /// <summary>
    /// Cancel means no request may follow. The same applies when the dialog is dismissed without
    /// pressing a button.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
