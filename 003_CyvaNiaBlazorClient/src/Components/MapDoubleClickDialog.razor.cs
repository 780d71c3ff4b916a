/*
 * Collects a user's choices for a double-clicked map point and returns them to whoever opened the
 * dialog. The coordinates arrive as parameters and are formatted once on initialization. Country
 * suggestions filter the supplied list, and Ok packs the fields into a MapDoubleClickResult, while
 * Cancel closes without one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;
public partial class MapDoubleClickDialog
{
    /// <summary>
    /// Starts as "TARGET", so Ok returns that action unless the user changes it.
    /// </summary>
    private string selectedAction = "TARGET";
    [Parameter]
    public List<string> Countries { get; set; } = new();

    private string selectedCountry = "";
    private string nome = "";
    private string icao = "";
    private string inputText = "";
    private string coordinates = "";

    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter]
    public double Latitude { get; set; }

    [Parameter]
    public double Longitude { get; set; }

    protected override void OnInitialized()
    {
        // Six decimals, e.g. 45.1 becomes "45.100000".
        coordinates = $"{Latitude:F6}, {Longitude:F6}";
    }

    Task<IEnumerable<string>> SearchCountry(string value, CancellationToken token)
    {
        // Blank or whitespace input offers every country.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Task.FromResult(Countries.AsEnumerable());
        }

        // Case-insensitive substring match, so "ita" matches "Italia".
        return Task.FromResult(
            Countries.Where(c => c.Contains(value, StringComparison.OrdinalIgnoreCase)));
    }

    void Ok()
    {
        var result = new MapDoubleClickResult
        {
            Action = selectedAction,
            Country = selectedCountry,
            Nome = nome,
            Icao = icao,
            InputText = inputText,
            Latitude = Latitude,
            Longitude = Longitude
        };
        // The caller receives the result through the dialog's completion.
        MudDialog.Close(DialogResult.Ok(result));
    }

    private void Cancel() => MudDialog.Cancel();
}
