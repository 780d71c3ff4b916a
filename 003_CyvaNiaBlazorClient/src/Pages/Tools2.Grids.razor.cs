/*
 * Runs the phase, saved-row, input-event and script grids of the Tools2 page. Clicking a phase row
 * makes it the concept being edited: the working collections are cleared, the grid filters are
 * seeded from its abbreviation, its saved rows are fetched from the server, and only then are
 * candidates searched. Input events are enumerated, read in capped batches into _eventValues, and
 * compared with a baseline copy to find the ones that changed. Clicking a script finds a variable
 * to read, and while a concept is open it adds that variable as a candidate row. Candidates are
 * held in _candidates, keyed by their row in _rows: keeping one saves a mapping, and dropping one
 * removes the row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Tools2 : ComponentBase, IDisposable
    {
        // How one phase is written in the grid: its own code when the phase has one.
        private static string PhaseAbbreviation(string phaseName)
        {
            // A code from PhaseProfileCodes wins. Otherwise the name is trimmed, a leading
            // "PHASE_" is stripped in any case, and the result is capped at 10 characters, e.g.
            // "PHASE_TAKEOFF_ROLL_LONG" becomes "TAKEOFF_ROLL_LONG" and then "TAKEOFF_RO".
            var code = PhaseProfileCodes.CodeFor(phaseName);
            if (code != null) return code;

            // A null name becomes "", so the fallback returns an empty abbreviation rather than
            // throwing.
            var name = (phaseName ?? "").Trim();
            if (name.StartsWith("PHASE_", StringComparison.OrdinalIgnoreCase)) name = name.Substring(6);
            return name.Length <= 10 ? name : name.Substring(0, 10);
        }

        // The phase being edited is highlighted.
        private string PhaseRowClass(PhaseProfileItem item, int rowNumber)
        {
            // Reference equality, so only the exact instance stored in _concept is highlighted,
            // not another item with the same values.
            return ReferenceEquals(item, _concept) ? "tools2-concept-row" : "";
        }

        // Selecting a phase opens its edit: its filters start from the phase abbreviation.
        private async Task OnPhaseRowClicked(TableRowClickEventArgs<PhaseProfileItem> args)
        {
            if (args.Item == null) return;

            // _concept must be set before the saved entries are shown, because the scripts grid
            // checks it to decide whether clicks add candidate rows.
            _concept = args.Item;
            ProfileName = PhaseAbbreviation(args.Item.Name);
            // Clearing before the server call keeps rows, candidates and saved markers of the
            // previous phase from mixing with the new phase's rows.
            _rows.Clear();
            _candidates.Clear();
            _saved.Clear();
            SetFiltersFromAbbreviation(args.Item.Abrev);
            await ShowSavedEntriesAsync(args.Item);
            // Runs after ShowSavedEntriesAsync has put the saved rows into _rows, so the candidate
            // search sees them.
            FindCandidates(args.Item);
            StateHasChanged();
        }

        // Starting filter of each grid: the longest prefix of the abbreviation that
        // matches something.
        private void SetFiltersFromAbbreviation(string abrev)
        {
            abrev = (abrev ?? "").Trim();
            // The variables filter is tested against each data ref's variable and its description,
            // both case-insensitive. A null description counts as no match.
            _filterVars = BestFilter(abrev, f => _dataRefs.Any(d =>
                d.Variable.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                (d.Description?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false)));
            // Writes the field directly, not through FilterFenix, so _watchNarrow is not updated
            // here.
            _filterFenix = BestFilter(abrev, f => _fenixRows.Any(r =>
                r.Label.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                r.LVars.Any(v => v.Contains(f, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Tries the whole abbreviation, then drops one trailing character at a time while at least
        /// 3 remain, and returns the first that matches. For "FLAPS" it tries "FLAPS", "FLAP", then
        /// "FLA", and if none match it returns "FLAPS". An abbreviation shorter than 3 characters
        /// is returned untested.
        /// </summary>
        private static string BestFilter(string abrev, Func<string, bool> hasMatch)
        {
            for (var filter = abrev; filter.Length >= 3; filter = filter.Substring(0, filter.Length - 1))
            {
                if (hasMatch(filter)) return filter;
            }

            return abrev;
        }

        private string SavedProfileOf(DataRefsSelSql v)
        {
            // Only rows in _saved report a profile, and for merged rows Name holds the
            // comma-joined profile names.
            return _saved.Contains(v) ? v.Name : "";
        }

        // Each name the variable of one conceptual variable is saved under: the variable
        // itself, its indexed splits and the aircraft's own name from the mapping table.
        private List<string> SavedNamesOf(PhaseProfileItem concept)
        {
            // The concept's own variable comes first, then the aircraft's mapped variables from
            // _maps.
            var names = new List<string> { concept.Variavel };
            if (_maps.TryGetValue(concept.Variavel, out var maps))
            {
                names.AddRange(maps.Select(m => m.Variavel));
            }

            var rule = SplitRules.FirstOrDefault(r =>
                AircraftMatches(r.Aircraft) &&
                string.Equals(r.Variavel, concept.Variavel, StringComparison.OrdinalIgnoreCase));
            // SplitRules holds value-type entries, so "not found" shows up as the default entry
            // with a null Variavel, not as a null rule.
            if (rule.Variavel != null)
            {
                // Each index of the split rule adds a name like "X:1". For variable "X" with
                // indexes 1 and 2 the list becomes "X", "X:1", "X:2" plus any mapped names.
                foreach (var switchNumber in rule.Indexes)
                {
                    names.Add($"{concept.Variavel}:{switchNumber}");
                }
            }

            // Case-insensitive Distinct keeps the first spelling, so a mapped name equal to the
            // concept variable is sent once.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Asks the server which rows this phase already has saved under one of its names.
        private async Task ShowSavedEntriesAsync(PhaseProfileItem concept)
        {
            // The status is reset first, so a message from the previous phase never stays on
            // screen.
            _propagationStatus = "";
            var profile = SetupState.ProfileModel;
            if (string.IsNullOrWhiteSpace(profile))
            {
                _propagationStatus = "No aircraft selected.";
                return;
            }

            try
            {
                // The server is asked for rows of the selected simulator (in its catalogue form)
                // and aircraft profile whose profile name is one of the names built above.
                var response = await Http.PostAsJsonAsync("api/DataRefsSel/find",
                    new { Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator), Aircraft = profile, Nomes = SavedNamesOf(concept) });
                // A non-success status throws here, and the catch below puts the message in the
                // status line.
                response.EnsureSuccessStatusCode();

                // A null body or a null Data is treated as no saved rows.
                var saved = (await response.Content.ReadFromJsonAsync<DataRefsSelResponse>(
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }))?.Data
                    ?? new List<DataRefsSelSql>();

                // One grid row per variable, with the names of all its saved rows.
                foreach (var group in saved.GroupBy(e => e.Variavel, StringComparer.OrdinalIgnoreCase))
                {
                    // The merged row copies its other fields from the first saved row of the
                    // group. Its Name joins the distinct profile names, e.g. rows saved as "TO"
                    // and "LDG" become "TO, LDG".
                    var first = group.First();
                    var merged = new DataRefsSelSql
                    {
                        Simulador = first.Simulador, Aircraft = first.Aircraft,
                        Abrev = first.Abrev, Variavel = first.Variavel, Unidade = first.Unidade,
                        Name = string.Join(", ", group.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase))
                    };
                    // The same object goes into both collections, so SavedProfileOf and
                    // SelectedRowClass recognise the grid row as saved.
                    _rows.Add(merged);
                    _saved.Add(merged);
                }

                // "Propagated" means every phase the concept is used in has the row.
                var phases = _phaseRows
                    .Where(r => string.Equals(r.Variavel, concept.Variavel, StringComparison.OrdinalIgnoreCase))
                    .Select(r => PhaseAbbreviation(r.Name))
                    .Distinct()
                    .ToList();
                // Phases count as done when some saved row carries their abbreviation as its
                // profile name. With phases TO, CL and CR and saved names TO and CR, CL is
                // missing, and the message reads "2 of 3 phases".
                var done = saved.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var missing = phases.Where(ph => !done.Contains(ph, StringComparer.OrdinalIgnoreCase)).ToList();
                // "mapped" takes precedence. "standard" applies only when rows exist and every one
                // uses the concept's own variable rather than an aircraft variable.
                var mapped = _maps.ContainsKey(concept.Variavel);
                var standard = saved.Count > 0 && saved.All(e => string.Equals(
                    e.Variavel, concept.Variavel, StringComparison.OrdinalIgnoreCase));
                var how = mapped ? "mapped and propagated" : standard
                    ? "saved with the standard variable (NOT mapped to the aircraft: pick a candidate and press the check mark)"
                    : "propagated";
                // With no saved rows, the message reports only how many phases use the concept.
                // Otherwise it reports full or partial propagation, listing the missing phase
                // abbreviations.
                _propagationStatus = saved.Count == 0
                    ? $"{concept.Abrev}: not propagated yet (used in {phases.Count} phases)"
                    : missing.Count == 0
                        ? $"{concept.Abrev}: {how} in all {phases.Count} phases"
                        : $"{concept.Abrev}: {how} in {phases.Count - missing.Count} of {phases.Count} phases (missing: {string.Join(", ", missing)})";
            }
            catch (Exception ex)
            {
                // Any failure, including a failed status code or bad JSON, ends up here as a
                // status message. It is not shown as a snackbar.
                _propagationStatus = "Could not check the saved profiles: " + ex.Message;
            }
        }

        private string FilterEvents
        {
            get => _filterEvents;
            // Null from the binding is stored as "", so the Trim calls in FilteredEvents and
            // ReadValues have a string to work on.
            set => _filterEvents = value ?? "";
        }

        // Events whose name contains the filter, optionally only those changed since the baseline.
        private IEnumerable<InputEventDto> FilteredEvents
        {
            get
            {
                // A blank or whitespace-only filter shows all events. Otherwise the trimmed filter
                // is matched case-insensitively within the event name.
                var source = string.IsNullOrWhiteSpace(_filterEvents)
                    ? _allEvents : _allEvents.Where(e => e.Name.Contains(_filterEvents.Trim(), StringComparison.OrdinalIgnoreCase));
                // Changed-only takes effect only after a baseline has been set. Before that the
                // option is ignored and all matching events are listed.
                if (_changedOnly && _baseline.Count > 0) source = source.Where(e => HasChanged(e.Hash));
                return source;
            }
        }

        private bool ChangedOnly
        {
            get => _changedOnly;
            set => _changedOnly = value;
        }

        // A switch position reads as its name, a selector as its number.
        private static string Format(InputEventValueDto v)
        {
            if (v is null) return "";
            // Numbers are formatted invariantly with up to three decimals, e.g. 1.23456 shows as
            // "1.235" and 2 as "2". Without a number, the text is used, then the type.
            if (v.Number.HasValue) return v.Number.Value.ToString("0.###", CultureInfo.InvariantCulture);
            return v.Text ?? v.Type;
        }

        private string ValueText(ulong hash, bool baseline)
        {
            // A hash with no stored value gives null, which Format turns into "".
            return Format((baseline ? _baseline : _eventValues).GetValueOrDefault(hash));
        }

        // An event whose value cannot be observed (NoReply) never reports as changed.
        private bool HasChanged(ulong hash)
        {
            // An event missing from either the current values or the baseline counts as unchanged.
            if (!_eventValues.TryGetValue(hash, out var now) || !_baseline.TryGetValue(hash, out var old)) return false;
            if (now.Type == "NoReply" || old.Type == "NoReply") return false;
            // Comparing formatted strings hides differences below the third decimal, e.g. 1.0001
            // and 1.0002 both show as "1" and are not reported.
            return Format(now) != Format(old);
        }

        // Most events read in one request.
        private const int ReadLimit = 3000;

        // Reads the current values of the filtered events.
        private async Task ReadValues()
        {
            // Uses the same name filter as FilteredEvents but ignores Changed-only. Hashes are
            // de-duplicated and capped at ReadLimit, so beyond 3000 matches only the first 3000 in
            // list order are read.
            var hashes = (string.IsNullOrWhiteSpace(_filterEvents)
                    ? _allEvents
                    : _allEvents.Where(e => e.Name.Contains(_filterEvents.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Select(e => e.Hash).Distinct().Take(ReadLimit).ToList();
            // With nothing to read, no request is made and the status is left as it was.
            if (hashes.Count == 0) return;

            _valuesLoading = true;
            _valuesStatus = $"Reading {hashes.Count} events...";
            // Renders before the await so the loading state and message appear while the request
            // runs.
            StateHasChanged();
            try
            {
                var response = await Http.PostAsJsonAsync("api/FlightControls/ReadInputEvents", hashes);
                response.EnsureSuccessStatusCode();
                var values = await response.Content.ReadFromJsonAsync<List<InputEventValueDto>>() ?? new();
                // Values are merged by hash, so events not in this response keep their earlier
                // values.
                foreach (var value in values) _eventValues[value.Hash] = value;

                var noreply = values.Count(v => v.Type == "NoReply");
                // For 10 values with 2 NoReply, the status reads "8 read, 2 without reply". The
                // changed count covers all events, not only the filtered ones.
                _valuesStatus = $"{values.Count - noreply} read" + (noreply > 0 ? $", {noreply} without reply" : "")
                    + (_baseline.Count > 0 ? $", {_allEvents.Count(e => HasChanged(e.Hash))} changed since baseline" : "");
            }
            catch (Exception ex)
            {
                _valuesStatus = "Error: " + ex.Message;
                Snackbar.Add("Read values failed: " + ex.Message, Severity.Error);
            }
            finally
            {
                _valuesLoading = false;
            }
        }

        private void SetBaseline()
        {
            // A new dictionary, so later reads that replace entries in _eventValues leave the
            // baseline as it was.
            _baseline = new Dictionary<ulong, InputEventValueDto>(_eventValues);
            _valuesStatus = $"Baseline set ({_baseline.Count} values). Operate the switch, then Read values again.";
        }

        /// <summary>
        /// Re-runs the whole filter on every access.
        /// </summary>
        private int FilteredEventCount => FilteredEvents.Count();

        private string EventRowClass(InputEventDto item, int rowNumber)
        {
            return ReferenceEquals(item, _selectedEvent) ? "tools2-selected-row" : "";
        }

        private void OnEventRowClicked(TableRowClickEventArgs<InputEventDto> args)
        {
            // The selection is replaced even by null, but the status text changes only when an
            // event was clicked.
            _selectedEvent = args.Item;
            if (args.Item != null)
            {
                _eventsStatus = $"Selected: {args.Item.Name} (hash {args.Item.Hash})";
            }
        }

        private async Task EnumerateEvents()
        {
            _eventsLoading = true;
            _eventsStatus = "Enumerating...";
            StateHasChanged();
            try
            {
                // GetFromJsonAsync throws on a failed status, which lands in the catch. A null
                // body gets the connection hint instead.
                var response = await Http.GetFromJsonAsync<List<InputEventDto>>("api/FlightControls/EnumerateInputEvents");
                if (response != null)
                {
                    _allEvents = response;
                    // The selection is cleared because it refers to an object from the old list,
                    // which would no longer match any row by reference.
                    _selectedEvent = null;
                    _eventsStatus = $"{_allEvents.Count} events loaded";
                }
                else
                {
                    _eventsStatus = "No events returned. Is the simulator connected (Start in Moving Map)?";
                }
            }
            catch (Exception ex)
            {
                _eventsStatus = "Error: " + ex.Message;
                Snackbar.Add("Enumerate failed: " + ex.Message, Severity.Error);
            }
            finally
            {
                _eventsLoading = false;
            }
        }

        private string FilterFenix
        {
            get => _filterFenix;
            set
            {
                _filterFenix = value ?? "";
                // Each typed filter is also copied into _watchNarrow.
                _watchNarrow = _filterFenix;
            }
        }

        private IEnumerable<FenixScriptItem> FilteredFenix
        {
            get
            {
                // An empty or blank filter shows every script. Otherwise the label or any of its
                // LVars must contain the filter.
                var filter = _filterFenix.Trim();
                if (filter.Length == 0) return _fenixRows;
                return _fenixRows.Where(r =>
                    r.Label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    r.LVars.Any(v => v.Contains(filter, StringComparison.OrdinalIgnoreCase)));
            }
        }

        private async Task OnFenixRowClicked(TableRowClickEventArgs<FenixScriptItem> args)
        {
            var script = args.Item;
            if (script == null) return;

            // A script with a readable variable is watched directly. Otherwise a PMDG switch name
            // derived from its command is tried, and if that also fails the script is reported as
            // command-only.
            var variable = ScriptStateVariable(script);
            if (variable == null)
            {
                var switchVariable = PmdgSwitchVariable(script);
                if (switchVariable == null)
                {
                    Snackbar.Add($"\"{script.Label}\" only sends a command ({script.Script}): there is no variable to read for it in this list.", Severity.Info);
                    return;
                }

                // This derived variable is read but never added to rows, so the user must confirm
                // it by operating the switch first.
                _watchName = "L:" + switchVariable;
                _readTarget = new DataRefsSelSql { Variavel = _watchName, Unidade = "Number" };
                Snackbar.Add(
                    $"{_watchName} is the PMDG switch of \"{script.Label}\" by its number, not confirmed: operate the switch and see if the value changes, then Add it.",
                    Severity.Info);
                await ReadTargetAsync();
                return;
            }

            _watchName = "L:" + variable;
            _readTarget = new DataRefsSelSql { Variavel = _watchName, Unidade = "Number" };
            // Without a concept being edited, the variable goes straight into the selection with
            // an abbreviation generated from the label. A re-render happens only if it was
            // actually added.
            if (_concept == null && TryAddSelected(_watchName, "Number", GenerateAbbreviation(script.Label)))
            {
                StateHasChanged();
            }
            await ReadTargetAsync();

            // With a concept being edited, the variable is added as a new row only if no row
            // already holds it, ignoring case. The row is named after the current profile and gets
            // a split-aware abbreviation.
            if (_concept != null && !_rows.Any(v => string.Equals(v.Variavel, _watchName, StringComparison.OrdinalIgnoreCase)))
            {
                var row = new DataRefsSelSql
                {
                    Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator),
                    Name = ProfileName,
                    Abrev = SplitAbrev(_concept, _watchName),
                    Variavel = _watchName,
                    Unidade = "Number"
                };
                _rows.Add(row);
                // Registering the row in _candidates marks it as a candidate, so KeepCandidate can
                // save it as a mapping and DropCandidate can remove it.
                _candidates[row] = new CandidateInfo("Scripts", 1, _concept.Abrev, "chosen in the scripts grid",
                    _concept.Variavel, _concept.Unidade);
                StateHasChanged();
            }
        }

        private string ScriptStateVariable(FenixScriptItem row)
        {
            // Prefers the first LVar not ending in "_Anim". If all of them end in "_Anim", the
            // first one is used.
            var stateOnly = row.LVars.FirstOrDefault(v => !v.EndsWith("_Anim", StringComparison.OrdinalIgnoreCase))
                ?? row.LVars.FirstOrDefault();
            if (stateOnly != null) return stateOnly;

            // A script with no LVars falls back to the derived PMDG switch name, but only if some
            // script in the list declares exactly that LVar. Otherwise null is returned and the
            // caller tries the unconfirmed path.
            var derived = PmdgSwitchVariable(row);
            return derived != null ? _fenixRows.SelectMany(r => r.LVars)
                .FirstOrDefault(v => string.Equals(v, derived, StringComparison.OrdinalIgnoreCase)) : null;
        }

        private static string PmdgSwitchVariable(FenixScriptItem row)
        {
            var m = RotorBrakeEvent.Match(row.Script ?? "");
            // A script that does not match RotorBrakeEvent, or whose captured group is not a whole
            // number, yields no switch.
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out var offset)) return null;
            // Integer division, then at least two digits, e.g. 7203 gives "switch_72_73X" and 503
            // gives "switch_05_73X".
            return "switch_" + (offset / 100).ToString("00", CultureInfo.InvariantCulture) + "_73X";
        }

        private string SplitAbrev(PhaseProfileItem concept, string variavel)
        {
            var rule = SplitRules.FirstOrDefault(r =>
                AircraftMatches(r.Aircraft) &&
                string.Equals(r.Variavel, concept.Variavel, StringComparison.OrdinalIgnoreCase));
            // Without a split rule for this aircraft and variable, the concept's abbreviation is
            // used as is.
            if (rule.Variavel == null) return concept.Abrev;

            // Only a variable with exactly one digit run, which is one of the rule's indexes, gets
            // the index appended. With abbreviation "FP" and indexes 1 and 2, "L:PUMP_2" gives
            // "FP2", while "L:PUMP_2_A1" has two digit runs and stays "FP".
            var numbers = Regex.Matches(variavel, @"\d+");
            return numbers.Count == 1 && int.TryParse(numbers[0].Value, out var n) && rule.Indexes.Contains(n)
                ? concept.Abrev + n
                : concept.Abrev;
        }

        private async Task LoadFenixAsync()
        {
            var aircraft = (SetupState.ProfileAircraft ?? "").Trim();
            try
            {
                // The aircraft name is escaped into the query string. An empty name sends no
                // aircraft parameter.
                var url = aircraft.Length == 0 ? "api/FenixScripts" : "api/FenixScripts?aircraft=" + Uri.EscapeDataString(aircraft);
                var response = await Http.GetFromJsonAsync<FenixResponse>(url,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                _fenixRows = response?.Data ?? new List<FenixScriptItem>();
                // The missing-list hint appears only when an aircraft is set and its list came
                // back empty.
                _fenixError = _fenixRows.Count == 0 && aircraft.Length > 0
                    ? "No script list for " + aircraft + ". Import its XML from flightsim.to (Import XML)."
                    : null;
            }
            catch (Exception ex)
            {
                // A load failure empties the grid and shows a general error, with the details
                // written only to the console.
                Console.WriteLine("[Tools2] scripts not loaded: " + ex.Message);
                _fenixRows = new List<FenixScriptItem>();
                _fenixError = "The script lists could not be loaded.";
            }

            // The import aircraft is suggested only while the field is empty, so a name the user
            // typed is kept.
            if (string.IsNullOrWhiteSpace(_importAircraft))
            {
                _importAircraft = SuggestListAircraft(aircraft);
            }
        }

        private static string SuggestListAircraft(string mobiFlightName)
        {
            // More than two words are cut to the first two, e.g. "PMDG 737-800 Custom Livery"
            // becomes "PMDG 737-800". Two words or fewer are returned unchanged.
            var words = mobiFlightName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 2 ? string.Join(' ', words.Take(2)) : mobiFlightName;
        }

        // The aircraft field types what the list is for.
        private async Task ImportScriptsXmlAsync(IBrowserFile file)
        {
            if (file is null) return;

            var aircraft = (_importAircraft ?? "").Trim();
            if (aircraft.Length == 0)
            {
                Snackbar.Add("Type the aircraft the list is for (e.g. PMDG 737-800)", Severity.Warning);
                return;
            }

            _importingScripts = true;
            StateHasChanged();
            try
            {
                // Files over 20 MB make the stream throw, which the catch reports as a failed
                // import.
                using var reader = new StreamReader(file.OpenReadStream(maxAllowedSize: 20 * 1024 * 1024));
                var content = await reader.ReadToEndAsync();

                // The pack name is the file name without its extension.
                var pack = Path.GetFileNameWithoutExtension(file.Name);
                var url = "api/FenixScripts/import"
                    + "?pack=" + Uri.EscapeDataString(pack)
                    + "&aircraft=" + Uri.EscapeDataString(aircraft);
                // Files ending in ".txt" are sent as plain text and every other file as XML.
                using var httpContent = new StringContent(content, System.Text.Encoding.UTF8,
                    file.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? "text/plain" : "application/xml");
                using var resp = await Http.PostAsync(url, httpContent);
                // The body is read before the status check, so a server error message can be shown
                // as is.
                var json = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Import failed: " + json, Severity.Error);
                    return;
                }

                Snackbar.Add($"{file.Name}: script list imported for {aircraft}", Severity.Success);
                // The reload uses the current profile aircraft, not the aircraft typed for the
                // import.
                await LoadFenixAsync();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Import failed: " + ex.Message, Severity.Error);
            }
            finally
            {
                // In the finally block, so the importing flag is cleared even after an error or an
                // early return.
                _importingScripts = false;
                StateHasChanged();
            }
        }

        private bool IsCandidate(DataRefsSelSql v)
        {
            return _candidates.ContainsKey(v);
        }

        private string CandidateSource(DataRefsSelSql v)
        {
            return _candidates.TryGetValue(v, out var info) ? info.Source : "";
        }

        private string CandidateInfoText(DataRefsSelSql v)
        {
            return _candidates.TryGetValue(v, out var info)
                ? $"{info.Source} {info.Score:P0} for {info.Concept}: {info.Detail}"
                : "";
        }

        private string SelectedRowClass(DataRefsSelSql item, int rowNumber)
        {
            // Candidate styling wins over saved styling when a row is both.
            return IsCandidate(item) ? "tools2-candidate-row" : _saved.Contains(item) ? "tools2-saved-row" : "";
        }

        // A kept candidate becomes the aircraft's mapping.
        private async Task KeepCandidate(DataRefsSelSql v)
        {
            // Remove with out fetches and removes the candidate info in one step. A row that is
            // not a candidate does nothing, and the entry is gone before the save is awaited.
            if (!_candidates.Remove(v, out var info)) return;
            // The mapping links the concept's variable, taken from the candidate info, to the
            // row's abbreviation, aircraft variable and unit.
            await SaveMappingAsync(info.CsvVariable, v.Abrev, v.Variavel, v.Unidade, info.Source);
        }

        private void DropCandidate(DataRefsSelSql v)
        {
            // Removed both as a candidate and as a grid row, then the shared setup state is told
            // it changed.
            _candidates.Remove(v);
            _rows.Remove(v);
            SetupState.NotifyStateChanged();
        }
    }
}
