/*
 * Shows and edits the flight rules aimed at one target variable, optionally narrowed to one
 * aircraft. LoadAsync fetches those rules over HTTP into one list, which is read through two
 * computed views: rules bound to a flight phase (WhenPhase set) and general rules. Each kind has
 * its own edit buffer, _phaseRule or _editing, filled either by NewBlank or by copying a listed
 * row. Each save checks the buffer, clears fields the chosen options leave unused, and sends a PUT
 * for an existing Id or a POST otherwise. After a successful change the buffer is reset, the list
 * is reloaded and RuleState.NotifyChanged is called.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyvaNiaBlazorClient.Components
{
    /// <summary>
    /// Dialog per editare le regole associate a una specifica variabile di volo.
    /// La variabile padre è fissa (TargetVar) e questa è la colonna padre.
    /// </summary>
    public partial class RuleEditorDialog
    {
        /// <summary>
        /// Cascaded by the surrounding MudBlazor dialog; only Close uses it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        /// <summary>Variabile a cui è associata la regola (colonna padre).</summary>
        [Parameter] public string TargetVar { get; set; } = "";

        /// <summary>Aircraft corrente (da settare sulle nuove regole).</summary>
        [Parameter] public string? Aircraft { get; set; }

        /// <summary>
        /// Lista delle variabili disponibili da usare come condizione.
        /// </summary>
        [Parameter] public List<string> AvailableVariables { get; set; } = new();

        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private HttpClient Http { get; set; } = null!;
        [Inject] private LicenseService License { get; set; } = null!;
        [Inject] private IFeatureGate Gate { get; set; } = null!;
        /// <summary>
        /// Shared rule state; every successful save, delete or toggle calls NotifyChanged on it
        /// after the server has accepted the change.
        /// </summary>
        [Inject] private FlightRuleState RuleState { get; set; } = null!;

        /// <summary>
        /// Replaced as a whole by LoadAsync. The two views below build a new list on each read, so
        /// adding to or removing from them leaves this list unchanged.
        /// </summary>
        private List<FlightRule> _existingRules = new();
        /// <summary>Regole a fase: raggruppate a parte, una per ogni fase di volo.</summary>
        private List<FlightRule> _phaseRules => _existingRules.Where(r => !string.IsNullOrWhiteSpace(r.WhenPhase)).ToList();
        /// <summary>Regole generali (a comparsa/scomparsa), come prima.</summary>
        private List<FlightRule> _generalRules => _existingRules.Where(r => string.IsNullOrWhiteSpace(r.WhenPhase)).ToList();
        // La regola che si sta editando (vuota = nuova regola)
        private FlightRule _editing = new();
        // Regola in editing nella riga per-fase
        private FlightRule _phaseRule = new();
        /// <summary>
        /// Whether the condition 2 and condition 3 panels are on. SaveAsync decides which slots to
        /// clear from these flags, so StartEdit and the toggle handlers keep them in step with
        /// _editing.
        /// </summary>
        private bool _useSecond = false;
        private bool _useThird = false;

        // Operatori offerti nel combobox di condizione. Lasciare vuoto il Var2/Op2 se non serve una seconda condizione.
        private static readonly string[] Operators = new[] { "<", ">", "<=", ">=", "==", "!=", "BETWEEN", "NOT BETWEEN" };
        // Fasi di volo offerte per le regole "a fase": ogni regola mira a una fase precisa.
        private static readonly string[] PhaseOptions = new[]
        {
            "PRELIMINARYCOCKPITPREPARATION", "EXTERIORINSPECTION", "COCKPITPREPARATION", "BEFOREPUSHBACKORSTART",
            "ENGINESTART", "AFTERSTART", "TAXI", "BEFORETAKEOFF", "TAKEOFF", "AFTERTAKEOFF", "CLIMB", "CRUISE",
            "DESCENTPREPARATION", "DESCENT", "APPROACHGENERAL", "MANUALLANDING", "AFTERLANDING", "PARKING",
            "SECURINGTHEAIRCRAFT", "GOAROUNDWITHFD"
        };

        // Colore accent per i nomi delle variabili: l'operatore non è evidenziato.
        private const string VariableAccentColor = "#1a73e8";

        /// <summary>
        /// The blanks are built here rather than in field initializers because NewBlank reads the
        /// TargetVar and Aircraft parameters, which are already set when this runs.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            _editing = NewBlank();
            _phaseRule = NewBlank();
            await LoadAsync();
        }

        /// <summary>
        /// Starts every new rule as a single condition on the target variable itself; for example,
        /// a TargetVar of "FLAPS" gives "FLAPS &gt; 0", AND logic, active, tagged with the current
        /// aircraft.
        /// </summary>
        private FlightRule NewBlank() => new FlightRule
        {
            TargetVar = TargetVar,
            Var1 = TargetVar,  // default: la stessa variabile dell'elemento padre
            Op1 = ">",
            Value1 = 0,
            Logic = "AND",
            Active = true,
            Aircraft = Aircraft
        };

        /// <summary>
        /// If the request fails, _existingRules keeps its previous contents and only an error
        /// snackbar is shown.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                // Regole "mirate" a questa variabile: carica quelle con TargetVar = sua.
                var url = $"api/flightrule?targetVar={Uri.EscapeDataString(TargetVar)}";
                // The aircraft filter is added only when one is set; otherwise the query filters
                // by target variable alone.
                if (!string.IsNullOrWhiteSpace(Aircraft)) url += $"&aircraft={Uri.EscapeDataString(Aircraft)}";
                // A null JSON body becomes an empty list, so the views never see null.
                _existingRules = await Http.GetFromJsonAsync<List<FlightRule>>(url) ?? new();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Failed to load rules: " + ex.Message, Severity.Error);
            }
        }

        // ---- regole a fase: una riga per-fase dedicata, in cima, separata dalle regole generali ----

        private void StartPhaseEdit(FlightRule r)
        {
            // Copies the row instead of referencing it, so form edits do not change the listed
            // rule until it is saved. Only the fields a phase rule uses are copied.
            _phaseRule = new FlightRule
            {
                Id = r.Id,
                Aircraft = r.Aircraft,
                Name = r.Name,
                TargetVar = r.TargetVar,
                Var1 = r.Var1,
                Op1 = r.Op1,
                Value1 = r.Value1,
                Value1Max = r.Value1Max,
                WhenPhase = r.WhenPhase,
                Color = r.Color,
                Message = r.Message,
                Speak = r.Speak,
                Pilot = r.Pilot,
                Sequence = r.Sequence,
                Comment = r.Comment,
                Comments = r.Comments,
                ConfirmSeconds = r.ConfirmSeconds,
                Active = r.Active
            };
        }

        private void ResetPhaseRule() => _phaseRule = NewBlank();

        private async Task SavePhaseRuleAsync()
        {
            // Phase rules always test the target variable itself, whatever the form holds.
            _phaseRule.Var1 = TargetVar;
            _phaseRule.TargetVar = TargetVar;
            if (string.IsNullOrWhiteSpace(_phaseRule.Op1))
            {
                Snackbar.Add("Choose the operator", Severity.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(_phaseRule.WhenPhase))
            {
                Snackbar.Add("Choose the phase", Severity.Warning);
                return;
            }
            // At least one of colour, speech or message is needed; a phase rule has no
            // phase-change action to fall back on.
            if (string.IsNullOrWhiteSpace(_phaseRule.Color) && string.IsNullOrWhiteSpace(_phaseRule.Speak)
                && string.IsNullOrWhiteSpace(_phaseRule.Message))
            {
                Snackbar.Add("Set a colour or a text to speak", Severity.Warning);
                return;
            }
            // BETWEEN and NOT BETWEEN compare against Value1 and Value1Max, so a missing Max stops
            // the save.
            if (IsBetweenOp(_phaseRule.Op1) && _phaseRule.Value1Max == null)
            {
                Snackbar.Add("The interval needs a Max value", Severity.Warning);
                return;
            }
            // Drops a Max left over after the operator was switched away from an interval.
            if (!IsBetweenOp(_phaseRule.Op1)) _phaseRule.Value1Max = null;
            // A phase rule keeps one condition and no phase-change action, so the Phase field and
            // the second and third condition slots are cleared before sending.
            _phaseRule.Phase = null;
            _phaseRule.Var2 = _phaseRule.Op2 = null; _phaseRule.Value2 = null; _phaseRule.Value2Max = null;
            _phaseRule.Var3 = _phaseRule.Op3 = null; _phaseRule.Value3 = null; _phaseRule.Value3Max = null;
            // Default name example: TargetVar "GEAR", Op1 "==", Value1 1, WhenPhase "TAXI" gives
            // "GEAR == 1 @ TAXI".
            if (string.IsNullOrWhiteSpace(_phaseRule.Name))
                _phaseRule.Name = $"{TargetVar} {_phaseRule.Op1} {_phaseRule.Value1} @ {_phaseRule.WhenPhase}";
            try
            {
                // An Id above zero updates the stored rule; any other Id creates a new one.
                var resp = _phaseRule.Id > 0
                    ? await Http.PutAsJsonAsync($"api/flightrule/{_phaseRule.Id}", _phaseRule)
                    : await Http.PostAsJsonAsync("api/flightrule", _phaseRule);
                if (!resp.IsSuccessStatusCode)
                {
                    // The server's response body is shown as it is, to explain the failure.
                    var body = await resp.Content.ReadAsStringAsync();
                    Snackbar.Add("Save failed: " + body, Severity.Error);
                    return;
                }
                Snackbar.Add("Rule saved", Severity.Success);
                // Reset comes before the reload so the form is empty again when the new list
                // renders.
                ResetPhaseRule();
                await LoadAsync();
                RuleState.NotifyChanged();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Save error: " + ex.Message, Severity.Error);
            }
        }

        // ---- editing one row ----

        private void StartEdit(FlightRule r)
        {
            // Copies the row field by field, including both logic joins, so cancelling an edit
            // leaves the listed rule unchanged.
            _editing = new FlightRule
            {
                Id = r.Id,
                Aircraft = r.Aircraft,
                Name = r.Name,
                TargetVar = r.TargetVar,
                Var1 = r.Var1, Op1 = r.Op1, Value1 = r.Value1, Value1Max = r.Value1Max,
                Var2 = r.Var2, Op2 = r.Op2, Value2 = r.Value2, Value2Max = r.Value2Max,
                Logic = r.Logic,
                Var3 = r.Var3, Op3 = r.Op3, Value3 = r.Value3, Value3Max = r.Value3Max,
                Logic2 = r.Logic2,
                Phase = r.Phase,
                ConfirmSeconds = r.ConfirmSeconds,
                Color = r.Color,
                Message = r.Message,
                Speak = r.Speak,
                WhenPhase = r.WhenPhase,
                Pilot = r.Pilot,
                Sequence = r.Sequence,
                Comment = r.Comment,
                Comments = r.Comments,
                Active = r.Active
            };
            // If there's a Var2, turn the second-condition panel on
            _useSecond = !string.IsNullOrEmpty(_editing.Var2);
            // Condition 3 counts as on whenever Var3 has a value.
            _useThird = !string.IsNullOrEmpty(_editing.Var3);
        }

        private void ResetEditing()
        {
            _editing = NewBlank();
            _useSecond = false;
            _useThird = false;
        }

        /// <summary>
        /// Condition 3 is joined after condition 2 through Logic2, so switching off condition 2
        /// also switches off and clears condition 3.
        /// </summary>
        private void OnUseSecondChanged(bool v)
        {
            _useSecond = v;
            if (!v)
            {
                _editing.Var2 = null;
                _editing.Op2 = null;
                _editing.Value2 = null;
                _editing.Value2Max = null;
                // un AND/OR orfano non ha più senso: via anche la terza condizione
                _useThird = false;
                _editing.Var3 = null;
                _editing.Op3 = null;
                _editing.Value3 = null;
                _editing.Value3Max = null;
                return;
            }
            // The ??= assignments keep values already present and fill defaults only where a slot
            // is null, for example "TargetVar > 0".
            _editing.Var2 ??= TargetVar;
            _editing.Op2 ??= ">";
            _editing.Value2 ??= 0;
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
                return;
            }
            _editing.Var3 ??= TargetVar;
            _editing.Op3 ??= ">";
            _editing.Value3 ??= 0;
            // The join to condition 3 defaults to AND only when no Logic2 is set yet.
            _editing.Logic2 ??= "AND";
        }

        /// <summary>
        /// Checks run in order and the first failure returns with a warning, before any quota use
        /// or HTTP request.
        /// </summary>
        private async Task SaveAsync()
        {
            if (string.IsNullOrWhiteSpace(_editing.Var1) || string.IsNullOrWhiteSpace(_editing.Op1))
            {
                Snackbar.Add("Variable + Op for condition 1 are required", Severity.Warning);
                return;
            }
            // Require at least one action (color, message, speak, or phase change)
            if (string.IsNullOrWhiteSpace(_editing.Color)
                && string.IsNullOrWhiteSpace(_editing.Message)
                && string.IsNullOrWhiteSpace(_editing.Speak)
                && string.IsNullOrWhiteSpace(_editing.Phase))
            {
                Snackbar.Add("Set at least one action (colour, message, speak, or phase)", Severity.Warning);
                return;
            }
            if (IsBetweenOp(_editing.Op1) && _editing.Value1Max == null)
            {
                Snackbar.Add("Condition 1 interval needs a Max value", Severity.Warning);
                return;
            }
            // Interval checks apply only to conditions whose panel is on; disabled slots are
            // cleared just below.
            if (_useSecond && IsBetweenOp(_editing.Op2) && _editing.Value2Max == null)
            {
                Snackbar.Add("Condition 2 interval needs a Max value", Severity.Warning);
                return;
            }
            if (_useThird && IsBetweenOp(_editing.Op3) && _editing.Value3Max == null)
            {
                Snackbar.Add("Condition 3 interval needs a Max value", Severity.Warning);
                return;
            }
            // With condition 2 off, condition 3 is cleared too, matching OnUseSecondChanged.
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
            // Example: Op1 changed from BETWEEN to ">" with Value1Max still 50 sends a null Max.
            // IsBetweenOp(null) is false, so the Max of an empty slot is also cleared.
            if (!IsBetweenOp(_editing.Op1)) _editing.Value1Max = null;
            if (!IsBetweenOp(_editing.Op2)) _editing.Value2Max = null;
            if (!IsBetweenOp(_editing.Op3)) _editing.Value3Max = null;
            // Quota gating: a new visual rule counts against the trial quota.
            if (_editing.Id == 0)
            {
                // Quota applies only to new rules (Id 0); editing an existing rule does not
                // consume it. If the gate reports the feature off, the method returns without
                // saving.
                if (!Gate.IsEnabled(Feature.RulesEngineCreate)) return;
                // The quota is consumed before the request is sent.
                if (!await License.ConsumeQuotaAsync(Feature.RulesEngineCreate))
                {
                    Snackbar.Add("Trial: rule limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                    return;
                }
            }
            try
            {
                HttpResponseMessage resp;
                // The same update-or-create choice as for phase rules.
                if (_editing.Id > 0)
                    resp = await Http.PutAsJsonAsync($"api/flightrule/{_editing.Id}", _editing);
                else
                    resp = await Http.PostAsJsonAsync("api/flightrule", _editing);

                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    Snackbar.Add("Save failed: " + body, Severity.Error);
                    return;
                }
                Snackbar.Add("Rule saved", Severity.Success);
                // Reset, reload, then notify, the same order as SavePhaseRuleAsync.
                ResetEditing();
                await LoadAsync();
                RuleState.NotifyChanged();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Save error: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// The list is reloaded and RuleState notified only on a success status.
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
                    RuleState.NotifyChanged();
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Delete error: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Changes the listed row object in place so the switch updates at once, then sends the
        /// whole rule in a PUT. A non-success response puts the previous value back.
        /// </summary>
        private async Task ToggleActiveAsync(FlightRule r, bool v)
        {
            var previous = r.Active;
            r.Active = v;
            try
            {
                var resp = await Http.PutAsJsonAsync($"api/flightrule/{r.Id}", r);
                if (!resp.IsSuccessStatusCode)
                {
                    r.Active = previous;
                    var body = await resp.Content.ReadAsStringAsync();
                    Snackbar.Add("Update failed: " + body, Severity.Error);
                    return;
                }
                RuleState.NotifyChanged();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Update error: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Closes the dialog without a result.
        /// </summary>
        private void Close() => MudDialog.Close();

        /// <summary>
        /// The MarkupString is rendered as raw HTML. Variable names and logic words are
        /// HTML-encoded and numbers are written in directly. For example, SPD BETWEEN 100/200
        /// joined by AND to ALT &gt; 0 gives the accented SPD span, "BETWEEN 100 AND 200 AND", then
        /// the accented ALT span with "&amp;gt; 0".
        /// </summary>
        private static MarkupString FormatCondition(FlightRule r)
        {
            // Il nome della variabile è reso nel colore accent, l'operatore no.
            string c1 = FormatOneCondition(r.Var1, r.Op1, r.Value1, r.Value1Max);
            string full = c1;

            // Conditions 2 and 3 appear only when their variable is non-empty, whatever their
            // operators hold.
            if (!string.IsNullOrEmpty(r.Var2))
            {
                full += " " + System.Net.WebUtility.HtmlEncode(r.Logic) + " "
                      + FormatOneCondition(r.Var2, r.Op2, r.Value2, r.Value2Max);
            }
            if (!string.IsNullOrEmpty(r.Var3))
            {
                full += " " + System.Net.WebUtility.HtmlEncode(r.Logic2) + " "
                      + FormatOneCondition(r.Var3, r.Op3, r.Value3, r.Value3Max);
            }
            return new MarkupString(full);
        }

        /// <summary>
        /// Case-insensitive match on both interval operators; null gives false.
        /// </summary>
        private static bool IsBetweenOp(string? op) =>
            string.Equals(op, "BETWEEN", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(op, "NOT BETWEEN", StringComparison.OrdinalIgnoreCase);

        /// <summary>Tratto una singola condizione: colora la variabile nel colore accent,
        /// rende l'operatore in nero. Per intervalli aggiunge uno spazio e mostra il valore max.</summary>
        private static string FormatOneCondition(string varName, string? op, double? value, double? valueMax)
        {
            // The name is HTML-encoded inside an accented bold span; the operator is encoded but
            // left unstyled.
            string var    = $"<span style=\"color:{VariableAccentColor};font-weight:600;\">{System.Net.WebUtility.HtmlEncode(varName)}</span>";
            string opHtml = System.Net.WebUtility.HtmlEncode(op ?? "");
            // Interval conditions show "value AND max"; a null max prints as nothing.
            if (IsBetweenOp(op))
                return $"{var} {opHtml} {value} AND {valueMax}";
            return $"{var} {opHtml} {value}";
        }

        /// <summary>
        /// Short plain-text summary of a rule's actions: the colour appears by value, message and
        /// speech only as flags. A rule with none of the three gives an empty string.
        /// </summary>
        private static string FormatActions(FlightRule r)
        {
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(r.Color)) bits.Add("bg:" + r.Color);
            if (!string.IsNullOrEmpty(r.Message)) bits.Add("msg");
            if (!string.IsNullOrEmpty(r.Speak)) bits.Add("speak");
            return string.Join(", ", bits);
        }
    }
}
