/*
 * Holds the state of the Checklists Blazor page: injected services, pre-filled inputs for a
 * checklist row, the controls list with its bulk-zone choices and undo record, and private classes
 * that give shape to JSON replies. There are no methods here, only fields and data classes, and
 * most start as empty strings or empty lists rather than null. The one static field, a
 * case-insensitive set, is shared by every instance of the page, while all other state belongs to
 * a single instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.Extensions.Configuration;
using System.Net.Mime;
using System.Linq;



namespace CyvaNiaBlazorClient.Pages
{
    public partial class Checklists : ComponentBase, IDisposable
    {
        private string _approachChoice = "auto";
        private string _filterGrid = string.Empty;

        /// <summary>
        /// Blazor fills the [Inject] properties after construction, so none of the injected
        /// services can be used inside this constructor.
        /// </summary>
        public Checklists() { }

        /// <summary>
        /// The `default!` only silences the nullable warning; the real value comes from dependency
        /// injection before the page's lifecycle methods run.
        /// </summary>
        [Inject] private FlightPlanState FlightPlanState { get; set; } = default!;


        // Field

        private string panelImageDescription = string.Empty;
        // Controls
        private string _selectedNameCKey = "";

        private string nameOp = "";

     
        [Inject] private IFeatureGate FeatureGate { get; set; } = default!;
        /// <summary>
        /// Being static, this set outlives any single page instance and is shared across all of
        /// them. OrdinalIgnoreCase makes "Rule" and "RULE" count as the same entry, so adding the
        /// second one returns false.
        /// </summary>
        private static readonly HashSet<string> _rulesSentThisRun = new(StringComparer.OrdinalIgnoreCase);



        // Sequences
        private string _selectedSequenceKey = "";

   


      
        // --- Inputs for row ---
        private string sequence = "19";
        /// <summary>
        /// The row inputs start with sample text so the form is never blank. Sequence and indexer
        /// are kept as strings too, so nothing here checks that they hold numbers.
        /// </summary>
        private string indexer = "1";
        private string namec = "speed brake";
        private string action = "press";
        private string on = "ON";
        private string keyword = "APU";
        private string description = "PRE-FLIGHT";
        private string comments = "PRE-FLIGHT";
        private string path = "";
        private string kydQRH = "kydQRH";
        private string extraField1 = "";
        private string extraField2 = "";

        [Inject] private ChecklistState ChecklistState { get; set; } = default!;
        [Inject] private HttpClient Http { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IConfiguration Configuration { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;

       
        // PDF highlighting
        private string pdfDataUrl = string.Empty;
        // Which failure is chosen in the grouped dropdown
        private string selectedFailure = "";



        // Panel images available for the active aircraft.
        private List<string> _allPanelsForAircraft = new();

        // Checklist Rule items
        private List<ChecklistSectionDto> _sections = new();

        /// <summary>
        /// Holds the three named zones; BulkZones below adds "other" and the empty "All" key.
        /// </summary>
        private static readonly string[] KnownPanelZones = { "overhead", "pedestal", "mcp" };
        private string _ruleGenResult = "";
        private string _ruleGenAircraft = "";

     

        // ====================================================================
        // Manual entry
        // ====================================================================
        private string _insertName = "";
        private string _insertAction = "";
        /// <summary>
        /// A manual entry is marked as a must by default unless the user clears it.
        /// </summary>
        private bool _insertMust = true;




        private string panelOverlayDataUrl = string.Empty;
      
        // The panel image currently on screen (for highlighting from the grid).
        private string _currentPanelPath = string.Empty;


        // ====================================================================
        // Controls
        // ====================================================================

        private sealed class ControlItem
        {
            public string NameC { get; set; } = "";
            public string NameOp { get; set; } = "";
            public string FileName { get; set; } = "";
            public string HighlightBox { get; set; } = "";
            public string Kind { get; set; } = "";
            public string Zone { get; set; } = "";
            /// <summary>
            /// Is 0 until a count is assigned.
            /// </summary>
            public int Rows { get; set; }
        }

        // Undo for "Apply to ALL": holds the previous values.
        private sealed class BulkUndo
        {
            /// <summary>
            /// Has no initializer, so it starts as null, unlike the empty-string fields below it.
            /// </summary>
            public string ImagePath;
            /// <summary>
            /// Starts false, recording that no rows have been saved yet.
            /// </summary>
            public bool RowsSaved;
            public string NameC = "";
            public string PrevNameOp = "";
            public string PrevFileName = "";
            public string PrevBox = "";
        }


        private List<ControlItem> _controls = new();
        private string _bulkZone = "";      // "" = All
        private string _controlsAircraft = "";

        /// <summary>
        /// Keys match KnownPanelZones plus "other" and "", and the "mcp" key is shown as
        /// "Glareshield". The empty key comes last and stands for every zone.
        /// </summary>
        private static readonly (string Key, string Label)[] BulkZones =
        {
            ("overhead", "Overhead"),
            ("pedestal", "Pedestal"),
            ("mcp", "Glareshield"),
            ("other", "Others"),
            ("", "All")
        };

        // ====================================================================
        // Grouped rule generation
        // ====================================================================
        private sealed class GeneratedPhaseRulesDto
        {
            /// <summary>
            /// With System.Text.Json, a property missing from the JSON is left unset, so these
            /// initializers give an empty list instead of null.
            /// </summary>
            public List<FlightRule> Rules { get; set; } = new();
            public List<string> Warnings { get; set; } = new();
            public List<string> Phases { get; set; } = new();
            public int Attempts { get; set; }
        }

        // Error payload returned by rule generation.
        private sealed class RuleGenErrorDto
        {
            /// <summary>
            /// Both are nullable, because a reply may carry a single message, a list of messages,
            /// or neither.
            /// </summary>
            public string? Error { get; set; }
            public List<string>? Errors { get; set; }
        }

        // Bulk text input
        private string _bulkText = "";

        private string _pendingBox = "";


        /// <summary>
        /// The string properties default to empty, so a field missing from the JSON reads as ""
        /// rather than null. The same holds for the reply classes that follow.
        /// </summary>
        private sealed class OverlayTextResponse
        {
            public string ImageDataUrl { get; set; } = string.Empty;
            public string HighlightBox { get; set; } = string.Empty;
        }

        private sealed class PanelImageResponse
        {
            public string ImageDataUrl { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
        }

        private sealed class PanelSearchResponse
        {
            /// <summary>
            /// If the JSON has no "found" value, this stays false, so a partial reply counts as not
            /// found.
            /// </summary>
            public bool Found { get; set; }
            public string Panel { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public string ImageDataUrl { get; set; } = string.Empty;
            public string HighlightBox { get; set; } = string.Empty;
        }

        private sealed class PropagateResponse
        {
            public bool Success { get; set; }
            /// <summary>
            /// Stays 0 when the reply leaves it out, even if Success is true.
            /// </summary>
            public int RowsUpdated { get; set; }
        }

        private sealed class HighlightedPanelImageResponse
        {
            public string ImageDataUrl { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
        }

        private sealed class HighlightPdfResponse
        {
            /// <summary>
            /// When this is false, Message is the field that carries text, and PdfDataUrl may stay
            /// empty.
            /// </summary>
            public bool Found { get; set; }
            public string PdfDataUrl { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
            public string FilePath { get; set; } = string.Empty;
        }

        private sealed class FailureSearchResult
        {
            /// <summary>
            /// Failure and Page are both plain strings, so the page value is never parsed as a
            /// number here.
            /// </summary>
            public string Failure { get; set; } = string.Empty;
            public string Page { get; set; } = string.Empty;
        }
    }
}
