/*
 * Drives a Blazor page for viewing and editing an aircraft's checklist rows through the server's
 * HTTP API. The aircraft list, panels, failures and grouped rows are read and written through
 * ChecklistState rather than held in the component, so a revisit that finds aircraft already there
 * skips the full reload. A row click copies its fields into the edit fields and remembers its
 * original keys, which UpdateTable then uses to locate the row. Find in panel asks the AI for a
 * description and zone hint, then asks the server to locate the control and return an overlay
 * image; a hit arms Propagate. Every successful change ends in LoadChecklists, which also
 * refreshes sections and the phase-rule state.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Checklists : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set once OnInitializedAsync finishes; row clicks arriving earlier are ignored.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Capitalised flag that makes LoadChecklists request priority rows only; distinct from the
        /// lower-case prioritary below, which holds the clicked row's flag and is sent by
        /// UpdateTable.
        /// </summary>
        private bool Prioritary;
        private bool isPanelImageLoading;
        private bool rightDrawerOpen;
        /// <summary>
        /// Tag and highlight box of the last successful Find in panel; Propagate sends these to the
        /// server.
        /// </summary>
        private string? _lastFoundSearchTag;
        private string? _lastFoundHighlightBox;
        /// <summary>
        /// Raised only by a successful find and cleared by a miss; Propagate refuses to run while
        /// it is false.
        /// </summary>
        private bool _canPropagate;
        private bool _isPropagating;
        private const string FindControlAdvice = "Find Control works best with Azure Computer Vision (Azure key needed). Some AI models don't recognise cockpit panels reliably — as vision models improve, it's worth trying newer ones from time to time.";
        /// <summary>
        /// Pending auto-close of the right drawer; cancelling it keeps the drawer open while a new
        /// search runs.
        /// </summary>
        private CancellationTokenSource? _rightDrawerCloseCts;
        private bool prioritary;
        private string? url;
        private bool showPdfViewer;
        private ElementReference pdfViewerDiv;
        private string? _mergeFrom;
        private string? _mergeInto;
        private bool _merging;
        private bool _ruleGenBusy;
        private bool? _hasPhaseRules;
        private bool _insertVisible;
        private bool _inserting;
        private ChecklistItem? _insertNextTo;
        private bool _insertBefore;
        private bool _editMode;
        private bool showPanelOverlay;
        private DotNetObjectReference<Checklists>? _panelDotNetRef;
        /// <summary>
        /// Raised each time a new overlay image is set, both after a find and after a highlighted
        /// row click.
        /// </summary>
        private bool _panelOverlayNeedsInit;
        private string? _bulkLabel;
        private bool _bulkBusy;
        private string? _pendingNameC;
        private BulkUndo? _bulkUndo;

        /// <summary>
        /// Changing the approach-type filter re-queries the aircraft's
        /// checklist range for that approach.
        /// </summary>
        private async Task OnApproachChoiceChanged(string choice)
        {
            // Stored before reloading because LoadChecklists reads _approachChoice to build the
            // approachType query.
            _approachChoice = choice;
            await LoadChecklists();
        }

        /// <summary>
        /// One-way filter over the item keywords: matching groups (and the
        /// items inside them) survive in the grids. Never touches the data.
        /// </summary>
        private IEnumerable<KeyValuePair<string, List<ChecklistItem>>> FilteredChecklistGroups
        {
            get
            {
                // A null, empty or blank filter returns the groups unchanged.
                var search = _filterGrid?.Trim();
                if (string.IsNullOrEmpty(search))
                    return checklistGroups;
                // Builds new lists, so the stored groups stay intact; a group keeps only matching
                // items and is dropped when none match. With filter "fuel" and a group of three
                // items where one has "Fuel pump" in its keywords, that group is shown with one
                // item.
                return checklistGroups
                    .Select(group => new KeyValuePair<string, List<ChecklistItem>>(
                        group.Key,
                        group.Value.Where(item => ItemMatches(item, search)).ToList()))
                    .Where(group => group.Value.Count > 0);
            }
        }

        /// <summary>
        /// Null keywords count as empty, so such items never match a non-empty filter.
        /// </summary>
        private static bool ItemMatches(ChecklistItem item, string search) =>
            (item.Keywords ?? "").Contains(search, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// These properties forward to ChecklistState, so values survive as long as that state
        /// object does.
        /// </summary>
        private List<string> aircrafts
        {
            get => ChecklistState.Aircrafts;
            set => ChecklistState.Aircrafts = value;
        }

        private List<string> panels
        {
            get => ChecklistState.Panels;
            set => ChecklistState.Panels = value;
        }

        private string? selectedAircraft
        {
            get => ChecklistState.SelectedAircraft;
            set => ChecklistState.SelectedAircraft = value;
        }

        private string? selectedPanel
        {
            get => ChecklistState.SelectedPanel;
            set => ChecklistState.SelectedPanel = value;
        }

        // AI "Find in panel" — vision AI finds the control, container builds panel overlay

        private async Task OnFindInPanel()
        {
            // Without the feature, the community edition returns silently and other editions get a
            // hint to mark the control by hand.
            if (!FeatureGate.IsEnabled(Feature.FindControl))
            {
                if (!Edition.IsCommunity)
                    Snackbar.Add("Find Control (AI panel search) is in the Training Edition — use Show Panel and double-click to mark the control.", Severity.Info);
                return;
            }
            var tag = nameOp?.Trim();
            if (string.IsNullOrWhiteSpace(tag))
            {
                Snackbar.Add("Type a search name first (in the search name / NameOp field)", Severity.Warning);
                return;
            }

            // Spinner on, any scheduled drawer close cancelled, drawer opened and rendered at
            // once, before the slow AI calls.
            isPanelImageLoading = true;
            _rightDrawerCloseCts?.Cancel();
            rightDrawerOpen = true;
            StateHasChanged();

            string? zoneHint = null;
            try
            {
                // Checked before the AI call, so the AI description replaces the comments only
                // when they were under 20 characters.
                var commentsWereShort = comments.Length < 20;

                // Step 1: ask vision AI for a description (for comments + zone hint)
                var aircraftLabel = string.IsNullOrWhiteSpace(selectedAircraft) ? "aircraft" : selectedAircraft;
                // For airliners the prompt asks for a standard zone name, which gives
                // DetectPanelZone text it can match.
                var airlinerZoneHint = MyGlobalsConn.tipoaircraft == "Airliner"
                    ? " Answer using one of the standard airliner panel zones: Overhead panel, Pedestal, or MCP (Mode Control Panel)."
                    : "";
                var requestImage = new ImageGenerationRequest
                {
                    Prompt = $"not exceeding 200 characters, tell me in which panel of the {aircraftLabel} is located the {tag} and name some adjacent controls.{airlinerZoneHint}"
                };
                var resImage = await Http.PostAsJsonAsync("api/chat/generate-image", requestImage);
                // A failing status throws into the catch below; zoneHint then stays null and step
                // 2 still runs.
                resImage.EnsureSuccessStatusCode();
                var descriptionResponse = await resImage.Content.ReadFromJsonAsync<ImageGenerationResponse>();
                panelImageDescription = descriptionResponse?.Description ?? string.Empty;
                if (commentsWereShort)
                    comments = panelImageDescription;

                zoneHint = DetectPanelZone(panelImageDescription);

                // Optional UI: filter panel dropdown by zone from AI description
                if (zoneHint != null)
                {
                    // Only the dropdown list is narrowed; _allPanelsForAircraft keeps the full
                    // set. If no panel name contains the zone, the dropdown is left as it was.
                    var zonePanels = _allPanelsForAircraft
                        .Where(p => p.Contains(zoneHint, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (zonePanels.Count > 0)
                        panels = zonePanels;
                }
            }
            catch (Exception ex)
            {
                // A failed description is only a warning, because the panel search below does not
                // depend on it.
                Snackbar.Add("AI description failed: " + ex.Message, Severity.Warning);
            }

            // Step 2: server searches the panels and returns the overlay image
            try
            {
                // True when a specific panel other than "ALL" is chosen: the search is then
                // limited to that panel, otherwise panel is sent as null to search them all.
                var commentsWereShortForSearch = !string.IsNullOrWhiteSpace(selectedPanel) &&
                                                !string.Equals(selectedPanel, "ALL", StringComparison.OrdinalIgnoreCase);

                var searchBody = new
                {
                    aircraft = selectedAircraft,
                    tag = tag,
                    panel = commentsWereShortForSearch ? selectedPanel : null,
                    zoneHint = zoneHint
                };

                var postResult = await Http.PostAsJsonAsync("api/checklists/panel-search", searchBody);
                // The status code is not checked; a body that cannot be read as
                // PanelSearchResponse throws into the catch.
                var result = await postResult.Content.ReadFromJsonAsync<PanelSearchResponse>();

                if (result?.Found == true)
                {
                    // On a hit the found panel becomes the selection and the overlay is shown;
                    // path becomes "<panel>.png", which a later UpdateTable saves as the row's
                    // file name.
                    selectedPanel = result.Panel;
                    _currentPanelPath = result.Path;
                    panelOverlayDataUrl = result.ImageDataUrl;
                    showPanelOverlay = true;
                    _panelOverlayNeedsInit = true;
                    path = result.Panel + ".png";

                    _lastFoundSearchTag = tag;
                    _lastFoundHighlightBox = result.HighlightBox;
                    _canPropagate = true;

                    Snackbar.Add($"Found \"{tag}\" on panel \"{result.Panel}\"", Severity.Success);
                    return;
                }

                // A miss disarms Propagate so a stale tag cannot be copied to other rows.
                _canPropagate = false;
                var where = commentsWereShortForSearch ? $"in panel \"{selectedPanel}\"" : "in any panel";
                Snackbar.Add($"Not found {where} — open Show Panel and double-click to mark it manually. {FindControlAdvice}", Severity.Info);
                return;
            }
            catch (Exception ex)
            {
                Snackbar.Add("Panel search failed: " + ex.Message, Severity.Warning);
                return;
            }
            finally
            {
                // Runs after the returns above as well, so the spinner always clears and the
                // drawer close is always scheduled.
                isPanelImageLoading = false;
                StateHasChanged();
                CloseRightDrawerLater();
            }
        }

        /// <summary>
        /// Each call cancels the previous pending close and starts a new 2-second timer, so
        /// repeated searches keep the drawer open until 2 seconds after the last one. The close
        /// goes through InvokeAsync to run on the component's dispatcher; cancellation ends in a
        /// TaskCanceledException that is swallowed.
        /// </summary>
        private void CloseRightDrawerLater()
        {
            _rightDrawerCloseCts?.Cancel();
            var cts = _rightDrawerCloseCts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000, cts.Token);
                    await InvokeAsync(() =>
                    {
                        rightDrawerOpen = false;
                        StateHasChanged();
                    });
                }
                catch (TaskCanceledException)
                {
                }
            });
        }

        // Copies the location of the last found control to every row whose
        // NameOp carries the same search name.
        private async Task Propagate()
        {
            // Requires a successful find and a selected panel; the panel sent is the current
            // selection, which a find has set to the found panel.
            if (!_canPropagate || string.IsNullOrWhiteSpace(_lastFoundSearchTag) || string.IsNullOrWhiteSpace(selectedPanel))
            {
                Snackbar.Add("Find a control successfully first", Severity.Warning);
                return;
            }

            try
            {
                _isPropagating = true;
                StateHasChanged();

                var propagateBody = new
                {
                    aircraft = selectedAircraft,
                    tag = _lastFoundSearchTag,
                    panel = selectedPanel,
                    highlightBox = _lastFoundHighlightBox ?? ""
                };

                // The server reports how many rows it changed; the grids are reloaded so the new
                // locations appear.
                var postResult = await Http.PostAsJsonAsync("api/checklists/propagate", propagateBody);
                var result = await postResult.Content.ReadFromJsonAsync<PropagateResponse>();

                if (result?.Success == true)
                {
                    Snackbar.Add($"Propagated to {result.RowsUpdated} row(s) with \"{_lastFoundSearchTag}\" in NameOp", Severity.Success);
                    await LoadChecklists();
                    return;
                }

                Snackbar.Add("Propagate failed", Severity.Error);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Propagate error: " + ex.Message, Severity.Error);
            }
            finally
            {
                _isPropagating = false;
                StateHasChanged();
            }
        }

        private async Task UpdateTable()
        {
            // All three fields are needed because aircraft, name and sequence identify the row on
            // the server.
            if (string.IsNullOrWhiteSpace(selectedAircraft) || string.IsNullOrWhiteSpace(namec) || string.IsNullOrWhiteSpace(sequence))
            {
                Snackbar.Add("Aircraft, Name, and Sequence are required", Severity.Warning);
                return;
            }

            try
            {
                // The row is located by the keys it had when it was clicked.
                var updateBody = new
                {
                    aircraft = selectedAircraft,
                    nameC = string.IsNullOrWhiteSpace(_selectedNameCKey) ? namec : _selectedNameCKey,
                    sequence = string.IsNullOrWhiteSpace(_selectedSequenceKey) ? sequence : _selectedSequenceKey,
                    keywords = keyword,
                    comments = comments,
                    nameOp = nameOp,
                    fileName = path,
                    prioritary = prioritary
                };

                var response = await Http.PostAsJsonAsync("api/checklists/update", updateBody);
                // On failure the server's response body is shown as the error text.
                if (response.IsSuccessStatusCode)
                {
                    Snackbar.Add("Checklist updated successfully", Severity.Success);
                    await LoadChecklists();
                    return;
                }

                var error = await response.Content.ReadAsStringAsync();
                Snackbar.Add("Update failed: " + error, Severity.Error);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Error updating checklist: " + ex.Message, Severity.Error);
            }
        }

        /// <summary>
        /// Maps several aircraft identifiers onto one shared folder name, e.g. "FENIXA320NX"
        /// becomes "A320"; any other value passes through unchanged.
        /// </summary>
        private static string NormalizeAircraftFolder(string value)
        {
            switch (value)
            {
                case "A320INBUILDS":
                case "FBWA320NX":
                case "FENIXA320NX":
                    return "A320";
                case "PMDG737800":
                    return "B737800";
                default:
                    return value;
            }
        }

        private async Task OnAircraftChanged(string value)
        {
            // Order matters: panels, failures and checklists are all fetched for the aircraft
            // stored here.
            selectedAircraft = NormalizeAircraftFolder(value);
            await LoadPanelsForAircraft(selectedAircraft);
            await LoadFailures();
            await LoadChecklists();
        }

        private void OnHide()
        {
        }

        private Task OnQRH() => HighlightPdfDocument("QRH");

        private List<string>? failures
        {
            get => ChecklistState.Failures;
            set => ChecklistState.Failures = value;
        }
        private Dictionary<string, List<ChecklistItem>>? checklistGroups
        {
            get => ChecklistState.ChecklistGroups;
            set => ChecklistState.ChecklistGroups = value;
        }

        protected override async Task OnInitializedAsync()
        {
            // State from an earlier visit is reused. Only the panels of the selected aircraft are
            // fetched again, which also refills _allPanelsForAircraft.
            if (ChecklistState.Aircrafts.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(selectedAircraft))
                    await LoadPanelsForAircraft(selectedAircraft!);
                _initialized = true;
                return;
            }

            await LoadAircrafts();
            _initialized = true;
        }
        private async Task OnDataRefRowClicked(TableRowClickEventArgs<ChecklistItem> args)
        {
            // The highlight values are collected inside the try and used after it, so a failure
            // while copying fields still lets an already found highlight load.
            string? highlightPanel = null;
            string? highlightBox = null;

            string? highlightAircraft = null;
            try
            {
                if (!_initialized) return;
                var selected = args.Item;
                if (selected is null) return;
                // Raw keys are kept before the display values are altered; UpdateTable uses them
                // to find this row.
                _selectedNameCKey = selected.NameC;
                _selectedSequenceKey = selected.Sequence;

                // " pushbuttons" is removed before " pushbutton", otherwise "FUEL pushbuttons"
                // would become "FUELs". Replace removes these words wherever they occur, not only
                // at the end.
                nameOp = (selected.NameOp ?? "").Replace(" pushbuttons", "").Replace(" pushbutton", "").Replace(" selector", "").Replace(" switch", "");
                sequence = selected.Sequence;
                namec = (selected.NameC ?? "").Replace(" pushbuttons", "").Replace(" pushbutton", "").Replace(" selector", "").Replace(" switch", "");
                prioritary = selected.Prioritary;
                comments = selected.Comments;
                var filename = selected.FileName;
                keyword = selected.Keywords;
                description = selected.Group;
                // An empty file name clears path; otherwise directories are dropped, so
                // "panels/OVHD.png" gives path "OVHD.png" and panel "OVHD".
                if (filename != "")
                {
                    path = System.IO.Path.GetFileName(filename);

                    // The overlay is fetched only for rows that already have a stored highlight
                    // box.
                    if (!string.IsNullOrWhiteSpace(selected.HighlightBox))
                    {
                        highlightBox = selected.HighlightBox;
                        highlightAircraft = selected.Aircraft;
                        highlightPanel = System.IO.Path.GetFileNameWithoutExtension(selected.FileName);
                    }
                }
                else
                    path = "";
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(highlightBox) && !string.IsNullOrWhiteSpace(highlightPanel))
                await ShowHighlightedPanelAsync(highlightAircraft, highlightPanel, highlightBox);
        }

        private async Task ShowHighlightedPanelAsync(string? aircraft, string panel, string highlightBox)
        {
            try
            {
                // Every query value is URL-escaped, because box strings and names may contain
                // characters such as spaces or commas.
                var url = $"api/checklists/panel-image-highlighted?aircraft={Uri.EscapeDataString(aircraft!)}&panel={Uri.EscapeDataString(panel)}&box={Uri.EscapeDataString(highlightBox)}";
                var result = await Http.GetFromJsonAsync<HighlightedPanelImageResponse>(url);

                // A missing or empty image leaves the current overlay unchanged; errors are
                // swallowed, so a row click never shows an error for this.
                if (result is null || string.IsNullOrWhiteSpace(result.ImageDataUrl)) return;

                selectedPanel = panel;
                _currentPanelPath = result.Path;
                panelOverlayDataUrl = result.ImageDataUrl;
                showPanelOverlay = true;
                _panelOverlayNeedsInit = true;

                StateHasChanged();
            }
            catch
            {
            }
        }

        private async Task LoadPanelsForAircraft(string aircraft)
        {
            try
            {
                // On success the full list and the dropdown show the same panels; on failure both
                // are emptied.
                var result = await Http.GetFromJsonAsync<List<string>>($"api/checklists/panels/{Uri.EscapeDataString(aircraft)}");
                _allPanelsForAircraft = result ?? new List<string>();
                panels = _allPanelsForAircraft;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading panels: " + ex.Message);
                _allPanelsForAircraft = new List<string>();
                panels = new List<string>();
            }
        }
        /// <summary>
        /// UI convenience only (pre-filter panel list).
        /// </summary>
        private static string? DetectPanelZone(string? aiText)
        {
            // Returns the first entry of KnownPanelZones found anywhere in the text, ignoring
            // case, so the order of that list decides ties; no match gives null.
            if (string.IsNullOrWhiteSpace(aiText))
                return null;

            foreach (var zone in KnownPanelZones)
            {
                if (aiText.Contains(zone, StringComparison.OrdinalIgnoreCase))
                    return zone;
            }

            return null;
        }

        private async Task LoadAircrafts()
        {
            try
            {
                var list = await Http.GetFromJsonAsync<List<string>>("api/checklists/aircrafts");
                aircrafts = list ?? new List<string>();
                if (aircrafts.Any())
                {
                    // Prefers the aircraft from the connection globals after normalising it,
                    // matched ignoring case; otherwise the first aircraft in the list. An empty
                    // list selects nothing.
                    var normalized = NormalizeAircraftFolder(MyGlobalsConn.airlinername ?? "");
                    var initial = aircrafts.Any(a => string.Equals(a, normalized, StringComparison.OrdinalIgnoreCase))
                        ? normalized
                        : aircrafts.First();
                    await OnAircraftChanged(initial);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading aircrafts: " + ex.Message);
            }
        }

        private async Task LoadChecklists()
        {
            // Without an aircraft nothing loads, not even sections or phase-rule state.
            if (string.IsNullOrEmpty(selectedAircraft)) return;

            try
            {
                var url = Prioritary
                    ? $"api/checklists?aircraft={Uri.EscapeDataString(selectedAircraft)}&priorityOnly=true"
                    : $"api/checklists?aircraft={Uri.EscapeDataString(selectedAircraft)}";
                // "auto" derives the type from the flight plan's selected approach, "all" becomes
                // "*" and adds no filter, and any other choice is sent as is. When auto finds no
                // type, "-" is sent, e.g. "&approachType=-".
                var approach = _approachChoice == "auto"
                    ? PreventiveLightsEngine.ApproachTypeFor(FlightPlanState.SelectedApproachProc) ?? "" // auto
                    : _approachChoice == "all" ? "*" : _approachChoice;
                if (approach != "*")
                    url += "&approachType=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(approach) ? "-" : approach);
                var checklists = await Http.GetFromJsonAsync<List<ChecklistItem>>(url) ?? new List<ChecklistItem>();
                // Rows are grouped by their Group value into one grid each; if the request fails,
                // the previous groups stay.
                checklistGroups = checklists
                    .GroupBy(c => c.Group)
                    .ToDictionary(g => g.Key, g => g.ToList());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading checklists: " + ex.Message);
            }

            // Manual phases — best-effort: the grids load even if the call fails;
            // an aircraft without sections simply shows none.
            try
            {
                var sections = await Http.GetFromJsonAsync<List<ChecklistSectionDto>>($"api/Checklists/sections?aircraft={Uri.EscapeDataString(selectedAircraft)}");
                _sections = sections ?? new();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Checklists] sections not loaded: " + ex.Message);
            }

            // Runs even when both loads above failed, so the phase-rule state always follows the
            // current aircraft.
            await LoadPhaseRulesStateAsync();
        }

        /// <summary>Moves a whole section ("Knee ducts 2" into "Knee ducts 1").</summary>
        private async Task MergeSectionAsync()
        {
            var from = _mergeFrom?.Trim() ?? "";
            var into = _mergeInto?.Trim() ?? "";
            if (from.Length == 0 || into.Length == 0 || string.IsNullOrWhiteSpace(selectedAircraft)) return;

            // The count shown in the prompt is 0 when no loaded section has that name.
            var items = _sections.FirstOrDefault(s => s.Section == _mergeFrom)?.Items ?? 0;
            // The browser confirm dialog must be accepted before anything is sent.
            if (!await JS.InvokeAsync<bool>("confirm",
                    $"Move the {items} item(s) of \"{from}\" into \"{into}\" ({selectedAircraft})? \"{from}\" will no longer be a section (a phase) of this aircraft."))
                return;

            _merging = true;
            StateHasChanged();
            try
            {
                var res = await Http.PostAsJsonAsync("api/checklists/merge-section", new { aircraft = selectedAircraft, from = _mergeFrom, into = _mergeInto });
                if (res.IsSuccessStatusCode)
                {
                    Snackbar.Add($"\"{from}\" moved into \"{into}\"", Severity.Success);
                    // The picks are cleared only on success, so a failed move can be retried with
                    // the same choice.
                    _mergeFrom = null;
                    _mergeInto = null;
                    await LoadChecklists();
                }
                else
                    Snackbar.Add("Move failed: " + await res.Content.ReadAsStringAsync(), Severity.Error);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Move failed: " + ex.Message, Severity.Error);
            }
            finally
            {
                _merging = false;
                StateHasChanged();
            }
        }

        // Rules already exist or were sent for review during this run.
        private bool RulesAlreadyMade => _hasPhaseRules == true || _rulesSentThisRun.Contains(selectedAircraft ?? "");

        // The full rule-generation story, for the tooltip: what it does, and what
        // the state of the work is right now (nothing to do / already sent).
        private string RuleGenTooltip
        {
            get
            {
                // Three cases: rules already exist, rules sent this run, or an explanation that
                // includes the current section count.
                if (_hasPhaseRules != true)
                    return _rulesSentThisRun.Contains(selectedAircraft ?? "")
                        ? $"The rules of {selectedAircraft} were sent for review."
                        : $"Once per aircraft: AI writes one rule per section of this checklist ({_sections.Count} sections, as they are now - move or edit them first), the app checks them and sends them for review.";
                return $"{selectedAircraft} already has its phase rules.";
            }
        }

        private async Task LoadPhaseRulesStateAsync()
        {
            var ac = (selectedAircraft ?? "").Trim();
            // Switching aircraft clears the previous result text; the same aircraft keeps it.
            if (ac != _ruleGenAircraft)
            {
                _ruleGenResult = "";
                _ruleGenAircraft = ac;
            }
            // Reset to null (unknown) before the request; it stays null for an empty aircraft or
            // when the request fails.
            _hasPhaseRules = null;
            if (ac.Length == 0) return;
            try
            {
                var all = await Http.GetFromJsonAsync<List<FlightRule>>("api/flightrule/phase-rules?aircraft=" + Uri.EscapeDataString(ac)) ?? new List<FlightRule>();
                // Each request carries its own aircraft: only the one still in
                // the box is allowed to write the field.
                if (ac == (selectedAircraft ?? "").Trim())
                    _hasPhaseRules = all.Any(r => string.Equals(r.Aircraft, ac, StringComparison.OrdinalIgnoreCase));
            }
            catch { /* field stays disabled */ }
        }

        /// <summary>
        /// Builds a readable message from the error body: the main error, then at most 8 listed
        /// errors each prefixed " - ", one per line. A body with one error and 10 listed errors
        /// yields 9 lines.
        /// </summary>
        private static async Task<string> DescribeRuleGenErrorAsync(HttpResponseMessage resp)
        {
            try
            {
                var body = await resp.Content.ReadFromJsonAsync<RuleGenErrorDto>();
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(body?.Error))
                    parts.Add(body!.Error);
                if (body?.Errors != null)
                    parts.AddRange(body.Errors.Take(8).Select(x => " - " + x));
                if (parts.Count > 0)
                    return string.Join("\n", parts);
            }
            catch { /* fall through */ }
            // Used when the body cannot be parsed or holds nothing, e.g. "HTTP 500".
            return $"HTTP {(int)resp.StatusCode}";
        }
    }
}
