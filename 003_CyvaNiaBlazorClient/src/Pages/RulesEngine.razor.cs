/*
 * Backs the flight rules page. LoadAsync fetches rules from api/flightrule, filtered by aircraft,
 * target variable and simulator, and shows them in a table. When the phase checklist feature is
 * on, it also appends read-only phase rules from a second endpoint. It then pushes the loaded
 * rules that have no phase into the shared FlightRuleState. The editor works on a detached copy
 * held in _editing, which SaveAsync validates and normalises before a PUT or POST. CopyRulesAsync
 * duplicates one aircraft's rules that have no phase onto another. Creating and copying rules each
 * spend a LicenseService quota unit once FeatureGate allows MaxRules, and save, delete and copy
 * all reload through LoadAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Services;
using CyvaNia.Shared;
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class RulesEngine : ComponentBase
{
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private IFeatureGate FeatureGate { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private FlightPhaseState PhaseState { get; set; } = null!;
    /// <summary>
    /// Shared rule state. LoadAsync rewrites its Rules list and ToggleActiveAsync calls its
    /// NotifyChanged.
    /// </summary>
    [Inject] private FlightRuleState RuleState { get; set; } = null!;
    [Inject] private SetupState SetupState { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// Rows behind the table: the server-filtered rules, plus any phase rules appended by
    /// LoadAsync.
    /// </summary>
    private List<FlightRule> _rules = new();
    /// <summary>
    /// Phase rules that LoadAsync appended to _rules, so IsAzureRule can mark them read-only. The
    /// set is cleared and refilled on every load, and lookups go through FlightRule's own equality.
    /// </summary>
    private readonly HashSet<FlightRule> _azurePhaseRuleKeys = new();
    /// <summary>
    /// Detached rule bound to the editor form. An Id of 0 means a new rule, which SaveAsync POSTs
    /// and charges to the quota.
    /// </summary>
    private FlightRule _editing = new();
    private bool _isEditing;
    /// <summary>
    /// Aircraft filter. It is sent to the server by LoadAsync and applied again in FilteredRules;
    /// CopyRulesAsync sets it to the destination aircraft.
    /// </summary>
    private string _filterAircraft = string.Empty;
    private string? _filterTargetVar;
    private string _filterGrid = string.Empty;
    /// <summary>
    /// Copy card source aircraft, picked from CopySourceAircraft; a null or blank value makes
    /// CopyRulesAsync do nothing.
    /// </summary>
    private string? _copyFrom;
    private string _copyTo = "";
    /// <summary>
    /// Unfiltered rule list, used only to fill the copy card selectors.
    /// </summary>
    private List<FlightRule> _allLocalRules = new();
    // Variable representation (Fixed / Calculated / Dynamic).
    private static readonly string[] FixedVarKeys = LightsVariableCatalog.BuiltIn;
    /// <summary>
    /// Colour of variable names in the condition markup built by FormatOneCondition.
    /// </summary>
    private const string VariableAccentColor = "#1a73e8";
    private static readonly HashSet<string> CalculatedVarKeys = LightsVariableCatalog.Calculated;

    /// <summary>
    /// Calculated is checked first, so a key in both sets counts as Calculated. The Fixed lookup
    /// ignores case, while the Calculated lookup uses the set's own comparer. Any other key, such
    /// as one picked only in Setup, is Dynamic.
    /// </summary>
    private static string KindOf(string key) =>
        CalculatedVarKeys.Contains(key) ? "Calculated"
        : FixedVarKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase) ? "Fixed"
        : "Dynamic";

    /// <summary>
    /// Order fixed -> calculated -> dynamic.
    /// </summary>
    private static int KindOrder(string key) => KindOf(key) switch
    {
        "Fixed"      => 0,
        "Calculated" => 1,
        _            => 2,
    };
    /// <summary>
    /// Whether condition slots 2 and 3 are in use. Slot 3 depends on slot 2: turning slot 2 off
    /// also turns slot 3 off.
    /// </summary>
    private bool _useSecond;
    private bool _useThird;

    /// <summary>
    /// Rules for which this returns true came from the phase-rules endpoint.
    /// </summary>
    private bool IsAzureRule(FlightRule r) => _azurePhaseRuleKeys.Contains(r);

    /// <summary>
    /// Variables offered by the editor pickers. The list is rebuilt on every read from the built-in
    /// keys, the calculated engine keys and Setup's chosen variables.
    /// </summary>
    private List<string> AvailableVariables
    {
        get
        {
            var list = FixedVarKeys.ToList();
            list.AddRange(CyvaNiaBlazorClient.Services.CalculatedVariablesEngine.Keys);
            // Variables already chosen in Setup are usable in rules even when
            // they are not catalogued.
            foreach (var v in SetupState.SelectedVariables)
                if (!string.IsNullOrWhiteSpace(v.Abrev) && !list.Contains(v.Abrev, System.StringComparer.OrdinalIgnoreCase))
                    list.Add(v.Abrev!);
            // Sorts by KindOrder (Fixed 0, Calculated 1, Dynamic 2), then by name ignoring case,
            // so uncatalogued Setup variables fall to the end.
            return list
                .OrderBy(k => KindOrder(k))
                .ThenBy(k => k, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Filters are applied again on the client because phase rules appended from the phase-rules
    /// endpoint get only the aircraft filter, not the target variable filter. Both filters compare
    /// ignoring case.
    /// </summary>
    private IEnumerable<FlightRule> FilteredRules
    {
        get
        {
            IEnumerable<FlightRule> q = _rules;
            // Aircraft/target filters are also applied server-side (see LoadAsync).
            // FilterGrid matches any column of the loaded rows.
            if (!string.IsNullOrWhiteSpace(_filterAircraft))
            {
                var ac = _filterAircraft.Trim();
                q = q.Where(r => string.Equals(r.Aircraft, ac, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(_filterTargetVar))
                q = q.Where(r => string.Equals(r.TargetVar, _filterTargetVar, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(_filterGrid))
            {
                var search = _filterGrid.Trim();
                q = q.Where(r =>
                {
                    // string.Join turns null fields into empty text and separates fields with
                    // single spaces. The grid search is therefore a case-insensitive substring
                    // match over the whole row; for example, "flaps" matches a rule whose Message
                    // contains "Flaps".
                    var joined = string.Join(' ',
                        r.Id, r.Aircraft, r.TargetVar, r.Name, r.Var1, r.Op1, r.Value1, r.Value1Max,
                        r.Logic, r.Var2, r.Op2, r.Value2, r.Value2Max, r.Logic2, r.Var3, r.Op3, r.Value3, r.Value3Max,
                        r.Phase, r.Color, r.Message, r.Speak, r.Comments);
                    return joined.Contains(search, StringComparison.OrdinalIgnoreCase);
                });
            }
            return q;
        }
    }

    /// <summary>
    /// Chooses the default copy destination, then runs the first load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The copy card pre-selects the aircraft to copy TO: the one selected
        // in Setup, or airlinername when there is none.
        if (string.IsNullOrWhiteSpace(_copyTo))
            _copyTo = string.IsNullOrWhiteSpace(SetupState.SelectedAircraft)
                ? MyGlobalsConn.airlinername ?? ""
                : SetupState.SelectedAircraft;
        // Errors in the load are reported by LoadAsync itself, not thrown here.
        await LoadAsync();
    }

    /// <summary>
    /// Trims the rule's Aircraft and compares it to the aircraft argument ignoring case; the
    /// argument itself is not trimmed.
    /// </summary>
    private IEnumerable<FlightRule> LocalRulesOf(string aircraft) =>
        _allLocalRules.Where(r => string.Equals(r.Aircraft?.Trim(), aircraft, StringComparison.OrdinalIgnoreCase));

    /// <summary>Aircraft of the YOUR-rules set, for the copy source selector.</summary>
    private IEnumerable<string> CopySourceAircraft => _allLocalRules
        .Where(r => !string.IsNullOrWhiteSpace(r.Aircraft) && !string.Equals(r.Aircraft.Trim(), "ALL", StringComparison.OrdinalIgnoreCase))
        .Select(r => r.Aircraft!.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(a => a, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Content key used to detect duplicates when copying. It leaves out Id, Aircraft, Phase,
    /// Active, Sequence, Comment and Comments, so two rules that differ only in those fields count
    /// as the same. Uppercasing makes the text case-insensitive, and null or empty fields both join
    /// as nothing.
    /// </summary>
    private static string RuleSignature(FlightRule r) => string.Join('|',
        r.Simulador, r.Name, r.TargetVar, r.Var1, r.Op1, r.Value1, r.Value1Max, r.Logic,
        r.Var2, r.Op2, r.Value2, r.Value2Max, r.Logic2, r.Var3, r.Op3, r.Value3, r.Value3Max,
        r.WhenPhase, r.Color, r.Message, r.Speak, r.Pilot, r.ConfirmSeconds).ToUpperInvariant();

    /// <summary>
    /// Busy flag for the copy card. It is set and rendered before the first await and cleared in
    /// the finally block, so early returns inside the try also reset it.
    /// </summary>
    private bool _copying;

    /// <summary>
    /// Copies the YOUR rules (no checklist phase attached) of one aircraft onto
    /// another. POST api/FlightRule creates them under the target aircraft.
    /// A rule whose exact content already exists in the destination is
    /// SKIPPED, never duplicated.
    /// </summary>
    private async Task CopyRulesAsync()
    {
        // Null or padded selector values become trimmed strings; if either ends up empty, the
        // method returns without any message.
        var from = _copyFrom?.Trim() ?? "";
        var to = _copyTo?.Trim() ?? "";
        if (from.Length == 0 || to.Length == 0) return;
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            Snackbar.Add("Choose another aircraft to copy to.", Severity.Warning);
            return;
        }
        // Each pasted rule consumes a subscription quota unit.
        if (!FeatureGate.IsEnabled(Feature.MaxRules)) return;
        _copying = true;
        StateHasChanged();
        int copied = 0, skipped = 0;
        bool quotaReached = false;
        try
        {
            // Fetches the full list again, so the source rules and the duplicate check reflect the
            // server at copy time rather than the last load.
            var all = await Http.GetFromJsonAsync<List<FlightRule>>("api/flightrule")
                      ?? new List<FlightRule>();
            // Only rules with no Phase belong to the source aircraft's own set; phase rules are
            // never copied.
            var source = all
                .Where(r => string.IsNullOrWhiteSpace(r.Phase) && string.Equals(r.Aircraft?.Trim(), from, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Signatures of every rule already on the destination aircraft, phase rules included.
            var existing = all
                .Where(r => string.Equals(r.Aircraft?.Trim(), to, StringComparison.OrdinalIgnoreCase))
                .Select(RuleSignature)
                .ToHashSet();
            // Returning here still runs the finally block, which clears _copying.
            if (source.Count == 0)
            {
                Snackbar.Add($"{from} has no rules of its own to copy.", Severity.Info);
                return;
            }
            // Copies in Sequence order, with null Sequence last via int.MaxValue, then by Id. When
            // the quota stops the loop, the earliest rules in list order are the ones created.
            foreach (var r in source.OrderBy(r => r.Sequence ?? int.MaxValue).ThenBy(r => r.Id))
            {
                // The duplicate check comes before ConsumeQuotaAsync, so skipped rules cost no
                // quota.
                if (existing.Contains(RuleSignature(r))) { skipped++; continue; }
                // Every pasted rule counts against the quota; stop at the first
                // one over the subscription's limit.
                if (!await License.ConsumeQuotaAsync(Feature.MaxRules)) { quotaReached = true; break; }
                // The copy has no Id and no Phase, so the POST creates a new rule of the
                // destination aircraft's own set.
                var copy = new FlightRule
                {
                    Simulador = r.Simulador, Aircraft = to, Name = r.Name,
                    TargetVar = r.TargetVar,
                    Var1 = r.Var1, Op1 = r.Op1, Value1 = r.Value1, Value1Max = r.Value1Max,
                    Var2 = r.Var2, Op2 = r.Op2, Value2 = r.Value2, Value2Max = r.Value2Max, Logic = r.Logic,
                    Var3 = r.Var3, Op3 = r.Op3, Value3 = r.Value3, Value3Max = r.Value3Max, Logic2 = r.Logic2,
                    WhenPhase = r.WhenPhase, ConfirmSeconds = r.ConfirmSeconds,
                    Color = r.Color, Message = r.Message, Speak = r.Speak, Pilot = r.Pilot,
                    Active = r.Active, Sequence = r.Sequence,
                    // Both note fields are kept; Comments also records the origin.
                    Comment = r.Comment,
                    Comments = string.IsNullOrWhiteSpace(r.Comments) ? "Copied from " + from : r.Comments + " (copied from " + from + ")"
                };
                // By this point the quota unit for this rule is already spent. On failure the
                // server's error text is shown and the loop moves on to the next rule.
                var resp = await Http.PostAsJsonAsync("api/flightrule", copy);
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Rule \"{r.Name}\" not copied: {await resp.Content.ReadAsStringAsync()}", Severity.Error);
                    continue;
                }
                // Recording the new signature makes a second identical source rule count as
                // skipped instead of being posted again.
                existing.Add(RuleSignature(copy));
                copied++;
            }
            Console.WriteLine($"[RulesEngine] copied {copied} rule(s) from {from} to {to}, {skipped} already there{(quotaReached ? ", trial limit reached" : "")}");
            // Example: 3 copied and 1 skipped reads "3 rule(s) copied from A to B, 1 already
            // there." followed by the variables hint. If the quota stopped the loop, the message
            // becomes a warning instead of a success.
            Snackbar.Add(
                $"{copied} rule(s) copied from {from} to {to}" +
                (skipped > 0 ? $", {skipped} already there" : "") +
                (quotaReached ? ". Trial: rule limit reached - a subscription removes the limit." : ".") +
                (copied > 0 ? " Check the variables: one chosen in Setup for the other aircraft may not exist for this one." : ""),
                quotaReached ? Severity.Warning : Severity.Success);
            // Narrows the table to the destination aircraft; LoadAsync then sends it as aircraft=.
            _filterAircraft = to;  // show the copies
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add($"Copy failed: {ex.Message}", Severity.Error); }
        finally { _copying = false; StateHasChanged(); }
    }

    /// <summary>Wire aircraft catalogue token: "MSFS" | "xplane".</summary>
    private static string MapSimToDbCatalogue(string sim) =>
        string.Equals(sim, "XPlane", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(sim, "X-Plane", StringComparison.OrdinalIgnoreCase)
            ? "xplane" : "MSFS";

    /// <summary>
    /// Rebuilds _rules, _allLocalRules, the phase rule set and RuleState. If the main fetch throws,
    /// _rules keeps its previous contents and a snackbar shows the error.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Filter server-side by aircraft, target variable and simulator.
            var url = "api/flightrule";
            var queryParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(_filterAircraft))
            {
                queryParts.Add($"aircraft={Uri.EscapeDataString(_filterAircraft.Trim())}");
            }
            if (!string.IsNullOrWhiteSpace(_filterTargetVar))
            {
                queryParts.Add($"targetVar={Uri.EscapeDataString(_filterTargetVar)}");
            }
            // Simulator is always sent, mapped to the catalogue token; any value other than XPlane
            // or X-Plane maps to MSFS.
            queryParts.Add($"simulador={Uri.EscapeDataString(MapSimToDbCatalogue(SetupState.SelectedSimulator))}");
            if (queryParts.Count > 0)
            {
                url = $"{url}?{string.Join("&", queryParts)}";
            }
            // Replaces the list wholesale; rows that were open for toggling belong to the old
            // list.
            _rules = await Http.GetFromJsonAsync<List<FlightRule>>(url) ?? new List<FlightRule>();
            // The copy card works with YOUR rules (no checklist phase) of any
            // aircraft - loaded unfiltered so every aircraft is available. On
            // a failure the card simply has nothing new to copy from.
            try { _allLocalRules = await Http.GetFromJsonAsync<List<FlightRule>>("api/flightrule") ?? new List<FlightRule>(); } catch (Exception rx) { Console.WriteLine($"[RulesEngine] rules for the copy selector not loaded: {rx.Message}"); }
            // Phase rules come from the phase-rules endpoint when the phase
            // checklist feature is enabled. They are merged into the same
            // table but stay read-only.
            _azurePhaseRuleKeys.Clear();
            // Without the phase checklist feature, the table shows only rules from the main
            // endpoint.
            if (FeatureGate.IsEnabled(Feature.PhaseChecklist))
            {
                try
                {
                    // The phase-rules query always asks for MSFS and adds the aircraft filter only
                    // if one is set; the target variable filter is left to FilteredRules.
                    var ruleUrl = "simulador=MSFS";
                    if (!string.IsNullOrWhiteSpace(_filterAircraft))
                    {
                        ruleUrl = $"aircraft={Uri.EscapeDataString(_filterAircraft.Trim())}&{ruleUrl}";
                    }
                    // Entries without a Phase are dropped so that only phase rules are appended.
                    var azurePhaseRules = (await Http.GetFromJsonAsync<List<FlightRule>>(
                        $"api/flightrule/phase-rules?{ruleUrl}") ?? new()).Where(r => !string.IsNullOrWhiteSpace(r.Phase));
                    // Each phase rule goes into both the table and the read-only set.
                    foreach (var rule in azurePhaseRules) { _azurePhaseRuleKeys.Add(rule); _rules.Add(rule); }
                }
                catch (Exception ex) { Console.WriteLine($"[RulesEngine] Azure phase rules not listed: {ex.Message}"); }
            }

            // Non-phase rules come from this load's filtered result, while phase rules already
            // held in RuleState are kept and the ones fetched here are not added. For example,
            // filtering on aircraft A leaves RuleState with only A's non-phase rules.
            RuleState.Rules = _rules.Where(r => string.IsNullOrWhiteSpace(r.Phase)).Concat(RuleState.Rules.Where(r => !string.IsNullOrWhiteSpace(r.Phase))).ToList();
            RuleState.NotifyChanged();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Failed to load rules: {ex.Message}", Severity.Error);
        }
    }

    private async Task StartCreate()
    {
        // A new rule has Id 0, so SaveAsync POSTs it and charges the quota.
        _editing = new FlightRule
        {
            // Default to the wire sim token rather than the free
            // string SetupState uses ("MSFS" / "XPlane").
            Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator),
            TargetVar = AvailableVariables.FirstOrDefault() ?? "ALTITUDE",
            Var1 = AvailableVariables.FirstOrDefault() ?? "ALTITUDE",
            Op1 = ">",
            Value1 = 0,
            Logic = "AND",
            Active = true
        };
        // A new rule starts with only condition 1 active.
        _useSecond = false;
        _useThird = false;
        _isEditing = true;
        await ScrollToEditorAsync();
    }

    /// <summary>
    /// Brings the rule editor into view: it renders ABOVE the
    /// rules list, and rules are usually edited from a row far down the
    /// list. The editor carries the id of the anchor.
    /// </summary>
    private async Task ScrollToEditorAsync()
    {
        try
        {
            await Task.Yield(); // let the editor render first
            // scrollIntoView is a method of the element, not a global
            // function, so it goes through eval.
            await JS.InvokeVoidAsync("eval",
                "document.getElementById('rules-editor-anchor')?.scrollIntoView({behavior:'smooth', block:'start'})");
        }
        catch { /* cosmetic */ }
    }

    /// <summary>
    /// Copies every field, Id included, so SaveAsync PUTs to that rule; the table row stays
    /// unchanged until the reload.
    /// </summary>
    private async Task StartEdit(FlightRule r)
    {
        // Works on a new object, so edits in the form don't show in the table until saved and
        // reloaded.
        _editing = new FlightRule
        {
            Id = r.Id,
            Simulador = r.Simulador,
            Aircraft = r.Aircraft,
            Name = r.Name,
            TargetVar = r.TargetVar,
            Var1 = r.Var1,
            Op1 = r.Op1,
            Value1 = r.Value1,
            Value1Max = r.Value1Max,
            Var2 = r.Var2,
            Op2 = r.Op2,
            Value2 = r.Value2,
            Value2Max = r.Value2Max,
            Logic = r.Logic,
            Var3 = r.Var3,
            Op3 = r.Op3,
            Value3 = r.Value3,
            Value3Max = r.Value3Max,
            Logic2 = r.Logic2,
            Phase = r.Phase,
            ConfirmSeconds = r.ConfirmSeconds,
            Color = r.Color,
            Message = r.Message,
            Speak = r.Speak,
            Active = r.Active,
            WhenPhase = r.WhenPhase,
            Pilot = r.Pilot,
            Sequence = r.Sequence,
            Comment = r.Comment,
            Comments = r.Comments
        };
        // Slots 2 and 3 switch on whenever the rule already has a variable in them.
        _useSecond = !string.IsNullOrEmpty(_editing.Var2);
        _useThird = !string.IsNullOrEmpty(_editing.Var3);
        _isEditing = true;
        await ScrollToEditorAsync();
    }

    /// <summary>
    /// Drops the detached copy; nothing was sent, and the table rows were never touched.
    /// </summary>
    private void CancelEdit()
    {
        _isEditing = false;
        _editing = new FlightRule();
    }

    private void OnUseSecondChanged(bool v)
    {
        _useSecond = v;
        if (!v)
        {
            // Turning slot 2 off also clears slot 3, since the third condition only follows the
            // second.
            _editing.Var2 = null;
            _editing.Op2 = null;
            _editing.Value2 = null;
            _editing.Value2Max = null;
            _useThird = false;
            _editing.Var3 = null;
            _editing.Op3 = null;
            _editing.Value3 = null;
            _editing.Value3Max = null;
        }
        else
        {
            // The ??= defaults fill only empty fields, so values left from an earlier toggle
            // survive switching the slot back on.
            _editing.Var2 ??= AvailableVariables.FirstOrDefault();
            _editing.Op2 ??= ">";
            _editing.Value2 ??= 0;
        }
    }

    private void OnUseThirdChanged(bool v)
    {
        _useThird = v;
        if (!v)
        {
            _editing.Var3 = null;
            _editing.Op3 = null;
            _editing.Value3 = null;
            _editing.Value3Max = null;
        }
        else
        {
            _editing.Var3 ??= AvailableVariables.FirstOrDefault();
            _editing.Op3 ??= ">";
            _editing.Value3 ??= 0;
            // Logic2 joins condition 3 to the earlier ones and defaults to AND.
            _editing.Logic2 ??= "AND";
        }
    }

    /// <summary>
    /// Checks run in a fixed order: required fields, then at least one action, then the interval
    /// Max values. Unused slots are cleaned next, and the quota is consumed last, so a rejected
    /// form costs nothing.
    /// </summary>
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(_editing.TargetVar) ||
            string.IsNullOrWhiteSpace(_editing.Var1) ||
            string.IsNullOrWhiteSpace(_editing.Op1))
        {
            Snackbar.Add("Target variable + Variable 1 + Op 1 are required", Severity.Warning);
            return;
        }
        // Phase counts as an action, so a rule that only changes phase is accepted.
        if (string.IsNullOrWhiteSpace(_editing.Color) &&
            string.IsNullOrWhiteSpace(_editing.Message) &&
            string.IsNullOrWhiteSpace(_editing.Speak) &&
            string.IsNullOrWhiteSpace(_editing.Phase))
        {
            Snackbar.Add("Set at least one action (colour, message, speak, or phase)", Severity.Warning);
            return;
        }

        // Interval operators need a Max value; unused condition slots are
        // sent fully NULL.
        if (IsBetweenOp(_editing.Op1) && _editing.Value1Max is null)
        {
            Snackbar.Add("Condition 1 interval needs a Max value", Severity.Warning);
            return;
        }
        if (_useSecond && IsBetweenOp(_editing.Op2) && _editing.Value2Max is null)
        {
            Snackbar.Add("Condition 2 interval needs a Max value", Severity.Warning);
            return;
        }
        if (_useThird && IsBetweenOp(_editing.Op3) && _editing.Value3Max is null)
        {
            Snackbar.Add("Condition 3 interval needs a Max value", Severity.Warning);
            return;
        }
        // With slot 2 off, slot 3 is cleared as well, whatever _useThird says.
        if (!_useSecond)
        {
            _editing.Var2 = null;
            _editing.Op2 = null;
            _editing.Value2 = null;
            _editing.Value2Max = null;
            _editing.Var3 = null;
            _editing.Op3 = null;
            _editing.Value3 = null;
            _editing.Value3Max = null;
        }
        else if (!_useThird)
        {
            _editing.Var3 = null;
            _editing.Op3 = null;
            _editing.Value3 = null;
            _editing.Value3Max = null;
        }
        // A Max value is kept only for BETWEEN or NOT BETWEEN; a null operator counts as not an
        // interval.
        if (!IsBetweenOp(_editing.Op1)) _editing.Value1Max = null;
        if (!IsBetweenOp(_editing.Op2)) _editing.Value2Max = null;
        if (!IsBetweenOp(_editing.Op3)) _editing.Value3Max = null;

        // Saving a NEW rule counts against the subscription quota - editing
        // an existing one does not consume anything.
        if (_editing.Id == 0)
        {
            // For new rules the quota is consumed before the request is sent.
            if (!FeatureGate.IsEnabled(Feature.MaxRules)) return;
            if (!await License.ConsumeQuotaAsync(Feature.MaxRules))
            {
                Snackbar.Add("Trial: rule limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                return;
            }
        }
        try
        {
            HttpResponseMessage resp;
            // A positive Id means an existing rule, so it is PUT to its own URL; otherwise the
            // rule is POSTed.
            if (_editing.Id > 0)
                resp = await Http.PutAsJsonAsync($"api/flightrule/{_editing.Id}", _editing);
            else
                resp = await Http.PostAsJsonAsync("api/flightrule", _editing);
            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                Snackbar.Add($"Save failed: {err}", Severity.Error);
                return;
            }
            // _editing still holds the saved values until the next StartCreate or StartEdit
            // replaces it.
            Snackbar.Add(_editing.Id > 0 ? "Rule updated" : "Rule created", Severity.Success);
            _isEditing = false;
            await LoadAsync();
        }
        catch (Exception ex) { Snackbar.Add($"Save error: {ex.Message}", Severity.Error); }
    }

    /// <summary>
    /// Reloads only on success; on failure the server's response body is shown.
    /// </summary>
    private async Task DeleteAsync(int id)
    {
        try
        {
            var resp = await Http.DeleteAsync($"api/flightrule/{id}");
            if (resp.IsSuccessStatusCode)
            {
                Snackbar.Add("Rule deleted", Severity.Success);
                await LoadAsync();
            }
            else
            {
                var err = await resp.Content.ReadAsStringAsync();
                Snackbar.Add($"Delete failed: {err}", Severity.Error);
            }
        }
        catch (Exception ex) { Snackbar.Add($"Delete error: {ex.Message}", Severity.Error); }
    }

    /// <summary>
    /// Updates the row in place before the request and sends the whole rule by PUT. On an error
    /// status or an exception the flag is flipped back. There is no reload; only RuleState is
    /// notified.
    /// </summary>
    private async Task ToggleActiveAsync(FlightRule r, bool v)
    {
        r.Active = v;
        try
        {
            var resp = await Http.PutAsJsonAsync($"api/flightrule/{r.Id}", r);
            if (resp.IsSuccessStatusCode)
            {
                RuleState.NotifyChanged();
            }
            else
            {
                Snackbar.Add("Toggle failed", Severity.Error);
                r.Active = !v;
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Toggle error: {ex.Message}", Severity.Error);
            r.Active = !v;
        }
    }

    /// <summary>
    /// Example: ALTITUDE &gt; 1000 with AND SPEED BETWEEN 100/200 renders "ALTITUDE &gt; 1000  AND
    /// SPEED BETWEEN 100 AND 200", with the variable names coloured. Text parts are HTML-encoded,
    /// so an operator such as "&lt;" shows as text inside the markup.
    /// </summary>
    private static MarkupString FormatCondition(FlightRule r)
    {
        var s = FormatOneCondition(r.Var1, r.Op1, r.Value1, r.Value1Max);
        if (!string.IsNullOrEmpty(r.Var2))
            s += $"  {WebUtility.HtmlEncode(r.Logic)}  " + FormatOneCondition(r.Var2!, r.Op2!, r.Value2, r.Value2Max);
        if (!string.IsNullOrEmpty(r.Var3))
            s += $"  {WebUtility.HtmlEncode(r.Logic2)}  " + FormatOneCondition(r.Var3!, r.Op3!, r.Value3, r.Value3Max);
        return new MarkupString(s);
    }

    /// <summary>
    /// Comparison ignores case, and null is not an interval.
    /// </summary>
    private static bool IsBetweenOp(string? op) =>
        string.Equals(op, "BETWEEN", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(op, "NOT BETWEEN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Numbers are interpolated with the current culture's formatting and are not encoded. A null
    /// Max prints as nothing after AND.
    /// </summary>
    private static string FormatOneCondition(string varName, string op, double? value, double? valueMax) =>
        IsBetweenOp(op)
            ? $"<span style=\"color:{VariableAccentColor};font-weight:600;\">{WebUtility.HtmlEncode(varName)}</span> {WebUtility.HtmlEncode(op)} {value} AND {valueMax}"
            : $"<span style=\"color:{VariableAccentColor};font-weight:600;\">{WebUtility.HtmlEncode(varName)}</span> {WebUtility.HtmlEncode(op)} {value}";

    /// <summary>
    /// Colour and Phase show their values, while Message and Speak appear only as markers. For
    /// example, Color "red" with Phase "TAXI" gives "bg:red, →TAXI"; with no actions it gives an em
    /// dash.
    /// </summary>
    private static MarkupString FormatActions(FlightRule r)
    {
        var bits = new List<string>();
        if (!string.IsNullOrEmpty(r.Color)) bits.Add($"bg:{WebUtility.HtmlEncode(r.Color)}");
        if (!string.IsNullOrEmpty(r.Message)) bits.Add("msg");
        if (!string.IsNullOrEmpty(r.Speak)) bits.Add("speak");
        if (!string.IsNullOrEmpty(r.Phase)) bits.Add($"→<span style=\"color:orange;font-weight:600;\">{WebUtility.HtmlEncode(r.Phase!)}</span>");
        return new MarkupString(bits.Count == 0 ? "—" : string.Join(", ", bits));
    }

    // Rule phases (flight + ground) offered by the Phase picker in the editor.
    private static readonly string[] PhaseOptions =
    {
        "PRELIMINARYCOCKPITPREPARATION",
        "EXTERIORINSPECTION",
        "COCKPITPREPARATION",
        "BEFOREPUSHBACKORSTART",
        "ENGINESTART",
        "AFTERSTART",
        "TAXI",
        "BEFORETAKEOFF",
        "TAKEOFF",
        "AFTERTAKEOFF",
        "CLIMB",
        "CRUISE",
        "DESCENTPREPARATION",
        "DESCENT",
        "APPROACHGENERAL",
        "MANUALLANDING",
        "AFTERLANDING",
        "PARKING",
        "SECURINGTHEAIRCRAFT",
        "GOAROUNDWITHFD",
    };

    /// <summary>
    /// The two interval operators need a Max value, which SaveAsync enforces and FormatOneCondition
    /// renders as "min AND max".
    /// </summary>
    private static readonly string[] Operators = { "<", ">", "<=", ">=", "==", "!=", "BETWEEN", "NOT BETWEEN" };
}
