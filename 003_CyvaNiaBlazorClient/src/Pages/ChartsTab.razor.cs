using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Pages;

// Hosts the Charts tab with a source picker between FAA and other countries.
[Route("/charts")]
public partial class ChartsTab : ComponentBase
{
    /// <summary>
    /// The markup passes these to SelectSource.
    /// </summary>
    public const string SourceFaa = "faa";
    public const string SourceOther = "other";

    // Remembered for the session so the tab opens on the source it was last left on.
    private static string _lastSource = SourceFaa;

    private string _source = _lastSource;
    /// <summary>
    /// Any value other than SourceOther, including null or an unknown string, counts as FAA, so the
    /// FAA view is the fallback.
    /// </summary>
    private bool IsFaa => _source != SourceOther;

    // Asks the next Charts entry to open on FAA or other countries, overriding
    // the remembered tab.
    public static void RequestSource(string source) =>
        _lastSource = source == SourceOther ? SourceOther : SourceFaa;

    // Opens on the source this tab was last left on.
    protected override void OnInitialized() => _source = _lastSource;

    private void SelectSource(string source)
    {
        // Writing both fields keeps the choice for this instance and for the next time the tab
        // opens.
        _source = source;
        _lastSource = source;
    }
}
