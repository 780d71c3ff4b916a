/*
 * Sends the pilot's text to the API for conversion, lets the user pick which returned rules to
 * keep, then saves them as a named rule set. ConvertAsync fills _result and a parallel list of
 * flags, one per returned rule, and SaveAsync reads both, so it only has work to do after a
 * successful conversion. Saving removes any set already stored under that name, then renumbers and
 * stamps the chosen rules. It can add base-set rules the import does not cover, posts each rule,
 * then reloads the shared lights state and makes the new set active. _busy brackets each network
 * step, with a re-render before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Components
{
    /// <summary>
    /// Turns a pilot's free-text scoring criteria into editable ACARS landing rules. The
    /// conversion runs on the API, which returns typed rules; saving them as a rule set uses the
    /// same endpoints as the Dashboard's own rule editor, so the result appears in the rules
    /// editor as an ordinary set.
    /// </summary>
    public partial class ImportRulesDialog : ComponentBase
    {
        [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;
        [Inject] HttpClient Http { get; set; } = null!;
        [Inject] ISnackbar Snackbar { get; set; } = null!;
        [Inject] IDialogService DialogService { get; set; } = null!;
        [Inject] PreventiveLightsState Lights { get; set; } = null!;
        [Inject] SetupState Setup { get; set; } = null!;

        string _text = "";
        string _aircraft = "";
        /// <summary>
        /// The default "My rules" is compared in ConvertAsync, so a name found in the text only
        /// replaces it while the user has not typed their own.
        /// </summary>
        string _packName = "My rules";
        bool _completeWithSfm = false;
        bool _busy = false;
        AcarsRulesImportResult? _result;
        /// <summary>
        /// Index-aligned with _result.Rules; SaveAsync filters rules by position through this list,
        /// so both are replaced together.
        /// </summary>
        List<bool> _chosen = new();

        // The base pack: its rules can complete an imported set, and a set is never saved under its name.
        const string BasePack = "SFM";

        protected override void OnInitialized()
        {
            // Prefers the profile aircraft and falls back to the selected one when the profile
            // value is blank.
            _aircraft = string.IsNullOrWhiteSpace(Setup.ProfileAircraft)
                ? Setup.SelectedAircraft : Setup.ProfileAircraft;
        }

        /// <summary>
        /// Built-in names minus aliases, plus calculated rows, deduplicated case-insensitively;
        /// Distinct keeps the first spelling it meets.
        /// </summary>
        static List<string> Variables() => LightsVariableCatalog.BuiltIn
            .Where(k => !LightsVariableCatalog.Aliases.Contains(k))
            .Concat(LightsVariableCatalog.CalculatedRows())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        async Task ConvertAsync()
        {
            _busy = true;
            // Re-render before the first await so the busy state shows while the request runs.
            StateHasChanged();
            try
            {
                var req = new AcarsRulesImportRequest
                {
                    Text = _text.Trim(),
                    Aircraft = _aircraft?.Trim() ?? "",
                    Variables = Variables(),
                    Phases = [.. ModelPhaseMap.A320Phases]
                };
                var resp = await Http.PostAsJsonAsync("api/AcarsRules/import-ai", req);
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Import: " + await ErrorText(resp), Severity.Error);
                    return;
                }
                // An empty or null body becomes an empty result rather than leaving _result null.
                _result = await resp.Content.ReadFromJsonAsync<AcarsRulesImportResult>()
                          ?? new AcarsRulesImportResult();
                // Every returned rule starts selected.
                _chosen = _result.Rules.Select(_ => true).ToList();
                // If the text named the set ("Rule-set: My airline"), use that name as a default.
                var snm = System.Text.RegularExpressions.Regex.Match(
                    _text, @"(?im)^\s*rule\s*-?\s*set(?:\s*name)?\s*:\s*(.+?)\s*$");
                if (snm.Success && _packName == "My rules")
                {
                    // Strips any run of quotes and asterisks from both ends, so **"Ops"** becomes
                    // Ops.
                    var name = snm.Groups[1].Value.Trim().Trim('"', '\'', '*');
                    if (name.Length > 0 && !string.Equals(name, BasePack, StringComparison.OrdinalIgnoreCase))
                        _packName = name.Length > 40 ? name[..40].Trim() : name;
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Import: " + ex.Message, Severity.Error);
            }
            finally
            {
                _busy = false;
                StateHasChanged();
            }
        }

        async Task SaveAsync()
        {
            // With no conversion result or a blank name, nothing happens and no message is shown.
            if (_result is null) return;
            var pack = (_packName ?? "").Trim();
            if (pack.Length == 0) return;

            // Re-importing under the same name replaces the old set instead of doubling it:
            // one criteria set is one rule set, and stacked copies would double every penalty.
            if (string.Equals(pack, BasePack, StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add("\"SFM\" is the set that comes with the app: choose another name.", Severity.Warning);
                return;
            }
            // Existing rules match on the trimmed set name, ignoring case.
            var existing = Lights.Rules
                .Where(r => string.Equals((r.Pack ?? "").Trim(), pack, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (existing.Count > 0)
            {
                var ok = await DialogService.ShowMessageBox(
                    "Replace the rule set",
                    $"There is already a rule set \"{pack}\" ({existing.Count} rules). Replace it with these rules?",
                    yesText: "Replace", cancelText: "Cancel");
                // ok is nullable; a dismissed box gives null and counts as a refusal.
                if (ok != true) return;
            }

            _busy = true;
            StateHasChanged();
            int saved = 0, failed = 0;
            try
            {
                // Deletions run before any post; a 404 counts as already gone, while any other
                // failure stops the save, leaving earlier deletions in place and posting nothing.
                foreach (var old in existing)
                {
                    var del = await Http.DeleteAsync($"api/AcarsRules/{old.Id}");
                    if (!del.IsSuccessStatusCode && del.StatusCode != HttpStatusCode.NotFound)
                    {
                        Snackbar.Add("The old rule set could not be removed: " + await ErrorText(del), Severity.Error);
                        return;
                    }
                }

                var note = $"Imported by the pilot on {DateTime.Now:yyyy-MM-dd}. " +
                           "Points are local estimates, not an official evaluation.";
                // Keeps the rules whose flag at the same index is still true.
                var rules = _result.Rules.Where((_, i) => _chosen[i])
                                         .Select(x => x.Rule)
                                         .ToList();
                // Renumber from 1000.
                int seq = 1000;
                var toSave = new List<AcarsRuleDto>();
                foreach (var r in rules)
                {
                    // Id 0 makes each post a new rule; these objects are the ones held in _result,
                    // so they are changed in place.
                    r.Id = 0;
                    r.Pack = pack;
                    // Three chosen rules get sequences 1000, 1001 and 1002.
                    r.Sequence = seq++;
                    r.Comment = note;
                    r.Active = true;
                    toSave.Add(r);
                }

                // Optional merge: the chosen criteria complete the base SFM set. Its rules are
                // copied, unless the converted set brought its own rule for that same
                // variable and phase (its rule wins).
                if (_completeWithSfm)
                {
                    // A base rule is skipped when its variable and phase group already appear
                    // among the chosen rules.
                    var taken = new HashSet<string>(rules.Select(Key), StringComparer.OrdinalIgnoreCase);
                    foreach (var b in Lights.Rules.Where(r => string.Equals((r.Pack ?? "").Trim(), BasePack, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (taken.Contains(Key(b))) continue;
                        // The JSON round trip yields a separate object, so the base rule held in
                        // Lights is not altered; the copy keeps its own sequence, comment and
                        // active flag.
                        var e = Newtonsoft.Json.JsonConvert.DeserializeObject<AcarsRuleDto>(
                                    Newtonsoft.Json.JsonConvert.SerializeObject(b))!;
                        e.Id = 0;
                        e.Pack = pack;
                        toSave.Add(e);
                    }
                }

                // Each rule is posted on its own; a failure is counted and logged but does not
                // stop the rest.
                foreach (var r in toSave)
                {
                    var resp = await Http.PostAsJsonAsync("api/AcarsRules", r);
                    if (resp.IsSuccessStatusCode) saved++;
                    else
                    {
                        failed++;
                        Console.WriteLine($"[ImportRules] '{r.Name}' not saved: {await resp.Content.ReadAsStringAsync()}");
                    }
                }
                // Rules are reloaded before activation, so the new set is present when it is made
                // active.
                await Lights.LoadRulesAsync();
                await Lights.SetActivePackAsync(pack);
                Snackbar.Add(
                    $"Rule set \"{pack}\" saved: {saved} rules" +
                    (failed > 0 ? $", {failed} could not be saved" : "") +
                    ". It is now the active rule set.",
                    failed > 0 ? Severity.Warning : Severity.Success);
                // The dialog result carries the saved set's name.
                MudDialog.Close(DialogResult.Ok(pack));
            }
            catch (Exception ex)
            {
                Snackbar.Add("Saving the rule set: " + ex.Message, Severity.Error);
            }
            finally
            {
                _busy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Rules whose phases share a phase group get the same key; a null variable leaves only "|"
        /// and the group.
        /// </summary>
        string Key(AcarsRuleDto r) => r.Variable?.Trim() + "|" + Lights.Engine.PhaseGroup(r.Phase);

        void Cancel() => MudDialog.Cancel();

        /// <summary>
        /// Prefers the "error" field of a JSON body, then the raw body, then the status code, as in
        /// "HTTP 500"; a body that is not JSON makes Parse throw, which is ignored.
        /// </summary>
        static async Task<string> ErrorText(HttpResponseMessage resp)
        {
            var body = await resp.Content.ReadAsStringAsync();
            try
            {
                var p = Newtonsoft.Json.Linq.JObject.Parse(body);
                var err = p["error"]?.ToString();
                if (!string.IsNullOrWhiteSpace(err)) return err!;
            }
            catch { }
            return string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)resp.StatusCode}" : body;
        }

        /// <summary>
        /// Colour names match case-insensitively; null or any other name maps to grey.
        /// </summary>
        static string ColorCss(string? c) => (c ?? "").ToLowerInvariant() switch
        {
            "red" => "#e53935",
            "orange" => "#fb8c00",
            "green" => "#43a047",
            _ => "#888"
        };

        /// <summary>
        /// Builds readable condition text, for example "VS &lt; -600 AND IAS BETWEEN 120 and 140",
        /// with values shown to at most two decimals.
        /// </summary>
        static string Conditions(AcarsRuleDto r)
        {
            string One(string? v, string op, double? val, double? max) =>
                op == "BETWEEN" || op == "NOT BETWEEN"
                    ? $"{v} {op} {val:0.##} and {max:0.##}"
                    : $"{v} {op} {val:0.##}";
            var s = One(r.Var1, r.Op1, r.Value1, r.Value1Max);
            // The second and third conditions appear only when their variable is named, joined by
            // Logic and Logic2 respectively.
            if (!string.IsNullOrWhiteSpace(r.Var2))
                s += " " + r.Logic + " " + One(r.Var2, r.Op2, r.Value2, r.Value2Max);
            if (!string.IsNullOrWhiteSpace(r.Var3))
                s += " " + r.Logic2 + " " + One(r.Var3, r.Op3, r.Value3, r.Value3Max);
            return s;
        }
    }
}
