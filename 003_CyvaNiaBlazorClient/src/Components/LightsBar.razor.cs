/*
 * Renders a draggable floating panel of aircraft light switches and sends the chosen switch
 * positions to the simulator bridge over HTTP. On initialization it restores the collapsed state
 * from localStorage and starts a background poll, FindProfileAsync, which reads the aircraft
 * title, builds a switch profile from cached aircraft data or from the catalog, and triggers a
 * re-render. Clicking a position goes through SetAsync, which splits the command string into timed
 * pieces, input events and RPN, and posts each one. For test-type aircraft the panel shows ON/OFF
 * rows instead, and SendTestAsync and AnswerAsync walk the user through sending a position and
 * voting on where the switch went. The shared ChecklistCommandLight re-renders the panel through
 * its Changed event; Dispose unsubscribes from it and cancels the poll.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MudBlazor;
using brilaRen.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CyvaNiaBlazorClient.Services;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// The floating lights bar. The model comes from the cached aircraft data
/// (AircraftData) first, and only off-cache aircraft fall back to
/// LightsBarCatalog.
/// </summary>
public class LightsBar : ComponentBase, IDisposable
{
    // Test mode: how long SFM holds "move the switch", and how long the
    // answer is on screen before it clears.
    private const int PrepareMs = 2000;
    private const int MessageMs = 5000;

    /// <summary>
    /// Stays null until FindProfileAsync finds a profile, and together with _pmdg737 and the
    /// command light it decides whether anything is rendered at all.
    /// </summary>
    private LightsBarCatalog.Profile? _profile;
    private bool _collapsed;
    private bool _dragReady;
    /// <summary>
    /// Set when the profile is the PMDG 737 one, or when a title containing "737" has no profile;
    /// it turns on the command light and the switch-variable arming in SetAsync.
    /// </summary>
    private bool _pmdg737;
    /// <summary>
    /// When non-null, the bar shows the test rows instead of the normal controls; it holds the same
    /// rows the profile was built from.
    /// </summary>
    private List<AircraftLightsDto>? _testRows;
    /// <summary>
    /// The light and value waiting for an answer; only one at a time, and its answer buttons appear
    /// under the row with the same label.
    /// </summary>
    private Ask? _asking;
    /// <summary>
    /// True while a vote request is in flight, so the answer buttons are disabled and AnswerAsync
    /// ignores further clicks.
    /// </summary>
    private bool _voting;
    /// <summary>
    /// Banner text for a running test; while it is non-null the test buttons are disabled and
    /// SendTestAsync returns at once, so only one test runs at a time.
    /// </summary>
    private string? _prep;
    private sealed record Ask(AircraftLightsDto Light, int Value);
    /// <summary>
    /// Maps a control label to the value last clicked; it reflects clicks only, not the switch
    /// state read from the aircraft.
    /// </summary>
    private readonly Dictionary<string, int> _selected = new();
    /// <summary>
    /// Set only when the profile comes from aircraft data, and sent as the vote's Model; it stays
    /// empty for catalog profiles.
    /// </summary>
    private string _model = "";
    /// <summary>
    /// Keys of the form "Label|Value", for example "Taxi|1", for positions whose vote the server
    /// accepted.
    /// </summary>
    private readonly HashSet<string> _answered = new();
    /// <summary>
    /// Cancelled in Dispose so the title poll stops when the component goes away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IFeatureGate Gate { get; set; } = null!;
    [Inject] private AircraftDataState AircraftData { get; set; } = null!;
    [Inject] private ChecklistCommandLight CommandLight { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing is rendered until there is a profile, a 737 title or an active command light.
        if (_profile == null && !_pmdg737 && !CommandLight.Active) return;
        if (!Gate.IsEnabled(Feature.LightsBar)) return;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "sfm-lights-bar");
        __builder.AddAttribute(2, "style", "position:fixed; left:240px; bottom:140px; z-index:1450; background:rgba(16,24,32,0.88); color:#e8eef5; border-radius:10px; padding:6px 8px; font-size:12px; box-shadow:0 4px 12px rgba(0,0,0,0.5); user-select:none;");
        RenderHeader(__builder);
        // The checklist command light (ChecklistCommandLight.cs): the dot
        // turns green for 5 s when the switch a sent command just moved
        // changed. Shown whenever that is possible, even before the
        // profile is known.
        if (_pmdg737 || CommandLight.Active)
            RenderCommandLight(__builder);
        // Test rows take precedence over the normal controls; collapsing hides both but keeps the
        // header and the command light.
        if (!_collapsed && _testRows != null)
            RenderTestRows(__builder, _testRows);
        else if (!_collapsed && _profile != null)
            RenderControls(__builder, _profile);
        __builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "sfm-lights-bar-handle");
        builder.AddAttribute(2, "style", "display:flex; align-items:center; gap:6px; cursor:move;");
        builder.OpenComponent<MudIcon>(3);
        builder.AddComponentParameter(4, "Icon", Icons.Material.Filled.Lightbulb);
        builder.AddComponentParameter(5, "Size", Size.Small);
        builder.AddComponentParameter(6, "Style", "color:#FFD54F;");
        builder.CloseComponent();
        builder.AddMarkupContent(7, "<b>LIGHTS</b>");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "style", "opacity:0.6;");
        builder.AddContent(10, _profile?.Aircraft ?? "737");
        builder.CloseElement();
        builder.OpenComponent<MudSpacer>(11);
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(12);
        builder.AddComponentParameter(13, "Icon", _collapsed ? Icons.Material.Filled.ExpandMore : Icons.Material.Filled.ExpandLess);
        builder.AddComponentParameter(14, "Size", Size.Small);
        builder.AddComponentParameter(15, "Style", "color:#e8eef5;");
        // The toggle also saves the new state to localStorage so it survives a reload.
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ToggleCollapsedAsync)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderCommandLight(RenderTreeBuilder builder)
    {
        // Green wins over orange; grey is shown when neither is set.
        var ledColor = CommandLight.Green ? "#2e7d32" : CommandLight.Orange ? "#ef6c00" : "#9e9e9e";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; align-items:center; gap:6px; margin-top:4px;");
        builder.AddAttribute(2, "title", "Checklist command: green for 5 s when the switch it moves changed in the aircraft; grey otherwise");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "style", $"display:inline-block;width:16px;height:16px;border-radius:50%;background:{ledColor};box-shadow:0 0 6px {ledColor};");
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "style", "max-width:260px; white-space:nowrap; overflow:hidden; text-overflow:ellipsis;");
        builder.AddContent(7, CommandLight.Active ? CommandLight.Text : "checklist command: none yet");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTestRows(RenderTreeBuilder builder, List<AircraftLightsDto> testRows)
    {
        builder.AddMarkupContent(0, "<div style=\"margin-top:4px; color:#FFB74D; max-width:300px;\">Test: press ON, then OFF, and say where the switch went.</div>");
        if (_prep != null)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "margin-top:4px; padding:4px 6px; border-radius:6px; background:#ef6c00; color:white; font-weight:700; max-width:300px;");
            builder.AddContent(3, _prep);
            builder.CloseElement();
        }
        foreach (var light in testRows)
        {
            // Lights with no ON/OFF pair get null here and get no test row.
            var values = AircraftVotes.TestValues(light);
            if (values == null) continue;
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display:flex; align-items:center; gap:4px; margin-top:4px;");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "style", "width:78px;");
            builder.AddContent(8, light.Label);
            builder.CloseElement();
            // Each row has exactly two buttons, the ON position first and then the OFF position.
            foreach (var pos in new[] { values.Value.on, values.Value.off })
            {
                // The check mark shows once a vote for this label and value was accepted.
                var answered = _answered.Contains($"{light.Label}|{pos.Value}");
                builder.OpenComponent<MudButton>(9);
                builder.AddComponentParameter(10, "Size", Size.Small);
                builder.AddComponentParameter(11, "Variant", Variant.Outlined);
                builder.AddComponentParameter(12, "Class", "secondary-button");
                // Buttons stay disabled during the preparation wait and the following message
                // window, while _prep is set.
                builder.AddComponentParameter(13, "Disabled", _prep != null);
                builder.AddComponentParameter(14, "Style", "min-width:46px; padding:1px 6px; font-size:11px;");
                builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendTestAsync(light, pos)));
                builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(17, answered ? pos.Name + " ✓" : pos.Name)));
                builder.CloseComponent();
            }
            builder.CloseElement();
            if (_asking is { } a && a.Light.Label == light.Label)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "style", "display:flex; flex-wrap:wrap; align-items:center; gap:3px; margin:2px 0 4px 82px;");
                builder.AddMarkupContent(20, "<span style=\"opacity:0.8;\">The switch went to:</span>");
                // The choices are the light's own positions plus "Other" and "Didn't move", which
                // AnswerAsync turns into "other" and "nothing".
                foreach (var answer in light.PositionList().Select(x => x.Name).Append("Other").Append("Didn't move"))
                {
                    builder.OpenComponent<MudButton>(21);
                    builder.AddComponentParameter(22, "Size", Size.Small);
                    builder.AddComponentParameter(23, "Variant", Variant.Filled);
                    builder.AddComponentParameter(24, "Class", "purple-button");
                    builder.AddComponentParameter(25, "Disabled", _voting);
                    builder.AddComponentParameter(26, "Style", "min-width:36px; padding:0 5px; font-size:10px;");
                    builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(answer)));
                    builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(content => content.AddContent(29, answer)));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
        }
    }

    private void RenderControls(RenderTreeBuilder builder, LightsBarCatalog.Profile profile)
    {
        foreach (var switchControl in profile.Controls)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "display:flex; align-items:center; gap:4px; margin-top:4px;");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "style", "width:78px;");
            builder.AddContent(4, switchControl.Label);
            builder.CloseElement();
            foreach (var pos in switchControl.Positions)
            {
                // A button is highlighted when the last value clicked for this label equals its
                // value, so two positions sharing a value would both light up.
                var selected = _selected.TryGetValue(switchControl.Label, out var cur) && cur == pos.Value;
                builder.OpenComponent<MudButton>(5);
                builder.AddComponentParameter(6, "Size", Size.Small);
                builder.AddComponentParameter(7, "Variant", selected ? Variant.Filled : Variant.Outlined);
                builder.AddComponentParameter(8, "Class", selected ? "purple-button" : "secondary-button");
                builder.AddComponentParameter(9, "Style", "min-width:46px; padding:1px 6px; font-size:11px;");
                builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAsync(switchControl, pos)));
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, pos.Label)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // The command light refreshes itself when a command is sent or when time passes.
        CommandLight.Changed += OnCommandLightChanged;
        try
        {
            // Any interop failure is swallowed and leaves the bar expanded.
            var saved = await JS.InvokeAsync<string?>("localStorage.getItem", "sfm.lightsBar.collapsed");
            _collapsed = saved == "1";
        }
        catch { }

        // Fire-and-forget, so initialization finishes without waiting for the aircraft to be
        // found.
        _ = FindProfileAsync(_cts.Token);
    }

    /// <summary>
    /// The event can fire outside the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnCommandLightChanged() => _ = InvokeAsync(StateHasChanged);

    private async Task FindProfileAsync(CancellationToken ct)
    {
        // The aircraft title is not known at the first render (the bridge
        // may be late), so it is polled until the model is found.
        var tries = 0;
        // The loop ends on cancellation, on a found profile, or on a 737 title without one.
        while (!ct.IsCancellationRequested && _profile == null)
        {
            tries++;
            // If the fetch fails, the title stays empty, the aircraft-data lookup is skipped and
            // only the catalog is tried.
            var title = "";
            try
            {
                // The bridge returns the title as a JSON string.
                title = (await Http.GetStringAsync("api/FlightControls/AircraftTitle", ct)).Trim().Trim('"');
            }
            catch { }

            LightsBarCatalog.Profile? profile = null;
            try
            {
                // The model comes from the cached aircraft data
                // (ModelForAsync), and the lights bar from that same
                // model's lights list.
                if (title.Length > 0 && await AircraftData.ModelForAsync(Http, title) is { } model)
                {
                    var rows = await AircraftData.LightsAsync(Http, model.Model);
                    if (rows is { Count: > 0 })
                    {
                        // Each light row becomes one control that keeps the row's label and
                        // command, with its positions copied name by name and value by value.
                        profile = new LightsBarCatalog.Profile(model.Model,
                            rows.Select(r => new LightsBarCatalog.Control(r.Label,
                                r.PositionList().Select(p => new LightsBarCatalog.Position(p.Name, p.Value)).ToArray(), [], r.Command)).ToArray());
                        _model = model.Model;
                        // A test type answers its lights one at a time,
                        // by ON/OFF + position.
                        if (await AircraftData.IsTestAsync(Http, model.Model))
                            _testRows = rows;
                    }
                }
            }
            catch (Exception ex)
            {
                // The aircraft data is not read: the hardcoded catalog
                // below is used instead.
                Console.WriteLine($"[LightsBar] aircraft data not read: {ex.Message}");
            }
            // The catalog is the fallback whenever aircraft data gave no model, no rows, or threw.
            profile ??= LightsBarCatalog.For(title);

            if (profile != null)
            {
                _profile = profile;
                // The flag holds for the catalog's PMDG 737 profile and for an aircraft-data model
                // with that exact name.
                _pmdg737 = profile == LightsBarCatalog.Pmdg737 || profile.Aircraft == "PMDG 737-800";
                Console.WriteLine($"[LightsBar] {profile.Aircraft} lights bar for '{title}'");
                await InvokeAsync(StateHasChanged);
                return;
            }

            // A 737 without a profile gets the command light and nothing else.
            if (title.Contains("737", StringComparison.Ordinal))
            {
                // Polling stops here, so a profile that becomes available later is not picked up.
                _pmdg737 = true;
                Console.WriteLine($"[LightsBar] command light only, for '{title}'");
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Keep looking: 2 s for the first minute, then every 10 s.
            try { await Task.Delay(tries < 30 ? PrepareMs : 10000, ct); }
            catch { return; }
        }
    }

    public void Dispose()
    {
        // Cancelling ends the poll's delay, and its catch returns from the loop.
        _cts.Cancel();
        CommandLight.Changed -= OnCommandLightChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Drag setup runs once, on the first render where the bar is in the DOM; _dragReady is set
        // before the call, so a failed setup is not retried.
        if ((_profile == null && !_pmdg737 && !CommandLight.Active) || _dragReady) return;
        _dragReady = true;
        try
        {
            // The JS helper receives the bar id, the handle id and the localStorage key under
            // which the position is kept.
            await JS.InvokeVoidAsync("sfmMakeDraggable",
                "sfm-lights-bar", "sfm-lights-bar-handle", "sfm.lightsBar.pos");
        }
        catch { }
    }

    private async Task SetAsync(LightsBarCatalog.Control control, LightsBarCatalog.Position position)
    {
        // The highlight moves before the command is sent, so it changes even if sending fails.
        _selected[control.Label] = position.Value;
        var rpn = control.RpnFor(position);
        try
        {
            // PMDG command-light detection (ChecklistCommandLight.cs): the
            // switch variable this command moves is armed as the one the
            // light listens to.
            if (_pmdg737)
            {
                // A null result means this command has no known switch variable and the light is
                // not armed.
                var lvar = ChecklistCommandLight.Pmdg737SwitchLVar(rpn);
                if (lvar != null) await CommandLight.ArmAsync($"{control.Label} {position.Label}", lvar);
            }

            // The command is split at (SPLIT:ms) markers, which are waits
            // between its pieces.
            var parts = Regex.Split(rpn, @"\(SPLIT:(\d+)\)");
            // Because the split pattern has a capture group, the captured milliseconds land at odd
            // indices: "A (SPLIT:500) B" gives ["A ", "500", " B"], which sends A, waits 500 ms,
            // then sends B.
            for (var i = 0; i < parts.Length; i++)
            {
                // A marker whose number does not fit an int throws, which aborts the rest of the
                // command through the catch below.
                if (i % 2 == 1) { await Task.Delay(int.Parse(parts[i])); continue; }
                var piece = parts[i].Trim();
                // (IE:name=value) tokens are triggered as input events by name.
                foreach (Match ie in IeRx.Matches(piece))
                {
                    // Invariant culture makes "0.5" parse the same on any browser locale.
                    var value = double.Parse(ie.Groups[2].Value, CultureInfo.InvariantCulture);
                    using var siteResponse = await Http.PostAsJsonAsync(
                        "api/FlightControls/TriggerInputEventByName",
                        new { name = ie.Groups[1].Value, value });
                    Console.WriteLine($"[LightsBar] {control.Label} {position.Label}: input event {ie.Groups[1].Value} = {value} -> {(int)siteResponse.StatusCode}");
                }
                // Once the input-event tokens are removed, whatever RPN is left is posted; a piece
                // made only of tokens is skipped.
                piece = IeRx.Replace(piece, "").Trim();
                if (piece.Length == 0) continue;
                using var response = await Http.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { rpn = piece });
                // The status code is only logged; a non-success response does not throw, and the
                // next piece is still sent.
                Console.WriteLine($"[LightsBar] {control.Label} {position.Label}: {piece} -> {(int)response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            // Any exception stops the remaining pieces of this command; the already sent ones are
            // not undone.
            Console.WriteLine($"[LightsBar] {control.Label} {position.Label} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Test mode: asks to move the switch away from the position, sends
    /// that position after PrepareMs, then asks where the switch went.
    /// </summary>
    private async Task SendTestAsync(AircraftLightsDto light, (string Name, int Value) pos)
    {
        // A test needs a profile control with the same label and a valid ON/OFF pair, and is
        // refused while another test is preparing.
        var control = _profile?.Controls.FirstOrDefault(c => c.Label == light.Label);
        var values = AircraftVotes.TestValues(light);
        if (control == null || values == null || _prep != null) return;

        // Two seconds to move the switch away from this position first:
        // a switch already on the commanded position does not show it
        // moving.
        var target = pos.Value == values.Value.on.Value ? values.Value.off.Name : values.Value.on.Name;
        // Any earlier open question is dropped when a new test starts.
        _asking = null;
        // The user is told to move the switch to the opposite position: sending ON asks for OFF
        // first, and sending OFF asks for ON.
        _prep = $"Move the {light.Label} switch to {target} - SFM sends {pos.Name} in {PrepareMs / 1000} s";
        // Called directly because this runs from a UI event handler.
        StateHasChanged();
        await Task.Delay(PrepareMs);

        // The same SetAsync path as a normal click is used, so the test sends exactly the command
        // a user click would.
        await SetAsync(control, new LightsBarCatalog.Position(pos.Name, pos.Value));
        _prep = $"{pos.Name} sent - watch the {light.Label} switch";
        // The question is set only after the send, so the answer buttons appear together with the
        // "sent" banner.
        _asking = new Ask(light, pos.Value);
        StateHasChanged();
        await Task.Delay(MessageMs);
        // Only the banner clears after MessageMs; the question stays open until it is answered or
        // another test starts.
        _prep = null;
        StateHasChanged();
    }

    private async Task AnswerAsync(string label)
    {
        var ask = _asking;
        // Does nothing if there is no open question or a vote is already being sent.
        if (ask is null || _voting) return;
        _voting = true;
        // Position names are sent as they are; the two extra choices map to "other" and "nothing".
        var answer = label == "Other" ? "other" : label == "Didn't move" ? "nothing" : label;
        var status = await AircraftData.VoteAsync(Http, new AircraftVoteDto
        {
            Model = _model, Kind = "L", Section = ask.Light.Label,
            Command = ask.Light.Command, SentValue = ask.Value.ToString(CultureInfo.InvariantCulture),
            Answer = answer
        });
        _voting = false;
        // Any 2xx marks this label and value as answered; 409 gets its own message, and any other
        // status is shown in the warning.
        if (status is >= 200 and < 300)
            _answered.Add($"{ask.Light.Label}|{ask.Value}");
        else
            Snackbar.Add(status == 409
                ? "This light was changed since: your answer was not kept."
                : $"Your answer was not kept ({status}).", Severity.Warning);
        // The question closes whether or not the vote was kept, so a rejected answer needs the
        // test run again.
        _asking = null;
    }

    private async Task ToggleCollapsedAsync()
    {
        _collapsed = !_collapsed;
        // A failed save is ignored; the new state then lasts only for this session.
        try { await JS.InvokeVoidAsync("localStorage.setItem", "sfm.lightsBar.collapsed", _collapsed ? "1" : "0"); }
        catch { }
    }

    /// <summary>
    /// Matches "(IE:name=value)" tokens, where the name uses letters, digits and underscores and
    /// the value is a number that may be negative or decimal, for example "(IE:X_1=-2.5)" gives
    /// name X_1 and value -2.5.
    /// </summary>
    private static readonly Regex IeRx = new(@"\(IE:([A-Za-z0-9_]+)=(-?\d+(?:\.\d+)?)\)");
}
