/*
 * Presents one checklist as a MudBlazor dialog and walks the pilot through it one item at a time,
 * with ticks kept per Sequence in a dictionary and a current index pointing at the first unticked
 * row. A row is ticked by its checkbox, a hardware button, the spoken word "checked", or its ⚡
 * button, which first sends an aircraft command (optionally moving the camera and arming a PMDG
 * switch watch) and then ticks. Progress is saved in ChecklistProgressState under the Description
 * after every tick, so reopening resumes. OnInitializedAsync loads the commands for the matched
 * aircraft model. Confirm, Ignore and Cancel release the hardware handler and voice, restore the
 * camera and close; Dispose stops the timers.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using CyvaNia.Shared;
using brilaRen.Shared;
using CyvaNiaBlazorClient.Models;
using CyvaNiaBlazorClient.Services;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// The render tree is built in code: BuildRenderTree and its helper fragments use sequence numbers
/// local to each fragment. IDisposable releases the stale-warning loop, the hardware handler and
/// the JS voice reference.
/// </summary>
public class ChecklistConfirmDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Provided by the enclosing MudBlazor dialog; CloseDialog and CancelDialog close through it,
    /// so the component has to be opened as a dialog.
    /// </summary>
    [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IFeatureGate Gate { get; set; } = null!;
    [Inject] private CyvaNiaBlazorClient.Services.AircraftDataState AircraftData { get; set; } = null!;
    [Inject] private ChecklistCommandLight CommandLight { get; set; } = null!;
    [Inject] private SignalRFlightService FlightService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private FlightPlanState FlightPlanState { get; set; } = null!;
    /// <summary>
    /// Holds the saved ticks and index per checklist Description, plus the ActiveDescription and
    /// DialogShowing flags this dialog sets on open and clears on close.
    /// </summary>
    [Inject] private ChecklistProgressState Progress { get; set; } = null!;
    /// <summary>
    /// The handler is registered on the first render and unregistered by every close path and by
    /// Dispose.
    /// </summary>
    [Inject] private ChecklistHardwareInputState HardwareInput { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Keys the saved progress, selects the reminder by regex, takes part in the command lookup and
    /// is spoken aloud, so two checklists with the same Description share saved progress.
    /// </summary>
    [Parameter] public string Description { get; set; } = "";
    /// <summary>
    /// The order of this list is the order the checklist walks; rows are located with IndexOf and
    /// ticks are stored by Sequence, so items sharing a Sequence are ticked together.
    /// </summary>
    [Parameter] public List<ChecklistItem> Items { get; set; } = new();

    /// <summary>
    /// Called with the item the checklist is currently on (the first unchecked one) every time that changes: when it opens, as you check
    /// each item off and when it is confirmed, ignored or cancelled (null then).
    /// </summary>
    [Parameter] public EventCallback<ChecklistItem?> OnCurrentItemChanged { get; set; }

    /// <summary>
    /// Called with the item whose panel image should be shown: the image button on each row.
    /// </summary>
    [Parameter] public EventCallback<ChecklistItem> OnShowPanelRequested { get; set; }

    /// <summary>
    /// The dialog was shown because you pressed "go back" on the first item of the next checklist, intending to re-confirm the previous
    /// one. Then "Confirm all" shows, to tick everything at once and confirm before starting again.
    /// </summary>
    [Parameter] public bool OpenedByGoingBack { get; set; }

    /// <summary>
    /// Written as raw markup ahead of the dialog; its selectors target the sfm-checklist-dialog
    /// class given to MudDialog below, removing the bottom margin and padding and tightening title,
    /// content and action padding.
    /// </summary>
    private const string DialogStyle = "<style>\n    .mud-dialog-container:has(.sfm-checklist-dialog) { padding-bottom: 0 !important; }\n    .sfm-checklist-dialog { margin-bottom: 0 !important; border-radius: 8px 8px 0 0 !important; }\n    .sfm-checklist-dialog .mud-dialog-title { padding: 6px 16px 2px 16px; }\n    .sfm-checklist-dialog .mud-dialog-content { padding: 0 16px; }\n    .sfm-checklist-dialog .mud-dialog-actions { padding: 2px 16px 6px 16px; }\n</style>";

    /// <summary>
    /// Centred over the page above the dialog; pointer-events:none lets clicks go through the
    /// reminder to the dialog underneath.
    /// </summary>
    private const string ReminderStyle = "position:fixed; top:50%; left:50%; transform:translate(-50%,-50%); z-index:20000; pointer-events:none;\n                background:#b71c1c; color:white; font-size:1.6rem; font-weight:700; padding:18px 32px; border-radius:10px;\n                box-shadow:0 6px 24px rgba(0,0,0,.5); text-align:center;";

    /// <summary>
    /// Fragments are passed as method groups, so each render reads the current field values; the
    /// reminder div appears only while _reminder is set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, DialogStyle);
        if (_reminder != null)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", ReminderStyle);
            builder.AddContent(3, _reminder);
            builder.CloseElement();
        }
        builder.OpenComponent<MudBlazor.MudDialog>(4);
        builder.AddComponentParameter(5, "Class", "sfm-checklist-dialog");
        builder.AddComponentParameter(6, "Style", "background-color: white; color: #333;");
        builder.AddAttribute(7, "TitleContent", (RenderFragment)BuildTitle);
        builder.AddAttribute(8, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(9, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex; align-items:center; justify-content:space-between; gap:12px;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex; align-items:center; gap:6px;");

        builder.OpenComponent<MudIconButton>(4);
        // _compact is static, so the state of this toggle is shared by every dialog instance and
        // survives closing and reopening.
        builder.AddComponentParameter(5, "Icon", _compact ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddComponentParameter(7, "Title", _compact ? "Show all the items" : "Minimize: only the current item");
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _compact = !_compact; }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(11, "Style", "font-weight:600;");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Description)));
        builder.CloseComponent();

        // _voiceSupported is set by StartVoiceAsync after the first render, so the chip appears
        // only on a later render; green while listening, and it shows the last phrase heard.
        if (_voiceSupported)
        {
            builder.OpenComponent<MudChip<string>>(14);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.AddComponentParameter(16, "Variant", Variant.Outlined);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleVoiceAsync));
            builder.AddComponentParameter(18, "Color", _voiceListening ? Color.Success : Color.Default);
            builder.AddComponentParameter(19, "Style", "margin-left:6px;");
            builder.AddComponentParameter(20, "title", "Say &quot;Checked&quot; to tick the current item, &quot;Exec&quot; to send its ⚡ (it is ticked too). Click to switch the microphone off / on.");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(chip =>
            {
                chip.AddContent(22, _voiceListening ? "🎤" : "🎤 off");
                chip.AddContent(23, " ");
                chip.AddContent(24, _voiceHeard);
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // The AI button is disabled while a request or its confirmation is in progress and when
        // there are no items to ask about.
        if (Gate.IsShown(Feature.ChecklistAi))
        {
            builder.OpenComponent<MudButton>(25);
            builder.AddComponentParameter(26, "Variant", Variant.Filled);
            builder.AddComponentParameter(27, "Size", Size.Small);
            builder.AddComponentParameter(28, "Style", "background-color:#ff9800; color:#ffffff; font-weight:600;");
            builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AskAiAboutCurrentItemAsync));
            builder.AddComponentParameter(30, "Disabled", _aiBusy || Items == null || Items.Count == 0);
            builder.AddComponentParameter(31, "Title", "Ask the AI what the highlighted item is");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, _aiBusy ? "Asking..." : "What is this?")));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // The vote banner shows after an unconfirmed command was sent; it is copied to a local so
        // every nested fragment reads the same ask.
        if (_askVote != null)
        {
            var asked = _askVote;
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 0);
            builder.AddComponentParameter(2, "Class", "mb-2 pa-2");
            builder.AddComponentParameter(3, "Style", "background:#fff3e0; border-left:4px solid #ef6c00;");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudStack>(5);
                paper.AddComponentParameter(6, "Row", true);
                paper.AddComponentParameter(7, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(8, "Spacing", 2);
                paper.AddComponentParameter(9, "Wrap", Wrap.Wrap);
                paper.AddAttribute(10, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(11);
                    stack.AddComponentParameter(12, "Typo", Typo.body2);
                    stack.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenElement(14, "b");
                        text.AddContent(15, asked.Item.NameC);
                        text.AddContent(16, " ");
                        text.AddContent(17, asked.Item.Action);
                        text.CloseElement();
                        text.AddContent(18, " - did the switch move in the aircraft?");
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(19);
                    stack.AddComponentParameter(20, "Size", Size.Small);
                    stack.AddComponentParameter(21, "Variant", Variant.Filled);
                    stack.AddComponentParameter(22, "Color", Color.Success);
                    stack.AddComponentParameter(23, "Disabled", _voting);
                    // The strings "moved" and "nothing" become the vote Answer, and VoteAsync maps
                    // "moved" to tested = 1 for developers.
                    stack.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VoteAsync("moved")));
                    stack.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(26, "Moved ✓")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(27);
                    stack.AddComponentParameter(28, "Size", Size.Small);
                    stack.AddComponentParameter(29, "Variant", Variant.Filled);
                    stack.AddComponentParameter(30, "Color", Color.Error);
                    stack.AddComponentParameter(31, "Disabled", _voting);
                    stack.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VoteAsync("nothing")));
                    stack.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(34, "Did nothing ✗")));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(35);
                    stack.AddComponentParameter(36, "Size", Size.Small);
                    stack.AddComponentParameter(37, "Variant", Variant.Text);
                    // Dismisses the banner without sending any vote.
                    stack.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _askVote = null; }));
                    stack.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, "Not sure")));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(41, "div");
        // The table scrolls inside a third of the viewport height, keeping the dialog low on the
        // screen.
        builder.AddAttribute(42, "style", "min-width: 500px; max-height: 33vh; overflow-y: auto;");
        // With no items the Confirm button stays disabled, because AllChecked needs at least one
        // item; only Cancel or Ignore close such a dialog.
        if (Items == null || Items.Count == 0)
        {
            builder.OpenComponent<MudText>(43);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(text => text.AddContent(45, "(no priority items for this group)")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudTable<ChecklistItem>>(46);
            // VisibleItems gives every row, or only the current one in compact view.
            builder.AddComponentParameter(47, "Items", VisibleItems);
            builder.AddComponentParameter(48, "Dense", true);
            builder.AddComponentParameter(49, "Hover", true);
            builder.AddComponentParameter(50, "Bordered", true);
            builder.AddComponentParameter(51, "Striped", true);
            builder.AddAttribute(52, "HeaderContent", (RenderFragment)BuildHeader);
            builder.AddAttribute(53, "RowTemplate", (RenderFragment<ChecklistItem>)BuildRow);
            builder.CloseComponent();
        }

        // ClearAiAnswer runs before each ask and on every tick, so the answer panel disappears
        // when the checklist moves on.
        if (!string.IsNullOrWhiteSpace(_aiAnswer))
        {
            builder.OpenComponent<MudPaper>(54);
            builder.AddComponentParameter(55, "Elevation", 0);
            builder.AddComponentParameter(56, "Class", "mt-2 pa-2");
            builder.AddComponentParameter(57, "Style", "background:#fff3e0; border-left:4px solid #ff9800;");
            builder.AddAttribute(58, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(59);
                paper.AddComponentParameter(60, "Typo", Typo.caption);
                paper.AddComponentParameter(61, "Style", "color:#a85d00;");
                paper.AddAttribute(62, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenElement(63, "b");
                    text.AddContent(64, _aiTitle);
                    text.CloseElement();
                    text.AddContent(65, " - ");
                    text.AddContent(66, _aiSource);
                }));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(67);
                paper.AddComponentParameter(68, "Typo", Typo.body2);
                paper.AddComponentParameter(69, "Style", "white-space:pre-wrap;");
                paper.AddAttribute(70, "ChildContent", (RenderFragment)(text => text.AddContent(71, _aiAnswer)));
                paper.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Seven header cells in the same order as BuildRow's cells: four text columns, the panel
    /// image, the ⚡ command and the Done checkbox; a null text leaves the header blank.
    /// </summary>
    private static readonly (string Style, string? Text)[] HeaderCells =
    {
        ("width: 40px; padding: 1px 4px;", "Seq"),
        ("padding: 1px 4px;", "NameC"),
        ("padding: 1px 4px;", "Action"),
        ("padding: 1px 4px;", "NameOp"),
        ("width: 32px; padding: 1px 4px;", null),
        ("width: 36px; padding: 1px 4px; white-space: nowrap;", null),
        ("width: 40px; padding: 1px 4px;", "Done"),
    };

    private void BuildHeader(RenderTreeBuilder builder)
    {
        foreach (var (style, text) in HeaderCells)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddComponentParameter(1, "Style", style);
            if (text != null)
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, text)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Row fragment for the table's RowTemplate; each cell reads the item and the dialog's current
    /// fields at render time.
    /// </summary>
    private RenderFragment BuildRow(ChecklistItem context) => builder =>
    {
        // Only these four text cells carry RowStyle, so the highlight and greying apply to them
        // and not to the button cells.
        foreach (var value in new[] { context.Sequence, context.NameC, context.Action, context.NameOp })
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "Style", RowStyle(context) + "padding: 1px 4px;");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell => cell.AddContent(3, value)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTd>(4);
        builder.AddComponentParameter(5, "Style", "padding: 1px 4px;");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(cell =>
        {
            // The image button appears only when the row has a FileName; showing the picture is
            // left to the parent through OnShowPanelRequested.
            if (string.IsNullOrWhiteSpace(context.FileName)) return;
            cell.OpenComponent<MudIconButton>(7);
            cell.AddComponentParameter(8, "Icon", Icons.Material.Filled.Image);
            cell.AddComponentParameter(9, "Size", Size.Small);
            cell.AddComponentParameter(10, "Title", "Show panel image for this step");
            cell.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowPanelRequested.InvokeAsync(context)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(12);
        builder.AddComponentParameter(13, "Style", "padding: 1px 4px; white-space: nowrap;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(cell =>
        {
            // Three outcomes: a grey, unclickable bolt with a tooltip when the row has a command
            // but this edition may not send it (hidden entirely when Edition.IsCommunity); nothing
            // when CommandFor gives no command; otherwise a clickable bolt.
            var rpn = CommandFor(context);
            if (rpn == null && PremiumOnly(context) && !Edition.IsCommunity)
            {
                cell.OpenComponent<MudTooltip>(15);
                cell.AddComponentParameter(16, "Text", "Training Edition");
                cell.AddAttribute(17, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIcon>(18);
                    tip.AddComponentParameter(19, "Icon", Icons.Material.Filled.Bolt);
                    tip.AddComponentParameter(20, "Size", Size.Small);
                    tip.AddComponentParameter(21, "Style", "color:#bdbdbd; margin:6px; cursor:default;");
                    tip.CloseComponent();
                }));
                cell.CloseComponent();
                return;
            }
            if (rpn == null) return;
            var unconfirmed = Unconfirmed(context);
            cell.OpenComponent<MudIconButton>(22);
            cell.AddComponentParameter(23, "Icon", Icons.Material.Filled.Bolt);
            cell.AddComponentParameter(24, "Size", Size.Small);
            // Orange marks a command still being tested on this model, purple a confirmed one; the
            // orange "?" is added after the button for the former.
            cell.AddComponentParameter(25, "Style", unconfirmed ? "color:#ef6c00;" : "color:#7b1fa2;");
            // Disabled while any send is in progress and once the row is ticked, so a ticked row
            // cannot send its command again.
            cell.AddComponentParameter(26, "Disabled", _sending || GetChecked(context.Sequence));
            cell.AddComponentParameter(27, "Title", unconfirmed
                ? "Not confirmed on this aircraft yet: do it in the aircraft (on the ground), then tell us whether the switch moved"
                : "Do it in the aircraft (and tick it)");
            cell.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendCommandAsync(context, rpn)));
            cell.CloseComponent();
            if (unconfirmed)
                cell.AddMarkupContent(29, "<span style=\"color:#ef6c00; font-weight:700; margin-left:-6px;\">?</span>");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(30);
        builder.AddComponentParameter(31, "Style", "padding: 1px 4px;");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(cell =>
        {
            // The checkbox is enabled only on the current row and not while a tick is being
            // processed, which keeps ticks in list order from this control.
            var isCurrent = Items.IndexOf(context) == _currentIndex && !_busy;
            cell.OpenComponent<MudCheckBox<bool>>(33);
            cell.AddComponentParameter(34, "Value", GetChecked(context.Sequence));
            // Value is read back from _checked, and OnRowCheckedAsync ignores unticking, so
            // clearing a ticked box just re-renders it ticked.
            cell.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) => OnRowCheckedAsync(context, v, "its box")));
            cell.AddComponentParameter(36, "Disabled", !isCurrent);
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void BuildActions(RenderTreeBuilder builder)
    {
        // "Confirm all" is offered only when the dialog was opened by going back and there is
        // something to tick.
        if (OpenedByGoingBack && Items != null && Items.Count > 0)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Color", Color.Success);
            builder.AddComponentParameter(2, "Variant", Variant.Filled);
            builder.AddComponentParameter(3, "Style", "margin-right:auto;");
            builder.AddComponentParameter(4, "Title", "Tick every item of this checklist and confirm it: the next checklist comes up again");
            builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAll));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(7, "Confirm all")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Cancel")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(12);
        builder.AddComponentParameter(13, "Color", Color.Warning);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Ignore));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(17, "Ignore (snooze 5 min)")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(18);
        builder.AddComponentParameter(19, "Color", Color.Primary);
        builder.AddComponentParameter(20, "Variant", Variant.Filled);
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        // Confirm stays disabled until every item reads as ticked; the hardware button and
        // "checked" by voice reach Confirm through the same AllChecked test.
        builder.AddComponentParameter(22, "Disabled", !AllChecked);
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(24, "Confirm")));
        builder.CloseComponent();
    }

    /// <summary>Compact view shows only the current item; otherwise every row.</summary>
    private IEnumerable<ChecklistItem> VisibleItems
    {
        get
        {
            // Once every row is ticked _currentIndex equals Items.Count, so compact view falls
            // back to the last row; e.g. 5 items, index 5 shows Items[4].
            if (!_compact) return Items;
            if (_currentIndex >= 0 && _currentIndex < Items.Count) return new[] { Items[_currentIndex] };
            return Items.Count > 0 ? new[] { Items[Items.Count - 1] } : Items;
        }
    }

    /// <summary>
    /// A checklist counts as complete when every item reads as ticked in _checked. Entries are
    /// keyed by Sequence, and rows whose Sequence is null all share the key "".
    /// </summary>
    private bool AllChecked => Items != null && Items.Count > 0 && Items.All(i => GetChecked(i.Sequence));
    /// <summary>
    /// Sequence (null mapped to "") to ticked; replaced by the saved dictionary when a checklist is
    /// resumed and handed back to Progress.Save after every change.
    /// </summary>
    private Dictionary<string, bool> _checked = new();
    /// <summary>
    /// Index into Items of the item being worked on: the first unticked row at or after the last
    /// tick; Items.Count means everything is done.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// True while OnRowCheckedAsync is processing a tick; it blocks re-entry from the checkbox, the
    /// ⚡ button, voice and the hardware button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Ensures the setup in OnAfterRenderAsync runs only once.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Kept so Unregister receives the same delegate instance that Register got.
    /// </summary>
    private Func<Task<bool>>? _hardwareHandler;
    private bool _aiBusy;
    private string? _aiAnswer;

    /// <summary>The reminder shown in big letters over the cockpit for a few seconds when certain checklists open.</summary>
    private string? _reminder;

    /// <summary>
    /// A missing key counts as unticked, and a null Sequence reads the "" entry.
    /// </summary>
    private bool GetChecked(string? seq) => _checked.TryGetValue(seq ?? "", out var done) && done;

    /// <summary>
    /// The current row is yellow until the list is complete, ticked rows are grey, and other rows
    /// take no extra style.
    /// </summary>
    private string RowStyle(ChecklistItem item)
    {
        if (Items.IndexOf(item) == _currentIndex && !AllChecked) return "background-color: #fff8d6;";
        if (GetChecked(item.Sequence)) return "color: #888;";
        return "";
    }

    /// <summary>
    /// Saved progress is used only when its index lies between 0 and Items.Count inclusive;
    /// otherwise the walk starts at row 0 with no ticks.
    /// </summary>
    protected override void OnInitialized()
    {
        // Reopening an unfinished checklist goes on where it was left.
        if (Progress.TryGet(Description, out var saved, out var index) && Items != null && index >= 0 && index <= Items.Count)
        {
            _checked = saved;
            _currentIndex = index;
        }
        // After restoring, the index may still sit on rows ticked by their ⚡, so it is moved to
        // the first unticked row.
        SkipCheckedItems();
        Progress.ActiveDescription = Description;
        Progress.DialogShowing = true;
        _lastActivityUtc = DateTime.UtcNow;
        // Fire-and-forget; the loop ends when _staleCts is cancelled in Dispose.
        _ = StaleWarningLoopAsync(_staleCts.Token);
        // The first pattern wins: "Before Start" or "Pushback" get the GPS reminder, and only
        // otherwise does "Before Take-off" or "before takeoff" get the flaps reminder.
        if (Regex.IsMatch(Description ?? "", "push|before start|before engine start", RegexOptions.IgnoreCase))
            _ = ShowReminderAsync("Confirm if GPS is ready before Pushback");
        else if (Regex.IsMatch(Description ?? "", @"before take\s*-?\s*off", RegexOptions.IgnoreCase))
            _ = ShowReminderAsync("Check the flaps are set for take-off");
    }

    /// <summary>
    /// _reminder is set synchronously while OnInitialized runs, so the first render already shows
    /// it without StateHasChanged; it is cleared after 10 seconds.
    /// </summary>
    private async Task ShowReminderAsync(string text)
    {
        _reminder = text;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), _staleCts.Token);
        }
        catch (OperationCanceledException)
        {
            // The dialog was disposed during the wait, so the component is left untouched.
            return;
        }
        _reminder = null;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Moves past the items already ticked off.</summary>
    private void SkipCheckedItems()
    {
        // Example: rows 0, 1 and 3 ticked and the index at 0 stops at 2; with every row ticked it
        // stops at Items.Count.
        if (Items == null) return;
        while (_currentIndex < Items.Count && GetChecked(Items[_currentIndex].Sequence))
            _currentIndex++;
    }

    /// <summary>
    /// Any failure here is logged and leaves _commands empty or _commandsAllowed false, so the
    /// dialog still works without ⚡ buttons.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The endpoint's text is trimmed of whitespace and surrounding double quotes before it
            // is matched.
            var title = (await Http.GetStringAsync("api/FlightControls/AircraftTitle")).Trim().Trim('"');
            var b737Checklist = Items.Any(i => string.Equals(i.Aircraft?.Trim(), "B737800", StringComparison.OrdinalIgnoreCase));
            // A PMDG 737 is assumed when the title contains "737" and either mentions PMDG or the
            // checklist has rows for B737800.
            _pmdg737 = title.Contains("737", StringComparison.Ordinal) && (title.Contains("PMDG", StringComparison.OrdinalIgnoreCase) || b737Checklist);
            var models = await AircraftData.ModelsAsync(Http);
            var model = AircraftTitleMatch.Find(title, models);
            // Falls back to the title match when the model list has no "PMDG 737-800" entry.
            if (_pmdg737 && model?.Model != "PMDG 737-800")
                model = models.FirstOrDefault(m => m.Model == "PMDG 737-800") ?? model;
            // Commands learnt for another aircraft's checklist are never offered on this one.
            var checklistHasAircraft = Items.Any(i => !string.IsNullOrWhiteSpace(i.Aircraft));
            // Example: model.ChecklistAircraft "B737800" with checklist rows for "A320" drops the
            // model and therefore every command; a checklist with no Aircraft on any row skips
            // this check.
            if (model != null && !string.IsNullOrWhiteSpace(model.ChecklistAircraft) && checklistHasAircraft
                && !Items.Any(i => string.Equals(i.Aircraft?.Trim(), model.ChecklistAircraft.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine($"[ChecklistDialog] {Description}: '{model.Model}' commands are for the {model.ChecklistAircraft} checklist, not this one");
                model = null;
            }
            // Commands are still loaded in premium-only mode so PremiumOnly can show greyed bolts,
            // while CommandFor returns null for every row.
            _premiumOnly = !Gate.IsEnabled(Feature.AircraftCommands);
            _commands = model != null ? await AircraftData.CommandsAsync(Http, model.Model) : new List<AircraftCommandDto>();
            _modelName = _premiumOnly ? "" : model?.Model ?? "";
            // Short-circuits: no voting request is made in premium-only mode or without a model.
            _testing = !_premiumOnly && model != null && await AircraftData.IsVotingAsync(Http, model.Model);
            Console.WriteLine($"[ChecklistDialog] {Description}: aircraft '{title}', model '{model?.Model ?? "none"}', {_commands.Count} commands, PMDG 737 {_pmdg737}");
            // _commandsAllowed stays false when there are no commands, which has no visible effect
            // since no row then has a command.
            if (_commands.Count == 0) return;
            // An airline dispatch flight plan allows the commands only with a default SimBrief user.
            var airlineOfp = FlightPlanState.SimBriefOfp?.FromAirlineDispatch ?? false;
            // The SimBrief config is fetched only for an airline dispatch flight plan; a missing
            // or null answer counts as no default user.
            var hasDefaultUser = airlineOfp && ((await Http.GetFromJsonAsync<SimBriefConfig>("api/SimBrief/config"))?.hasDefaultUser ?? false);
            _commandsAllowed = !airlineOfp || hasDefaultUser;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistDialog] commands not available: {ex.Message}");
        }
    }

    /// <summary>
    /// "What is this?" on the checklist item the highlight is on: the saved answer when there is one, otherwise the AI after asking.
    /// </summary>
    private async Task AskAiAboutCurrentItemAsync()
    {
        // Once every row is ticked the index is past the end, so the question is about the last
        // row.
        if (_aiBusy || Items == null || Items.Count == 0) return;
        var item = _currentIndex >= 0 && _currentIndex < Items.Count
            ? Items[_currentIndex]
            : Items[Items.Count - 1];
        var title = string.IsNullOrWhiteSpace(item.Action) ? item.NameC : $"{item.NameC} - {item.Action}";
        ClearAiAnswer();
        _aiBusy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The first round trip asks only the saved answers; the AI is reached only after the
            // pilot agrees in the confirmation dialog.
            var response = await ExplainAsync(item, allowAi: false);
            // The saved answers hold nothing for this item: ask before asking the AI.
            if (response is { NeedsAi: true })
            {
                // Cleared while the confirmation dialog is open, then set again only if the pilot
                // accepts.
                _aiBusy = false;
                var confirmed = await DialogService.ShowAsync<AskAiConfirmDialog>("Ask the AI?", new DialogParameters<AskAiConfirmDialog>
                {
                    { x => x.ItemTitle, title },
                    { x => x.Aircraft, item.Aircraft ?? "" },
                    { x => x.Provider, response.Provider },
                    { x => x.Model, response.Model }
                }, new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.ExtraSmall, BackdropClick = false });
                var confirmResult = await confirmed.Result;
                if (confirmResult == null || confirmResult.Canceled)
                {
                    Console.WriteLine("[ChecklistDialog] ask-AI: cancelled by the user");
                    // This return still passes through the finally block, which clears _aiBusy and
                    // re-renders.
                    return;
                }
                _aiBusy = true;
                await InvokeAsync(StateHasChanged);
                response = await ExplainAsync(item, allowAi: true);
            }
            if (response == null)
            {
                _aiTitle = title;
                // ??= keeps the error text ExplainAsync wrote on a failed status; "No answer."
                // covers a null body.
                _aiAnswer ??= "No answer.";
                _aiSource = "AI unavailable";
                return;
            }
            _aiTitle = title;
            _aiAnswer = response.Answer;
            // The source label reflects where the answer came from: the saved answers, a new AI
            // answer that was saved, or one that could not be saved.
            _aiSource = response.FromSavedAnswers ? "from the Chat's saved answers"
                : response.Saved ? "new answer from the AI, saved in the Chat"
                : "new answer from the AI (could not be saved)";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistDialog] ask-AI failed: {ex.Message}");
            _aiTitle = title;
            _aiAnswer = "No answer: " + ex.Message;
            _aiSource = "AI unavailable";
        }
        finally
        {
            _aiBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Drops the last answer shown.</summary>
    private void ClearAiAnswer()
    {
        _aiAnswer = null;
        _aiTitle = "";
        _aiSource = "";
    }

    /// <summary>One round trip to the server's saved answers. Null when the server answered with an error.</summary>
    private async Task<ExplainResponse?> ExplainAsync(ChecklistItem item, bool allowAi)
    {
        using var response = await Http.PostAsJsonAsync("api/checklist-explain",
            new { Aircraft = item.Aircraft, Group = item.Group, NameC = item.NameC, Action = item.Action, NameOp = item.NameOp, Comments = item.Comments, AllowAi = allowAi });
        if (!response.IsSuccessStatusCode)
        {
            _aiAnswer = "No answer: " + await response.Content.ReadAsStringAsync();
            _aiSource = "AI unavailable";
            return null;
        }
        return await response.Content.ReadFromJsonAsync<ExplainResponse>();
    }

    /// <summary>
    /// Optional members take their defaults when the server leaves them out.
    /// </summary>
    private sealed record ExplainResponse(string Answer, bool FromSavedAnswers, bool Saved, bool NeedsAi = false, string Provider = "", string Model = "");

    private sealed record SimBriefConfig(bool hasDefaultUser);

    /// <summary>Compact view: shows only the item the checklist is currently on, not all the rows. Toggled with the button in the title.</summary>
    private static bool _compact;

    /// <summary>False once the microphone was denied or switched off with the button: the next open does not start it again.</summary>
    private static bool _voiceWanted = true;

    /// <summary>UtcNow when a row was last ticked off, or when the dialog opened. 5 minutes later the dialog warns.</summary>
    private DateTime _lastActivityUtc;
    /// <summary>
    /// Cancels both the stale-warning loop and the reminder delay when the dialog is disposed.
    /// </summary>
    private readonly CancellationTokenSource _staleCts = new();
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);

    private string _aiTitle = "";
    private string _aiSource = "";

    /// <summary>
    /// Commands for the matched model, looked up per row by AircraftDataState.For with the
    /// Description and the row's Sequence.
    /// </summary>
    private List<AircraftCommandDto> _commands = new();
    private string _modelName = "";
    /// <summary>
    /// False until OnInitializedAsync finishes; CommandFor offers nothing while it is false.
    /// </summary>
    private bool _commandsAllowed;
    private bool _pmdg737;
    private bool _sending;
    /// <summary>
    /// True when the model's commands are being voted on; only then can a command count as
    /// unconfirmed.
    /// </summary>
    private bool _testing;
    /// <summary>
    /// Pairs the row with the command that was sent, so the banner can name the row and VoteAsync
    /// can send its section, seq and command.
    /// </summary>
    private record VoteAsk(ChecklistItem Item, AircraftCommandDto Command);
    private VoteAsk? _askVote;
    /// <summary>
    /// Disables the vote buttons and rejects a second vote while one is being sent.
    /// </summary>
    private bool _voting;
    /// <summary>First time someone tries an unconfirmed ⚡ command: explain the system.</summary>
    private static bool _testExplained;
    /// <summary>
    /// false: ticking a row does NOT send its command again; the ⚡ button always sends.
    /// </summary>
    private const bool ResendWhenChecked = false;
    private bool _premiumOnly;

    /// <summary>
    /// Pause after moving the camera so the view is in place before the command operates the
    /// switch.
    /// </summary>
    private const int CameraLeadMs = 1200;

    /// <summary>The custom camera slot being shown, so the same one is not sent twice and closing the dialog can bring back
    /// the pilot's view. Null: nothing to bring back.</summary>
    private int? _shownCamera;

    /// <summary>The aircraft is in the air as far as the last flight update says.</summary>
    private bool Airborne
    {
        get
        {
            var update = FlightService.LastUpdate;
            return update != null && update.Onground == 0;
        }
    }

    /// <summary>The row has a command, but only the edition with aircraft commands may send it.</summary>
    private bool PremiumOnly(ChecklistItem item)
        => _premiumOnly && AircraftDataState.For(_commands, Description, item.Sequence) != null;

    /// <summary>
    /// Returns the command text to send, or null when the row offers no ⚡.
    /// </summary>
    private string? CommandFor(ChecklistItem item)
    {
        if (_premiumOnly) return null;
        if (!_commandsAllowed) return null;
        var c = AircraftDataState.For(_commands, Description, item.Sequence);
        // In the air only confirmed commands meant for flight are offered.
        if (c == null || (!c.InFlight || Unconfirmed(c)) && Airborne) return null;
        return c.Command;
    }

    /// <summary>A command that has not been confirmed on this aircraft yet: sent as a test on the ground, the pilot is asked to vote what happened.</summary>
    private bool Unconfirmed(ChecklistItem item)
    {
        var c = AircraftDataState.For(_commands, Description, item.Sequence);
        return c != null && Unconfirmed(c);
    }

    /// <summary>
    /// Outside voting every command counts as confirmed.
    /// </summary>
    private bool Unconfirmed(AircraftCommandDto c) => _testing && !AircraftVotes.IsConfirmed(c);

    /// <summary>
    /// Developers record a test result directly instead of voting; both paths clear the banner,
    /// then report 2xx as saved, 409 as the command having changed on the server, and any other
    /// code as not kept.
    /// </summary>
    private async Task VoteAsync(string answer)
    {
        var asked = _askVote;
        if (asked == null || _voting) return;
        _voting = true;
        if (await AircraftData.IsDeveloperAsync(Http))
        {
            var tested = answer == "moved" ? 1 : 0;
            var tcode = await AircraftData.MarkTestedAsync(Http, _modelName, asked.Command.Section, asked.Command.Seq, asked.Command.Command, tested);
            _voting = false;
            _askVote = null;
            if (tcode is >= 200 and < 300)
            {
                // Updates the local command so the row reflects the new test result without
                // reloading.
                asked.Command.Tested = tested;
                Snackbar.Add(tested == 1
                    ? "Saved as your test ✓ - confirmed for every pilot."
                    : "Saved as your test ✗ - it is no longer sent.", Severity.Success);
            }
            else if (tcode == 409)
                Snackbar.Add("This command was changed since (New aircraft?): your test was not kept. Open the checklist again.", Severity.Info);
            else
                Snackbar.Add($"Your test was not saved ({tcode}).", Severity.Warning);
            return;
        }
        // Kind "C" is sent with the model name, the command's section, seq and text, and the
        // pilot's answer.
        var code = await AircraftData.VoteAsync(Http, new AircraftVoteDto { Model = _modelName, Kind = "C", Section = asked.Command.Section, Seq = asked.Command.Seq, Command = asked.Command.Command, Answer = answer });
        _voting = false;
        _askVote = null;
        if (code is >= 200 and < 300)
            Snackbar.Add(answer == "moved"
                ? "Thank you - when one more pilot says the same, it is confirmed for everyone."
                : "Thank you - when one more pilot says the same, it is no longer sent.", Severity.Success);
        else if (code == 409)
            Snackbar.Add("This command was changed since: your answer was not kept. Open the checklist again for the new one.", Severity.Info);
        else
            Snackbar.Add($"Your answer was not kept ({code}).", Severity.Warning);
    }

    /// <summary>Whether the row's command is the kind sent in the air.</summary>
    private bool SendsInFlight(ChecklistItem item)
        => AircraftDataState.For(_commands, Description, item.Sequence)?.InFlight == true;

    /// <summary>
    /// Sends the command in one click and ticks the row off (it does not wait for the real event: that is the point, the command IS the action).
    /// </summary>
    private async Task SendCommandAsync(ChecklistItem item, string rpnText)
    {
        if (_sending) return;
        // Proof that the button click reaches here at all, before anything is sent.
        Console.WriteLine($"[ChecklistCmd] command button of {Description} {item.Sequence} {item.NameC} clicked");
        var sentCommand = AircraftDataState.For(_commands, Description, item.Sequence);
        var toTry = sentCommand != null && Unconfirmed(sentCommand);
        if (toTry && Airborne)
        {
            Console.WriteLine($"[ChecklistCmd] {Description} {item.Sequence} {item.NameC} NOT sent: not confirmed yet, and the aircraft is in the air");
            Snackbar.Add("Not sent: this command is not confirmed on this aircraft yet - it is only tried on the ground.", Severity.Warning);
            return;
        }
        if (toTry && !_testExplained)
        {
            _testExplained = true;
            Snackbar.Add("An orange ⚡? has not been confirmed on this aircraft yet: after it is sent, tell us whether the switch moved. When two pilots say the same, it is confirmed (or dropped) for everyone.", Severity.Info, o => o.VisibleStateDuration = 12000);
        }
        if (Airborne && !SendsInFlight(item))
        {
            Console.WriteLine($"[ChecklistCmd] {Description} {item.Sequence} {item.NameC} NOT sent: the aircraft is in the air");
            Snackbar.Add("Not sent: this is a ground checklist and the aircraft is in the air.", Severity.Warning);
            return;
        }
        _sending = true;
        // Renders at once so every ⚡ button turns disabled before the awaits below.
        StateHasChanged();
        // Before the switch: the camera takes time to take a shot, and the pilot's eyes follow it.
        var cameraSlot = ChecklistCameraViews.SlotFor(rpnText);
        // PMDG 737-800 only: which PMDG SDK Boolean the server should watch move - only this tablet knows
        // which switch the command operates.
        var lvar = _pmdg737 ? CyvaNiaBlazorClient.Services.ChecklistCommandLight.Pmdg737SwitchLVar(rpnText) : null;
        // Armed BEFORE the command goes out (the answer may arrive before the POST even returns).
        var armed = lvar != null ? CommandLight.ArmAsync(item.NameC ?? "", lvar) : Task.CompletedTask;
        try
        {
            // The camera is posted only when the slot differs from the one already shown, so
            // consecutive commands on the same slot skip both the post and the 1.2-second pause.
            if (cameraSlot != null && cameraSlot != _shownCamera)
            {
                _shownCamera = cameraSlot;
                try
                {
                    using var cameraResponse = await Http.PostAsync($"api/Camera/custom/{cameraSlot}", null);
                    Console.WriteLine($"[ChecklistCmd] camera {cameraSlot} (Alt+{cameraSlot} on the bridge) for {item.NameC} -> {(int)cameraResponse.StatusCode}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ChecklistCmd] camera {cameraSlot} failed: {ex.Message}");
                    // No bridge listening: the command goes ahead without the camera move.
                }
                await Task.Delay(CameraLeadMs);
            }
            await armed;
            await AircraftCommandSender.SendAsync(Http, rpnText, $"{Description} {item.Sequence} {item.NameC} {item.Action}");
            // The vote banner appears only after the command was actually sent.
            if (toTry && sentCommand != null) _askVote = new VoteAsk(item, sentCommand);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistCmd] {item.NameC} failed: {ex.Message}");
            // A failed send leaves the row unticked; finally still clears _sending.
            return;
        }
        finally { _sending = false; }
        // Use the button also checks the item off, like the row checkbox does (same path: it reads the bits and speaks the next item).
        if (Items.IndexOf(item) == _currentIndex && !_busy)
            await OnRowCheckedAsync(item, true, "its command button");
        else
        {
            // Any other row: remember it ran so it does not run again when the box is ticked.
            _checked[item.Sequence ?? ""] = true;
            _lastActivityUtc = DateTime.UtcNow;
            // Saves the new tick with the unchanged current index.
            Progress.Save(Description, _checked, _currentIndex);
            StateHasChanged();
        }
    }

    /// <summary>Brings the camera back to the pilot's view (custom slot 5) when the dialog closes, if a command moved it.</summary>
    private void BackToPilotView()
    {
        if (_shownCamera == null) return;
        _shownCamera = null;
        _ = PostCameraAsync(5, "camera back to the pilot's view");
    }

    /// <summary>
    /// Failures are only logged, since a missing camera must not stop the dialog closing.
    /// </summary>
    private async Task PostCameraAsync(int slot, string what)
    {
        try
        {
            using var r = await Http.PostAsync($"api/Camera/custom/{slot}", null);
            Console.WriteLine($"[ChecklistCmd] {what} {slot} -> {(int)r.StatusCode}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistCmd] {what} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs once: the hardware handler is registered even for an empty list (it then answers
    /// false), and only a non-empty list starts voice, speaks the title and current item and tells
    /// the parent which item is current.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _opened) return;
        _opened = true;
        _hardwareHandler = OnHardwareCheckAsync;
        HardwareInput.Register(_hardwareHandler);
        if (Items == null || Items.Count == 0) return;
        await StartVoiceAsync();
        try
        {
            Speak("speakCaptain", $"{Description} checklist");
            await ReadCurrentLineAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistDialog] open speech failed: {ex.Message}");
        }
        await OnCurrentItemChanged.InvokeAsync(_currentIndex < Items.Count ? Items[_currentIndex] : null);
    }

    /// <summary>
    /// Speaks "NameC — Action", or NameC alone when there is no Action; does nothing once the list
    /// is complete.
    /// </summary>
    private Task ReadCurrentLineAsync()
    {
        if (_currentIndex < 0 || _currentIndex >= Items.Count) return Task.CompletedTask;

        var item = Items[_currentIndex];
        var line = string.IsNullOrWhiteSpace(item.Action) ? item.NameC : $"{item.NameC} — {item.Action}";
        Speak("speakCaptain", line);
        return Task.CompletedTask;
    }

    /// <summary>Speaks without waiting for the speech to finish.</summary>
    private void Speak(string function, string text)
    {
        _ = SpeakAsync();

        async Task SpeakAsync()
        {
            try
            {
                await JS.InvokeVoidAsync(function, text, $"{Description} checklist");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChecklistDialog] {function} failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Accepts only ticking the current row while no other tick is in progress; unticking and other
    /// rows are ignored.
    /// </summary>
    private async Task OnRowCheckedAsync(ChecklistItem item, bool value, string source = "its box")
    {
        if (_busy) return;
        var line = Items.IndexOf(item);
        if (line != _currentIndex)
        {
            // Only the current item can be ticked.
            return;
        }
        if (!value)
        {
            return;
        }

        Console.WriteLine($"[ChecklistDialog] {Description} {item.Sequence} {item.NameC} ticked by {source}");
        _checked[item.Sequence ?? ""] = true;
        _lastActivityUtc = DateTime.UtcNow;
        // Saved with line + 1 straight away, before any speech or awaits, so a reopen resumes at
        // the next row even if the rest fails.
        Progress.Save(Description, _checked, line + 1);
        // Set before the awaits so the checkboxes disable and other inputs are refused until the
        // next item is ready.
        _busy = true;
        StateHasChanged();
        try
        {
            Speak("speakFirstOfficer", "Checked");
            _currentIndex++;
            // Items already ticked (by their ⚡) do not hold the next item back.
            SkipCheckedItems();
            // Saved again with the index after skipping rows already ticked; e.g. ticking row 2
            // with rows 3 and 4 done saves 3 first, then 5.
            Progress.Save(Description, _checked, _currentIndex);
            ClearAiAnswer();
            // The parent gets null when the list is complete.
            await OnCurrentItemChanged.InvokeAsync(_currentIndex < Items.Count ? Items[_currentIndex] : null);
            if (_currentIndex < Items.Count)
            {
                await ReadCurrentLineAsync();
            }
            else
            {
                Speak("speakCaptain", $"{Description} checklist complete");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChecklistDialog] OnRowChecked failed: {ex.Message}");
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The hardware button: if every item is checked, confirms the checklist; otherwise checks the current item off.
    /// </summary>
    private async Task<bool> OnHardwareCheckAsync()
    {
        if (Items == null || Items.Count == 0) return false;
        if (_busy) return true;
        if (AllChecked)
        {
            // Dispatched through InvokeAsync so closing and state changes run on the renderer's
            // context.
            await InvokeAsync(Confirm);
            return true;
        }
        if (_currentIndex >= 0 && _currentIndex < Items.Count)
        {
            await InvokeAsync(async () => await OnRowCheckedAsync(Items[_currentIndex], true, "the hardware button"));
            return true;
        }
        return false;
    }

    private bool _voiceSupported;
    private bool _voiceListening;
    /// <summary>
    /// Created once and reused when voice restarts; JS calls OnVoiceHeard and OnVoiceState through
    /// it, and Dispose releases it.
    /// </summary>
    private DotNetObjectReference<ChecklistConfirmDialog>? _voiceRef;
    private string _voiceHeard = "";

    /// <summary>
    /// Starts voice recognition when the browser offers it and the pilot has not switched it off.
    /// </summary>
    private async Task StartVoiceAsync()
    {
        try
        {
            _voiceSupported = await JS.InvokeAsync<bool>("checklistVoice.supported");
            if (!_voiceSupported || !_voiceWanted)
            {
                StateHasChanged();
                return;
            }
            _voiceRef ??= DotNetObjectReference.Create(this);
            _voiceListening = await JS.InvokeAsync<bool>("checklistVoice.start", _voiceRef);
        }
        catch (Exception ex)
        {
            // No speech API, the user blocked the microphone or the page is not HTTPS: the dialog goes on with the button.
            Console.WriteLine($"[ChecklistDialog] voice not started: {ex.Message}");
        }
        StateHasChanged();
    }

    /// <summary>
    /// The flag is cleared at once; the JS stop is fire-and-forget.
    /// </summary>
    private void StopVoice()
    {
        if (!_voiceListening) return;
        _voiceListening = false;
        _ = StopVoiceAsync();
    }

    /// <summary>
    /// Example: while listening, _voiceWanted becomes false and voice stops; while not listening it
    /// becomes true and voice starts.
    /// </summary>
    private async Task ToggleVoiceAsync()
    {
        // The choice is remembered for the next checklist too (static), so the microphone goes when the pilot turns it off once.
        _voiceWanted = !_voiceListening;
        if (_voiceListening) StopVoice();
        else await StartVoiceAsync();
        _voiceHeard = "";
    }

    private async Task StopVoiceAsync()
    {
        try { await JS.InvokeVoidAsync("checklistVoice.stop"); }
        catch
        {
            // The page may already be gone (unmounting): nothing to do.
        }
    }

    [JSInvokable]
    public async Task OnVoiceHeard(string text, string word)
    {
        await InvokeAsync(async () =>
        {
            _voiceHeard = word.Length > 0 ? "“" + text + "”" : "“" + text + "” ?";
            StateHasChanged();
            if (word.Length == 0 || Items == null || Items.Count == 0) return;
            if (word == "checked")
            {
                // Handled the same as the hardware button: confirm if everything is done, check the current item off otherwise.
                await OnHardwareCheckAsync();
                return;
            }
            // Any other recognised word sends the current row's ⚡, unless the list is complete or
            // no current row exists.
            if (AllChecked || _currentIndex < 0 || _currentIndex >= Items.Count) return;
            var item = Items[_currentIndex];
            var rpn = CommandFor(item);
            if (rpn == null)
            {
                // Tells the pilot why nothing was sent: the ⚡ belongs to the Training Edition, or
                // the row has none.
                Snackbar.Add(PremiumOnly(item) && !Edition.IsCommunity
                    ? item.NameC + ": its ⚡ is in the Training Edition - say \"Checked\"."
                    : item.NameC + ": no ⚡ for this item - say \"Checked\".", Severity.Info);
                return;
            }
            Console.WriteLine($"[ChecklistDialog] {Description} {item.Sequence} {item.NameC}: ⚡ by voice");
            await SendCommandAsync(item, rpn);
        });
    }

    [JSInvokable]
    public async Task OnVoiceState(string state)
    {
        await InvokeAsync(() =>
        {
            if (state == "denied")
            {
                // Without the microphone "Checked" by voice cannot work: the button stays the way and the pilot is told why.
                _voiceListening = false;
                _voiceWanted = false;
                Snackbar.Add("The microphone is not allowed for this page - allow it in the browser (the lock left of the address) to use \"Checked\" / \"Exec\".", Severity.Warning);
            }
            else if (state == "loading")
            {
                // The first time (or while the file is not cached yet): several seconds go by and it is not voice failing.
                Snackbar.Add("Voice: loading the offline speech model (only the first time, a few seconds)…", Severity.Info);
            }
            else if (state == "network")
            {
                Snackbar.Add("Voice: the browser's speech service did not answer 3 times in a row (it needs the internet; in Edge also Windows Settings > Privacy > Speech > Online speech recognition ON). It keeps trying.", Severity.Warning);
            }
            StateHasChanged();
        });
    }

    /// <summary>
    /// Safe to call more than once: the handler is cleared after the first unregister and StopVoice
    /// returns when not listening.
    /// </summary>
    private void UnregisterHardwareInput()
    {
        StopVoice();
        if (_hardwareHandler == null) return;
        HardwareInput.Unregister(_hardwareHandler);
        _hardwareHandler = null;
    }

    /// <summary>
    /// Closes the dialog: the camera goes back to the pilot's view and the hardware button and voice are released first.
    /// </summary>
    private void CloseDialog(DialogResult result)
    {
        BackToPilotView();
        UnregisterHardwareInput();
        MudDialog.Close(result);
    }

    private void CancelDialog()
    {
        BackToPilotView();
        UnregisterHardwareInput();
        MudDialog.Cancel();
    }

    /// <summary>
    /// Clears the saved progress so the next open starts from the first item, and closes with the
    /// ticks dictionary as the result data.
    /// </summary>
    private void Confirm()
    {
        // A completed checklist starts over on the next open: every item again.
        Progress.Clear(Description);
        Progress.ActiveDescription = null;
        NotifyCurrentItemCleared();
        CloseDialog(DialogResult.Ok<object>(_checked));
    }

    /// <summary>
    /// "Confirm all": ticks every item of the checklist and confirms - used after going back on the first item of a list: the previous
    /// checklist comes up again so it can be checked item by item before starting it.
    /// </summary>
    private void ConfirmAll()
    {
        // Marks every Sequence ticked before Confirm, whose Progress.Clear then removes the saved
        // progress while the result still carries the ticks.
        foreach (var item in Items) _checked[item.Sequence ?? ""] = true;
        Console.WriteLine($"[ChecklistDialog] '{Description}' confirmed whole ({Items.Count} items) after going back");
        Confirm();
    }

    /// <summary>The result of Ignore: the checklist is snoozed, not completed.</summary>
    public const string IgnoreSentinel = "__IGNORE__";

    /// <summary>
    /// Unlike Confirm, the saved progress is kept, so the next open resumes where the pilot
    /// stopped.
    /// </summary>
    private void Ignore()
    {
        Progress.ActiveDescription = null;
        NotifyCurrentItemCleared();
        CloseDialog(DialogResult.Ok<object>(IgnoreSentinel));
    }

    /// <summary>
    /// Cancels the dialog and also keeps the saved progress.
    /// </summary>
    private void Cancel()
    {
        Progress.ActiveDescription = null;
        NotifyCurrentItemCleared();
        CancelDialog();
    }

    /// <summary>
    /// Fire-and-forget: the parent learns no item is current while the dialog closes.
    /// </summary>
    private void NotifyCurrentItemCleared() => _ = OnCurrentItemChanged.InvokeAsync(null);

    /// <summary>
    /// Checks every 30 seconds; when 5 minutes have passed without activity it warns by snackbar
    /// and speech, and resetting the time means the next warning comes after another 5 minutes.
    /// Opened at 0:00 with no ticks, the first warning comes at the 5:00 or 5:30 tick.
    /// </summary>
    private async Task StaleWarningLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (DateTime.UtcNow - _lastActivityUtc < StaleAfter) continue;
                _lastActivityUtc = DateTime.UtcNow; // warn again after another 5 minutes
                Console.WriteLine($"[ChecklistDialog] '{Description}' open 5 min without an item done: warning");
                // Sent through InvokeAsync because the loop resumes after awaits outside the
                // render context.
                await InvokeAsync(() => Snackbar.Add(
                    "The " + Description + " checklist is still open: the next phases wait until it is confirmed, ignored or cancelled.",
                    Severity.Warning));
                Speak("speakFirstOfficer", Description + " checklist still open.");
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The token is cancelled before disposal so the loop and the reminder end; then inputs and the
    /// JS reference are released and DialogShowing is cleared.
    /// </summary>
    public void Dispose()
    {
        _staleCts.Cancel();
        _staleCts.Dispose();
        UnregisterHardwareInput();
        _voiceRef?.Dispose();
        Progress.DialogShowing = false;
    }
}
