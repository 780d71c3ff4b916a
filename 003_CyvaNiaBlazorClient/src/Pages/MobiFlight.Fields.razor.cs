/*
 * Holds the state of a Blazor component page. It has four injected services, event, hash and
 * script lists with their filter strings, form inputs that start with default values, and status
 * text. Three nested types describe script and last-response data.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using CyvaNiaBlazorClient.Services;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class MobiFlight : ComponentBase, IDisposable
    {
        /// <summary>
        /// The default! initialiser only silences nullable warnings: Blazor sets [Inject]
        /// properties before the component's lifecycle methods run.
        /// </summary>
        [Inject] private SignalRFlightService FlightService { get; set; } = default!;
        [Inject] private IFeatureGate FeatureGate { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private HttpClient Http { get; set; } = default!;

        /// <summary>
        /// Each list starts as an empty instance, so it can be enumerated or counted before any
        /// data is loaded.
        /// </summary>
        private List<InputEventDto> _allEvents = new();
        private List<PritaZaDto> _savedHashes = new();
        private List<PritaZaDto> _allSavedHashes = new();
        private string _filterText = "";

        private List<ScriptItem> _scripts = new List<ScriptItem>();
        private string _filterScripts = "";
        private bool _showScripts = true;
        private string _scriptsAircraft = "";
        private string _savedAircraftFilter = "";

        private string _statusText = "";
        private string _headingDisplay = "";

        /// <summary>
        /// The trigger value is held as text and not as a number.
        /// </summary>
        private string _triggerValue = "1";

        private string _selectedEventName = "(none)";

        private string _comment = "";
        private string _aircraft = "";
        private string _checkList = "";

        private string _simulator = "MSFS";
        private string _function = "";

        private string _rpnCommand = "(L:I_FCU_AP1, Number)";
        private string _rpnTemplateValue = "70";

        private string _mobiFlightOutputVariable = "";
        private string _mobiFlightResponseText = "";

        /// <summary>
        /// Unlike the text fields beside it, this event value is an int, so it holds only whole
        /// numbers.
        /// </summary>
        private string _simConnectEventName = "HEADING_SLOT_INDEX_SET";
        private int _simConnectEventValue = 1;
        private string _simConnectEventStatus = "";

        private string _hashSource = "main";
        private string _watchLVar = "";

        private string _rpnLabel = "";
        private string _rpnLabelFor = "";

        /// <summary>
        /// The list of script lines is initialised to an empty list, so code can enumerate it
        /// without a null check.
        /// </summary>
        public sealed class ScriptItem
        {
            public string Group { get; set; } = "";
            public string Label { get; set; } = "";
            public string Script { get; set; } = "";
            public List<string> LVars { get; set; } = new();
        }

        /// <summary>
        /// Data defaults to an empty list, so a wrapper with no list set yields zero scripts rather
        /// than null.
        /// </summary>
        private sealed class ScriptsResponse
        {
            public List<ScriptItem> Data { get; set; } = new();
        }

        /// <summary>
        /// Fields that are never set keep their defaults: DateTime.MinValue for both timestamps,
        /// false for Parsed and 0 for the numbers.
        /// </summary>
        private sealed class MobiFlightLastResponseDto
        {
            public string Raw { get; set; } = "";
            public string Variable { get; set; } = "L:I_FCU_AP1, Number";
            public string LastCommand { get; set; } = "";
            public string LastSimConnectException { get; set; } = "";
            public double Value { get; set; }
            public DateTime UpdatedUtc { get; set; }
            public bool Parsed { get; set; }
            public int AutopilotMasterMobiFlight { get; set; }
            public DateTime LastSimConnectExceptionAtUtc { get; set; }
        }
    }
}
