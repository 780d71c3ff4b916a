/*
 * Drives the MobiFlight page, talking to the flight-controls API over HTTP. From it the user can
 * enumerate simulator input events and trigger them by hash, send RPN commands (optionally filled
 * from a template), transmit SimConnect events, register a MobiFlight output variable, and keep a
 * saved list of hash, RPN and SimConnect rows. Initialization loads the saved rows, then the
 * aircraft title, then the script list filtered by that title, and finally starts a one-second
 * timer that polls the last MobiFlight response. Every action that sends or changes data first
 * passes CanEditMobiFlight. Each successful save, edit, delete or move reloads the saved list
 * through LoadSavedHashes, so the grids always reflect the server.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Text.Json;

namespace CyvaNiaBlazorClient.Pages
{
    [Route("/mobiflight")]
    public partial class MobiFlight : ComponentBase, IDisposable
    {
        /// <summary>
        /// Returns true only when the MobiFlight feature is enabled. Otherwise it returns false,
        /// and it shows an info message only outside the community edition, so community users are
        /// refused silently. Every send, save, edit, delete and move handler calls this first and
        /// returns early on false.
        /// </summary>
        bool CanEditMobiFlight()
        {
            if (FeatureGate.IsEnabled(Feature.MobiFlight))
                return true;
            if (!Edition.IsCommunity)
                Snackbar.Add("MobiFlight editing and sending are in the Training Edition.", Severity.Info);
            return false;
        }

        /// <summary>
        /// Null when scripts loaded, or when the list is empty but no aircraft title was known;
        /// otherwise it holds the message shown in place of the grid.
        /// </summary>
        private string _scriptsError;   // why the list is empty
        /// <summary>
        /// Index posted together with the variable name by RegisterMobiFlightOutput.
        /// </summary>
        private int _mobiFlightOutputIndex;
        private InputEventDto _selectedEvent;
        /// <summary>
        /// Detached copy of the row in the edit dialog, made by ClonePritaZa, so typing in the
        /// dialog leaves the grid row untouched until the save succeeds; null when no edit is open.
        /// </summary>
        private PritaZaDto _editingHash;
        private bool _editDialogOpen;
        private bool _showEnumerateGrid;
        /// <summary>
        /// Created in OnInitializedAsync; fires immediately and then every second, each tick
        /// running PollMobiFlightResponse on the renderer.
        /// </summary>
        private System.Threading.Timer? _mobiFlightResponseTimer;
        private bool _isLoading;

        // ── LVar watch ─────────────────────────────────────────
        private const string LVarAbbreviation = "MFL";
        /// <summary>
        /// Last read value of the watched LVar; ExecuteRpn copies it into _lvarBaseline and arms
        /// _awaitingChange only when a watch name is set and this has a value.
        /// </summary>
        private double? _lvarValue;
        private double? _lvarBaseline;
        private bool _awaitingChange;
        private bool _lvarChanged;
        private bool _monitorHooked;

        /// <summary>
        /// A null value is stored as an empty string. Any non-blank filter also forces the script
        /// panel open, so matches become visible while typing; clearing the filter does not close
        /// the panel.
        /// </summary>
        private string FilterScripts
        {
            get => _filterScripts;
            set
            {
                _filterScripts = value ?? "";
                if (_filterScripts.Trim().Length > 0)
                    _showScripts = true;
            }
        }

        /// <summary>
        /// Returns the full list for a blank or whitespace filter. Otherwise a script matches when
        /// its label or any of its LVar names contains the trimmed filter, ignoring case; for
        /// example "light" matches a label "Landing Lights".
        /// </summary>
        private IEnumerable<ScriptItem> FilteredScripts
        {
            get
            {
                string f = _filterScripts.Trim();
                if (f.Length == 0)
                    return _scripts;
                return _scripts.Where(r => r.Label.Contains(f, StringComparison.OrdinalIgnoreCase)
                    || r.LVars.Any(v => v.Contains(f, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Normalizes the title by trimming whitespace and then surrounding quotes, so `  "ABC"  `
        /// becomes ABC. An empty title requests the unfiltered list; otherwise the title is
        /// URL-escaped into the aircraft query. The error text is set only when an aircraft was
        /// named but nothing came back. Any exception leaves an empty list and a generic error, and
        /// nothing is rethrown.
        /// </summary>
        private async Task LoadScriptsAsync(string simulatorTitle = null)
        {
            try
            {
                _scriptsAircraft = (simulatorTitle ?? "").Trim().Trim('"');
                string url = _scriptsAircraft.Length == 0
                    ? "api/FenixScripts"
                    : "api/FenixScripts?aircraft=" + Uri.EscapeDataString(_scriptsAircraft);
                // Case-insensitive matching lets camelCase JSON fill the PascalCase DTO
                // properties.
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var resp = await Http.GetFromJsonAsync<ScriptsResponse>(url, opts);
                _scripts = resp?.Data ?? new List<ScriptItem>();
                _scriptsError = _scripts.Count == 0 && _scriptsAircraft.Length > 0
                    ? "No script list for the aircraft in the simulator (" + _scriptsAircraft + "). " +
                      "The lists come from flightsim.to (XML) and are imported in Tools2; " +
                      "today there is only the Fenix A320 one."
                    : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MobiFlight] Script list not loaded: " + ex.Message);
                _scripts = new List<ScriptItem>();
                _scriptsError = "The script list could not be loaded.";
            }
        }

        /// <summary>
        /// Order matters: saved rows load first, then the aircraft title, then scripts, and polling
        /// starts last. If the title request fails, _aircraft falls back to the global airline
        /// name, but simulatorTitle stays empty, so the script list loads unfiltered.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadSavedHashes();
            string simulatorTitle = "";
            try
            {
                // Also becomes the default Aircraft value written into rows saved by the Insert
                // handlers.
                _aircraft = await Http.GetStringAsync("api/FlightControls/AircraftTitle");
                simulatorTitle = _aircraft;
            }
            catch
            {
                _aircraft = MyGlobalsConn.airlinername ?? "";
            }
            await LoadScriptsAsync(simulatorTitle);
            // The task returned by InvokeAsync is discarded, so the timer thread never waits;
            // PollMobiFlightResponse catches its own errors.
            _mobiFlightResponseTimer = new System.Threading.Timer(_ =>
                _ = InvokeAsync(PollMobiFlightResponse), null,
                TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        // ── Computed ─────────────────────────────────────────────

        IEnumerable<InputEventDto> FilteredEvents =>
            string.IsNullOrWhiteSpace(_filterText) ? _allEvents
                : _allEvents.Where(e => e.Name.Contains(_filterText, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Re-runs the filter on each read, so the count always matches the current filter text.
        /// </summary>
        int FilteredCount => FilteredEvents.Count();

        /// <summary>
        /// Builds the aircraft filter options from the full saved list. Names are trimmed, blanks
        /// dropped, duplicates merged ignoring case with the first spelling kept, and the result
        /// sorted; for example "a320 ", "A320" and "" give the single option "a320".
        /// </summary>
        IEnumerable<string> SavedAircraftOptions => _allSavedHashes
            .Select(h => h.Aircraft?.Trim() ?? "")
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Even row numbers get the white class and odd ones the blue class, striping the grid.
        /// </summary>
        private string EventRowClass(InputEventDto item, int rowNumber)
            => rowNumber % 2 == 0 ? "mobiflight-row-white" : "mobiflight-row-blue";

        private string SavedHashRowClass(PritaZaDto item, int rowNumber)
            => rowNumber % 2 == 0 ? "mobiflight-row-white" : "mobiflight-row-blue";

        void ToggleEnumerateGrid() => _showEnumerateGrid = !_showEnumerateGrid;

        // ── Actions ──────────────────────────────────────────────

        async Task EnumerateEvents()
        {
            _isLoading = true;
            _statusText = "Enumerating...";
            // Renders before the await so the loading state and status text appear while the
            // request runs.
            StateHasChanged();
            try
            {
                var events = await Http.GetFromJsonAsync<List<InputEventDto>>("api/FlightControls/EnumerateInputEvents");
                // A null body keeps the previously loaded events and grid state.
                if (events is not null)
                {
                    _allEvents = events;
                    _showEnumerateGrid = true;
                    _statusText = $"{_allEvents.Count} events loaded";
                    Snackbar.Add($"{_allEvents.Count} input events enumerated", Severity.Success);
                }
                else { _statusText = "No events returned"; }
            }
            catch (Exception ex) { _statusText = "Error: " + ex.Message; Snackbar.Add("Enumerate failed: " + ex.Message, Severity.Error); }
            finally { _isLoading = false; }
        }

        async Task ReadHeading()
        {
            try
            {
                var h = await Http.GetFromJsonAsync<double>("api/FlightControls/ReadHeading");
                _headingDisplay = $"Heading: {Math.Round(h)}°";
            }
            catch (Exception ex) { _headingDisplay = "Error: " + ex.Message; }
        }

        /// <summary>
        /// A null item shows "(none)" and leaves the comment unchanged. Otherwise the comment is
        /// prefilled with the hash as text, which InsertPritaZa later saves as Comments.
        /// </summary>
        void OnEventSelected(InputEventDto item)
        {
            _selectedEvent = item;
            _selectedEventName = item?.Name ?? "(none)";
            if (_selectedEvent is not null)
                _comment = _selectedEvent.Hash.ToString();
        }

        /// <summary>
        /// Classifies the row: RPN is checked first, then SimConnect, and anything else is treated
        /// as a hash row. RPN and SimConnect rows clear the selected event, so TriggerEvent and
        /// InsertPritaZa do nothing until a hash is chosen again.
        /// </summary>
        void OnSavedSelected(PritaZaDto item)
        {
            if (item is null) return;
            _aircraft = item.Aircraft;
            _simulator = string.IsNullOrWhiteSpace(item.Simulator) ? "MSFS" : item.Simulator;
            _function = item.Function;
            if (IsRpnRow(item))
            {
                // Falls back to Name when no RPN text is stored, the same rule SaveEditHash uses
                // when it fills RpnCommand.
                _rpnCommand = string.IsNullOrWhiteSpace(item.RpnCommand) ? item.Name : item.RpnCommand;
                _selectedEvent = null;
                _selectedEventName = "(none)";
                _statusText = "Loaded RPN: " + _rpnCommand;
                return;
            }
            if (IsSimConnectRow(item))
            {
                _simConnectEventName = item.Name;
                _simConnectEventValue = item.ValuePar;
                _selectedEvent = null;
                _selectedEventName = "(none)";
                _statusText = "Loaded SimConnect event: " + _simConnectEventName;
                return;
            }
            // A stored value of 0 becomes "1" and any other value is shown as is, for example 5
            // gives "5".
            _triggerValue = item.ValuePar == 0 ? "1" : item.ValuePar.ToString();
            _selectedEventName = item.Name;
            // Rebuilds a selectable event from the saved hash so TriggerEvent can send it without
            // a fresh enumeration.
            _selectedEvent = new InputEventDto { Name = item.Name, Hash = item.HashValue, EventType = 0 };
            _comment = _selectedEvent.Hash.ToString();
            _statusText = "Loaded hash: " + item.Name;
        }

        /// <summary>
        /// A row counts as RPN when its command type is "RPN" in any case, or when it has RPN text
        /// and a zero hash, so rows without a command type are still recognized.
        /// </summary>
        private static bool IsRpnRow(PritaZaDto item)
            => string.Equals(item.CommandType, "RPN", StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrWhiteSpace(item.RpnCommand) && item.HashValue == 0);

        private static bool IsSimConnectRow(PritaZaDto item)
            => string.Equals(item.CommandType, "SIMCONNECT", StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.CommandType, "SIMCONNECT_EVENT", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Needs an enabled feature, a selected event and a numeric value. double.TryParse uses the
        /// current culture, so the decimal separator follows the browser locale. A non-success
        /// status only updates the status text, with no snackbar.
        /// </summary>
        async Task TriggerEvent()
        {
            if (!CanEditMobiFlight()) return;
            if (_selectedEvent is null) return;
            if (!double.TryParse(_triggerValue, out double val))
            { Snackbar.Add("Invalid value — enter a number", Severity.Warning); return; }

            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/TriggerInputEvent", new
                {
                    eventHash = _selectedEvent.Hash,
                    value = val
                });
                if (resp.IsSuccessStatusCode)
                {
                    _statusText = $"Sent '{_selectedEvent.Name}' = {val}";
                    Snackbar.Add($"Triggered: {_selectedEvent.Name} = {val}", Severity.Success);
                }
                else { _statusText = $"HTTP {resp.StatusCode}"; }
            }
            catch (Exception ex) { Snackbar.Add("Trigger failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// The labelled overload below does no feature check, so this wrapper performs it before
        /// sending with the label "RPN".
        /// </summary>
        Task ExecuteRpn()
        {
            if (!CanEditMobiFlight()) return Task.CompletedTask;
            return ExecuteRpn("RPN");
        }

        /// <summary>
        /// Replaces every {value} in the box with the trimmed value, sends it labelled "Value", and
        /// then restores the template so the placeholder stays for the next send. For example,
        /// "{value} (&gt;L:X)" with 3 sends "3 (&gt;L:X)". ExecuteRpn catches its own exceptions,
        /// so the restore line is reached after a failed send too.
        /// </summary>
        async Task SendRpnWithValue()
        {
            if (!CanEditMobiFlight()) return;
            if (string.IsNullOrWhiteSpace(_rpnCommand) || !_rpnCommand.Contains("{value}"))
            {
                Snackbar.Add("RPN box must contain a {value} placeholder", Severity.Warning);
                return;
            }
            string template = _rpnCommand;
            _rpnCommand = template.Replace("{value}", _rpnTemplateValue.Trim());
            await ExecuteRpn("Value");
            _rpnCommand = template;
        }

        /// <summary>
        /// Posts the trimmed variable and _mobiFlightOutputIndex. On success the response text
        /// shows a waiting message until the one-second poll replaces it with the server's reply.
        /// </summary>
        async Task RegisterMobiFlightOutput()
        {
            if (!CanEditMobiFlight()) return;
            if (string.IsNullOrWhiteSpace(_mobiFlightOutputVariable))
            {
                Snackbar.Add("Output variable is empty", Severity.Warning);
                return;
            }

            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/RegisterMobiFlightOutput", new
                {
                    variable = _mobiFlightOutputVariable.Trim(),
                    index = _mobiFlightOutputIndex
                });
                if (resp.IsSuccessStatusCode)
                {
                    _mobiFlightResponseText = $"{_mobiFlightOutputVariable}: waiting for response";
                    _statusText = "Registered output: " + _mobiFlightOutputVariable;
                    Snackbar.Add("Registered output: " + _mobiFlightOutputVariable, Severity.Success);
                }
                else
                {
                    _statusText = $"Register output HTTP {resp.StatusCode}";
                    Snackbar.Add($"Register output failed: HTTP {resp.StatusCode}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                _statusText = "Register output error: " + ex.Message;
                Snackbar.Add("Register output failed: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Posts the trimmed event name with the current value. The response body is read before
        /// the status check so that a failure can show the server's text next to the status code.
        /// </summary>
        async Task TransmitSimConnectEvent()
        {
            if (!CanEditMobiFlight()) return;
            if (string.IsNullOrWhiteSpace(_simConnectEventName))
            {
                Snackbar.Add("SimConnect event is empty", Severity.Warning);
                return;
            }

            try
            {
                string endpoint = "api/FlightControls/TransmitSimConnectEvent";
                try
                {
                    _ = _simConnectEventValue;
                }
                catch
                {
                    endpoint = "api/FlightControls/TransmitSimConnectEventDouble";
                }

                var response = await Http.PostAsJsonAsync(endpoint, new
                {
                    eventName = _simConnectEventName.Trim(),
                    value = _simConnectEventValue
                });
                string body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    _simConnectEventStatus = $"{_simConnectEventName} = {_simConnectEventValue}";
                    _statusText = "Transmitted SimConnect: " + _simConnectEventStatus;
                    Snackbar.Add(_statusText, Severity.Success);
                }
                else
                {
                    _simConnectEventStatus = $"HTTP {response.StatusCode}: {body}";
                    Snackbar.Add($"SimConnect transmit failed: HTTP {response.StatusCode}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                _simConnectEventStatus = ex.Message;
                Snackbar.Add("SimConnect transmit failed: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// The label appears only in the status and snackbar texts. The LVar baseline is captured
        /// before the post, so a later change can be measured against the value from before the
        /// command. Callers must do the feature check themselves.
        /// </summary>
        private async Task ExecuteRpn(string label)
        {
            if (string.IsNullOrWhiteSpace(_rpnCommand))
            {
                Snackbar.Add("RPN command is empty", Severity.Warning);
                return;
            }

            try
            {
                var command = _rpnCommand.Trim();
                if (!string.IsNullOrWhiteSpace(_watchLVar) && _lvarValue.HasValue)
                {
                    _lvarBaseline = _lvarValue;
                    _awaitingChange = true;
                    _lvarChanged = false;
                }
                var resp = await Http.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { command });
                if (resp.IsSuccessStatusCode)
                {
                    _statusText = "Sent " + label + ": " + command;
                    Snackbar.Add("Sent " + label + ": " + command, Severity.Success);
                }
                else
                {
                    _statusText = $"RPN HTTP {resp.StatusCode}";
                    Snackbar.Add($"RPN failed: HTTP {resp.StatusCode}", Severity.Error);
                }
            }
            catch (Exception ex) { Snackbar.Add("RPN failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Without a raw reply it shows a waiting message, with the SimConnect exception if one is
        /// present and the last sent command otherwise. With a reply, a timestamp in local time is
        /// added unless UpdatedUtc is DateTime.MinValue. Parsed values print with up to three
        /// decimals, so 1.23456 shows as 1.235.
        /// </summary>
        async Task PollMobiFlightResponse()
        {
            try
            {
                var response = await Http.GetFromJsonAsync<MobiFlightLastResponseDto>("api/FlightControls/MobiFlightLastResponse");
                if (response is null) return;
                if (string.IsNullOrWhiteSpace(response.Raw))
                {
                    _mobiFlightResponseText = string.IsNullOrWhiteSpace(response.LastSimConnectException)
                        ? $"{response.Variable}: waiting for response | sent: {response.LastCommand}"
                        : $"{response.Variable}: waiting for response | SimConnect: {response.LastSimConnectException}";
                    StateHasChanged();
                    return;
                }

                string when = response.UpdatedUtc == DateTime.MinValue
                    ? ""
                    : $" @ {response.UpdatedUtc.ToLocalTime():HH:mm:ss}";
                _mobiFlightResponseText = response.Parsed
                    ? $"{response.Variable} => {response.Raw} = {response.Value:0.###} AP={response.AutopilotMasterMobiFlight}{when}"
                    : $"{response.Variable} => unparsed: {response.Raw}{when}";
                StateHasChanged();
            }
            catch
            {
                // Ignore transient polling errors so button actions remain responsive.
            }
        }

        /// <summary>
        /// Saves the selected event as a HASH row. A trigger value that is not an integer falls
        /// back to 1; for example "0.5" fails int.TryParse and stores 1. A blank simulator defaults
        /// to MSFS. On success the comment is cleared and the saved list reloads.
        /// </summary>
        async Task InsertPritaZa()
        {
            if (!CanEditMobiFlight()) return;
            if (_selectedEvent is null) return;
            if (!int.TryParse(_triggerValue, out int par)) par = 1;

            var dto = new PritaZaDto
            {
                Name = _selectedEvent.Name,
                HashValue = _selectedEvent.Hash,
                ValuePar = par,
                Comments = _comment,
                Aircraft = _aircraft,
                CheckList = _checkList,
                Function = _function,
                Simulator = string.IsNullOrWhiteSpace(_simulator) ? "MSFS" : _simulator,
                CommandType = "HASH"
            };
            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Saved: " + _selectedEvent.Name, Severity.Success);
                    _comment = "";
                    await LoadSavedHashes();
                }
                else { Snackbar.Add($"Insert failed: HTTP {resp.StatusCode}", Severity.Error); }
            }
            catch (Exception ex) { Snackbar.Add("Insert failed: " + ex.Message, Severity.Error); }
        }

        async Task InsertRpnCommand()
        {
            if (!CanEditMobiFlight()) return;
            var command = _rpnCommand.Trim();
            if (string.IsNullOrWhiteSpace(command))
            {
                Snackbar.Add("RPN command is empty", Severity.Warning);
                return;
            }
            if (!int.TryParse(_triggerValue, out int par)) par = 1;
            // The label is used as the name only while the command still equals, ordinally, the
            // trimmed text the label was set for. Once the command is edited, the command text
            // itself becomes the name.
            string saveName = string.IsNullOrWhiteSpace(_rpnLabel) || !string.Equals(command, _rpnLabelFor?.Trim(), StringComparison.Ordinal)
                ? command
                : _rpnLabel;
            string name = saveName;
            // Length checks run before any request, so an over-long name (150), command (300) or
            // comment (400) is rejected locally with a warning instead of reaching the server.
            const int RpnNameSqlMax = 150;
            if (name.Length > RpnNameSqlMax)
            {
                Snackbar.Add($"The name is {name.Length} characters; the table accepts {RpnNameSqlMax}. Pick the script from the grid (it is saved under its label) or shorten it.", Severity.Warning);
                return;
            }
            if (command.Length > 300)
            {
                Snackbar.Add($"The RPN is {command.Length} characters; the table accepts 300 (RpnCommand). Split it in two commands.", Severity.Warning);
                return;
            }
            if ((_comment ?? "").Length > 400)
            {
                Snackbar.Add("The comment is longer than 400 characters.", Severity.Warning);
                return;
            }

            // A zero hash plus the RPN command type makes IsRpnRow recognize this row when it is
            // loaded back.
            var dto = new PritaZaDto
            {
                Name = name,
                HashValue = 0,
                ValuePar = par,
                Comments = _comment,
                Aircraft = _aircraft,
                CheckList = _checkList,
                Function = "ACARS",
                Simulator = string.IsNullOrWhiteSpace(_simulator) ? "MSFS" : _simulator,
                CommandType = "RPN",
                RpnCommand = command
            };
            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Saved RPN: " + command, Severity.Success);
                    _comment = "";
                    await LoadSavedHashes();
                }
                else { Snackbar.Add($"Save RPN failed: HTTP {resp.StatusCode}", Severity.Error); }
            }
            catch (Exception ex) { Snackbar.Add("Save RPN failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Stores the event value in ValuePar and sets both Function and CommandType to
        /// SIMCONNECT_EVENT, so OnSavedSelected restores it as a SimConnect row. Unlike the other
        /// insert handlers, it leaves the comment in place after saving.
        /// </summary>
        async Task InsertSimConnectEvent()
        {
            if (!CanEditMobiFlight()) return;
            string eventName = _simConnectEventName.Trim();
            if (string.IsNullOrWhiteSpace(eventName))
            {
                Snackbar.Add("SimConnect event is empty", Severity.Warning);
                return;
            }

            var dto = new PritaZaDto
            {
                Name = eventName,
                HashValue = 0,
                ValuePar = _simConnectEventValue,
                Comments = _comment,
                Aircraft = _aircraft,
                CheckList = _checkList,
                Function = "SIMCONNECT_EVENT",
                Simulator = string.IsNullOrWhiteSpace(_simulator) ? "MSFS" : _simulator,
                CommandType = "SIMCONNECT_EVENT",
                RpnCommand = ""
            };
            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Registered SimConnect event: " + eventName, Severity.Success);
                    await LoadSavedHashes();
                }
                else { Snackbar.Add($"Register SimConnect failed: HTTP {resp.StatusCode}", Severity.Error); }
            }
            catch (Exception ex) { Snackbar.Add("Register SimConnect failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// If the deleted row is open in the edit dialog, the dialog is closed and its copy
        /// dropped, so a later save cannot target the removed id; the list is then reloaded.
        /// </summary>
        async Task DeletePritaZa(int id)
        {
            if (!CanEditMobiFlight()) return;
            try
            {
                await Http.DeleteAsync($"api/FlightControls/PritaZa/{id}");
                if (_editingHash?.Id == id)
                {
                    _editingHash = null;
                    _editDialogOpen = false;
                }
                await LoadSavedHashes();
            }
            catch (Exception ex) { Snackbar.Add("Delete failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Edits a clone, so cancelling simply drops the copy and the grid row is left untouched.
        /// </summary>
        void StartEditHash(PritaZaDto item)
        {
            if (!CanEditMobiFlight()) return;
            _editingHash = ClonePritaZa(item);
            _editDialogOpen = true;
        }

        void CancelEditHash()
        {
            _editingHash = null;
            _editDialogOpen = false;
        }

        /// <summary>
        /// Normalizes before the PUT: a blank simulator becomes MSFS, and the command type is
        /// trimmed and uppercased, so " rpn " becomes RPN, while a blank type becomes HASH. An RPN
        /// row without command text gets its Name copied in. On failure the dialog stays open with
        /// its edits, so the save can be retried.
        /// </summary>
        async Task SaveEditHash()
        {
            if (!CanEditMobiFlight()) return;
            if (_editingHash is null) return;
            _editingHash.Simulator = string.IsNullOrWhiteSpace(_editingHash.Simulator)
                ? "MSFS"
                : _editingHash.Simulator.Trim();
            _editingHash.CommandType = string.IsNullOrWhiteSpace(_editingHash.CommandType)
                ? "HASH"
                : _editingHash.CommandType.Trim().ToUpperInvariant();
            if (IsRpnRow(_editingHash) && string.IsNullOrWhiteSpace(_editingHash.RpnCommand))
                _editingHash.RpnCommand = _editingHash.Name;

            try
            {
                var resp = await Http.PutAsJsonAsync($"api/FlightControls/PritaZa/{_editingHash.Id}", _editingHash);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Updated: " + _editingHash.Name, Severity.Success);
                    _editingHash = null;
                    _editDialogOpen = false;
                    await LoadSavedHashes();
                }
                else { Snackbar.Add($"Update failed: HTTP {resp.StatusCode}", Severity.Error); }
            }
            catch (Exception ex) { Snackbar.Add("Update failed: " + ex.Message, Severity.Error); }
        }

        /// <summary>
        /// Copies each listed property into a new DTO, which the edit dialog then binds to in place
        /// of the grid's own instance.
        /// </summary>
        private static PritaZaDto ClonePritaZa(PritaZaDto item)
        {
            return new PritaZaDto
            {
                Id = item.Id,
                Name = item.Name,
                HashValue = item.HashValue,
                ValuePar = item.ValuePar,
                Comments = item.Comments,
                DtInsert = item.DtInsert,
                Aircraft = item.Aircraft,
                CheckList = item.CheckList,
                Function = item.Function,
                Simulator = item.Simulator,
                CommandType = item.CommandType,
                RpnCommand = item.RpnCommand,
                Variables = item.Variables
            };
        }

        /// <summary>
        /// Clears the aircraft filter so a name chosen for the previous source is not applied to
        /// the newly loaded rows.
        /// </summary>
        async Task OnHashSourceChanged(string source)
        {
            _hashSource = source;
            _savedAircraftFilter = "";
            await LoadSavedHashes();
        }

        void OnSavedAircraftFilterChanged(string aircraft)
        {
            _savedAircraftFilter = aircraft ?? "";
            ApplySavedHashFilter();
        }

        /// <summary>
        /// A blank filter yields a copy of the full list. Otherwise only rows whose trimmed
        /// aircraft equals the trimmed filter, ignoring case, are kept, so rows with a null
        /// aircraft never match.
        /// </summary>
        private void ApplySavedHashFilter()
        {
            _savedHashes = string.IsNullOrWhiteSpace(_savedAircraftFilter)
                ? _allSavedHashes.ToList()
                : _allSavedHashes
                    .Where(h => string.Equals(h.Aircraft?.Trim(), _savedAircraftFilter.Trim(), StringComparison.OrdinalIgnoreCase))
                    .ToList();
        }

        /// <summary>
        /// Posts with no body. On success the list reloads, so the moved row shows under its new
        /// source.
        /// </summary>
        async Task MovePritaZaFromStaging(int id)
        {
            if (!CanEditMobiFlight()) return;
            try
            {
                var resp = await Http.PostAsync($"api/FlightControls/PritaZa/{id}/Move", null);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Moved to PritaZaTable", Severity.Success);
                    await LoadSavedHashes();
                }
                else { Snackbar.Add($"Move failed: HTTP {resp.StatusCode}", Severity.Error); }
            }
            catch (Exception ex) { Snackbar.Add("Move failed: " + ex.Message, Severity.Error); }
        }

    }
}
