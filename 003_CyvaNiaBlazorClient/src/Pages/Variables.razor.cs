/*
 * Implements the variables page, where the user browses simulator reference variables, builds a
 * named selection of them, saves or loads that selection as a profile, and watches live values for
 * it. Reference rows live in the shared SetupState and are fetched once when it is empty; the
 * selection is the local list _monitorVariables. Connecting sends the selection to FlightService,
 * whose update event fills _monitorValues, and the right-hand table joins the two by abbreviation.
 * Abbreviations and units are filled in by NormalizeMonitorVariables before every save and
 * connect, and the whole page is built by hand in BuildRenderTree rather than from markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Linq;

namespace CyvaNiaBlazorClient.Pages;

[Route("/variables")]
public class Variables : ComponentBase, IDisposable
{
    /// <summary>
    /// Emitted as raw markup at the top of every render. The toolbar grid has nine column widths,
    /// one for each toolbar control in the order BuildRenderTree adds them, so adding or removing a
    /// control means editing this template too.
    /// </summary>
    private const string PageStyles = """
        <style>
            .variables-page {
                position: fixed;
                top: 38px;
                left: 0;
                right: 0;
                bottom: 0;
                z-index: 90;
                padding: 10px 14px;
                background: rgba(240, 242, 245, 0.90) !important;
                backdrop-filter: blur(12px);
                border: 1px solid #dcdcdc;
                color: #4f4f4f;
                overflow: hidden;
            }

            .variables-page .mud-input-outlined-border {
                border-radius: 10px !important;
                border-color: rgba(0, 0, 0, 0.2) !important;
            }

            .variables-page .mud-input-outlined:focus-within .mud-input-outlined-border {
                border-color: #00B4D8 !important;
                border-width: 2px !important;
            }

            .variables-toolbar {
                display: grid;
                grid-template-columns: 145px 135px 135px 120px 260px 120px 110px 90px 1fr;
                gap: 10px;
                align-items: center;
                margin-bottom: 10px;
            }

            .variables-toolbar .mud-input-control {
                margin: 0 !important;
            }

            .variables-page .mud-input {
                height: 36px !important;
                min-height: 36px !important;
                margin: 0 !important;
            }

            .variables-page .mud-input-outlined {
                padding-top: 6px !important;
                padding-bottom: 6px !important;
            }

            .variables-page .mud-input-text,
            .variables-page .mud-input-slot {
                font-size: 0.85rem !important;
            }

            .variables-page .mud-input-slot {
                padding-top: 4px !important;
                padding-bottom: 4px !important;
            }

            .variables-page .mud-button,
            .variables-page .mud-button-root {
                height: 36px !important;
                min-height: 36px !important;
                font-size: 0.85rem !important;
                padding: 0 8px !important;
                margin: 0 !important;
            }

            .variables-page .mud-button-filled-primary,
            .variables-page .mud-button-contained-primary,
            .variables-page .mud-button-filled-secondary,
            .variables-page .mud-button-contained-secondary {
                background-color: #00B4D8 !important;
                color: white !important;
                border-radius: 10px !important;
                font-weight: 600 !important;
            }

            .variables-grid {
                display: grid;
                grid-template-columns: minmax(760px, 1fr) minmax(360px, 530px);
                gap: 10px;
                height: calc(100% - 46px);
                min-height: 420px;
            }

            .variables-panel {
                min-width: 0;
                overflow: auto;
                border: 1px solid #9eb6d8;
                background: #efefef;
            }

            .variables-page .mud-table-cell,
            .variables-page .mud-table-head .mud-table-cell {
                padding: 2px 6px;
                border-right: 1px solid #2f2f2f;
                border-bottom: 1px solid #2f2f2f;
                white-space: nowrap;
                font-size: 0.86rem;
            }

            .variables-page .mud-table-row {
                height: 25px;
            }

            .variables-page .mud-table-head .mud-table-cell {
                font-weight: 600;
                background: #f4f4f4;
            }

            .section-panel .mud-expand-panel-header {
                min-height: 32px;
                padding: 4px 10px;
                background: #dfe7f4;
                border-bottom: 1px solid #9eb6d8;
            }

            .section-title {
                font-weight: 700;
            }

            .muted-count {
                color: #5f6368;
                font-size: 0.78rem;
                margin-left: 8px;
            }

            @media (max-width: 1100px) {
                .variables-page {
                    overflow: auto;
                }

                .variables-toolbar,
                .variables-grid {
                    min-width: 1120px;
                }
            }
        </style>
        """;

    /// <summary>
    /// Case-insensitive matching lets a JSON property such as "data" fill the Data property of the
    /// response wrappers below.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Case-insensitive, so "Engine" and "engine" count as one section when expanding or
    /// collapsing.
    /// </summary>
    private readonly HashSet<string> _expandedSections = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _profileNames = new();

    /// <summary>
    /// Together with _vtype this forms the reference-data path, for example "api/DataRefs/MSFS/D";
    /// it is also stamped onto every selected variable.
    /// </summary>
    private string _simulator = "MSFS";
    private string _vtype = "D";
    private string _searchString = "";
    private string _profileName = "";
    private string _setName = "";
    private string _nEngines = "2";
    /// <summary>
    /// Set only by a failed reference-data load and cleared when the next load starts; while it
    /// holds text an error alert is rendered above the tables.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Disables the Load RefData button and shows the progress bar while reference data is being
    /// fetched.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Guards ConnectAsync against a second run while the first is still awaiting, and disables the
    /// Connect button.
    /// </summary>
    private bool _isBusy;
    private bool _isPaused;
    private bool _simulatorConnected;

    /// <summary>
    /// The current selection, in display order. Its Abrev values are the keys into _monitorValues,
    /// so each one must be set and should be unique.
    /// </summary>
    private List<DataRefsSelSql> _monitorVariables = new();
    /// <summary>
    /// Latest live values keyed by abbreviation. The update handler replaces this whole dictionary,
    /// and a profile load empties it.
    /// </summary>
    private Dictionary<string, double> _monitorValues = new();

    [Inject] public HttpClient Http { get; set; } = null!;
    [Inject] public ISnackbar Snackbar { get; set; } = null!;
    [Inject] public SetupState SetupState { get; set; } = null!;
    [Inject] public SignalRFlightService FlightService { get; set; } = null!;

    /// <summary>
    /// Stored in SetupState rather than on the page, so OnInitializedAsync can skip the fetch when
    /// rows are already there. Setting it also notifies SetupState subscribers, even when the new
    /// list is empty.
    /// </summary>
    private List<DataRefsSql> DataRefs
    {
        get => SetupState.DataRefs;
        set
        {
            SetupState.DataRefs = value;
            SetupState.NotifyStateChanged();
        }
    }

    /// <summary>
    /// Evaluated on each render. A blank or whitespace search returns every row, so MatchesSearch
    /// only ever sees a non-empty trimmed filter.
    /// </summary>
    private IEnumerable<DataRefsSql> FilteredItems
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_searchString))
                return DataRefs;

            return DataRefs.Where(MatchesSearch);
        }
    }

    /// <summary>
    /// Rebuilt on each access. The row number is the zero-based position in _monitorVariables, and
    /// reading the value text can assign a missing abbreviation as a side effect.
    /// </summary>
    private List<SelectedVariableRow> SelectedRows =>
        _monitorVariables
            .Select((x, index) => new SelectedVariableRow(index, x.Variavel, GetMonitorValueText(x)))
            .ToList();

    /// <summary>
    /// Adds the aircraft filter only when a profile model is set. For example, the model "A320 neo"
    /// gives "?aircraft=A320%20neo"; with no model the string is empty and the profile requests are
    /// not filtered by aircraft.
    /// </summary>
    private string AircraftQuery()
    {
        return string.IsNullOrWhiteSpace(SetupState.ProfileModel)
            ? ""
            : $"?aircraft={Uri.EscapeDataString(SetupState.ProfileModel)}";
    }

    /// <summary>
    /// Restores the last profile name from shared state and subscribes to live updates before any
    /// await, so updates that arrive during the loads are not missed; Dispose removes the
    /// subscription.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _profileName = SetupState.VariableProfileName;
        FlightService.MonitorVariablesUpdateReceived += OnMonitorVariablesUpdateReceived;

        await LoadProfileNamesAsync();

        if (DataRefs.Count == 0)
            await LoadRefDataAsync();
    }

    /// <summary>
    /// Fetches every reference variable for the current simulator and type. The result replaces the
    /// previous rows through the DataRefs setter.
    /// </summary>
    private async Task LoadRefDataAsync()
    {
        _isLoading = true;
        _error = null;

        try
        {
            var result = await Http.GetFromJsonAsync<DataRefsResponse>(
                $"api/DataRefs/{_simulator}/{_vtype}",
                _jsonOptions);

            // A null response body gives an empty list, so the table shows no rows and the
            // snackbar reports 0 variables.
            DataRefs = result?.Data ?? new List<DataRefsSql>();
            Snackbar.Add($"Loaded {DataRefs.Count} variables", Severity.Success);
        }
        catch (Exception ex)
        {
            // Kept in _error as well as the snackbar, so the message stays on the page as an alert
            // after the snackbar closes.
            _error = $"Error loading RefData: {ex.Message}";
            Snackbar.Add(_error, Severity.Error);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Fills the autocomplete's list of saved profile names for the current simulator and aircraft.
    /// </summary>
    private async Task LoadProfileNamesAsync()
    {
        try
        {
            var result = await Http.GetFromJsonAsync<ProfileNamesResponse>(
                $"api/DataRefsSel/profiles/{_simulator}{AircraftQuery()}",
                _jsonOptions);

            // Cleared and refilled in place rather than reassigned, because the field is readonly
            // and SearchProfiles reads this same list.
            _profileNames.Clear();
            _profileNames.AddRange(result?.Data ?? new List<string>());
        }
        catch
        {
            // Any failure leaves the list empty without a message, so the autocomplete simply
            // offers no suggestions.
            _profileNames.Clear();
        }
    }

    /// <summary>
    /// Case-insensitive substring search over the cached names with no server call; blank input
    /// returns every name. For example, "cru" matches "Cruise" and "MyCruise".
    /// </summary>
    private Task<IEnumerable<string>> SearchProfiles(string value, CancellationToken token)
    {
        IEnumerable<string> result = string.IsNullOrWhiteSpace(value)
            ? _profileNames
            : _profileNames.Where(x => x.Contains(value, StringComparison.OrdinalIgnoreCase));

        return Task.FromResult(result);
    }

    /// <summary>
    /// Runs when the autocomplete value changes. A name that matches a saved profile loads it; any
    /// other name is just remembered as the name for the next save.
    /// </summary>
    private async Task OnProfileChangedAsync(string? value)
    {
        _profileName = value ?? "";

        var existing = _profileNames.FirstOrDefault(x =>
            string.Equals(x, _profileName, StringComparison.OrdinalIgnoreCase));

        // The match ignores case, so typing "cruise" when "Cruise" exists snaps to the stored
        // spelling "Cruise" and loads it. That load is silent, so a failure here shows nothing.
        if (!string.IsNullOrWhiteSpace(existing))
        {
            _profileName = existing;
            SetupState.VariableProfileName = _profileName;
            SetupState.NotifyStateChanged();
            await LoadProfileAsync(showWarnings: false);
            return;
        }

        // A new name leaves the current selection untouched, which lets the user rename a
        // selection and then save it under the new name.
        SetupState.VariableProfileName = _profileName;
        SetupState.NotifyStateChanged();
    }

    /// <summary>
    /// Adds the clicked reference variable to the end of the selection, unless a variable with the
    /// same name is already there.
    /// </summary>
    private void OnDataRefRowClicked(TableRowClickEventArgs<DataRefsSql> args)
    {
        if (args.Item is null)
            return;

        var item = args.Item;

        // The duplicate check ignores case, so "PLANE ALTITUDE" and "plane altitude" count as the
        // same variable.
        if (_monitorVariables.Any(x => string.Equals(x.Variavel, item.Variable, StringComparison.OrdinalIgnoreCase)))
        {
            Snackbar.Add($"{item.Variable} already selected", Severity.Info);
            return;
        }

        // The abbreviation is generated before the new entry is added, so its uniqueness check
        // compares only against variables already in the selection.
        _monitorVariables.Add(new DataRefsSelSql
        {
            Simulador = _simulator,
            Name = _profileName,
            Abrev = GenerateAbbreviation(item.Variable),
            Variavel = item.Variable,
            Unidade = item.Unit ?? ""
        });

        StateHasChanged();
    }

    /// <summary>
    /// Clicking a row in the selection table removes that variable and its live value.
    /// </summary>
    private void OnSelectedRowClicked(TableRowClickEventArgs<SelectedVariableRow> args)
    {
        if (args.Item is null)
            return;

        var row = args.Item;
        // This match compares names exactly, including case, and takes the first entry with that
        // name.
        var existing = _monitorVariables.FirstOrDefault(x => x.Variavel == row.Var);

        if (existing is null)
            return;

        _monitorVariables.Remove(existing);
        // Removing the value keeps a later variable that reuses this abbreviation from briefly
        // showing a stale number.
        _monitorValues.Remove(existing.Abrev);
        StateHasChanged();
    }

    /// <summary>
    /// Saves the selection under the current profile name, together with the simulator and aircraft
    /// model, then refreshes the profile name list so the autocomplete includes the new name.
    /// </summary>
    private async Task SaveProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(_profileName))
        {
            Snackbar.Add("Enter a profile name first", Severity.Warning);
            return;
        }

        foreach (var variable in _monitorVariables)
        {
            variable.Simulador = _simulator;
            variable.Name = _profileName;
        }

        var request = new SaveDataRefsSelRequest
        {
            Simulador = _simulator,
            Name = _profileName,
            Aircraft = SetupState.ProfileModel,
            Variables = _monitorVariables
        };

        try
        {
            // Runs before the post, so entries loaded without an abbreviation or unit are filled
            // in before they are sent; an exception here goes to the error snackbar.
            NormalizeMonitorVariables();

            var response = await Http.PostAsJsonAsync("api/DataRefsSel", request);

            // The saved name becomes the shared current profile only when the server accepts the
            // save.
            if (response.IsSuccessStatusCode)
            {
                SetupState.VariableProfileName = _profileName;
                SetupState.NotifyStateChanged();

                await LoadProfileNamesAsync();
                Snackbar.Add($"Profile '{_profileName}' saved", Severity.Success);
                return;
            }

            // A non-success status gets a generic message, because the response body is not read.
            Snackbar.Add("Failed to save profile", Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error saving profile: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Parameterless overload for the Load button, which always shows its messages.
    /// </summary>
    private Task LoadProfileAsync() => LoadProfileAsync(showWarnings: true);

    /// <summary>
    /// Replaces the selection with the named profile for this simulator and aircraft. When
    /// showWarnings is false, no message is shown, errors included.
    /// </summary>
    private async Task LoadProfileAsync(bool showWarnings)
    {
        if (string.IsNullOrWhiteSpace(_profileName))
        {
            if (showWarnings)
                Snackbar.Add("Enter a profile name to load", Severity.Warning);
            return;
        }

        try
        {
            var result = await Http.GetFromJsonAsync<DataRefsSelResponse>(
                $"api/DataRefsSel/{_simulator}/{Uri.EscapeDataString(_profileName)}{AircraftQuery()}",
                _jsonOptions);

            // A null body gives an empty selection, so a missing profile clears the list.
            _monitorVariables = result?.Data ?? new List<DataRefsSelSql>();
            NormalizeMonitorVariables();
            // Old values are dropped because their abbreviation keys belonged to the previous
            // selection and could match new entries by chance.
            _monitorValues.Clear();

            SetupState.VariableProfileName = _profileName;
            SetupState.NotifyStateChanged();

            if (showWarnings)
                Snackbar.Add($"Loaded {_monitorVariables.Count} variables from '{_profileName}'", Severity.Success);
        }
        catch (Exception ex)
        {
            // On failure the current selection and values are kept unchanged.
            if (showWarnings)
                Snackbar.Add($"Error loading profile: {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Makes sure the flight service hub is up, connects it to the simulator, and then registers
    /// the selected variables for live monitoring.
    /// </summary>
    private async Task ConnectAsync()
    {
        // Returns at once while an earlier call is still running, so two registrations cannot
        // overlap.
        if (_isBusy)
            return;

        if (_monitorVariables.Count == 0)
        {
            Snackbar.Add("Select a profile or add variables first", Severity.Warning);
            return;
        }

        _isBusy = true;

        try
        {
            NormalizeMonitorVariables();

            // The hub connection is set up only once; later calls reuse it and go straight to the
            // simulator connection.
            if (!FlightService.IsConnected)
                await FlightService.InitializeAsync();

            // Always asks for the "MSFS" simulator here. The result is stored, and a false result
            // ends the call before any variables are sent.
            _simulatorConnected = await FlightService.ConnectToSimulatorAsync("MSFS");

            if (!_simulatorConnected)
            {
                Snackbar.Add("Could not connect to simulator", Severity.Error);
                return;
            }

            // Only the first 19 selected variables, in list order, are sent; any beyond that stay
            // in the table but never get a value. A blank unit falls back to "Number", and a blank
            // abbreviation is generated.
            var vars = _monitorVariables
                .Take(19)
                .Select(v => new DynamicVarDefinition
                {
                    Variable = v.Variavel,
                    Unit = string.IsNullOrWhiteSpace(v.Unidade) ? "Number" : v.Unidade,
                    Abbreviation = string.IsNullOrWhiteSpace(v.Abrev) ? GenerateAbbreviation(v.Variavel) : v.Abrev
                })
                .ToList();

            // The abbreviations sent here are the keys that later updates use, which is how
            // GetMonitorValueText finds each value.
            await FlightService.SetMonitorVariablesAsync(vars);
            Snackbar.Add($"Monitoring {vars.Count} variables", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error connecting monitor variables: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Reset in finally, so the Connect button becomes enabled again even after an error or
            // an early return.
            _isBusy = false;
        }
    }

    /// <summary>
    /// Only stops incoming updates from being shown; monitoring keeps running, and the button label
    /// switches between Pause and Resume.
    /// </summary>
    private void TogglePause()
    {
        _isPaused = !_isPaused;
    }

    /// <summary>
    /// Takes the trimmed name from the free-text field as the profile name. A blank entry is
    /// ignored, and nothing is saved or loaded here.
    /// </summary>
    private void ConfirmProfileName()
    {
        if (string.IsNullOrWhiteSpace(_setName))
            return;

        _profileName = _setName.Trim();
        SetupState.VariableProfileName = _profileName;
        SetupState.NotifyStateChanged();
    }

    /// <summary>
    /// A row matches when any of its nine text fields contains the trimmed filter, ignoring case.
    /// For example, "rpm" matches a row whose variable is "GENERAL ENG RPM:1".
    /// </summary>
    private bool MatchesSearch(DataRefsSql item)
    {
        var filter = _searchString.Trim();

        return
            Contains(item.Section, filter) ||
            Contains(item.Source, filter) ||
            Contains(item.Variable, filter) ||
            Contains(item.vtype, filter) ||
            Contains(item.Type, filter) ||
            Contains(item.BoolOpts, filter) ||
            Contains(item.Unit, filter) ||
            Contains(item.Description, filter) ||
            Contains(item.Value, filter);
    }

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? value, string filter)
    {
        return value?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true;
    }

    private bool IsSectionExpanded(string section)
    {
        return _expandedSections.Contains(section);
    }

    /// <summary>
    /// Adding an existing section or removing a missing one has no effect, because the set ignores
    /// both.
    /// </summary>
    private void SetSectionExpanded(string section, bool expanded)
    {
        if (expanded)
            _expandedSections.Add(section);
        else
            _expandedSections.Remove(section);
    }

    /// <summary>
    /// Builds a short key from the first character of each word, splitting on space, underscore,
    /// colon, slash and hyphen, upper-cased and cut to at most 6 characters. For example, "GENERAL
    /// ENG RPM:1" gives "GER1" and "PLANE_ALTITUDE" gives "PA". Whitespace or empty input gives "".
    /// Live values are looked up by this key, so a key that another selected variable already holds
    /// gets a number: "LIGHT LOGO" beside "LIGHT LANDING" gives "LL2".
    /// </summary>
    private string GenerateAbbreviation(string variable)
    {
        if (string.IsNullOrWhiteSpace(variable))
            return "";

        // Empty pieces are removed during the split, so taking word[0] is always safe. Consecutive
        // separators such as "A__B" still give "AB".
        var parts = variable
            .Split([' ', '_', ':', '/', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]));

        var abbreviation = string.Concat(parts);
        // The cut to six letters happens before any number is added, so a result such as "ABCDEF2"
        // can be seven characters or longer.
        abbreviation = abbreviation.Length <= 6
            ? abbreviation
            : abbreviation.Substring(0, 6);

        var key = abbreviation;
        // The counter goes up until the key is free. If "LL" and "LL2" are both taken, the result
        // is "LL3". The comparison is exact and includes case.
        for (var n = 2; _monitorVariables.Any(x => x.Abrev == key); n++)
            key = abbreviation + n;
        return key;
    }

    /// <summary>
    /// Fills in blank abbreviations and units, and stamps every entry with the current simulator
    /// and profile name. Entries are changed in place, so anything holding these objects sees the
    /// changes.
    /// </summary>
    private void NormalizeMonitorVariables()
    {
        foreach (var variable in _monitorVariables)
        {
            if (string.IsNullOrWhiteSpace(variable.Abrev))
                variable.Abrev = GenerateAbbreviation(variable.Variavel);

            // A blank unit is looked up by case-insensitive variable name in the loaded reference
            // data; it stays blank if no reference row matches or none are loaded.
            if (string.IsNullOrWhiteSpace(variable.Unidade))
                variable.Unidade = DataRefs.FirstOrDefault(x => string.Equals(x.Variable, variable.Variavel, StringComparison.OrdinalIgnoreCase))?.Unit ?? "";

            // Overwriting these fields means a profile loaded and then saved under a new name
            // moves every entry to that new name.
            variable.Simulador = _simulator;
            variable.Name = _profileName;
        }
    }

    /// <summary>
    /// Gives the text for the Value column. Because it is called while rows are built, an entry
    /// with no abbreviation gets one assigned during rendering.
    /// </summary>
    private string GetMonitorValueText(DataRefsSelSql variable)
    {
        if (string.IsNullOrWhiteSpace(variable.Abrev))
            variable.Abrev = GenerateAbbreviation(variable.Variavel);

        // Values are rounded to two decimal places and formatted without culture, so 1234.5678
        // shows as "1234.57" with a dot on every locale. An abbreviation with no value yet shows
        // as an empty cell.
        return _monitorValues.TryGetValue(variable.Abrev, out var value)
            ? Math.Round(value, 2).ToString(CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// The whole dictionary is replaced rather than merged, so a key absent from the latest update
    /// goes blank. While paused the display keeps the values it shows. The update can arrive off
    /// the renderer's context, so the re-render is marshalled through InvokeAsync.
    /// </summary>
    private void OnMonitorVariablesUpdateReceived(object? sender, Dictionary<string, double> values)
    {
        if (_isPaused)
            return;
        _monitorValues = values;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Without this, the flight service's event would keep a reference to this page and keep
    /// calling its handler after the page is gone.
    /// </summary>
    public void Dispose()
    {
        FlightService.MonitorVariablesUpdateReceived -= OnMonitorVariablesUpdateReceived;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the diffing can match nodes between
    /// renders. The helpers below open regions, so their inner numbering restarts at 0 without
    /// clashing with these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, PageStyles);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "variables-page");

        builder.OpenElement(3, "div");
        // The nine toolbar children below are added in the same order as the toolbar grid columns
        // in PageStyles.
        builder.AddAttribute(4, "class", "variables-toolbar");

        // The Load RefData and Connect buttons receive their busy flags, so each is disabled while
        // its own operation runs; the Pause button is never disabled.
        RenderButton(builder, 5, "Load RefData", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRefDataAsync), _isLoading);
        RenderButton(builder, 6, "Connect", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectAsync), _isBusy);
        RenderButton(builder, 7, _isPaused ? "Resume" : "Pause", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));

        builder.OpenComponent<MudTextField<string>>(8);
        builder.AddComponentParameter(9, "Class", "sfm-filter");
        builder.AddComponentParameter(10, "Placeholder", "search");
        builder.AddComponentParameter(11, "Variant", Variant.Outlined);
        builder.AddComponentParameter(12, "Margin", Margin.Dense);
        builder.AddComponentParameter(13, "Immediate", true);
        builder.AddComponentParameter(14, "Value", _searchString);
        // Each keystroke updates the search text at once, because Immediate is set, and the next
        // render refilters the left table.
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(value => _searchString = value)));
        builder.CloseComponent();

        builder.OpenComponent<MudAutocomplete<string>>(16);
        builder.AddComponentParameter(17, "Value", _profileName);
        builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, OnProfileChangedAsync));
        builder.AddComponentParameter(19, "Label", "Profile");
        builder.AddComponentParameter(20, "Variant", Variant.Outlined);
        builder.AddComponentParameter(21, "Margin", Margin.Dense);
        // The cast selects the delegate type that the autocomplete's SearchFunc parameter expects.
        builder.AddComponentParameter(22, "SearchFunc", (Func<string, CancellationToken, Task<IEnumerable<string>>>)SearchProfiles);
        builder.AddComponentParameter(23, "CoerceValue", false);
        builder.AddComponentParameter(24, "Dense", true);
        builder.CloseComponent();

        builder.OpenComponent<MudTextField<string>>(25);
        builder.AddComponentParameter(26, "Variant", Variant.Outlined);
        builder.AddComponentParameter(27, "Margin", Margin.Dense);
        builder.AddComponentParameter(28, "Value", _setName);
        builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(value => _setName = value)));
        builder.CloseComponent();

        // Applies the name typed in the adjacent field; the following text field edits _nEngines,
        // which this page only binds.
        RenderButton(builder, 30, "confirm", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmProfileName));

        builder.OpenComponent<MudTextField<string>>(31);
        builder.AddComponentParameter(32, "Variant", Variant.Outlined);
        builder.AddComponentParameter(33, "Margin", Margin.Dense);
        builder.AddComponentParameter(34, "Value", _nEngines);
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(value => _nEngines = value)));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(36);
        builder.AddComponentParameter(37, "Row", true);
        builder.AddComponentParameter(38, "Spacing", 1);
        // Save and Load share one grid cell, so they sit inside a horizontal stack in the last
        // toolbar column.
        builder.AddComponentParameter(39, "ChildContent", (RenderFragment)(stack =>
        {
            RenderButton(stack, 0, "Save", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfileAsync));
            RenderButton(stack, 1, "Load", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)LoadProfileAsync));
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // The alert appears only after a failed reference-data load and goes away once a later
        // load starts.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenComponent<MudAlert>(40);
            builder.AddComponentParameter(41, "Severity", Severity.Error);
            builder.AddComponentParameter(42, "Dense", true);
            builder.AddComponentParameter(43, "Class", "mb-2");
            builder.AddComponentParameter(44, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _error)));
            builder.CloseComponent();
        }

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "variables-grid");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "variables-panel");

        // The progress bar sits above the table while reference data loads; the table still
        // renders its previous rows meanwhile.
        if (_isLoading)
        {
            builder.OpenComponent<MudProgressLinear>(49);
            builder.AddComponentParameter(50, "Indeterminate", true);
            builder.AddComponentParameter(51, "Color", Color.Primary);
            builder.CloseComponent();
        }

        // The left table is virtualized and shows FilteredItems; clicking a row adds that variable
        // to the selection.
        builder.OpenComponent<MudTable<DataRefsSql>>(52);
        builder.AddComponentParameter(53, "Items", FilteredItems);
        builder.AddComponentParameter(54, "Hover", true);
        builder.AddComponentParameter(55, "Dense", true);
        builder.AddComponentParameter(56, "Elevation", 0);
        builder.AddComponentParameter(57, "Virtualize", true);
        builder.AddComponentParameter(58, "FixedHeader", true);
        builder.AddComponentParameter(59, "Height", "calc(100vh - 330px)");
        builder.AddComponentParameter(60, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<DataRefsSql>>(this, OnDataRefRowClicked));
        builder.AddComponentParameter(61, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, "Source");
            RenderHeaderCell(header, 1, "Section");
            RenderHeaderCell(header, 2, "Variable");
            RenderHeaderCell(header, 3, "Type");
            RenderHeaderCell(header, 4, "Unit");
            RenderHeaderCell(header, 5, "Description");
        }));
        // Each row shows six of the reference fields, while the search also covers fields that are
        // not shown, such as Value and BoolOpts.
        builder.AddComponentParameter(62, "RowTemplate", (RenderFragment<DataRefsSql>)(item => row =>
        {
            RenderCell(row, 0, item.Source);
            RenderCell(row, 1, item.Section);
            RenderCell(row, 2, item.Variable);
            RenderCell(row, 3, item.Type);
            RenderCell(row, 4, item.Unit);
            RenderCell(row, 5, item.Description);
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "variables-panel");

        builder.OpenComponent<MudTable<SelectedVariableRow>>(65);
        // Rebuilt on each render, so live values appear on the next render after an update.
        builder.AddComponentParameter(66, "Items", (IEnumerable<SelectedVariableRow>)SelectedRows);
        builder.AddComponentParameter(67, "Dense", true);
        builder.AddComponentParameter(68, "Hover", true);
        builder.AddComponentParameter(69, "Bordered", true);
        builder.AddComponentParameter(70, "Striped", true);
        builder.AddComponentParameter(71, "Elevation", 0);
        builder.AddComponentParameter(72, "Height", "100%");
        builder.AddComponentParameter(73, "FixedHeader", true);
        builder.AddComponentParameter(74, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<SelectedVariableRow>>(this, OnSelectedRowClicked));
        builder.AddComponentParameter(75, "HeaderContent", (RenderFragment)(header =>
        {
            RenderHeaderCell(header, 0, "Id");
            RenderHeaderCell(header, 1, "Variable");
            RenderHeaderCell(header, 2, "Value");
        }));
        builder.AddComponentParameter(76, "RowTemplate", (RenderFragment<SelectedVariableRow>)(item => row =>
        {
            RenderCell(row, 0, item.NRow, "Id");
            RenderCell(row, 1, item.Var, "Variable");
            RenderCell(row, 2, item.Valor, "Value");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a filled MudButton in its own region so that callers can place it using a single
    /// sequence number. Disabled is passed only when a value is given, otherwise the button keeps
    /// its default state.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, int sequence, string text, EventCallback<MouseEventArgs> onClick, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Filled);
        builder.AddComponentParameter(2, "Class", "purple-button");
        builder.AddComponentParameter(3, "OnClick", onClick);
        if (disabled.HasValue)
            builder.AddComponentParameter(4, "Disabled", disabled.Value);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderHeaderCell(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTh>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one table cell with any value as its content. DataLabel is set only when a label is
    /// given, so reference-table cells go without it.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, object? value, string? dataLabel = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTd>(0);
        if (dataLabel is not null)
            builder.AddComponentParameter(1, "DataLabel", dataLabel);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Pairs a section name with its reference rows; nothing shown in this page builds one.
    /// </summary>
    private sealed record SectionGroup(string Section, List<DataRefsSql> Items);

    /// <summary>
    /// A display-only row for the selection table: position, variable name and the formatted value.
    /// </summary>
    private sealed record SelectedVariableRow(int NRow, string Var, string Valor);

    /// <summary>
    /// This wrapper and the two below match response bodies whose list sits in a Data property;
    /// each list defaults to empty, so a body without that property gives an empty list.
    /// </summary>
    private sealed class DataRefsResponse
    {
        public List<DataRefsSql> Data { get; set; } = new();
    }

    private sealed class DataRefsSelResponse
    {
        public List<DataRefsSelSql> Data { get; set; } = new();
    }

    private sealed class ProfileNamesResponse
    {
        public List<string> Data { get; set; } = new();
    }
}
