/*
 * Runs a Blazor page, built as a hand-written render tree of MudBlazor components, with two jobs:
 * keeping per-aircraft records with their provider mappings and automation limits, and turning a
 * PDF checklist into tab-separated text that is reviewed and then imported. Every server exchange
 * goes through the injected HttpClient, against api/Aircraft, api/Checklists and
 * api/FlightControls routes, and results surface as snackbars or console lines. The aircraft card
 * runs a small mode machine (None, Add, Edit) around one mutable AircraftDto that the form fields
 * write straight into. A static field and a static event carry the last chosen aircraft to every
 * live instance, so a separate checklist-import instance follows the aircraft card. Part picks
 * which cards render and whether the full-screen overlay wraps them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    /// <summary>
    /// The routed page gets no value for Part from the URL, so it keeps the "both" default and
    /// renders both cards inside the overlay.
    /// </summary>
    [Route("/tools")]
    public class Tools : ComponentBase, IDisposable
    {
        [Inject] private SignalRFlightService FlightService { get; set; }
        /// <summary>
        /// Receives every user-facing success, warning and error message of this page; failures of
        /// the background list loads are written only to the console.
        /// </summary>
        [Inject] private ISnackbar Snackbar { get; set; }
        /// <summary>
        /// Every request on this page uses a relative URL such as api/Aircraft/names, so this
        /// HttpClient needs a BaseAddress to resolve them.
        /// </summary>
        [Inject] private HttpClient Http { get; set; }

        /// <summary>Which part this instance renders. "both" (default) shows
        /// the aircraft card and the checklist import side by side; "left"
        /// shows only the aircraft card and "right" only the checklist import.
        /// The full page sits BELOW a 38px app bar, hence the explicit top
        /// offset of its overlay.</summary>
        [Parameter] public string Part { get; set; } = "both";

        /// <summary>True when this instance is one half of a two-part layout:
        /// the full-screen overlay and the two-column grid are then left out.</summary>
        private bool Embedded => Part == "left" || Part == "right";

        // ---------------- Aircraft (canonical code + MobiFlight alias) --------------

        /// <summary>The last aircraft picked on this page. A static, shared by
        /// every Tools instance, so the checklist import opens already on it.</summary>
        private static string _lastModel = "";
        /// <summary>
        /// Raised by ChooseModel with the trimmed name. Every subscribed instance gets the call,
        /// including the one that raised it. Instances subscribe in OnInitializedAsync and
        /// unsubscribe in Dispose; without that, the static event would keep a reference to a
        /// disposed component and keep calling it.
        /// </summary>
        private static event Action<string> ModelChosen;

        /// <summary>
        /// Normalises the name before storing and broadcasting it: "  X " becomes "X". A null,
        /// empty or whitespace-only name returns early and leaves both _lastModel and the listeners
        /// untouched.
        /// </summary>
        private static void ChooseModel(string name)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) return;
            _lastModel = name;
            ModelChosen?.Invoke(name);
        }

        /// <summary>
        /// Names from api/Aircraft/names. This one list feeds both the EDIT select and the
        /// checklist-import target select, and it is empty after a failed load.
        /// </summary>
        private List<string> aircraftNames = new();
        /// <summary>
        /// The name picked in the EDIT select. OnEditClicked does nothing while it is blank, and
        /// after a successful save it is set to the saved aircraft's name.
        /// </summary>
        private string selectedAircraftName = "";

        // PDF -> Checklist: the aircraft name and layout are persistent fields
        // (not behind the EDIT/ADD mode), so the whole flow fits here.
        private string extractAircraft = "";
        /// <summary>
        /// Sent verbatim as the "layout" form field. The select offers only "standard" and
        /// "blocks", and "standard" is the starting value.
        /// </summary>
        private string extractLayout = "standard";
        /// <summary>
        /// The file chosen in the upload. It is null until a file is picked, which keeps Extract
        /// disabled and labels the upload button "Pick PDF".
        /// </summary>
        private IBrowserFile pickedPdf;
        /// <summary>
        /// True while an extraction request is in flight. It disables Extract, changes its label,
        /// and keeps the preview area visible even though extractedTxt was cleared.
        /// </summary>
        private bool extractBusy;
        /// <summary>
        /// True during the import POST. It disables Import and switches its label to "Importing…".
        /// </summary>
        private bool importBusy;
        /// <summary>
        /// The tab-separated text returned by the extraction. It is bound two-way to the preview
        /// textarea, so edits made there are exactly what OnImportClicked sends.
        /// </summary>
        private string extractedTxt = "";

        /// <summary>
        /// A new file makes any earlier preview meaningless, so the text is cleared. With the text
        /// empty, Import stays disabled until Extract runs again.
        /// </summary>
        private void OnPdfPicked(IBrowserFile file)
        {
            pickedPdf = file;
            extractedTxt = "";
        }

        /// <summary>Uploads the picked PDF with the target aircraft and the
        /// prompt layout; the server answers with the extracted checklist as
        /// tab-separated text for review.</summary>
        private async Task OnExtractClicked()
        {
            // Mirrors the Extract button's disabled rule, so the handler still refuses to run
            // without a file or with a blank target aircraft if it is invoked anyway.
            if (pickedPdf == null || string.IsNullOrWhiteSpace(extractAircraft))
            {
                Snackbar.Add("Pick an Aircraft and a PDF first.", Severity.Warning);
                return;
            }
            // Clearing the text before the request hides a stale result. The preview area stays on
            // screen meanwhile because extractBusy is true.
            extractBusy = true;
            extractedTxt = "";
            try
            {
                using var form = new MultipartFormDataContent();
                // The read is capped at 20,000,000 bytes. A larger file makes the read throw, and
                // the catch below reports it as an "Extract error" snackbar.
                using var fileStream = pickedPdf.OpenReadStream(20_000_000);
                using var fileContent = new StreamContent(fileStream);
                // The part is labelled application/pdf explicitly, because a StreamContent carries
                // no content type of its own. The Accept filter on the upload only narrows the
                // browser's picker, so whatever file was picked is sent under this label.
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
                // The part names "pdf", "aircraft" and "layout" are the whole request contract
                // with api/Aircraft/extract-checklist. The aircraft name is trimmed; the layout is
                // sent exactly as selected.
                form.Add(fileContent, "pdf", pickedPdf.Name);
                form.Add(new StringContent(extractAircraft.Trim()), "aircraft");
                form.Add(new StringContent(extractLayout), "layout");

                using var resp = await Http.PostAsync("api/Aircraft/extract-checklist", form);
                // The body is read before the status check, so the text of an error response can
                // be included in the failure snackbar.
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Extract failed: HTTP {(int)resp.StatusCode}. {body}", Severity.Error);
                    return;
                }
                // Case-insensitive matching lets camelCase JSON such as "txt" or "rowCount" fill
                // Txt and RowCount. A JSON null body yields a null result, and the
                // null-conditional reads below then give empty text and a count of 0.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<ExtractChecklistResponse>(body,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                extractedTxt = parsed?.Txt ?? "";
                // A server warning is shown first, in addition to the success message. Both appear
                // even when zero rows came back.
                if (!string.IsNullOrEmpty(parsed?.Warning)) Snackbar.Add(parsed.Warning, Severity.Warning);
                Snackbar.Add($"Extracted {parsed?.RowCount ?? 0} rows. Review the textarea and click Import.", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Extract error: " + ex.Message, Severity.Error);
            }
            finally { extractBusy = false; }
        }

        private async Task OnImportClicked()
        {
            // Both the target aircraft and the reviewed text must be present. The Import button's
            // disabled rule checks only the text and the busy flag, so a blank aircraft is caught
            // here.
            if (string.IsNullOrWhiteSpace(extractAircraft) || string.IsNullOrWhiteSpace(extractedTxt))
            {
                Snackbar.Add("Nothing to import yet.", Severity.Warning);
                return;
            }
            importBusy = true;
            try
            {
                // ReplaceExisting is sent as true, and the text goes exactly as edited in the
                // textarea, untrimmed; only the aircraft name is trimmed.
                var resp = await Http.PostAsJsonAsync("api/Aircraft/import-checklist",
                    new { Aircraft = extractAircraft.Trim(), Txt = extractedTxt, ReplaceExisting = true });
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"Import failed: HTTP {(int)resp.StatusCode}. {body}", Severity.Error);
                    return;
                }
                // Counts missing from the response show as 0. For example, Inserted 40,
                // DeletedPrevious 38 and no Skipped produce "Inserted 40 rows (deleted 38
                // previous, skipped 0 malformed)."
                var parsed = System.Text.Json.JsonSerializer.Deserialize<ImportChecklistResponse>(body,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                Snackbar.Add($"Inserted {parsed?.Inserted ?? 0} rows " +
                             $"(deleted {parsed?.DeletedPrevious ?? 0} previous, skipped {parsed?.Skipped ?? 0} malformed).",
                             Severity.Success);
            }
            catch (Exception ex) { Snackbar.Add("Import error: " + ex.Message, Severity.Error); }
            finally { importBusy = false; }
        }

        /// <summary>Whether the aircraft already has a folder in Panels.</summary>
        private bool HasPanels(string aircraftName)
            => panelAircraftNames.Contains(aircraftName);

        /// <summary>
        /// Handler for the static ModelChosen event. It runs inside whichever instance raised the
        /// event, so this instance's re-render is queued through InvokeAsync instead of calling
        /// StateHasChanged directly. It overwrites any target aircraft already picked in this
        /// import card.
        /// </summary>
        private void OnModelChosen(string name)
        {
            if (Part == "left") return; // the left part shows no checklist import
            extractAircraft = name;
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Unsubscribing releases this instance from the static event; otherwise it would keep
        /// receiving names after leaving the page.
        /// </summary>
        public void Dispose() => ModelChosen -= OnModelChosen;

        /// <summary>
        /// None hides the form. Add posts a new aircraft on Confirm. Edit makes the name read-only
        /// and PUTs the changes to api/Aircraft/{name}.
        /// </summary>
        private enum AircraftFormMode { None, Add, Edit }
        private AircraftFormMode mode = AircraftFormMode.None;
        /// <summary>
        /// The single DTO every form field writes into. ADD and Cancel replace it with a fresh
        /// instance, and EDIT replaces it with the server's copy.
        /// </summary>
        private AircraftDto form = new();
        /// <summary>
        /// Shared by Confirm, Add provider and the provider-row delete. While any of those requests
        /// runs, Confirm shows "Saving…" and is disabled, and so is Add provider.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True during the AI fill request; disables the AI button and changes its label to "AI…".
        /// </summary>
        private bool aiBusy;
        /// <summary>
        /// Set by the first AI fill and not reset in this instance. From then on, an empty
        /// automation field's tooltip says the AI gave no value rather than that it was never
        /// asked.
        /// </summary>
        private bool aiRanOnce;

        /// <summary>Every aircraft that has a folder in Panels, compared case-insensitively; the list shows a have-panels marker.</summary>
        private HashSet<string> panelAircraftNames = new(StringComparer.OrdinalIgnoreCase);

        // The MobiFlight names come from the FlightControls catalogue (its
        // AI_IMPORT entry left out); the aircraft source list is only a
        // fallback when that catalogue is empty.
        private List<string> mobiFlightAircraftNames = new();
        /// <summary>
        /// The current provider-select value. It is kept non-null: the initial value, the
        /// ValueChanged handler, SyncMappingSelectorsFromForm and ClearMappingSelectors all give a
        /// string.
        /// </summary>
        private string selectedMobiFlight = "";
        /// <summary>
        /// Rows of the provider table for form.Name. They are reloaded from the server after each
        /// add or delete and emptied when no aircraft name is loaded.
        /// </summary>
        private List<AircraftMobiFlightDetailDto> mobiFlightDetails = new();

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before the awaits below means a name chosen by another instance while
            // this one is still loading still reaches it.
            ModelChosen += OnModelChosen;
            // The left part has no import card, so it skips the prefill. A target aircraft already
            // set is kept.
            if (Part != "left" && _lastModel.Length > 0 && string.IsNullOrWhiteSpace(extractAircraft))
                extractAircraft = _lastModel;
            // The two loads run one after the other. Each catches its own failures, so
            // initialisation completes with empty lists when the server cannot be reached.
            await LoadAircraftNamesAsync();
            await LoadAircraftSourceListsAsync();
        }

        private async Task LoadAircraftNamesAsync()
        {
            try
            {
                // A JSON null body is treated the same as an empty list.
                aircraftNames = await Http.GetFromJsonAsync<List<string>>("api/Aircraft/names") ?? new();
            }
            catch (Exception ex) { Console.WriteLine("[Tools] LoadAircraftNames failed: " + ex.Message); aircraftNames = new(); }
        }

        private async Task LoadAircraftSourceListsAsync()
        {
            // A new set is built on every call with the case-insensitive comparer, so
            // HasPanels("x") matches a folder listed as "X".
            panelAircraftNames = new HashSet<string>(await LoadStringListAsync("api/Aircraft/names-with-panels"),
                                                     StringComparer.OrdinalIgnoreCase);
            // A failed catalogue load also returns an empty list, so it falls through to the
            // source-names fallback too. Example: ["AI_IMPORT", "P1", "ai_import"] becomes ["P1"],
            // because the AI_IMPORT match ignores case.
            var flightControlCatalogue = await LoadStringListAsync("api/FlightControls/PritaZa/Aircraft");
            if (flightControlCatalogue.Count > 0)
                mobiFlightAircraftNames = flightControlCatalogue.Where(n =>
                    !string.Equals(n, "AI_IMPORT", StringComparison.OrdinalIgnoreCase)).ToList();
            else
                mobiFlightAircraftNames = await LoadStringListAsync("api/Aircraft/source-names/mobiflight");
        }

        /// <summary>
        /// Does not throw on a failed request or bad JSON: it logs the URL with the message and
        /// returns an empty list. A JSON null also becomes an empty list.
        /// </summary>
        private async Task<List<string>> LoadStringListAsync(string url)
        {
            try { return await Http.GetFromJsonAsync<List<string>>(url) ?? new(); }
            catch (Exception ex) { Console.WriteLine($"[Tools] Failed to load {url}: {ex.Message}"); return new(); }
        }

        private async Task OnAircraftSelected(string name)
        {
            // A null from a cleared select is stored as empty, which disables EDIT. Only in Edit
            // mode does a new pick reload the form at once; in Add mode the form being typed is
            // left alone.
            selectedAircraftName = name ?? "";
            if (mode == AircraftFormMode.Edit)
                await LoadFormForEditAsync();
        }

        private void OnAddClicked()
        {
            // Starts from a blank DTO and clears the provider select and table, so provider data
            // from a previous aircraft does not appear in the new one.
            mode = AircraftFormMode.Add;
            form = new AircraftDto();
            ClearMappingSelectors();
        }

        private async Task OnEditClicked()
        {
            // Does nothing when no aircraft is selected, which the disabled EDIT button normally
            // prevents as well.
            if (string.IsNullOrWhiteSpace(selectedAircraftName)) return;
            mode = AircraftFormMode.Edit;
            await LoadFormForEditAsync();
        }

        private async Task LoadFormForEditAsync()
        {
            try
            {
                // The name is escaped for the path, so "X 1" is requested as api/Aircraft/X%201.
                var loaded = await Http.GetFromJsonAsync<AircraftDto>(
                    "api/Aircraft/" + Uri.EscapeDataString(selectedAircraftName));
                // A null body still gives a usable form carrying just the selected name.
                form = loaded ?? new AircraftDto { Name = selectedAircraftName };
                SyncMappingSelectorsFromForm();
                // Broadcasting here moves every import card to the aircraft being edited. A loaded
                // DTO without a Name leaves the import cards as they were, because ChooseModel
                // ignores blanks.
                ChooseModel(form.Name);
                // Both follow-up loads key on form.Name and catch their own errors, so the catch
                // below mainly handles the main GET failing.
                await LoadMobiFlightDetailsAsync();
                await LoadPhaseSectionsAsync(); // the checklist of THIS aircraft, shown under Phases
            }
            catch (Exception ex)
            {
                // The failure goes both to the console, with the exception text, and to the user
                // as a warning naming the aircraft.
                Console.WriteLine("[Tools] Edit prefill failed: " + ex.Message);
                Snackbar.Add($"Failed to load '{selectedAircraftName}'", Severity.Warning);
                // A clean object with only the name - never half a load.
                form = new AircraftDto { Name = selectedAircraftName };
                SyncMappingSelectorsFromForm();
                mobiFlightDetails = new();
            }
        }

        // ---------------- Phases of the selected aircraft (EDIT form) -----------------
        // The aircraft's phases are the sections of its checklist, in
        // checklist order, shown under the MobiFlight table.

        private List<ChecklistSectionDto> phaseSections = new();

        /// <summary>The checklist is keyed by the aircraft name, trimmed.</summary>
        private string PhaseChecklistKey => (form.Name ?? "").Trim();

        private async Task LoadPhaseSectionsAsync()
        {
            var aircraft = PhaseChecklistKey;
            // An empty key skips the request and empties the list, so the form then reports "no
            // checklist yet".
            if (aircraft.Length == 0) { phaseSections = new(); return; }
            try
            {
                var list = await Http.GetFromJsonAsync<List<ChecklistSectionDto>>(
                    $"api/Checklists/sections?aircraft={Uri.EscapeDataString(aircraft)}");
                phaseSections = list ?? new();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Tools] phases of {aircraft} not loaded: {ex.Message}");
                // On any failure the phase list is emptied rather than left holding another
                // aircraft's sections.
                phaseSections = new();
            }
        }

        // ---------------- MobiFlight detail rows ----------------

        private async Task LoadMobiFlightDetailsAsync()
        {
            // A blank name clears the table without a request. Otherwise the name goes into the
            // path escaped but untrimmed, unlike PhaseChecklistKey.
            if (string.IsNullOrWhiteSpace(form.Name))
            {
                mobiFlightDetails = new();
                return;
            }
            mobiFlightDetails = await LoadStringDtoListAsync("api/Aircraft/" + Uri.EscapeDataString(form.Name) + "/mobiflight-details");
        }

        private async Task<List<AircraftMobiFlightDetailDto>> LoadStringDtoListAsync(string url)
        {
            // Same contract as LoadStringListAsync, but for the detail DTO type: errors are logged
            // and turned into an empty list, and a JSON null becomes empty.
            try { return await Http.GetFromJsonAsync<List<AircraftMobiFlightDetailDto>>(url) ?? new(); }
            catch (Exception ex) { Console.WriteLine($"[Tools] Failed to load {url}: {ex.Message}"); return new(); }
        }

        // ---------------- MobiFlight mapping selector ----------------
        // AircraftDto.MobiFlight maps the canonical code to a MobiFlight
        // name. One combobox next to the name edits the mapping directly.

        private void SyncMappingSelectorsFromForm()
        {
            // Prefers the MobiFlight column, then MobiFlightName, then empty. With MobiFlight ""
            // and MobiFlightName "P", the select shows "P".
            selectedMobiFlight = string.IsNullOrWhiteSpace(form.MobiFlight)
                ? form.MobiFlightName ?? string.Empty
                : form.MobiFlight;
        }

        // The folder is the name itself; both MobiFlight columns receive the
        // same mapping, so the two cannot disagree.
        private void ApplyMappingSelectorsToForm()
        {
            // Runs just before the save in OnConfirmForm, so whatever the select shows is what
            // gets stored. Example: name " X " and select " P " give FolderCHK "X", MobiFlight "P"
            // and MobiFlightName "P".
            form.FolderCHK = (form.Name ?? "").Trim();
            form.MobiFlight = selectedMobiFlight?.Trim() ?? string.Empty;
            form.MobiFlightName = form.MobiFlight;
        }

        private void ClearMappingSelectors()
        {
            // Used by ADD and Cancel. It empties both the select and the provider table.
            selectedMobiFlight = string.Empty;
            mobiFlightDetails = new();
        }

        // ---------------- "Fill from AI" / Confirm ----------------
        // AI fills the performance fields, the flap steps and the automation
        // values; Confirm saves the aircraft.

        /// <summary>Automation values the AI suggested in the last run, drawn in a different
        /// colour of the label so they are never mistaken for values you checked yourself.
        /// The values themselves live in form.Automation, not in columns of their own.</summary>
        private readonly HashSet<string> aiFilled = new(StringComparer.OrdinalIgnoreCase);

        private void OnCancelForm()
        {
            // Hides the form and drops unsaved edits by replacing the DTO. Nothing is sent to the
            // server.
            mode = AircraftFormMode.None;
            form = new AircraftDto();
            ClearMappingSelectors();
        }

        private async Task OnAiFillClicked()
        {
            // The AI is asked by name alone, so a blank name is refused before any request.
            if (string.IsNullOrWhiteSpace(form.Name))
            {
                Snackbar.Add("Type the Aircraft Name first.", Severity.Warning);
                return;
            }
            aiBusy = true;
            try
            {
                // Only the trimmed name is sent; no other form value is part of the request.
                var resp = await Http.PostAsJsonAsync("api/Aircraft/ai-fill", new { name = form.Name.Trim() });
                if (!resp.IsSuccessStatusCode)
                {
                    Snackbar.Add($"AI fill failed (HTTP {(int)resp.StatusCode})", Severity.Error);
                    return;
                }
                // A null result skips every update and the success message, leaving aiFilled and
                // aiRanOnce as they were.
                var parsed = await resp.Content.ReadFromJsonAsync<AircraftAiFillResponse>();
                if (parsed != null)
                {
                    // These three fields are overwritten unconditionally, even when the AI returns
                    // 0, unlike the guarded fields below.
                    form.MaxTakeoffWeight = parsed.MaxTakeoffWeight;
                    form.TOLength = parsed.TOLength;
                    form.LandingLenght = parsed.LandingLenght;
                    // A comment already typed by the user is kept; the AI comment only fills a
                    // blank one.
                    if (string.IsNullOrWhiteSpace(form.Comment)) form.Comment = parsed.Comment ?? "";
                    // Approach flap steps: only where the AI gave one - a 0
                    // from the AI keeps the current step.
                    if (parsed.Flaps1 > 0) form.Flaps1 = parsed.Flaps1;
                    // Example: Flaps2 holds 150. An AI value of 0 leaves 150, while an AI value of
                    // 160 replaces it.
                    if (parsed.Flaps2 > 0) form.Flaps2 = parsed.Flaps2;
                    if (parsed.Flaps3 > 0) form.Flaps3 = parsed.Flaps3;
                    if (parsed.Flaps4 > 0) form.Flaps4 = parsed.Flaps4;
                    if (parsed.Flaps5 > 0) form.Flaps5 = parsed.Flaps5;
                    // A climb rate already in the field is never wiped by a re-run.
                    if (form.MaxClimbRateFpm <= 0) form.MaxClimbRateFpm = parsed.MaxClimbRateFpm;
                    // Unlike the climb rate, a positive AI cruise speed replaces a value already
                    // in the field. The climb rate is filled only when it is 0 or less.
                    if (parsed.CruiseSpeed > 0) form.CruiseSpeed = parsed.CruiseSpeed;
                    // Automation values, only where the box is still empty;
                    // the ones filled here are marked for review.
                    aiFilled.Clear();
                    aiRanOnce = true;
                    // Example: with VrKt at 0 and MaxIasKt at 340, an answer of VrKt 140 and
                    // MaxIasKt 330 sets VrKt to 140 and marks it, while MaxIasKt stays 340 and
                    // unmarked. A column not listed in AutomationGroups is still written into
                    // form.Automation.
                    foreach (var (column, value) in parsed.Automation)
                    {
                        if (value > 0 && AutomationValue(column) <= 0)
                        {
                            SetAutomationValue(column, value);
                            aiFilled.Add(column);
                        }
                    }
                    Snackbar.Add("AI fields filled. Review and Confirm.", Severity.Success);
                }
            }
            catch (Exception ex)
            {
                // Network, serialisation and other exceptions end here as an error snackbar; the
                // form keeps whatever was already applied.
                Snackbar.Add("AI fill error: " + ex.Message, Severity.Error);
            }
            finally
            {
                // Reset in finally so the AI button comes back on every path, including the early
                // return on an HTTP failure.
                aiBusy = false;
            }
        }

        /// <summary>CSS class of an automation field's label: green for a value the AI
        /// suggested in the last run, dark blue for a field that is still empty.</summary>
        private string AutomationLabelClass(string column)
            => aiFilled.Contains(column)
                ? "ai-suggested"
                : AutomationValue(column) > 0 ? "" : "no-ai";

        /// <summary>Tooltip of an automation field: its hint, prefixed with where the
        /// value came from or why the box is empty. After an AI run an empty box says
        /// the AI gave no value, which is a different answer from "the AI never asked".</summary>
        private string AutomationTooltip(AutomationField field)
        {
            // Three cases, in priority order: marked by the last AI run; set or not given after
            // any AI run; set or awaiting the AI before any run. A value the user edits after an
            // AI run keeps the "Suggested by the AI" text until the next run clears the mark.
            if (aiFilled.Contains(field.Column))
                return "Suggested by the AI. Check it against the manual before confirming. " + field.Hint;
            if (aiRanOnce)
                return AutomationValue(field.Column) > 0
                    ? field.Hint
                    : "The AI gave no value for this one (it was not sure). " + field.Hint;
            return AutomationValue(field.Column) > 0
                ? field.Hint
                : "Empty: the AI fills it when you press Fill from AI, if it is sure. " + field.Hint;
        }

        /// <summary>"X of Y set", so the card shows whether anything was filled at all.</summary>
        private int AutomationFilledCount => AutomationGroups.Sum(g => g.Fields.Count(f => AutomationValue(f.Column) > 0));
        /// <summary>
        /// 22 fields across the three groups (8 route limits, 7 landing, 7 takeoff). With three
        /// values above 0, the panel title reads "3 of 22 set"; only values above 0 count as set.
        /// </summary>
        private int AutomationTotalCount => AutomationGroups.Sum(g => g.Fields.Length);

        /// <summary>
        /// A column missing from form.Automation reads as 0, the same as an explicit 0, so "not
        /// set" and "0" are one state throughout this page.
        /// </summary>
        private int AutomationValue(string column)
            => form.Automation.TryGetValue(column, out var v) ? v : 0;

        /// <summary>
        /// Adds the key or overwrites its value. Typing 0 into a field stores a 0 entry rather than
        /// removing the key.
        /// </summary>
        private void SetAutomationValue(string column, int value)
            => form.Automation[column] = value;

        /// <summary>The automation columns: grouped, each with the help text that says
        /// what it is FOR - because a number like "Max IAS below 10 000" is policy that
        /// the manual never states as a single number.</summary>
        private sealed record AutomationField(string Column, string Label, string Hint);
        /// <summary>
        /// Title is the bold caption above the group's two-column grid. The order of the Fields
        /// array is the display order.
        /// </summary>
        private sealed record AutomationGroup(string Title, AutomationField[] Fields);

        /// <summary>
        /// Each Column string is a key in form.Automation. Renaming one makes the page read and
        /// write a different key, so values stored under the old key stop showing. The array is
        /// static and shared because it holds only constant metadata.
        /// </summary>
        private static readonly AutomationGroup[] AutomationGroups =
        {
            new("Route limits", new[]
            {
                new AutomationField("MinClimbSpeedKt", "Min climb speed (kt)", "Lowest IAS kept in the climb, even if the loaded track was slower. Take it from the aircraft's climb schedule."),
                new AutomationField("SpeedLimitBelow10kKt", "Max IAS below 10 000 ft (kt)", "Highest IAS commanded below 10 000 ft (250 kt in most airspace)."),
                new AutomationField("MaxIasKt", "Max IAS (kt)", "Highest IAS the route guidance may select (VMO side; the FCU limit)."),
                new AutomationField("MinRouteIasKt", "Min route IAS (kt)", "Lowest IAS the route guidance may select before the approach flaps."),
                new AutomationField("MaxDescentFpm", "Max descent (fpm)", "Largest descent rate the route guidance may command."),
                new AutomationField("MaxClimbFpm", "Max climb (fpm)", "Largest climb rate the route guidance may command."),
                new AutomationField("ClimbIasKt", "Climb speed (kt IAS)", "Normal climb IAS above 10 000 ft (e.g. 300). The CSV's ground speed is converted to an IAS and limited to this."),
                new AutomationField("ClimbMachX100", "Climb Mach (x100)", "Normal climb Mach times 100 (78 = M0.78). The IAS limit also follows this Mach as the altitude grows."),
            }),
            new("Landing", new[]
            {
                new AutomationField("GearDownHeightFt", "Gear down below (ft AGL)", "Height above the runway under which the gear is requested down."),
                new AutomationField("GearAlertHeightFt", "Gear alert below (ft AGL)", "Height above the runway under which the app warns loudly if the gear is not down."),
                new AutomationField("VloKt", "Max IAS to lower gear (kt)", "Highest IAS at which the gear may be lowered (VLO / VLE in the manual)."),
                new AutomationField("ThresholdCrossingFt", "Threshold crossing height (ft)", "Height over the runway threshold on the 3 degree final path."),
                new AutomationField("SpeedbrakeDeployOverKt", "Speedbrake: deploy over (kt)", "Speed over the profile at which the speedbrake is opened on the descent."),
                new AutomationField("SpeedbrakeRetractOverKt", "Speedbrake: retract over (kt)", "Speed over the profile under which the speedbrake is closed again."),
                new AutomationField("VappKt", "Approach speed (kt)", "Approach speed. Stored; the automation does not use it yet (the SIM ILS field still sets it)."),
            }),
            new("Takeoff", new[]
            {
                new AutomationField("VrKt", "Rotation speed (kt)", "Depends on weight and flaps. Used by the takeoff automation."),
                new AutomationField("FlapRetractHeightFt", "Flap retraction height (ft)", "Height above the runway before the flaps are retracted. Used by the takeoff automation."),
                new AutomationField("FlapRetractSpeedKt", "Flap retraction speed (kt)", "IAS at which the flaps are retracted in the climb. Used by the takeoff automation."),
                new AutomationField("ThrustReductionFt", "Thrust reduction height (ft)", "Height at which the thrust is reduced to climb. Used by the takeoff automation."),
                new AutomationField("InitialClimbSpeedKt", "Initial climb speed (kt)", "Selected IAS right after takeoff. Used by the takeoff automation."),
                new AutomationField("InitialClimbVsFpm", "Initial climb VS (fpm)", "Initial climb vertical speed. Used by the takeoff automation."),
                new AutomationField("GearUpHeightFt", "Gear up height (ft AGL)", "Height above the runway at which the gear is selected up after take-off, with a positive climb. Used by the takeoff automation."),
            }),
        };

        private async Task OnConfirmForm()
        {
            // The name is the only field checked here; any other rule the server applies surfaces
            // through the failure snackbar.
            if (string.IsNullOrWhiteSpace(form.Name))
            {
                Snackbar.Add("Aircraft Name is required.", Severity.Warning);
                return;
            }
            busy = true;
            try
            {
                // Copying the selector into the DTO happens before either request, so the saved
                // record carries FolderCHK and both provider columns.
                ApplyMappingSelectorsToForm();

                HttpResponseMessage resp;
                // mode is Add or Edit here, because the form, and with it Confirm, is rendered
                // only outside None. Edit PUTs to the escaped name, which the read-only name field
                // keeps equal to the loaded aircraft.
                if (mode == AircraftFormMode.Add)
                    resp = await Http.PostAsJsonAsync("api/Aircraft", form);
                else
                    resp = await Http.PutAsJsonAsync("api/Aircraft/" + Uri.EscapeDataString(form.Name), form);

                if (resp.IsSuccessStatusCode)
                {
                    // ADD: map the new code to the picked MobiFlight name.
                    if (mode == AircraftFormMode.Add && !string.IsNullOrWhiteSpace(selectedMobiFlight))
                        await AddMobiFlightDetailAsync(form.Name, selectedMobiFlight);

                    // Say which folder in Panels the aircraft has: its trimmed name.
                    Snackbar.Add(mode == AircraftFormMode.Add
                        ? $"Added '{form.Name}' - its folder in Panels is '{form.Name.Trim()}'."
                        : $"Updated '{form.Name}'.", Severity.Success);
                    ChooseModel(form.Name); // now the checklist import is about THIS one
                    // Both lists are reloaded so a new name appears in the selects and the panels
                    // marker reflects the server's current list.
                    await LoadAircraftNamesAsync();
                    await LoadAircraftSourceListsAsync();
                    // After the save the list selects the aircraft just saved.
                    selectedAircraftName = form.Name;
                    // mode is reset last because the message and the provider step above read it
                    // to tell ADD from EDIT.
                    mode = AircraftFormMode.None;
                }
                else
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    // A rejected save leaves mode and the form as they were, so the user can
                    // correct the fields and confirm again.
                    Snackbar.Add($"Save failed: HTTP {(int)resp.StatusCode}. {body}", Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Save error: " + ex.Message, Severity.Error);
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// EDIT: adds the picked MobiFlight name (the provider) to the aircraft
        /// at once, without waiting for Confirm, and reloads the provider table.
        /// </summary>
        private async Task OnAddMobiFlightDetailClicked()
        {
            // Requires both an aircraft name and a picked provider; the button's disabled rule
            // checks the same two plus busy.
            if (string.IsNullOrWhiteSpace(form.Name) || string.IsNullOrWhiteSpace(selectedMobiFlight))
            {
                Snackbar.Add("Pick its MobiFlight name (the provider) first.", Severity.Warning);
                return;
            }
            busy = true;
            try
            {
                // AddMobiFlightDetailAsync throws on a non-success status, so a rejected add skips
                // the reload and the success message and lands in the catch.
                await AddMobiFlightDetailAsync(form.Name, selectedMobiFlight);
                await LoadMobiFlightDetailsAsync();
                Snackbar.Add($"MobiFlight provider added to '{form.Name}'.", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Provider save error: " + ex.Message, Severity.Error);
            }
            finally { busy = false; }
        }

        private async Task AddMobiFlightDetailAsync(string canonicalCode, string mobiFlightName)
        {
            // Posts one provider row. The path carries the code escaped but untrimmed, while the
            // body carries both values trimmed. A non-success response becomes an
            // InvalidOperationException with the status and body, and each caller's catch shows
            // it.
            var resp = await Http.PostAsJsonAsync(
                "api/Aircraft/" + Uri.EscapeDataString(canonicalCode) + "/mobiflight-details",
                new AircraftMobiFlightDetailDto
                {
                    CanonicalCode = canonicalCode.Trim(),
                    MobiFlightName = mobiFlightName.Trim()
                });
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}. {body}");
            }
        }

        private async Task OnDeleteMobiFlightDetailClicked(int id)
        {
            busy = true;
            try
            {
                // The row is removed by its Id alone, taken from the table row's context. The
                // table is then reloaded from the server rather than edited locally.
                var resp = await Http.DeleteAsync($"api/Aircraft/mobiflight-details/{id}");
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    Snackbar.Add($"Delete failed: HTTP {(int)resp.StatusCode}. {body}", Severity.Error);
                    return;
                }
                await LoadMobiFlightDetailsAsync();
                Snackbar.Add("MobiFlight provider removed.", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Delete error: " + ex.Message, Severity.Error);
            }
            finally { busy = false; }
        }

        // ---------------- Layout ----------------

        private const string OverlayStyle = @"<style>
    .setup-overlay {
        position: fixed;
        top: 38px;
        left: 0;
        right: 0;
        bottom: 0;
        z-index: 90;
        background: rgba(240, 242, 245, 0.90) !important;
        backdrop-filter: blur(12px);
        border: 1px solid #dcdcdc;
        overflow-y: auto;
        padding: 16px;
    }
</style>";

        /// <summary>
        /// The class names defined here are referenced as plain strings by the builder methods
        /// below (tools-card, purple-button, ai-button, aircraft-form, full-row, aircraft-map-row,
        /// mobi-detail-table, ai-suggested, no-ai), so a rename needs both sides changed. Unlike
        /// OverlayStyle, this block is emitted for every Part.
        /// </summary>
        private const string ToolsStyle = @"<style>
    .tools-grid {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 24px;
        align-items: start;
    }

    .tools-card {
        background: rgba(255, 255, 255, 0.85);
        border: 1px solid #dcdcdc;
        border-radius: 10px;
        padding: 16px;
    }

    .purple-button {
        background-color: #00B4D8 !important;
        color: white !important;
        border-radius: 10px !important;
        font-weight: 600 !important;
    }

    .ai-button {
        background-color: #b71c1c !important;
        color: white !important;
        border-radius: 10px !important;
    }

    .aircraft-form {
        display: grid;
        grid-template-columns: 1fr 1fr;
        gap: 8px 12px;
        margin-top: 12px;
    }

    .aircraft-form .full-row { grid-column: 1 / span 2; }

    /* Field name labels (Max takeoff weight, Cruise Speed, Flaps 1, etc.) in
       the same blue used for variable names in the Rules Engine's Condition
       column (#1a73e8, RulesEngine.razor.cs's VariableAccentColor) — same
       treatment, applied here to the aircraft edit/create form's field names. */
    .aircraft-form .mud-input-label-inputcontrol {
        color: #1a73e8 !important;
    }
    /* Automation fields still empty (the AI gave nothing, or has not been asked): label in a darker blue. */
    .aircraft-form .no-ai .mud-input-label-inputcontrol {
        color: #0b3a8a !important;
    }
    /* Filled by the AI in the last run: green label, so you know to check them against the manual. */
    .aircraft-form .ai-suggested .mud-input-label-inputcontrol {
        color: #1b7f3b !important;
    }
    .aircraft-map-row {
        grid-column: 1 / span 2;
        display: grid;
        grid-template-columns: repeat(3, minmax(0, 1fr)) auto auto;
        gap: 8px;
        align-items: end;
    }

    .mobi-detail-table {
        grid-column: 1 / span 2;
        margin-top: 4px;
    }
