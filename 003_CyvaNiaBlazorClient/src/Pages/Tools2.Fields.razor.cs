/*
 * Holds the state of the Tools2 component: lists shown on the page, filter strings, selections,
 * value dictionaries keyed by event id or by name, and the candidate and plan structures the page
 * builds. Nested response classes each carry a Data list, and item types describe phases, scripts
 * and variable maps. Static tables are shared by all instances and hold the matching rules: a
 * regex for rotor-brake lines, stop words, synonym abbreviations, generic tokens, unit dimensions
 * and split rules.
 */
using Microsoft.AspNetCore.Components;
using CyvaNia.Shared;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Tools2 : ComponentBase, IDisposable
    {
        private List<DataRefsSql> _dataRefs = new();
        private string _filterVars = "";

        private List<string> _profileNames = new();
        private List<DataRefsSelSql> _rows = new();
        private string _profileNameLocal = "";
        private List<string> _aircraftNames = new();

        // Value panel (selected data ref)
        private string _valueText = "";
        private string _valueLabel = "Value (click a row)";
        private string _watchName = "";

        private string _phaseModel = "";
        private List<PhaseProfileItem> _phaseRows = new();
        private string _filterPhases = "";
        /// <summary>
        /// Compares names ignoring case, so a phase stored as "Takeoff" is also found as "TAKEOFF".
        /// Because the field is readonly, the set object stays the same while its entries change.
        /// </summary>
        private readonly HashSet<string> _expandedPhases = new(StringComparer.OrdinalIgnoreCase);

        // Candidate queue
        private readonly HashSet<DataRefsSelSql> _saved = new();
        private string _propagationStatus = "";
        private List<InputEventDto> _allEvents = new();
        private string _filterEvents = "";
        private string _eventsStatus = "";
        /// <summary>
        /// Readonly, so this dictionary object is fixed and only its contents change. _baseline
        /// below is not readonly and can be replaced by a whole new dictionary.
        /// </summary>
        private readonly Dictionary<ulong, InputEventValueDto> _eventValues = new();
        private Dictionary<ulong, InputEventValueDto> _baseline = new();
        private string _valuesStatus = "";
        private List<FenixScriptItem> _fenixRows = new();
        private string _filterFenix = "";
        private string _watchNarrow = "";
        private string _importAircraft = "";
        /// <summary>
        /// Keyed by the row object itself. Each value records the source, score, concept, detail
        /// and CSV variable and unit noted for that candidate row.
        /// </summary>
        private readonly Dictionary<DataRefsSelSql, CandidateInfo> _candidates = new();
        /// <summary>
        /// Keys compare ignoring case, so "abc" and "ABC" reach the same list of VarMapItem.
        /// </summary>
        private Dictionary<string, List<VarMapItem>> _maps = new(StringComparer.OrdinalIgnoreCase);
        private string _manualName = "";
        /// <summary>
        /// New manual entries start with the unit "Number".
        /// </summary>
        private string _manualUnit = "Number";

        /// <summary>
        /// Static, so every Tools2 instance shares this one set, and its entries stay after a
        /// component is disposed. Keys compare ignoring case.
        /// </summary>
        private static readonly HashSet<string> _autoMapTried = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Matches optional leading whitespace, a number of at least three digits captured in group
        /// 1, then the literal "(&gt;K:ROTOR_BRAKE)", ignoring case. For example, " 12345
        /// (&gt;K:ROTOR_BRAKE)" captures "12345", while "12 (&gt;K:ROTOR_BRAKE)" fails because it
        /// has only two digits.
        /// </summary>
        private static readonly Regex RotorBrakeEvent = new(@"^\s*(\d{3,})\s*\(>K:ROTOR_BRAKE\)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Compared ignoring case. Holds common switch words and several one- or two-letter tokens.
        /// </summary>
        private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
        {
            "ON", "OFF", "THE", "OF", "PCT", "ACTIVE", "POSITION", "SWITCH", "TOGGLE", "INC", "DEC", "SET", "MASTER",
            "L", "S", "I", "A", "E", "B", "OH"
        };

        /// <summary>
        /// Lookups ignore case, so "battery" and "Batt" both give "BAT". Some entries, such as
        /// FUEL, GEAR, STROBE and TAXI, map a word to itself.
        /// </summary>
        private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
        {
            ["BATTERY"] = "BAT",
            ["BATT"] = "BAT",
            ["GENERATOR"] = "GEN",
            ["EXTERNAL"] = "EXT",
            ["POWER"] = "PWR",
            ["PRESSURIZATION"] = "PRESS",
            ["PRESSURE"] = "PRESS",
            ["AUTOPILOT"] = "AP",
            ["DIRECTOR"] = "FD",
            ["PARKING"] = "PARK",
            ["BRAKE"] = "BRK",
            ["ELECTRICAL"] = "ELEC",
            ["LIGHT"] = "LT",
            ["LIGHTS"] = "LT",
            ["ALTITUDE"] = "ALT",
            ["HEADING"] = "HDG",
            ["AIRSPEED"] = "SPD",
            ["SPEED"] = "SPD",
            ["VERTICAL"] = "VS",
            ["ENGINE"] = "ENG",
            ["TEMPERATURE"] = "TEMP",
            ["NAVIGATION"] = "NAV",
            ["AUTOBRAKE"] = "AUTOBRK",
            ["FUEL"] = "FUEL",
            ["APPROACH"] = "APPR",
            ["LANDING"] = "LDG",
            ["GEAR"] = "GEAR",
            ["SPOILER"] = "SPLR",
            ["SPOILERS"] = "SPLR",
            ["THROTTLE"] = "THR",
            ["THRUST"] = "THR",
            ["HYDRAULIC"] = "HYD",
            ["TRANSPONDER"] = "XPDR",
            ["STROBE"] = "STROBE",
            ["BEACON"] = "BCN",
            ["TAXI"] = "TAXI",
            ["WARNING"] = "WARN",
            ["VOLTAGE"] = "VOLT"
        };

        /// <summary>
        /// Case-insensitive set. Several entries, such as ENG, PRESS, TEMP, NAV, LT and PWR, are
        /// also abbreviations produced by Synonyms above.
        /// </summary>
        private static readonly HashSet<string> GenericTokens = new(StringComparer.OrdinalIgnoreCase)
        {
            "ENG", "APU", "PRESS", "TEMP", "TOTAL", "TURB", "GENERAL", "QUANTITY", "LEFT", "RIGHT", "NAV", "LT", "PWR", "VAR", "LOCK"
        };

        /// <summary>
        /// Built once by BuildUnitDimensions when the type is initialized, then shared by all
        /// instances.
        /// </summary>
        private static readonly Dictionary<string, string> UnitDimensions = BuildUnitDimensions();

        /// <summary>
        /// Each rule names an aircraft, a variable name and index numbers. The only rule pairs
        /// "A320" and "ELECTRICAL MASTER BATTERY" with indexes 1 and 2.
        /// </summary>
        private static readonly (string Aircraft, string Variavel, int[] Indexes)[] SplitRules =
        {
            ("A320", "ELECTRICAL MASTER BATTERY", new[] { 1, 2 })
        };

        private sealed class TitleMatch
        {
            public string FolderChk { get; set; } = "";
            public string MobiFlightName { get; set; } = "";
        }

        private sealed class ProfileNamesResponse
        {
            /// <summary>
            /// Starts as an empty list, so it stays empty rather than null when the JSON has no
            /// Data property.
            /// </summary>
            public List<string> Data { get; set; } = new();
        }

        private sealed class DataRefsSelResponse
        {
            /// <summary>
            /// Unlike the other response types, Data has no initializer, so it is null unless the
            /// JSON supplies it.
            /// </summary>
            public List<DataRefsSelSql> Data { get; set; }
        }

        public sealed class PhaseProfileItem
        {
            public int Valido { get; set; }
            public string Simulador { get; set; } = "";
            public string Name { get; set; } = "";
            public string Abrev { get; set; } = "";
            public string Variavel { get; set; } = "";
            public string Unidade { get; set; } = "";
        }

        private sealed class PhaseProfilesResponse
        {
            public List<PhaseProfileItem> Data { get; set; } = new();
            /// <summary>
            /// Defaults to an empty string when the JSON gives no aircraft.
            /// </summary>
            public string Aircraft { get; set; } = "";
        }

        /// <summary>
        /// Record equality compares Phase by value but Items by list reference, so two groups
        /// holding equal items in different lists are not equal.
        /// </summary>
        private sealed record PhaseGroup(string Phase, List<PhaseProfileItem> Items);

        private bool _useStandardWhenUnmapped = true;
        /// <summary>
        /// One entry per phase, with its rows and counts of mapped, unmapped and trimmed variables,
        /// filled by Propagate.
        /// </summary>
        private List<(string Phase, List<DataRefsSelSql> Rows, int Mapped, int Unselected, int Trimmed)> _plan = new();
        private string _planAircraft = "";
        private string _planSummary = "";

        /// <summary>
        /// Keys compare ignoring case, so the same name in a different case overwrites the earlier
        /// reading.
        /// </summary>
        private Dictionary<string, double> _refSnap = new(StringComparer.OrdinalIgnoreCase);
        private List<WatchChange> _changes = new();
        /// <summary>
        /// Starts true, like _useStandardWhenUnmapped.
        /// </summary>
        private bool _watchStandard = true;
        private string _watchStatus = "";
        private string _extraWatch = "";
        private List<string> _mobiLVars = new();

        public sealed class FenixScriptItem
        {
            public string Group { get; set; } = "";
            public string Label { get; set; } = "";
            public string Script { get; set; } = "";
            /// <summary>
            /// Starts as an empty list, so an item built without LVars can be enumerated without a
            /// null check.
            /// </summary>
            public List<string> LVars { get; set; } = new();
        }

        private sealed class FenixResponse
        {
            public List<FenixScriptItem> Data { get; set; } = new();
        }

        // Candidate details
        private sealed record CandidateInfo(string Source, double Score, string Concept, string Detail, string CsvVariable, string CsvUnit);

        public sealed class VarMapItem
        {
            public string Aircraft { get; set; } = "";
            public string CsvVariable { get; set; } = "";
            public string Abrev { get; set; } = "";
            public string Variavel { get; set; } = "";
            public string Unidade { get; set; } = "";
            public string Source { get; set; } = "";
        }

        private sealed class VarMapResponse
        {
            public List<VarMapItem> Data { get; set; } = new();
        }

        // One changed data ref captured between a baseline snapshot and its comparison
        public sealed record WatchChange(string Variavel, string Unit, double Before, double After, string Kind);
    }
}
