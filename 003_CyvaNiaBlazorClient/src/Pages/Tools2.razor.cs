/*
 * Holds the code for a page where the user builds a list of simulator variables, reads their live
 * values, saves and loads that list as named profiles, and browses proposed variables grouped by
 * flight phase. Catalogue rows or typed names go through TryAddSelected into _rows. SaveProfile,
 * LoadProfile and ApplyVariables all act on that list with the same candidate and saved-row
 * filter. PublishSelection copies the result into the shared SetupState. Reading a value either
 * posts once for input events or registers one monitored variable under the T2V abbreviation,
 * whose updates arrive through OnMonitorValues. Most loaders catch their own failures and leave
 * empty lists so the page can still render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNiaBlazorClient.Services;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Tools2 : ComponentBase, IDisposable
    {
        /// <summary>
        /// TryAddSelected refuses a new row once _rows holds this many. The duplicate test runs
        /// first, so a duplicate still reports "already selected" even when the list is full.
        /// </summary>
        private const int MaxSelected = 19;
        /// <summary>
        /// Row whose value the reader shows. OnMonitorValues ignores updates while this is null or
        /// an input event.
        /// </summary>
        private DataRefsSelSql _readTarget;
        /// <summary>
        /// Reset by ReadTargetAsync, incremented by OnMonitorValues and shown by ValueLabel.
        /// </summary>
        private int _updateCount;
        /// <summary>
        /// Key under which ReadTargetAsync registers the monitored variable and under which
        /// OnMonitorValues looks its value up; both must use the same string.
        /// </summary>
        private const string MonitorAbbreviation = "T2V";
        private DataRefsSelSql _editRow;
        /// <summary>
        /// The abbreviation, variable and unit captured by StartEdit. CancelEdit restores all three
        /// from it, and EndEdit restores only the variable when it was cleared.
        /// </summary>
        private (string abrev, string variavel, string unidade) _editBackup;
        /// <summary>
        /// Message shown over the phase list, or null when the rows shown belong to the selected
        /// model.
        /// </summary>
        private string _phaseError;
        private PhaseProfileItem _concept;
        private bool _eventsLoading;
        private InputEventDto _selectedEvent;
        private bool _valuesLoading;
        private bool _changedOnly;
        private string _fenixError;
        private bool _importingScripts;
        private const int CandidatesPerSource = 4;
        private HashSet<string> _indexedBases;
        private bool _propagating;
        private bool _unmappedOnly;
        private bool _autoMapping;
        private bool _showPropagate;
        /// <summary>
        /// Pending wait for a set of abbreviations. OnMonitorValues completes it with a copy of the
        /// first update that carries every key in _watchKeys; that update is then not shown in the
        /// value reader.
        /// </summary>
        private TaskCompletionSource<Dictionary<string, double>> _watchTcs;
        private HashSet<string> _watchKeys;
        private bool _watching;

        [Inject] public HttpClient Http { get; set; }
        [Inject] public ISnackbar Snackbar { get; set; }
        [Inject] public SetupState SetupState { get; set; }
        [Inject] public Utils UtilsSvc { get; set; }
        [Inject] public SignalRFlightService FlightService { get; set; }
        [Inject] public IDialogService DialogService { get; set; }
        [Inject] public IJSRuntime JS { get; set; }

        /// <summary>
        /// Example: "X-Plane" or "xplane" in any case gives "xplane". Everything else, including
        /// null and "MSFS 2020", gives "MSFS", because string.Equals with a null argument is false.
        /// </summary>
        private static string MapSimToDbCatalogue(string sim)
        {
            if (string.Equals(sim, "X-Plane", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(sim, "XPlane", StringComparison.OrdinalIgnoreCase))
                return "xplane";
            return "MSFS";
        }
        /// <summary>
        /// The setter turns null into "", so FilteredVariables can call Trim on the value.
        /// </summary>
        private string FilterVars { get => _filterVars; set => _filterVars = value ?? ""; }

        private IEnumerable<DataRefsSql> FilteredVariables
        {
            get
            {
                var f = _filterVars.Trim();
                // With a blank filter the whole catalogue is returned. Otherwise a row matches on
                // a case-insensitive substring of its variable, description, unit or section, and
                // a null field counts as no match.
                if (f.Length == 0) return _dataRefs;
                return _dataRefs.Where(d =>
                    d.Variable.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                    (d.Description?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (d.Unit?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (d.Section?.Contains(f, StringComparison.OrdinalIgnoreCase) ?? false));
            }
        }

        private async Task LoadVariablesAsync()
        {
            try
            {
                // The catalogue is chosen by the simulator name mapped to its database key. On any
                // failure the error is logged, a warning is shown and an empty list is kept, so
                // the table and filter still have something to enumerate.
                _dataRefs = await UtilsSvc.ledatarefs(Http, MapSimToDbCatalogue(SetupState.SelectedSimulator));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Tools2] variables not loaded: {ex.Message}");
                Snackbar.Add("Variables could not be loaded.", Severity.Warning);
                _dataRefs = new List<DataRefsSql>();
            }
        }

        private string ProfileName { get => _profileNameLocal; set => _profileNameLocal = value ?? ""; }

        /// <summary>
        /// Copies the eight listed properties into a new object, so later inline edits of a row in
        /// _rows do not reach the list published to SetupState.
        /// </summary>
        private static DataRefsSelSql Clone(DataRefsSelSql v) => new DataRefsSelSql
        {
            Simulador = v.Simulador, Name = v.Name, Abrev = v.Abrev, Variavel = v.Variavel,
            Unidade = v.Unidade, Valido = v.Valido, Dtins = v.Dtins, Aircraft = v.Aircraft,
        };

        /// <summary>
        /// Publishes the selection to the setup state: everything on screen minus candidates
        /// and already-saved rows.
        /// </summary>
        private void PublishSelection()
        {
            // Uses the same filter as SaveProfile. Input events are kept here, although
            // ApplyVariables leaves them out of what it sends.
            SetupState.SelectedVariables = _rows
                .Where(v => !IsCandidate(v) && !_saved.Contains(v))
                .Select(Clone)
                .ToList();
            SetupState.VariableProfileName = ProfileName;
            // Listeners are notified only after both the variables and the profile name are set,
            // so they see the two together.
            SetupState.NotifyStateChanged();
        }

        /// <summary>The aircraft model as a query string, so profiles only show for it.</summary>
        private string AircraftQuery()
        {
            // Example: ProfileModel "A320 Neo" gives "?aircraft=A320%20Neo". A blank model gives
            // "", so the request has no query.
            return string.IsNullOrWhiteSpace(SetupState.ProfileModel)
                ? ""
                : "?aircraft=" + Uri.EscapeDataString(SetupState.ProfileModel);
        }

        private async Task LoadAircraftNamesAsync()
        {
            try
            {
                var list = await Http.GetFromJsonAsync<List<string>>("api/Aircraft/source-names/mobiflight");
                // A null body and any failure both leave an empty list.
                _aircraftNames = list ?? new List<string>();
            }
            catch
            {
                _aircraftNames = new List<string>();
            }
            // The current aircraft is put at the top when it is missing from the list (compared
            // case-insensitively), so the selector can show it even when the server list lacks it
            // or failed to load.
            if (!string.IsNullOrWhiteSpace(SetupState.ProfileAircraft) &&
                !_aircraftNames.Contains(SetupState.ProfileAircraft, StringComparer.OrdinalIgnoreCase))
                _aircraftNames.Insert(0, SetupState.ProfileAircraft);
        }

        private async Task OnAircraftSelected(string value)
        {
            SetupState.ProfileAircraft = value ?? "";
            // An explicit pick overrides what the simulator reported.
            SetupState.ProfileAircraftFromSim = false;
            // This is the key that EnsureProfileAircraftAsync reads back in its second step. A
            // storage failure is ignored and the selection still proceeds.
            try { await JS.InvokeVoidAsync("localStorage.setItem", "sfm.profile.aircraft", SetupState.ProfileAircraft); }
            catch { }
            // The reloads run in sequence, and AutoMapOnceAsync comes last so its guards see the
            // state left by the loads above.
            _candidates.Clear();
            await LoadProfileNamesAsync();
            await LoadMappingsAsync();
            await LoadMobiLVarsAsync();
            _importAircraft = "";
            await LoadFenixAsync();
            await AutoMapOnceAsync();
        }

        private async Task AutoMapOnceAsync()
        {
            var ac = SetupState.ProfileAircraft;
            // Auto-mapping runs only for a Fenix aircraft with no mappings yet and with both Fenix
            // and phase rows present.
            if (string.IsNullOrWhiteSpace(ac) || !IsFenixAircraft) return;
            if (_maps.Count > 0 || _fenixRows.Count == 0 || _phaseRows.Count == 0) return;
            // Add returns false when this aircraft name was already tried, so each name is
            // auto-mapped at most once while _autoMapTried keeps it.
            if (!_autoMapTried.Add(ac)) return; // a user who maps nothing is not nagged
            await AutoMap();
        }

        /// <summary>
        /// Resolves the profile aircraft: ask the simulator (live session) or the
        /// last one saved, then what the user last picked here, then falls back on
        /// the detected sim folder mapped to the matching MobiFlight model.
        /// </summary>
        private async Task EnsureProfileAircraftAsync()
        {
            // 0. The live session is authoritative: ask the simulator itself,
            // since the detected folder can be generic ("Asobo_sim", "simobjects")
            // and would shadow a third-party aircraft.
            try
            {
                // The body is trimmed of whitespace and then of the quote characters a JSON string
                // body carries, leaving the bare title.
                var title = (await Http.GetStringAsync("api/FlightControls/AircraftTitle")).Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(title))
                {
                    // The response is disposed when the block ends. A non-success status or a
                    // match without a MobiFlight name falls through to the later steps.
                    using var resp = await Http.GetAsync("api/Aircraft/match-title?title=" + Uri.EscapeDataString(title));
                    if (resp.IsSuccessStatusCode)
                    {
                        var match = await resp.Content.ReadFromJsonAsync<TitleMatch>();
                        if (!string.IsNullOrWhiteSpace(match?.MobiFlightName))
                        {
                            // A successful match replaces any aircraft already set. The flag
                            // records that the simulator chose it, and OnAircraftSelected clears
                            // it again.
                            SetupState.ProfileAircraft = match.MobiFlightName;
                            SetupState.ProfileAircraftFromSim = true;
                            return;
                        }
                    }
                }
            }
            catch { }

            // 1. A previously persisted explicit choice.
            if (!string.IsNullOrWhiteSpace(SetupState.ProfileAircraft)) return;
            try
            {
                var saved = await JS.InvokeAsync<string>("localStorage.getItem", "sfm.profile.aircraft");
                // Only reached when no aircraft is set yet, so a stored value never overrides one
                // already in SetupState.
                if (!string.IsNullOrWhiteSpace(saved)) { SetupState.ProfileAircraft = saved; return; }
            }
            catch { }

            // 2. Last resort: the detected sim aircraft folder, mapped to MobiFlight.
            if (string.IsNullOrWhiteSpace(SetupState.SelectedAircraft)) return;
            try
            {
                var mapped = await Http.GetStringAsync(
                    "api/Aircraft/mobiflight-for-folder/" + Uri.EscapeDataString(SetupState.SelectedAircraft));
                // An empty answer or a failed request keeps the raw folder name, so the profile
                // aircraft is still set whenever a folder was detected.
                SetupState.ProfileAircraft = string.IsNullOrWhiteSpace(mapped)
                    ? SetupState.SelectedAircraft
                    : mapped.Trim().Trim('"');
            }
            catch
            {
                SetupState.ProfileAircraft = SetupState.SelectedAircraft;
            }
        }

        private async Task LoadProfileNamesAsync()
        {
            try
            {
                // Example: simulator "X-Plane" and model "B738" give
                // "api/DataRefsSel/profiles/xplane?aircraft=B738".
                var url = $"api/DataRefsSel/profiles/{Uri.EscapeDataString(MapSimToDbCatalogue(SetupState.SelectedSimulator))}{AircraftQuery()}";
                // Case-insensitive binding lets camel-case JSON property names fill the response
                // type.
                var result = await Http.GetFromJsonAsync<ProfileNamesResponse>(url, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                });
                _profileNames = result?.Data ?? new List<string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Tools2] profile names not loaded: {ex.Message}");
                _profileNames = new List<string>();
            }
        }

        /// <summary>Autocomplete values: the known profiles matching what was typed.</summary>
        private Task<IEnumerable<string>> SearchProfiles(string value, System.Threading.CancellationToken token)
        {
            // When the box is empty or already holds an exact name (in any case), every name is
            // offered so other profiles stay reachable. Example: with names Takeoff and Landing,
            // "land" gives only Landing, while "landing" gives both.
            IEnumerable<string> names = string.IsNullOrEmpty(value)
                || _profileNames.Any(p => string.Equals(p, value, StringComparison.OrdinalIgnoreCase))
                ? _profileNames
                : _profileNames.Where(x => x.Contains(value, StringComparison.OrdinalIgnoreCase));
            return Task.FromResult(names);
        }

        /// <summary>Initials of the words in the variable name, capped at 6 chars.</summary>
        private static string GenerateAbbreviation(string variable)
        {
            if (string.IsNullOrWhiteSpace(variable)) return "";
            // Only spaces separate words. Example: "Plane Alt Above Ground" gives "PAAG", and "A B
            // C D E F G" is cut to "ABCDEF". Blank input gives "".
            var name = string.Concat(variable.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpper(w[0])));
            return name.Length > 6 ? name.Substring(0, 6) : name;
        }

        /// <summary>
        /// One dynamic variable per sim variable. Returns false on duplicates or
        /// when the limit is reached.
        /// </summary>
        private bool TryAddSelected(string variable, string unit, string abrev = null)
        {
            if (string.IsNullOrWhiteSpace(variable)) return false;
            // Names are compared case-insensitively, so "Plane Altitude" and "PLANE ALTITUDE"
            // count as the same variable.
            if (_rows.Any(v => string.Equals(v.Variavel, variable, StringComparison.OrdinalIgnoreCase)))
            {
                Snackbar.Add($"{variable} already selected", Severity.Info);
                return false;
            }
            if (_rows.Count >= MaxSelected)
            {
                Snackbar.Add($"Maximum {MaxSelected} dynamic variables reached", Severity.Warning);
                return false;
            }

            // The new row takes the mapped simulator key and the current profile name. A blank
            // abrev is replaced by word initials, and a null unit is stored as "".
            _rows.Add(new DataRefsSelSql
            {
                Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator),
                Name = ProfileName,
                Abrev = string.IsNullOrWhiteSpace(abrev) ? GenerateAbbreviation(variable) : abrev,
                Variavel = variable,
                Unidade = unit ?? "",
            });
            return true;
        }

        private void OnVariableRowClicked(TableRowClickEventArgs<DataRefsSql> args)
        {
            if (args.Item == null) return;
            // The table is re-rendered only when a row was actually added.
            if (TryAddSelected(args.Item.Variable, args.Item.Unit))
                StateHasChanged();
        }

        /// <summary>Label shown over the value reader.</summary>
        private string ValueLabel => string.IsNullOrEmpty(_watchName)
            ? "Value"
            : $"Value ({_updateCount} updates)";

        /// <summary>
        /// Reads the clicked row's value: input events once, other variables by
        /// monitoring them through the flight service.
        /// </summary>
        private async Task OnSelectedRowClicked(TableRowClickEventArgs<DataRefsSelSql> args)
        {
            if (args.Item == null) return;
            _readTarget = args.Item;
            _watchName = args.Item.Variavel;
            await ReadTargetAsync();
        }

        private async Task RefreshValue()
        {
            var variable = (_watchName ?? "").Trim();
            if (variable.Length == 0) return;
            // A typed name that differs from the current target gets a fresh row with unit
            // "Number". If it matches case-insensitively, the existing row and its unit are
            // reused.
            if (_readTarget == null || !string.Equals(_readTarget.Variavel, variable, StringComparison.OrdinalIgnoreCase))
            {
                _readTarget = new DataRefsSelSql { Variavel = variable, Unidade = "Number" };
            }
            await ReadTargetAsync();
        }

        private async Task OnWatchKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") await RefreshValue();
        }

        private async Task ReadTargetAsync()
        {
            var row = _readTarget;
            if (row == null) return;
            // The label, count and "reading..." text are set and rendered before any await, so the
            // reader shows progress at once.
            _valueLabel = row.Variavel;
            _updateCount = 0;
            _valueText = "reading...";
            StateHasChanged();

            try
            {
                // Input events are read once by hash rather than monitored. Their unit field holds
                // "hash:" followed by a number, so "hash:12345" gives 12345. A missing or
                // non-numeric value ends the read with a message.
                if (row.Variavel.StartsWith("E:", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ulong.TryParse((row.Unidade ?? "").Replace("hash:", "", StringComparison.OrdinalIgnoreCase), out var hashId))
                    {
                        _valueText = "no hash stored for this event";
                        return;
                    }
                    var resp = await Http.PostAsJsonAsync("api/FlightControls/ReadInputEvents", new List<ulong> { hashId });
                    resp.EnsureSuccessStatusCode();
                    var read = await resp.Content.ReadFromJsonAsync<List<InputEventValueDto>>() ?? new();
                    var v = read.FirstOrDefault();
                    // An empty reply list and a reply of type "NoReply" both count as no answer.
                    _valueText = v == null || v.Type == "NoReply" ? "no reply (is the simulator connected?)" : Format(v);
                    StateHasChanged();
                    return;
                }

                // The flight service connection is opened on first use.
                if (!FlightService.IsConnected)
                    await FlightService.InitializeAsync();

                // Sets the monitor list to this one definition under MonitorAbbreviation. A blank
                // unit or a "hash:" unit is sent as "Number".
                await FlightService.SetMonitorVariablesAsync(new List<DynamicVarDefinition>
                {
                    new DynamicVarDefinition { Variable = row.Variavel, Unit = string.IsNullOrWhiteSpace(row.Unidade) || row.Unidade.StartsWith("hash:") ? "Number" : row.Unidade, Abbreviation = MonitorAbbreviation },
                });
                // The value itself arrives later through OnMonitorValues.
                _valueText = "waiting for the simulator...";
            }
            catch (Exception ex)
            {
                _valueText = "error: " + ex.Message;
            }
            StateHasChanged();
        }

        private void OnMonitorValues(object sender, Dictionary<string, double> values)
        {
            // A pending watch takes priority: once every watched key is present it gets its own
            // copy of the dictionary, and the reader is not updated from that call.
            if (_watchTcs != null && _watchKeys != null &&
                _watchKeys.All(values.ContainsKey))
            {
                _watchTcs.TrySetResult(new Dictionary<string, double>(values));
                return;
            }
            var row = _readTarget;
            // Input events are read once in ReadTargetAsync, so monitor updates never overwrite
            // their text.
            if (row == null || row.Variavel.StartsWith("E:", StringComparison.OrdinalIgnoreCase)) return;
            if (!values.TryGetValue(MonitorAbbreviation, out var v)) return;
            // Up to six decimals in invariant culture. Example: 1234.5678912 gives "1234.567891",
            // and 3.0 gives "3".
            _valueText = v.ToString("0.######", CultureInfo.InvariantCulture);
            _updateCount++;
            // The re-render is queued through InvokeAsync and not awaited.
            _ = InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            // Detaches the handler so a disposed page receives no further monitor updates.
            FlightService.MonitorVariablesUpdateReceived -= OnMonitorValues;
        }

        /// <summary>
        /// Adds the variable raw from the manual field, so any simulation variable
        /// not in the DataRefs list can be used.
        /// </summary>
        private void AddManual()
        {
            var name = (_manualName ?? "").Trim();
            if (name.Length == 0)
            {
                Snackbar.Add("Type a variable name first", Severity.Warning);
                return;
            }
            // A blank unit defaults to "Number". L vars get an abbreviation built from their last
            // name parts, while other names pass null so TryAddSelected uses word initials.
            var unit = string.IsNullOrWhiteSpace(_manualUnit) ? "Number" : _manualUnit.Trim();
            var abbrev = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                ? GenerateLVarAbbreviation(name)
                : null;
            // The field is cleared only after a successful add, so a refused name stays in the box
            // to be corrected.
            if (TryAddSelected(name, unit, abbrev))
                _manualName = "";
        }

        /// <summary>
        /// Abbreviation for L vars: built from the last two underscore-separated
        /// name parts, upper-cased and capped at 6 chars.
        /// </summary>
        private static string GenerateLVarAbbreviation(string name)
        {
            // Expects the two-character prefix that AddManual has already checked. Example:
            // "L:FCU_ALT_KNOB" gives parts FCU, ALT and KNOB, and the last two make "ALTKNOB",
            // which is cut to "ALTKNO". "L:GEAR" gives "GEAR", and "L:" alone gives "".
            var parts = name.Substring(2).Trim().Split('_', StringSplitOptions.RemoveEmptyEntries);
            var basePart = string.Concat(parts.Skip(Math.Max(0, parts.Length - 2)));
            return basePart.Length <= 6 ? basePart.ToUpperInvariant() : basePart.Substring(0, 6).ToUpperInvariant();
        }

        private void OnManualKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") AddManual();
        }

        private void ClearSelected()
        {
            // Only the local list is emptied; SetupState keeps its selection until the next
            // PublishSelection.
            _rows.Clear();
            StateHasChanged();
        }

        private void StartEdit(DataRefsSelSql v)
        {
            _editRow = v;
            // Starting another edit without ending the first leaves the earlier row as edited and
            // replaces the backup.
            _editBackup = (v.Abrev, v.Variavel, v.Unidade);
        }

        private void EndEdit()
        {
            if (_editRow == null) return;
            // Fields are trimmed and a blank unit becomes "Number". A cleared variable name is
            // restored from the backup, but an empty abbreviation is kept.
            _editRow.Abrev = (_editRow.Abrev ?? "").Trim();
            _editRow.Variavel = (_editRow.Variavel ?? "").Trim();
            _editRow.Unidade = string.IsNullOrWhiteSpace(_editRow.Unidade) ? "Number" : _editRow.Unidade.Trim();
            if (_editRow.Variavel.Length == 0) _editRow.Variavel = _editBackup.variavel;
            _editRow = null;
        }

        private void CancelEdit()
        {
            if (_editRow != null)
            {
                // Restores all three fields captured by StartEdit.
                _editRow.Abrev = _editBackup.abrev;
                _editRow.Variavel = _editBackup.variavel;
                _editRow.Unidade = _editBackup.unidade;
            }
            _editRow = null;
        }

        /// <summary>Saves the selected variables specifically under the typed profile name.</summary>
        private async Task SaveProfile()
        {
            // Any open edit is committed first, so its trimmed values are what gets saved.
            EndEdit();
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                Snackbar.Add("Enter a profile name first", Severity.Warning);
                return;
            }
            // The rows are filtered the same way PublishSelection filters them. Renaming them
            // below changes the objects in _rows themselves.
            var toSave = _rows.Where(v => !IsCandidate(v) && !_saved.Contains(v)).ToList();
            if (toSave.Count == 0)
            {
                Snackbar.Add("No variables selected to save", Severity.Warning);
                return;
            }
            // Every row is written under the typed profile name, the one a later
            // load looks up.
            foreach (var v in toSave) v.Name = ProfileName;
            // The aircraft model scopes the profile, matching the aircraft query that LoadProfile
            // and LoadProfileNamesAsync send.
            var payload = new
            {
                Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator),
                Name = ProfileName,
                Aircraft = SetupState.ProfileModel,
                Variables = toSave,
            };
            try
            {
                var resp = await Http.PostAsJsonAsync("api/DataRefsSel", payload);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Profile '{ProfileName}' saved ({toSave.Count} vars)", Severity.Success);
                    // The name list is reloaded so a newly saved profile appears in the
                    // autocomplete.
                    await LoadProfileNamesAsync();
                }
                else
                {
                    Snackbar.Add("Failed to save profile", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error saving: {ex.Message}", Severity.Error);
            }
        }

        private async Task LoadProfile()
        {
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                Snackbar.Add("Enter a profile name to load", Severity.Warning);
                return;
            }
            try
            {
                // Example: simulator "MSFS", profile "Climb" and model "A320" give
                // "api/DataRefsSel/MSFS/Climb?aircraft=A320".
                var url = $"api/DataRefsSel/{Uri.EscapeDataString(MapSimToDbCatalogue(SetupState.SelectedSimulator))}/{Uri.EscapeDataString(ProfileName)}{AircraftQuery()}";
                var resp = await Http.GetAsync(url);
                // Any non-success status is reported as not found.
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Profile '{ProfileName}' not found", Severity.Warning);
                    return;
                }
                var result = await resp.Content.ReadFromJsonAsync<DataRefsSelResponse>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (result?.Data != null && result.Data.Count > 0)
                {
                    // The server list replaces the local rows entirely. Candidates and saved marks
                    // are cleared before publishing, so every loaded row passes the
                    // PublishSelection filter.
                    _rows = result.Data;
                    _candidates.Clear();
                    _saved.Clear();
                    PublishSelection();
                    StateHasChanged();
                }
                else
                {
                    // An empty result leaves the current rows untouched.
                    Snackbar.Add($"No variables found for '{ProfileName}'", Severity.Info);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error loading: {ex.Message}", Severity.Error);
            }
        }

        private async Task ApplyVariables()
        {
            if (_rows.Count == 0)
            {
                Snackbar.Add("No variables selected to apply", Severity.Warning);
                return;
            }

            // Candidates, already-saved rows and input events are not applied as
            // dynamic variables.
            var vars = _rows.Where(v => !IsCandidate(v) && !_saved.Contains(v) &&
                                       !v.Variavel.StartsWith("E:", StringComparison.OrdinalIgnoreCase)).ToList();
            // The selection is published even when nothing can be applied below.
            PublishSelection();
            if (vars.Count == 0)
            {
                Snackbar.Add("Nothing to apply: only candidates or input events are selected", Severity.Warning);
                return;
            }

            // Each row keeps its own unit and abbreviation as the dynamic variable definition.
            var payload = vars.Select(v => new DynamicVarDefinition
            {
                Variable = v.Variavel,
                Unit = v.Unidade,
                Abbreviation = v.Abrev,
            }).ToList();

            try
            {
                // Failures are only reported; the selection published above stays in place.
                await FlightService.SetDynamicVariablesAsync(payload, "MSFS");
                Snackbar.Add($"Applied {payload.Count} dynamic variables to simulator", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error applying variables: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// The setter turns null into "", so PhaseGroups can call Trim on the value.
        /// </summary>
        private string FilterPhases { get => _filterPhases; set => _filterPhases = value ?? ""; }

        /// <summary>Proposed variables grouped by phase, filtered by the search box.</summary>
        private List<PhaseGroup> PhaseGroups
        {
            get
            {
                var f = _filterPhases.Trim();
                IEnumerable<PhaseProfileItem> rows = _phaseRows;
                // With the unmapped-only switch on, rows whose variable already has an entry in
                // _maps are hidden.
                if (_unmappedOnly) rows = rows.Where(r => !_maps.ContainsKey(r.Variavel));
                if (f.Length > 0)
                    rows = rows.Where(r => r.Name.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                                           r.Variavel.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                                           r.Abrev.Contains(f, StringComparison.OrdinalIgnoreCase));
                // Rows are grouped by their phase name in order of first appearance, and the
                // groups are rebuilt on every read.
                return rows.GroupBy(r => r.Name)
                           .Select(g => new PhaseGroup(g.Key, g.ToList()))
                           .ToList();
            }
        }

        private void SetPhaseExpanded(string phase, bool expanded)
        {
            // The removal result is discarded; collapsing a phase that is not listed has no
            // effect.
            if (expanded) _expandedPhases.Add(phase); else _ = _expandedPhases.Remove(phase);
        }

        private async Task LoadPhaseProfilesAsync()
        {
            try
            {
                // A blank model asks for the profiles with no aircraft filter.
                var model = (SetupState.ProfileModel ?? "").Trim();
                var result = await Http.GetFromJsonAsync<PhaseProfilesResponse>(
                    model.Length == 0 ? "api/PhaseProfiles" : "api/PhaseProfiles?aircraft=" + Uri.EscapeDataString(model),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                _phaseRows = result?.Data ?? new List<PhaseProfileItem>();
                _phaseModel = result?.Aircraft ?? "";
                // The API may answer with another model's rows when the exact model
                // has none yet, so the displayed set may not be the selected
                // aircraft's own: say so instead of silently showing somebody else's.
                _phaseError = model.Length > 0 && !string.Equals(model, _phaseModel, StringComparison.OrdinalIgnoreCase)
                    ? $"{model} has no proposed variables per phase yet: the {_phaseModel} ones are shown."
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Tools2] phase profiles not loaded: {ex.Message}");
                // On failure the list is emptied and the error text replaces any earlier notice.
                _phaseRows = new List<PhaseProfileItem>();
                _phaseError = "The proposed variables per phase could not be loaded.";
            }
        }
    }
}
