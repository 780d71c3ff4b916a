/*
 * Shows a small panel for choosing whether procedures come from the simulator's navigation data or
 * from the application's own data, and for starting a build of the simulator data. All state lives
 * in _status, a server snapshot fetched from api/SimNavdata/status on init and replaced by each
 * POST reply and each poll. Every label, tooltip and disabled flag is derived from that snapshot
 * at render time. A load posts to the load endpoint, then polls the status every three seconds
 * until Busy clears, and _poll lets Dispose stop that loop.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

/// <summary>Which navigation data feeds the procedures: SFM's own database, or the simulator's.</summary>
public class SimNavdataPanel : ComponentBase, IDisposable
{
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private StatusDto? _status;
    /// <summary>
    /// Optional database path typed by the user, sent as the load request's path; it stays null
    /// until the file field is shown and edited.
    /// </summary>
    private string? _file;
    private bool _showFile;
    /// <summary>
    /// Token source of the current polling loop, kept so that a new load or Dispose can cancel it.
    /// </summary>
    private CancellationTokenSource? _poll;

    private sealed record StatusDto(string ActiveSim, bool Enabled, bool InUse, bool ReaderBundled,
        bool Busy, string Message, List<SimDb> Simulators);
    private sealed record SimDb(string Sim, bool Loaded, string Converted, int Airports, int Rows,
        string? LittleNavmapDb);

    /// <summary>
    /// Picks the first simulator entry whose Sim equals ActiveSim; it is null while no status has
    /// arrived or when no entry matches.
    /// </summary>
    private SimDb? Active => _status?.Simulators.FirstOrDefault(s => s.Sim == _status.ActiveSim);

    /// <summary>
    /// Shows an ellipsis until the first status arrives, then names the simulator only when the
    /// server reports its data in use.
    /// </summary>
    private string SourceLabel => _status is null ? "…"
        : (_status.InUse ? "From " + _status.ActiveSim : "From SFM's data");

    /// <summary>
    /// Loaded == true also implies Active is non-null, so the first branch can dereference it; for
    /// example, 12345 airports format with N0 as "12,345" under an English culture.
    /// </summary>
    private string SourceTip => _status is null ? "" : (Active?.Loaded == true
        ? $"On: the procedures come from your {Active.Sim} ({Active.Airports:N0} airports with procedures, loaded {Day(Active.Converted)}). Off: SFM's own data."
        : "No " + _status.ActiveSim + " procedures loaded yet: SFM's own data. Load them with the button below.");

    /// <summary>
    /// Three cases: the server can read the simulator itself, the external database was not found,
    /// or it was found on this machine.
    /// </summary>
    private string LoadTip => _status is null ? "" : (_status.ReaderBundled
        ? "Reads every airport and procedure of " + _status.ActiveSim + " (5 to 15 minutes; MSFS 2024 must be running)."
        : (Active?.LittleNavmapDb is null
            ? "Little Navmap's " + _status.ActiveSim + " database is not on this PC: give its file (from a file…)."
            : "Uses Little Navmap's " + _status.ActiveSim + " database on this PC (about 20 s)."));

    /// <summary>
    /// Until this first fetch completes, _status is null, so the switch and button render disabled
    /// and the labels show placeholders.
    /// </summary>
    protected override async Task OnInitializedAsync() => await RefreshAsync();

    private async Task RefreshAsync()
    {
        try
        {
            _status = await Http.GetFromJsonAsync<StatusDto>("api/SimNavdata/status");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SimNavdata] status: " + ex.Message);
        }
    }

    private async Task SetEnabledAsync(bool on)
    {
        try
        {
            var response = await Http.PostAsJsonAsync("api/SimNavdata/enabled", new { enabled = on });
            // The reply body replaces the status whatever the HTTP code, so the switch shows what
            // the server actually applied.
            _status = await response.Content.ReadFromJsonAsync<StatusDto>();
            // The simulator is named only when the user turned it on and the server confirms it is
            // in use; otherwise the message falls back to the application's own data.
            Snackbar.Add(on && (_status?.InUse ?? false)
                ? "Procedures from your " + _status.ActiveSim + "."
                : "Procedures from SFM's own data.", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Not changed: " + ex.Message, Severity.Warning);
        }
    }

    /// <summary>Builds the navdata from the simulator. The building goes on in the background;
    /// this polls its status until it ends and then shows its message.</summary>
    private async Task LoadAsync()
    {
        try
        {
            // Sim is sent as null and path as the optional typed file.
            var response = await Http.PostAsJsonAsync("api/SimNavdata/load", new { sim = (string?)null, path = _file });
            _status = await response.Content.ReadFromJsonAsync<StatusDto>();
            // Any non-success code is reported as a load already running, after the reply's status
            // has still been stored.
            if (!response.IsSuccessStatusCode)
            {
                Snackbar.Add("A load is already running.", Severity.Info);
                return;
            }
            // On interroge l'avancement.
            _poll?.Cancel();
            // Cancelling any earlier loop first means only one poll runs at a time.
            _poll = new CancellationTokenSource();
            var token = _poll.Token;
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(3000, token);
                await RefreshAsync();
                StateHasChanged();
                // A null status does not match this pattern, so a failed refresh keeps the loop
                // polling instead of ending it.
                if (_status is { Busy: false })
                    break;
            }
            if (_status != null)
                Snackbar.Add(_status.Message, _status.InUse ? Severity.Success : Severity.Warning,
                    o => o.VisibleStateDuration = 12000);
        }
        catch (TaskCanceledException) { }
        catch (Exception ex)
        {
            Snackbar.Add("Not loaded: " + ex.Message, Severity.Warning);
        }
    }

    private static string Day(string iso)
        => DateTime.TryParse(iso, out var d) ? d.ToLocalTime().ToString("d MMM yyyy") : "?";

    /// <summary>
    /// Stops a running poll so it does not keep refreshing after the panel is removed.
    /// </summary>
    public void Dispose() => _poll?.Cancel();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Render sequence numbers are fixed per call site so Blazor can diff renders; the gaps in
        // the numbering are harmless.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mt-2");
        builder.AddAttribute(2, "style", "max-width: 230px;");

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.caption);
        builder.AddComponentParameter(5, "Style", "font-weight:bold; display:block;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, "Procedures")));
        builder.CloseComponent();

        builder.OpenComponent<MudTooltip>(9);
        builder.AddComponentParameter(10, "Text", SourceTip);
        builder.AddComponentParameter(11, "Placement", Placement.Right);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudSwitch<bool>>(13);
            // Before any status arrives, the switch shows on. Its value comes only from _status,
            // so a toggle shows once the server's reply is stored.
            b.AddComponentParameter(14, "Value", _status?.Enabled ?? true);
            b.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetEnabledAsync));
            b.AddComponentParameter(16, "Color", Color.Primary);
            b.AddComponentParameter(17, "Size", Size.Small);
            b.AddComponentParameter(18, "Disabled", _status is null || _status.Busy);
            b.AddComponentParameter(19, "Label", SourceLabel);
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(21);
        builder.AddComponentParameter(22, "Row", true);
        builder.AddComponentParameter(23, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(24, "Spacing", 1);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTooltip>(26);
            b.AddComponentParameter(27, "Text", LoadTip);
            b.AddComponentParameter(28, "Placement", Placement.Right);
            b.AddAttribute(29, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<MudButton>(30);
                inner.AddComponentParameter(31, "Variant", Variant.Outlined);
                inner.AddComponentParameter(32, "Size", Size.Small);
                inner.AddComponentParameter(33, "Color", Color.Primary);
                inner.AddComponentParameter(34, "Disabled", _status is null || _status.Busy);
                inner.AddComponentParameter(35, "StartIcon",
                    "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                inner.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                inner.AddAttribute(37, "ChildContent", (RenderFragment)(c => c.AddContent(38, "Load from simulator")));
                inner.CloseComponent();
            }));
            b.CloseComponent();

            // A spinner appears beside the button while the server reports a build in progress.
            if (_status?.Busy ?? false)
            {
                b.OpenComponent<MudProgressCircular>(39);
                b.AddComponentParameter(40, "Size", Size.Small);
                b.AddComponentParameter(41, "Indeterminate", true);
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Only the link below sets _showFile, and only to true, so once the file field appears it
        // stays for the life of the panel.
        if (_showFile)
        {
            builder.OpenComponent<MudTextField<string>>(42);
            builder.AddComponentParameter(43, "Label", "Little Navmap database (optional)");
            builder.AddComponentParameter(44, "Variant", Variant.Outlined);
            builder.AddComponentParameter(45, "Margin", Margin.Dense);
            builder.AddComponentParameter(46, "Placeholder", "...\\little_navmap_msfs24.sqlite");
            builder.AddComponentParameter(47, "Class", "mt-1");
            builder.AddComponentParameter(48, "Value", _file);
            // The typed value feeds _file, which the next load sends as its path.
            builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _file = value));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudLink>(50);
            builder.AddComponentParameter(51, "Typo", Typo.caption);
            builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showFile = true));
            builder.AddComponentParameter(53, "Style", "cursor:pointer");
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(55, "from a file…")));
            builder.CloseComponent();
        }

        // The server's latest message is shown as a grey caption under the controls whenever it is
        // non-empty.
        if (!string.IsNullOrEmpty(_status?.Message))
        {
            builder.OpenComponent<MudText>(56);
            builder.AddComponentParameter(57, "Typo", Typo.caption);
            builder.AddComponentParameter(58, "Style", "display:block; color:#6b6b6b;");
            builder.AddAttribute(59, "ChildContent", (RenderFragment)(b => b.AddContent(60, _status!.Message)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
