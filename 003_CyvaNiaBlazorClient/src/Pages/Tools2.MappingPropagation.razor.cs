// Isolated tool #2. It does NOT reuse the DataRef Explorer's selection. Here
// the user composes the watch list on purpose: the Fenix/SimConnect variables
// and the MobiFlight L-vars of the aircraft.
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Tools2 : ComponentBase, IDisposable
    {
        // Maps every unmapped concept whose exact candidates all come from the
        // Fenix scripts and share a single L-var root (at most 4 of them).
        private async Task AutoMap()
        {
            // AutoMap needs a chosen aircraft and a loaded Fenix script list; either check returns
            // before the busy flag is set, so nothing has to be reset.
            if (string.IsNullOrWhiteSpace(SetupState.ProfileAircraft))
            {
                Snackbar.Add("Select an aircraft first.", Severity.Warning); return;
            }
            if (!IsFenixAircraft || _fenixRows.Count == 0)
            {
                Snackbar.Add("Auto-map uses the Fenix script list, so it only works for the Fenix.", Severity.Info); return;
            }
            // The busy flag is set and the UI refreshed before the first await, and the finally
            // block clears it whichever way the loop ends.
            _autoMapping = true; StateHasChanged();
            int auto = 0, already = 0, ambiguous = 0, none = 0;
            try
            {
                // Each concept variable is handled once, case-insensitively, even when several
                // phases list it; its first row supplies the abbreviation.
                foreach (var concept in _phaseRows.GroupBy(r => r.Variavel, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
                {
                    // A concept that already has any mapping is counted and skipped, so a rerun
                    // never overwrites or adds to earlier mappings.
                    if (_maps.ContainsKey(concept.Variavel)) { already++; continue; }
                    // Only script candidates with a score of 0.999 or more count as exact; the
                    // next test takes them only if they all share one L-var root and number at
                    // most four. For example, three exact candidates with the same root are all
                    // saved, while five, or two with different roots, are counted as ambiguous.
                    var exact = ComputeCandidates(concept).Where(c => c.Item1 == "Scripts" && c.Item2 >= 0.999).ToList();
                    if (exact.Count == 0) none++;
                    else if (exact.Select(c => LVarRoot(c.Item3)).Distinct().Count() != 1 || exact.Count > 4) ambiguous++;
                    else
                    {
                        // Every exact candidate is saved as its own mapping tagged "Auto", but the
                        // concept adds just one to the mapped count.
                        foreach (var c in exact)
                            await SaveMappingAsync(concept.Variavel, concept.Abrev, c.Item3, c.Item4, "Auto");
                        auto++;
                    }
                }
                // The four counters partition the distinct concepts, so together they add up to
                // the number of concepts walked.
                Snackbar.Add($"Auto-map: {auto} mapped, {ambiguous} ambiguous, {none} without a candidate, {already} already mapped. "
                    + "Turn on \"Unmapped only\" to work on the rest.", auto > 0 ? Severity.Success : Severity.Info);
            }
            finally { _autoMapping = false; }
        }

        // a variable split into several: one row per index of the rule that
        // matches the aircraft and the concept variable
        private List<(string Origem, string Unidade, string Abrev)> ApplyAircraftSplit(PhaseProfileItem row, List<(string Origem, string Unidade, string Abrev)> targets)
        {
            // The first rule whose aircraft pattern matches and whose concept variable equals the
            // row's wins; with no match the default tuple has a null second element, which the
            // next line tests.
            var r = SplitRules.FirstOrDefault(s => AircraftMatches(s.Item1) && string.Equals(s.Item2, row.Variavel, StringComparison.OrdinalIgnoreCase));
            // A rule is applied only to a single reading; zero or several targets come back
            // unchanged.
            if (r.Item2 == null || targets.Count != 1) return targets; // only when there is ONE simple reading
            var t = targets[0];
            // An empty target unit falls back to the concept row's unit.
            var unit = string.IsNullOrWhiteSpace(t.Unidade) ? row.Unidade : t.Unidade;
            var list = new List<(string, string, string)>();
            // Any origin containing a colon takes the number-cloning path; a bare name instead
            // gets ":index" appended for each rule index further down.
            if (t.Origem.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || t.Origem.Contains(':'))
            {
                // L:/A: with a number in the variable name: cloning the number;
                // an L-var copy that is not in the script list keeps the original
                var m = Regex.Matches(t.Origem, @"\d+");
                // The name must hold exactly one number, and that number must be one of the rule's
                // indexes, or the targets are returned untouched.
                if (m.Count != 1 || !int.TryParse(m[0].Value, out var orig) || !r.Item3.Contains(orig)) return targets;
                // Only L-vars are checked against the script list; for other prefixes the known
                // set stays null and every clone is accepted.
                var known = t.Origem.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                    ? _fenixRows.SelectMany(s => s.LVars).ToHashSet(StringComparer.OrdinalIgnoreCase) : null;
                foreach (var i in r.Item3)
                {
                    // The digits are replaced in place: "L:ENG_1_N1" with index 2 becomes
                    // "L:ENG_2_N1", abbreviated as the row's abbreviation followed by 2, for
                    // example "N12".
                    var src = t.Origem[..m[0].Index] + i + t.Origem[(m[0].Index + m[0].Length)..];
                    // The "L:" prefix is cut before the lookup. If any clone other than the
                    // original is unknown, the whole split is dropped and the partial list is
                    // discarded.
                    if (i != orig && known != null && !known.Contains(src[2..])) return targets;
                    list.Add((src, unit, row.Abrev + i));
                }
                return list;
            }
            foreach (var i in r.Item3)
                list.Add(($"{t.Origem}:{i}", unit, row.Abrev + i));
            return list;
        }
        /// <summary>
        /// This is a case-insensitive substring test on either the profile aircraft or the selected
        /// aircraft; a null name counts as no match.
        /// </summary>
        private bool AircraftMatches(string pattern)
            => SetupState.ProfileAircraft?.Contains(pattern, StringComparison.OrdinalIgnoreCase) == true
               || SetupState.SelectedAircraft?.Contains(pattern, StringComparison.OrdinalIgnoreCase) == true;
        /// <summary>
        /// With several mappings, the suffix is each variable's single number when every variable
        /// has exactly one and they all differ; otherwise it is the 1-based position. For example,
        /// L:ENG_1_N1 and L:ENG_2_N1 at index 1 give "N12", while two names without digits give
        /// "N12" through position 2.
        /// </summary>
        private static string TargetAbrev(string abrev, string variavel, int index, List<VarMapItem> all)
        {
            if (all.Count <= 1) return abrev;      // a single mapping: nothing to flag
            var ds = all.Select(a => dym(a.Variavel)).ToList();
            var distinct = ds.All(d => d != null) && ds.Distinct().Count() == ds.Count;
            return abrev + (distinct ? ds[index] : (index + 1).ToString());
        }

        // The one number in a variable name ("L:ENG_2_N1" -> "2"); null when it has none or several.
        private static string dym(string variavel)
        {
            // A null name is searched as an empty string, so it yields null rather than throwing.
            var m = Regex.Matches(variavel ?? "", @"\d+");
            return m.Count == 1 ? m[0].Value : null;
        }

        // The concept row's own text box. For concepts with no candidate or
        // without a suitable one: type the variable, press Enter or leave the
        // field and the mapping is saved.
        private async Task MapFromTextBoxAsync()
        {
            // The input comes from the selected concept and the shared watch text box; surrounding
            // spaces are ignored.
            var concept = _concept; var name = (_watchName ?? "").Trim();
            if (concept == null || name.Length == 0) return;
            if (string.Equals(name, concept.Variavel, StringComparison.OrdinalIgnoreCase)) return; // already the formula
            if (name.StartsWith("E:", StringComparison.OrdinalIgnoreCase))
            {
                Snackbar.Add("An input event cannot be mapped yet (the profile reads variables).", Severity.Warning); return;
            }
            // Typing a variable that is already mapped to this concept does nothing, with no
            // message.
            if (_maps.TryGetValue(concept.Variavel, out var vs) && vs.Any(m => string.Equals(m.Variavel, name, StringComparison.OrdinalIgnoreCase))) return;
            // L-vars are saved as "Number". Other names use the read target's unit, then the
            // concept's unit, and finally "Number".
            var origem = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? "Number"
                   : string.IsNullOrWhiteSpace(_readTarget?.Unidade) ? (string.IsNullOrWhiteSpace(concept.Unidade) ? (string?)null : concept.Unidade) : _readTarget!.Unidade;
            await SaveMappingAsync(concept.Variavel, SplitAbrev(concept, name), name, origem ?? "Number", "TextBox");
            Snackbar.Add(concept.Abrev + " = " + name, Severity.Success);
        }

        // preview of the propagation work
        private async Task Propagate()
        {
            // Propagation is keyed on the aircraft model, not the profile aircraft name.
            var aid = SetupState.ProfileModel; // the model
            if (string.IsNullOrWhiteSpace(aid)) { Snackbar.Add("Choose the aircraft model in Setup first.", Severity.Warning); return; }
            // Any variable still pending in the text box is saved first so the mapped counts below
            // include it.
            await MapFromTextBoxAsync();
            var profiles = new List<(string Phase, List<DataRefsSelSql> Rows, int Mapped, int Unselected, int Trimmed)>();
            // One profile is planned per phase name; its rows hold only the concepts' standard
            // variables, and mappings are only counted.
            foreach (var g in _phaseRows.GroupBy(r => r.Name))
            {
                var rows = new List<DataRefsSelSql>(); int mapped = 0, unmapped = 0, trimmed = 0;
                foreach (var p in g)
                {
                    var variaveisAeronave = new List<(string Origem, string Unidade, string Abrev)> { (p.Variavel, p.Unidade, p.Abrev) };
                    if (_maps.TryGetValue(p.Variavel, out var vs) && vs.Count > 0) mapped++; else unmapped++;
                    foreach (var (origem, uni, abrev) in variaveisAeronave)
                    {
                        // A duplicate variable within a phase is skipped before the size check, so
                        // it is not counted as trimmed.
                        if (rows.Any(v => string.Equals(v.Variavel, origem, StringComparison.OrdinalIgnoreCase))) continue;
                        // Once a phase holds MaxSelected rows, each further variable is only
                        // counted as left out.
                        if (rows.Count >= MaxSelected) { trimmed++; continue; }
                        rows.Add(new DataRefsSelSql
                        {
                            Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator), Name = PhaseAbbreviation(p.Name), Aircraft = aid,
                            Abrev = abrev, Variavel = origem, Unidade = string.IsNullOrWhiteSpace(uni) ? "Number" : uni
                        });
                    }
                }
                profiles.Add((PhaseAbbreviation(g.Key), rows, mapped, unmapped, trimmed));
            }
            int any = profiles.Sum(p => p.Mapped), noAny = profiles.Sum(p => p.Unselected), trimmedTot = profiles.Sum(p => p.Trimmed);
            // The plan and its model are stored for ConfirmPropagate; nothing is posted until the
            // dialog is confirmed.
            _plan = profiles; _planAircraft = aid;
            _planSummary = $"Save {profiles.Count} phase profiles for the {aid} model? "
                + $"All with the standard variables; {any} of them have a mapping of this provider (read in their place when it flies), {noAny} have none"
                + (trimmedTot > 0 ? $", {trimmedTot} left out (a profile holds at most {MaxSelected} variables)" : "")
                + ". Profiles of this aircraft with the same names are replaced.";
            _showPropagate = true;
        }

        private async Task ConfirmPropagate()
        {
            // The dialog is closed first, and the stored plan from Propagate is required, hence
            // the null-forgiving reads.
            _showPropagate = false;
            var profiles = _plan!; var aid = _planAircraft!;
            _propagating = true; StateHasChanged();
            int saved = 0;
            try
            {
                // Phases with no rows are not posted and are also left out of the expected total
                // below.
                foreach (var p in profiles.Where(p => p.Rows.Count > 0))
                {
                    var dto = new { Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator), Name = p.Phase, Aircraft = aid, Dados = p.Rows };
                    // A failed status only lowers the count, but a thrown exception jumps to the
                    // catch and skips the remaining phases.
                    if ((await Http.PostAsJsonAsync("api/DataRefsSel", dto)).IsSuccessStatusCode) saved++;
                }
                await LoadProfileNamesAsync();
                // The warning severity shows when fewer profiles were saved than were attempted.
                Snackbar.Add($"{saved} profiles saved for {aid}", saved == profiles.Count(p => p.Rows.Count > 0) ? Severity.Success : Severity.Warning);

                // the editor is left showing the saved profile of the current phase
                var phase = _concept != null ? PhaseAbbreviation(_concept.Name) : profiles.FirstOrDefault(p => p.Rows.Count > 0).Phase;
                // The selected concept's phase is preferred, otherwise the first non-empty phase;
                // it is reopened only if it was part of the plan.
                if (!string.IsNullOrWhiteSpace(phase) && profiles.Any(p => p.Rows.Count > 0 && string.Equals(p.Phase, phase, StringComparison.OrdinalIgnoreCase)))
                {
                    // The profile is loaded before candidates and saved marks are cleared and the
                    // variables are reapplied, so the editor reflects the new profile.
                    ProfileName = phase; await LoadProfile();
                    _candidates.Clear(); _saved.Clear();
                    await ApplyVariables();
                }
            }
            catch (Exception ex) { Snackbar.Add("Propagate failed: " + ex.Message, Severity.Error); }
            finally { _propagating = false; }
        }

        // MobiFlight L-vars of the aircraft, read straight from the database.
        // Kept apart from the profile so it can be refreshed without losing
        // anything typed.
        private async Task LoadMobiLVarsAsync()
        {
            // The list is reset first, so a missing aircraft or a failed request leaves it empty
            // rather than stale.
            _mobiLVars = new List<string>();
            if (string.IsNullOrWhiteSpace(SetupState.ProfileAircraft)) return;
            try
            {
                // All rows are fetched and then filtered by aircraft on the client,
                // case-insensitively.
                var hash = await Http.GetFromJsonAsync<List<PritaZaDto>>("api/FlightControls/PritaZa",
                               new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();
                // The names after "L:" in each RPN command are extracted; animation variables
                // ending in "_Anim" and case-insensitive duplicates are dropped.
                _mobiLVars = hash.Where(r => string.Equals(r.Aircraft, SetupState.ProfileAircraft, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(r => Regex.Matches(r.RpnCommand ?? "", @"L:([A-Za-z0-9_\.]+)").Select(m => m.Groups[1].Value))
                    .Where(v => !v.EndsWith("_Anim", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) { Console.WriteLine("[Tools2] MobiFlight L-vars not loaded: " + ex.Message); }
        }

        /// <summary>
        /// The list draws on three sources in order: script L-vars, extra names, and optionally the
        /// standard concept variables.
        /// </summary>
        private List<(string Origem, string Unidade, string Fonte)> BuildWatchList()
        {
            var list = new List<(string, string, string)>();
            if (_fenixRows.Count > 0)
            {
                var lvs = _fenixRows.SelectMany(r => r.LVars).Where(v => !v.EndsWith("_Anim", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase);
                // The narrowing text filters only the script L-vars, not the extras or the
                // standard variables.
                var narrow = _watchNarrow.Trim();
                if (narrow.Length > 0) lvs = lvs.Where(v => v.Contains(narrow, StringComparison.OrdinalIgnoreCase));
                list.AddRange(lvs.Select(v => ("L:" + v, "Number", "Scripts")));
            }
            var extras = new List<string>(_mobiLVars);
            // Typed extras may be separated by commas, semicolons, spaces or newlines and are
            // merged with the MobiFlight L-vars.
            extras.AddRange((_extraWatch ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var extra in extras.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A missing "L:" prefix is added, and a name already present from the scripts is
                // not added twice.
                var full = extra.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? extra : "L:" + extra;
                if (!list.Any(x => string.Equals(x.Item1, full, StringComparison.OrdinalIgnoreCase))) list.Add((full, "Number", "Extra"));
            }
            // The standard variables are appended without checking for duplicates against the
            // entries above, one per distinct concept, and default to the "Number" unit.
            if (_watchStandard) list.AddRange(_phaseRows.GroupBy(r => r.Variavel, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Select(r => (r.Variavel, string.IsNullOrWhiteSpace(r.Unidade) ? "Number" : r.Unidade, "SimConnect")));
            return list;
        }
    }
}