</style>

";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sets the browser tab title to "Tools" through PageTitle.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", Text("Tools"));
            builder.CloseComponent();

            // The overlay CSS is emitted only for the full page. The embedded halves get empty
            // class attributes on both wrapper divs, so their host decides the layout.
            if (!Embedded)
                builder.AddMarkupContent(2, OverlayStyle);
            builder.AddMarkupContent(3, ToolsStyle);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", Embedded ? "" : "setup-overlay");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", Embedded ? "" : "tools-grid");
            // Any Part other than "right" shows the aircraft card, and any Part other than "left"
            // shows the import card. An unknown value such as "x" therefore behaves like "both".
            if (Part != "right")
            {
                // Each card is built in its own region, so the sequence numbers inside it restart
                // at 0 without clashing with the ones used here.
                builder.OpenRegion(8);
                BuildAircraftCard(builder);
                builder.CloseRegion();
            }
            if (Part != "left")
            {
                builder.OpenRegion(9);
                BuildChecklistImportCard(builder);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildAircraftCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tools-card");
            AddText(builder, 2, Typo.h6, "mb-2", null, Text("Aircraft"));
            AddText(builder, 3, Typo.caption, "mb-3", "color:#5f6368;", Markup(
                "One generic model per aircraft, whoever makes it (A320 covers the Fenix, the FlyByWire and the iniBuilds).\n" +
                "Its <b>name</b> is also its folder in Panels and the name of its checklist. Only the MobiFlight names\n" +
                "(the providers) are different: add them with <b>Add provider</b>.<br>\n" +
                "The model is in the list: EDIT, Fill from AI, Confirm. It is not: ADD, a generic name, Fill from AI, Confirm.\n" +
                "Confirm creates its folder in Panels."));

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; gap: 8px; align-items: center; margin-bottom: 12px;");
            builder.OpenComponent<MudSelect<string>>(6);
            // Value and ValueChanged are passed separately, so the select displays
            // selectedAircraftName and reports picks to OnAircraftSelected instead of binding the
            // field directly.
            builder.AddComponentParameter(7, "Value", selectedAircraftName);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAircraftSelected));
            builder.AddComponentParameter(9, "Label", "Existing aircraft (for EDIT)");
            builder.AddComponentParameter(10, "Variant", Variant.Outlined);
            builder.AddComponentParameter(11, "Dense", true);
            builder.AddComponentParameter(12, "Style", "flex: 1;");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(items =>
            {
                // Names that have a folder in Panels are drawn bold and blue, through the
                // case-insensitive HasPanels check.
                foreach (var n in aircraftNames)
                {
                    AddSelectItem(items, 0, n, content =>
                    {
                        // The two branches use different sequence numbers, so the diff treats the
                        // styled span and the plain text as different frames when a name gains or
                        // loses its folder.
                        if (HasPanels(n))
                        {
                            content.OpenElement(0, "span");
                            content.AddAttribute(1, "style", "color:#1a73e8;font-weight:600;");
                            content.AddContent(2, n);
                            content.CloseElement();
                        }
                        else
                        {
                            content.AddContent(3, n);
                        }
                    });
                }
            }));
            builder.CloseComponent();
            // ADD is disabled while already adding. EDIT is disabled while editing or when no
            // aircraft is selected.
            AddButton(builder, 14, Variant.Filled, "purple-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnAddClicked),
                mode == AircraftFormMode.Add, "ADD");
            AddButton(builder, 15, Variant.Filled, "purple-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnEditClicked),
                mode == AircraftFormMode.Edit || string.IsNullOrWhiteSpace(selectedAircraftName), "EDIT");
            builder.CloseElement();

            // The form exists in the tree only outside None, so Cancel or a successful save
            // removes it entirely.
            if (mode != AircraftFormMode.None)
            {
                builder.OpenRegion(16);
                BuildAircraftForm(builder);
                builder.CloseRegion();
            }
            builder.CloseElement();
        }

        private void BuildAircraftForm(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "aircraft-form");

            builder.OpenComponent<MudTextField<string>>(2);
            builder.AddComponentParameter(3, "Label", "Aircraft Name (canonical)");
            builder.AddComponentParameter(4, "Variant", Variant.Outlined);
            builder.AddComponentParameter(5, "Margin", Margin.Dense);
            // The name is read-only in Edit because the PUT URL, the Panels folder and the
            // checklist key are all derived from it.
            builder.AddComponentParameter(6, "ReadOnly", mode == AircraftFormMode.Edit);
            builder.AddComponentParameter(7, "HelperText", "A generic name, not the provider's (A320, not Fenix A320). It is also its Panels folder and its checklist, and cannot change later.");
            builder.AddComponentParameter(8, "HelperTextOnFocus", false);
            builder.AddComponentParameter(9, "Class", "full-row");
            builder.AddComponentParameter(10, "Value", form.Name);
            // Writes straight into form.Name, which the folder line below, PhaseChecklistKey and
            // every save or AI request read.
            builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, v => form.Name = v));
            builder.CloseComponent();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "full-row");
            builder.AddAttribute(14, "style", "margin:2px 0 4px 0; color:#5f6368; font-size:13px;");
            builder.AddMarkupContent(15, "Folder and checklist: ");
            builder.OpenElement(16, "b");
            // Shows the trimmed name, the same value ApplyMappingSelectorsToForm stores as
            // FolderCHK.
            builder.AddContent(17, string.IsNullOrWhiteSpace(form.Name) ? "(the name above)" : form.Name.Trim());
            builder.CloseElement();
            if (mode == AircraftFormMode.Edit)
            {
                builder.OpenElement(18, "span");
                builder.AddContent(19, " - ");
                builder.AddContent(20, HasPanels(form.Name) ? "folder in Panels" : "no folder yet (Confirm creates it)");
                builder.AddMarkupContent(21, ", ");
                // Item total across all sections: sections with 5 and 7 items read "checklist 12
                // items".
                builder.AddContent(22, phaseSections.Count != 0
                    ? $"checklist {phaseSections.Sum(s => s.Items)} items"
                    : "no checklist yet (Checklist from PDF)");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(23, "<span> - Confirm creates the folder</span>");
            }
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "aircraft-map-row");
            builder.OpenComponent<MudSelect<string>>(26);
            builder.AddComponentParameter(27, "Value", selectedMobiFlight);
            // A cleared select reports null, which is stored as empty.
            builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, v => selectedMobiFlight = v ?? string.Empty));
            builder.AddComponentParameter(29, "Label", "MobiFlight name (provider)");
            builder.AddComponentParameter(30, "Variant", Variant.Outlined);
            builder.AddComponentParameter(31, "Dense", true);
            builder.AddComponentParameter(32, "Clearable", true);
            builder.AddComponentParameter(33, "HelperText", mode == AircraftFormMode.Add ? "Added with Confirm" : "e.g. FenixA320 CFM SL for A320");
            builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var n in mobiFlightAircraftNames)
                    AddSelectItem(items, 0, n, Text(n));
            }));
            builder.CloseComponent();
            // Add provider exists only in Edit. In Add, the picked provider is posted by
            // OnConfirmForm once the aircraft is created.
            if (mode == AircraftFormMode.Edit)
            {
                AddButton(builder, 35, Variant.Filled, "purple-button",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnAddMobiFlightDetailClicked),
                    busy || string.IsNullOrWhiteSpace(form.Name) || string.IsNullOrWhiteSpace(selectedMobiFlight),
                    "Add provider");
            }
            builder.CloseElement();

            builder.OpenComponent<MudTable<AircraftMobiFlightDetailDto>>(36);
            // The list instance is replaced on each reload, so the table renders from the new list
            // on the next render.
            builder.AddComponentParameter(37, "Items", mobiFlightDetails);
            builder.AddComponentParameter(38, "Dense", true);
            builder.AddComponentParameter(39, "Hover", true);
            builder.AddComponentParameter(40, "Class", "mobi-detail-table");
            builder.AddComponentParameter(41, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(0);
                header.AddComponentParameter(1, "ChildContent", Text("Model"));
                header.CloseComponent();
                header.OpenComponent<MudTh>(2);
                header.AddComponentParameter(3, "ChildContent", Text("MobiFlight name"));
                header.CloseComponent();
                header.OpenComponent<MudTh>(4);
                header.CloseComponent();
            }));
            // RowTemplate receives each detail as context, and the delete button captures that
            // row's Id.
            builder.AddComponentParameter(42, "RowTemplate", (RenderFragment<AircraftMobiFlightDetailDto>)(context => row =>
            {
                row.OpenComponent<MudTd>(0);
                row.AddComponentParameter(1, "DataLabel", "Model");
                row.AddComponentParameter(2, "ChildContent", Text(context.CanonicalCode));
                row.CloseComponent();
                row.OpenComponent<MudTd>(3);
                row.AddComponentParameter(4, "DataLabel", "MobiFlight name");
                row.AddComponentParameter(5, "ChildContent", Text(context.MobiFlightName));
                row.CloseComponent();
                row.OpenComponent<MudTd>(6);
                row.AddComponentParameter(7, "DataLabel", "");
                row.AddComponentParameter(8, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.OpenComponent<MudIconButton>(0);
                    cell.AddComponentParameter(1, "Icon", Icons.Material.Filled.Delete);
                    cell.AddComponentParameter(2, "Size", Size.Small);
                    cell.AddComponentParameter(3, "Color", Color.Error);
                    cell.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteMobiFlightDetailClicked(context.Id)));
                    cell.CloseComponent();
                }));
                row.CloseComponent();
            }));
            builder.CloseComponent();

            // The phases block sits under the provider table in its own region, so its sequence
            // numbers start at 0.
            builder.OpenRegion(43);
            BuildPhases(builder);
            builder.CloseRegion();

            // These performance fields bind directly to form. Only the climb rate gets a range, 0
            // to 10000, and helper text.
            AddNumberField(builder, 44, "Max takeoff weight (kg)", form.MaxTakeoffWeight, v => form.MaxTakeoffWeight = v);
            AddNumberField(builder, 45, "Max landing weight (kg)", form.MaxLandingWeight, v => form.MaxLandingWeight = v);
            AddNumberField(builder, 46, "Takeoff length (m)", form.TOLength, v => form.TOLength = v);
            AddNumberField(builder, 47, "Landing length (m)", form.LandingLenght, v => form.LandingLenght = v);
            AddNumberField(builder, 48, "Max climb rate (ft/min)", form.MaxClimbRateFpm, v => form.MaxClimbRateFpm = v,
                0, 10000, "Best sustained climb, used by the terrain alert in MovingMap.");

            // Cruise speed uses a text field typed as int instead of AddNumberField, so it carries
            // no Min or Max.
            builder.OpenComponent<MudTextField<int>>(49);
            builder.AddComponentParameter(50, "Label", "Cruise speed (kt)");
            builder.AddComponentParameter(51, "HelperText", "Saved with the aircraft; the AI fills it when blank.");
            builder.AddComponentParameter(52, "HelperTextOnFocus", false);
            builder.AddComponentParameter(53, "Variant", Variant.Outlined);
            builder.AddComponentParameter(54, "Margin", Margin.Dense);
            builder.AddComponentParameter(55, "Value", form.CruiseSpeed);
            builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<int>(this, v => form.CruiseSpeed = v));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(57);
            builder.AddComponentParameter(58, "Label", "Comment");
            builder.AddComponentParameter(59, "Variant", Variant.Outlined);
            builder.AddComponentParameter(60, "Margin", Margin.Dense);
            builder.AddComponentParameter(61, "Lines", 2);
            builder.AddComponentParameter(62, "Class", "full-row");
            builder.AddComponentParameter(63, "Value", form.Comment);
            builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<string>(this, v => form.Comment = v));
            builder.CloseComponent();

            AddText(builder, 65, Typo.caption, "full-row", "color:#5f6368; margin-top:8px;", Text(
                "Approach flap steps (kt IAS), in the order the aircraft extends them: the speed at which each step is selected. " +
                "Step 1-4 = flaps 1, 2, 3, FULL on an A320; flaps 1, 5, 15, 30 on a 737. Leave 0 if not applicable."));
            // Each flap step is limited to 0–400 kt in its field, and 0 marks a step as not used.
            AddNumberField(builder, 66, "Flap step 1 (kt)", form.Flaps1, v => form.Flaps1 = v, 0, 400);
            AddNumberField(builder, 67, "Flap step 2 (kt)", form.Flaps2, v => form.Flaps2 = v, 0, 400);
            AddNumberField(builder, 68, "Flap step 3 (kt)", form.Flaps3, v => form.Flaps3 = v, 0, 400);
            AddNumberField(builder, 69, "Flap step 4 (kt)", form.Flaps4, v => form.Flaps4 = v, 0, 400);
            AddNumberField(builder, 70, "Flap step 5 (kt)", form.Flaps5, v => form.Flaps5 = v, 0, 400);

            // The automation values sit in an expansion panel. Its title recomputes the set count
            // on every render, so it follows typing and AI fills.
            builder.OpenComponent<MudExpansionPanels>(71);
            builder.AddComponentParameter(72, "Class", "full-row");
            builder.AddComponentParameter(73, "Elevation", 0);
            builder.AddComponentParameter(74, "Style", "margin-top:8px; border:1px solid #dcdcdc; border-radius:8px;");
            builder.AddComponentParameter(75, "ChildContent", (RenderFragment)(panels =>
            {
                panels.OpenComponent<MudExpansionPanel>(0);
                panels.AddComponentParameter(1, "Expanded", false);
                panels.AddComponentParameter(2, "TitleContent", (RenderFragment)(title =>
                {
                    title.OpenElement(0, "div");
                    title.AddAttribute(1, "style", "display:flex; align-items:baseline; gap:10px; flex-wrap:wrap;");
                    AddText(title, 2, Typo.subtitle2, null, null, Markup("<b>Flight automation values</b>"));
                    AddText(title, 3, Typo.caption, null, "color:#5f6368;",
                        Text($"Only needed for automation - {AutomationFilledCount} of {AutomationTotalCount} set"));
                    title.CloseElement();
                }));
                // BuildAutomationFields is converted to a RenderFragment by method group, so the
                // field list is rebuilt each time the panel renders.
                panels.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildAutomationFields);
                panels.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "full-row");
            builder.AddAttribute(78, "style", "display: flex; gap: 8px; margin-top: 8px;");
            // The AI button is disabled only while its own request runs, not while busy is set by
            // a save.
            AddButton(builder, 79, Variant.Filled, "ai-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnAiFillClicked),
                aiBusy, aiBusy ? "AI…" : "Fill from AI");
            builder.AddMarkupContent(80, "<div style=\"flex: 1;\"></div>");
            // Cancel is not disabled in any state, even during a save; it only resets local state.
            AddButton(builder, 81, Variant.Outlined, null,
                EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelForm),
                false, "Cancel");
            // Confirm shows "Saving…" and is disabled while busy, which also covers provider add
            // and delete requests.
            AddButton(builder, 82, Variant.Filled, "purple-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirmForm),
                busy, busy ? "Saving…" : "Confirm");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildPhases(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "full-row");
            builder.AddAttribute(2, "style", "margin-top:10px; border:1px solid #dcdcdc; border-radius:8px; padding:8px;");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "display:flex; align-items:center; gap:8px; flex-wrap:wrap;");
            AddText(builder, 5, Typo.subtitle2, null, null, Markup("<b>Phases of this aircraft</b>"));
            // The section count and its wording come from phaseSections, which
            // LoadPhaseSectionsAsync fills when an aircraft is loaded for edit.
            AddText(builder, 6, Typo.caption, null, "color:#5f6368;", Text(phaseSections.Count == 0
                ? "no checklist for this aircraft yet"
                : $"{phaseSections.Count} sections of its checklist"));
            builder.CloseElement();
            AddText(builder, 7, Typo.caption, null, "color:#5f6368; display:block; margin:2px 0 6px 0;",
                Text("Each section of the checklist (as extracted from its PDF) is a phase of this aircraft, in this order."));
            // The table is left out entirely when there are no sections; only the caption remains.
            if (phaseSections.Count > 0)
            {
                builder.OpenComponent<MudSimpleTable>(8);
                builder.AddComponentParameter(9, "Dense", true);
                builder.AddComponentParameter(10, "Hover", true);
                builder.AddComponentParameter(11, "Style", "font-size:13px;");
                builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(table =>
                {
                    table.AddMarkupContent(0, "<thead><tr><th style=\"width:32px;\">#</th><th>Phase (checklist section)</th><th style=\"width:60px;\">Items</th></tr></thead>");
                    table.OpenElement(1, "tbody");
                    // One row per section, in list order: Order, the section name in monospace,
                    // and its item count.
                    foreach (var section in phaseSections)
                    {
                        table.OpenElement(2, "tr");
                        table.OpenElement(3, "td");
                        table.AddContent(4, section.Order);
                        table.CloseElement();
                        table.OpenElement(5, "td");
                        table.AddAttribute(6, "style", "font-family:Consolas,monospace;");
                        table.AddContent(7, section.Section);
                        table.CloseElement();
                        table.OpenElement(8, "td");
                        table.AddContent(9, section.Items);
                        table.CloseElement();
                        table.CloseElement();
                    }
                    table.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        private void BuildAutomationFields(RenderTreeBuilder builder)
        {
            AddText(builder, 0, Typo.caption, null, "color:#5f6368; margin-bottom:6px; display:block;", Text(
                "These limits are only used when you prepare an automation (ADSB replay, AIRCRAFT TO, SIM ILS). If you do not use it, " +
                "leave them empty. 0 = not set: the automation assumes nothing, tells you and leaves that function manual."));
            // The order of the groups and of their fields defines the layout: each group gets a
            // bold title and a two-column grid.
            foreach (var group in AutomationGroups)
            {
                // Sequence numbers repeat on each loop iteration, which is the usual pattern for
                // loops in a render tree.
                AddText(builder, 1, Typo.caption, null, "margin-top:6px; display:block;", title =>
                {
                    title.OpenElement(0, "b");
                    title.AddContent(1, group.Title);
                    title.CloseElement();
                });
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "style", "display:grid; grid-template-columns: 1fr 1fr; gap: 8px 12px;");
                foreach (var field in group.Fields)
                {
                    builder.OpenComponent<MudTooltip>(4);
                    // The tooltip text is recomputed on every render, so it follows aiFilled and
                    // aiRanOnce after an AI run.
                    builder.AddComponentParameter(5, "Text", AutomationTooltip(field));
                    builder.AddComponentParameter(6, "Placement", Placement.Top);
                    builder.AddComponentParameter(7, "RootStyle", "display:block; width:100%;");
                    // The lambda captures this iteration's field, so each numeric field reads and
                    // writes its own column within 0–60000, with its label coloured by
                    // AutomationLabelClass.
                    builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(inner =>
                        AddNumberField(inner, 0, field.Label, AutomationValue(field.Column),
                            v => SetAutomationValue(field.Column, v), 0, 60000, null, AutomationLabelClass(field.Column))));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
        }

        private void BuildChecklistImportCard(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tools-card");
            AddText(builder, 2, Typo.h6, "mb-2", null, Text("Import Checklist from PDF"));
            AddText(builder, 3, Typo.caption, "mb-3", "color:#5f6368;", Markup(
                "Load a PDF structured as <i>Challenge / Response</i> by sections\n" +
                "(for example, <b>AIRCRAFT ACCEPTANCE</b>, <b>BEFORE STARTING ENGINE</b>, ...).\n" +
                "Only <b>Normal Procedures</b> are extracted; Emergency procedures are ignored.\n" +
                "AI generates the tab-delimited TXT; review it and click Import to insert it\n" +
                "into <code>checklistsT</code>, replacing existing rows for this aircraft."));

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display: flex; gap: 8px; align-items: center; margin-bottom: 8px;");
            builder.OpenComponent<MudSelect<string>>(6);
            // The target can also change from outside this card: ModelChosen sets extractAircraft
            // whenever an aircraft is loaded for edit or saved.
            builder.AddComponentParameter(7, "Value", extractAircraft);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, v => extractAircraft = v));
            builder.AddComponentParameter(9, "Label", "Aircraft (target)");
            builder.AddComponentParameter(10, "Variant", Variant.Outlined);
            builder.AddComponentParameter(11, "Dense", true);
            builder.AddComponentParameter(12, "Style", "flex: 1;");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(items =>
            {
                // Offers the same names as the EDIT select, without the panels marker.
                foreach (var n in aircraftNames)
                    AddSelectItem(items, 0, n, Text(n));
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<MudFileUpload<IBrowserFile>>(14);
            // A new pick goes through OnPdfPicked, which also clears any previous preview.
            builder.AddComponentParameter(15, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, OnPdfPicked));
            builder.AddComponentParameter(16, "Accept", ".pdf");
            builder.AddComponentParameter(17, "Class", "mb-2");
            builder.AddComponentParameter(18, "ActivatorContent", (RenderFragment)(activator =>
            {
                activator.OpenComponent<MudButton>(0);
                activator.AddComponentParameter(1, "HtmlTag", "label");
                activator.AddComponentParameter(2, "Variant", Variant.Filled);
                activator.AddComponentParameter(3, "Class", "purple-button");
                activator.AddComponentParameter(4, "Size", Size.Small);
                // The button shows the picked file's name once one is chosen.
                activator.AddComponentParameter(5, "ChildContent", Text(pickedPdf == null ? "Pick PDF" : pickedPdf.Name));
                activator.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "display: flex; gap: 8px; margin-bottom: 8px;");
            // Disabled under the same conditions OnExtractClicked checks, and also while an
            // extraction runs.
            AddButton(builder, 21, Variant.Filled, "ai-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnExtractClicked),
                extractBusy || pickedPdf == null || string.IsNullOrWhiteSpace(extractAircraft),
                extractBusy ? "Extracting…" : "Extract with AI");
            builder.OpenComponent<MudTooltip>(22);
            builder.AddComponentParameter(23, "Text", "Standard: the prompt that has always been used. Blocks in two columns: a second prompt, for checklists laid out as titled blocks in two columns with sub-items (SamLee) - try it when the standard result does not match the PDF.");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudSelect<string>>(0);
                tip.AddComponentParameter(1, "Dense", true);
                tip.AddComponentParameter(2, "Margin", Margin.Dense);
                tip.AddComponentParameter(3, "Variant", Variant.Outlined);
                tip.AddComponentParameter(4, "Style", "min-width:210px;");
                tip.AddComponentParameter(5, "Value", extractLayout);
                // The values "standard" and "blocks" are sent verbatim as the layout form field.
                tip.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, v => extractLayout = v));
                tip.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
                {
                    AddSelectItem(items, 0, "standard", Text("Standard prompt"));
                    AddSelectItem(items, 1, "blocks", Text("Blocks in two columns"));
                }));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "<div style=\"flex: 1;\"></div>");
            // Disabled while importing or when there is no text. A blank target aircraft is
            // checked inside OnImportClicked instead.
            AddButton(builder, 26, Variant.Filled, "purple-button",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnImportClicked),
                importBusy || string.IsNullOrWhiteSpace(extractedTxt),
                importBusy ? "Importing…" : "Import → DB");
            builder.CloseElement();

            // The preview appears once text exists or while extracting, and disappears if the user
            // deletes all of the text.
            if (!string.IsNullOrEmpty(extractedTxt) || extractBusy)
            {
                AddText(builder, 27, Typo.caption, null, "color:#5f6368;", Text("Preview / edit (tab-separated):"));
                builder.OpenComponent<MudTextField<string>>(28);
                builder.AddComponentParameter(29, "Variant", Variant.Outlined);
                builder.AddComponentParameter(30, "Margin", Margin.Dense);
                builder.AddComponentParameter(31, "Lines", 14);
                builder.AddComponentParameter(32, "Style", "font-family: monospace; font-size: 12px;");
                builder.AddComponentParameter(33, "Value", extractedTxt);
                // Edits write back to extractedTxt, which is exactly what Import sends.
                builder.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<string>(this, v => extractedTxt = v));
                builder.CloseComponent();
            }
            // The hint about generating phase rules on the Checklists page is shown only when
            // Edition.IsCommunity is false.
            if (!Edition.IsCommunity)
            {
                AddText(builder, 35, Typo.caption, "mt-3", "color:#5f6368;", Markup(
                    "Automatic checklists: after the import, check the sections on the <b>Checklists</b> page and generate\n" +
                    "the phase rules there (once per aircraft)."));
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Text adds its string as plain content, so characters like &lt; show literally. Markup,
        /// below, inserts its string as HTML so tags such as &lt;b&gt; render. Markup is called
        /// here only with constant strings, and server data such as aircraft names goes through
        /// Text.
        /// </summary>
        private static RenderFragment Text(string text) => b => b.AddContent(0, text);

        private static RenderFragment Markup(string html) => b => b.AddMarkupContent(0, html);

        /// <summary>
        /// Class and style are added only when non-null, so null keeps MudText's default. The
        /// region keeps the inner sequence numbers apart from the caller's.
        /// </summary>
        private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string cssClass, string style, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            if (cssClass != null) builder.AddComponentParameter(2, "Class", cssClass);
            if (style != null) builder.AddComponentParameter(3, "Style", style);
            builder.AddComponentParameter(4, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Value is what the select reports, and ChildContent is only what the list shows. This
        /// lets the EDIT select style a name without changing the value it returns.
        /// </summary>
        private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelectItem<string>>(0);
            builder.AddComponentParameter(1, "Value", value);
            builder.AddComponentParameter(2, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every button here is small and labelled with plain text. A null cssClass leaves
        /// MudButton's default class.
        /// </summary>
        private static void AddButton(RenderTreeBuilder builder, int sequence, Variant variant, string cssClass,
            EventCallback<MouseEventArgs> onClick, bool disabled, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", variant);
            if (cssClass != null) builder.AddComponentParameter(2, "Class", cssClass);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddComponentParameter(4, "OnClick", onClick);
            builder.AddComponentParameter(5, "Disabled", disabled);
            builder.AddComponentParameter(6, "ChildContent", Text(text));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// An instance method rather than static because EventCallback.Factory.Create needs this
        /// component as receiver, which makes it re-render after setValue runs. Min, Max,
        /// HelperText and Class are passed only when supplied.
        /// </summary>
        private void AddNumberField(RenderTreeBuilder builder, int sequence, string label, int value, Action<int> setValue,
            int? min = null, int? max = null, string helperText = null, string cssClass = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudNumericField<int>>(0);
            builder.AddComponentParameter(1, "Label", label);
            if (min.HasValue) builder.AddComponentParameter(2, "Min", min.Value);
            if (max.HasValue) builder.AddComponentParameter(3, "Max", max.Value);
            if (helperText != null)
            {
                builder.AddComponentParameter(4, "HelperText", helperText);
                builder.AddComponentParameter(5, "HelperTextOnFocus", false);
            }
            if (cssClass != null) builder.AddComponentParameter(6, "Class", cssClass);
            builder.AddComponentParameter(7, "Variant", Variant.Outlined);
            builder.AddComponentParameter(8, "Margin", Margin.Dense);
            builder.AddComponentParameter(9, "Value", value);
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, setValue));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
