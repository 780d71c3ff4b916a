using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyvaNiaBlazorClient.Pages;

// Code-behind del componente Checklists (página /checklist del cliente Blazor).
// Contiene la lógica en C#: eventos y llamadas a la API.
public partial class Checklists : ComponentBase
{
    // Actualiza el campo Prioritary del item cuando cambia lo en el checklist
    private async Task OnPriorityChanged(ChecklistItem item, bool value)
    {
        // The change is applied locally before the request so the checkbox responds at once. Both
        // failure paths put back the opposite value.
        item.Prioritary = value;
        prioritary = value;
        StateHasChanged();  // refresca el checklist (UI)

        try
        {
            // Datos del item a persistir.
            var data = new
            {
                aircraft = item.Aircraft,
                nameC = item.NameC,
                sequence = item.Sequence,
                Keywords = item.Keywords,
                Comments = item.Comments,
                NameOp = item.NameOp,
                FileName = item.FileName,
                prioritary = value
            };

            // Llama a un endpoint de la API (/api/checklists/update) para persistir el cambio.
            var response = await Http.PostAsJsonAsync("api/checklists/update", data);
            if (response.IsSuccessStatusCode) // Notifica con un toast (Snackbar)
            {
                Snackbar.Add(value ? "Checklist item checked" : "Checklist item unchecked", Severity.Success);
            }
            else
            {
                // Si falla: revierte el cambio y avisa del error.
                item.Prioritary = !value;
                var errorContent = await response.Content.ReadAsStringAsync();
                Snackbar.Add($"Priority update failed: {errorContent}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            item.Prioritary = !value;
            Snackbar.Add($"Priority update error: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Runs on every path so that a reverted value is drawn again.
            StateHasChanged();
        }
    }

    // Recarga el checklist solo con los prioritarios o sin filtro
    private async Task OnPriorityFilterChanged(bool value)
    {
        Prioritary = value;
        await LoadChecklists();
    }

    // Solicita los fallos disponibles para el tipo de aeronave seleccionado y actualiza el combo
    private async Task LoadFailures()
    {
        if (string.IsNullOrWhiteSpace(selectedAircraft)) return;

        try
        {
            var list = await Http.GetFromJsonAsync<List<string>>(
                $"api/checklists/failures?aircraft={Uri.EscapeDataString(selectedAircraft)}");
            failures = list ?? new List<string>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error loading failures: " + ex.Message);
            failures = new List<string>();
        }
    }

    // Aqui manejamos la seleccion de fallos del combo
    private async Task OnFailureChanged(string value)
    {
        selectedFailure = value;

        // The selected failure is stored even when it is empty or no aircraft is set, so the combo
        // keeps its value. Only the lookup is skipped.
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(selectedAircraft))
            return;

        try
        {
            // Primero obtenemos las paginas del QRH para este fallo
            var pagesUrl = $"api/failures/search?failure={Uri.EscapeDataString(value)}&aircraft={Uri.EscapeDataString(selectedAircraft)}";
            var failureResult = await Http.GetFromJsonAsync<FailureSearchResult>(pagesUrl);

            if (failureResult == null || string.IsNullOrWhiteSpace(failureResult.Page))
            {
                Snackbar.Add($"No page range found for failure '{value}'", Severity.Warning);
                return;
            }

            // Parse the page range (e.g. "630-631" or just "630")
            var pageRange = failureResult.Page.Trim();
            int startPage, endPage;

            // The page value is either "start-end" or a single page. A single page gives an equal
            // start and end, for example "630" becomes 630 to 630. Non-numeric text makes
            // int.Parse throw, and the catch below reports it.
            if (pageRange.Contains('-'))
            {
                var parts = pageRange.Split('-');
                startPage = int.Parse(parts[0].Trim());
                endPage = int.Parse(parts[1].Trim());
            }
            else
            {
                startPage = int.Parse(pageRange);
                endPage = startPage;
            }

            // Ahora extraemos estas páginas del QRH
            var extractUrl = "api/checklists/extract-pdf-pages";
            var extractPayload = new
            {
                aircraft = selectedAircraft,
                btnOp = "QRH",  // QRH is the default manual for failures
                startPage,
                endPage
            };

            var extractResponse = await Http.PostAsJsonAsync(extractUrl, extractPayload);
            if (extractResponse.IsSuccessStatusCode)
            {
                var result = await extractResponse.Content.ReadFromJsonAsync<HighlightPdfResponse>();
                // The viewer opens only when the server both found the pages and returned data. A
                // success status alone is not enough.
                if (result?.Found == true && !string.IsNullOrWhiteSpace(result.PdfDataUrl))
                {
                    pdfDataUrl = result.PdfDataUrl;
                    showPdfViewer = true;
                    Snackbar.Add($"Showing QRH pages {startPage}-{endPage} for '{value}'", Severity.Success);
                }
                else
                {
                    Snackbar.Add("Could not extract pages from QRH", Severity.Warning);
                }
            }
            else
            {
                var errorContent = await extractResponse.Content.ReadAsStringAsync();
                Snackbar.Add($"Error: {errorContent}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading failure pages: {ex.Message}", Severity.Error);
        }
    }

    // Elegir un panel y mostrar su imagen.
    // "ALL" vuelve a la lista completa de panels de la aeronave.
    private async Task OnPanelSelected(string value)
    {
        selectedPanel = value;
        // "ALL" restores the full panel list of the aircraft and opens no image. ShowPanelImage
        // also refuses "ALL".
        if (string.Equals(value, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            panels = _allPanelsForAircraft;
            return;
        }
        await ShowPanelImage();
    }

    // Pide al servidor la PNG correspondiente a (aircraft, panel seleccionado) y
    // la abre en un overlay.
    private async Task ShowPanelImage()
    {
        if (string.IsNullOrWhiteSpace(selectedPanel) ||
            string.IsNullOrWhiteSpace(selectedAircraft) ||
            string.Equals(selectedPanel, "ALL", StringComparison.OrdinalIgnoreCase))
        {
            Snackbar.Add("Select an aircraft and a specific panel first", Severity.Warning);
            return;
        }

        try
        {
            var url = $"api/checklists/panel-image/{Uri.EscapeDataString(selectedAircraft)}/{Uri.EscapeDataString(selectedPanel)}";
            var result = await Http.GetFromJsonAsync<PanelImageResponse>(url);
            if (result == null || string.IsNullOrWhiteSpace(result.ImageDataUrl))
            {
                Snackbar.Add("Panel image not found on server", Severity.Error);
                return;
            }

            // The server path is kept because the overlay and later searches work on that exact
            // file. The local name is built as panel name plus ".png".
            _currentPanelPath = result.Path;
            panelOverlayDataUrl = result.ImageDataUrl;
            showPanelOverlay = true;
            // Makes OnAfterRenderAsync initialise the overlay once the canvas has been rendered.
            _panelOverlayNeedsInit = true;
            path = selectedPanel + ".png";
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading panel image: {ex.Message}", Severity.Error);
        }
    }

    // Inicializa el overlay de panel una vez que el <canvas> ya esta en el DOM
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The canvas only exists after the overlay has rendered, so the overlay is set up here
        // rather than in ShowPanelImage. The flag is cleared before the first await so that a
        // render triggered during the JS call does not run the setup a second time.
        if (_panelOverlayNeedsInit && showPanelOverlay)
        {
            _panelOverlayNeedsInit = false;
            // One .NET reference is created and reused for every later overlay, so the JS side
            // keeps calling back into this same component instance.
            _panelDotNetRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("initPanelImageOverlay", _panelDotNetRef);
            // The zone of the current panel decides which controls ZoneControls shows and counts
            // in the bulk selector.
            _bulkZone = PanelZone(selectedPanel);
            // Si los controles cargados son de otra aeronave, se recargan.
            if (_controlsAircraft != selectedAircraft)
            {
                await LoadControlsAsync();
                StateHasChanged();
            }
        }

        if (showPdfViewer)
        {
            // Focus on the PDF viewer
            try
            {
                await pdfViewerDiv.FocusAsync();
            }
            catch { }
        }
    }

    // ==================== CONTROLES de los checklists (modo bulk en el panel) ====================

    // El panel "...GLARESHIELD..." es de la zona MCP.
    private static string PanelZone(string panel) =>
        (panel ?? "").Contains("glareshield", StringComparison.OrdinalIgnoreCase)
            ? "mcp"
            : (DetectPanelZone(panel) ?? "other");

    // Panel visible = los de su zona + los de la zona desconocida.
    private IEnumerable<ControlItem> ZoneControls =>
        _bulkZone.Length == 0
            ? (IEnumerable<ControlItem>)_controls
            : _controls.Where(c => c.Zone.Length == 0 || c.Zone == _bulkZone);

    /// <summary>
    /// A control counts as placed once it has a panel file name, even if no highlight box was
    /// stored.
    /// </summary>
    private static bool IsDone(ControlItem c) => !string.IsNullOrWhiteSpace(c.FileName);

    private string BulkSelectLabel => _controls.Count == 0
        ? "Checklist controls (none yet)"
        : $"Checklist controls ({ZoneControls.Count(IsDone)} / {ZoneControls.Count()} done)";

    /// <summary>
    /// A tick means placed with a box and a pencil means placed without a box. Rows above 1 show a
    /// count, for example "(x3)", and Rows 0 marks a control that came from the panel rather than
    /// from a checklist row.
    /// </summary>
    private static string ControlCaption(ControlItem c) =>
        (IsDone(c) ? (string.IsNullOrWhiteSpace(c.HighlightBox) ? "✎ " : "✓ ") : "")
        + c.NameC + (c.Rows > 1 ? $" (x{c.Rows})" : (c.Rows == 0 ? "  · panel" : ""));

    // Trae del servidor la definición de los controles del checklist (catálogo)
    private async Task LoadControlsAsync()
    {
        // Without an aircraft the list is left as it is. On an error the old list and its aircraft
        // tag are also kept, so the next overlay retries the load.
        if (string.IsNullOrWhiteSpace(selectedAircraft)) return;
        try
        {
            var list = await Http.GetFromJsonAsync<List<ControlItem>>(
                $"api/ChecklistControls/items?aircraft={Uri.EscapeDataString(selectedAircraft)}");
            _controls = list ?? new List<ControlItem>();
            _controlsAircraft = selectedAircraft;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Checklists] controls not loaded: {ex.Message}");
        }
    }

    // Manda a la IA la identificación de los controles del checklist de la aeronave
    private async Task GenerateControlsAsync()
    {
        if (string.IsNullOrWhiteSpace(selectedAircraft))
        {
            Snackbar.Add("Select an aircraft first", Severity.Warning);
            return;
        }
        // Marks the bulk tools busy while the AI runs, and the finally block clears it on every
        // path.
        _bulkBusy = true;
        StateHasChanged();
        try
        {
            var resp = await Http.PostAsync(
                $"api/ChecklistControls/generate?aircraft={Uri.EscapeDataString(selectedAircraft)}", null);
            if (!resp.IsSuccessStatusCode)
            {
                Snackbar.Add("AI: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
                return;
            }
            await LoadControlsAsync();
            // The count covers every control loaded for the aircraft after the reload, not only
            // the newly generated ones.
            Snackbar.Add($"{_controls.Count} checklist items are controls ({selectedAircraft})", Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("AI: " + ex.Message, Severity.Error);
        }
        finally
        {
            _bulkBusy = false;
            StateHasChanged();
        }
    }

    private bool HasPending => !string.IsNullOrWhiteSpace(_pendingNameC);

    // Pide al servidor los controles del panel de cabina que no estan en el checklist
    private async Task GeneratePanelControlsAsync()
    {
        if (string.IsNullOrWhiteSpace(selectedAircraft))
        {
            Snackbar.Add("Select an aircraft first", Severity.Warning);
            return;
        }
        _bulkBusy = true;
        StateHasChanged();
        try
        {
            var resp = await Http.PostAsync(
                $"api/ChecklistControls/generate-panel?aircraft={Uri.EscapeDataString(selectedAircraft)}", null);
            if (!resp.IsSuccessStatusCode)
            {
                Snackbar.Add("AI: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
                return;
            }
            // The count is taken before the reload so the message reports only the new panel
            // controls, for example 40 before and 52 after gives "12 more".
            var before = _controls.Count;
            await LoadControlsAsync();
            Snackbar.Add($"{_controls.Count - before} more controls of the {selectedAircraft} cockpit (marked \"panel\")",
                Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add("AI: " + ex.Message, Severity.Error);
        }
        finally
        {
            _bulkBusy = false;
            StateHasChanged();
        }
    }

    // Elige un control: el texto a buscar es su NameOp si ya lo tiene,
    // si no su NameC; despues lo busca en el panel.
    private async Task OnBulkControlSelected(string nameC)
    {
        // A found box that was never saved is dropped as soon as another control is picked.
        // Picking the same control again drops it silently.
        if (HasPending && _pendingNameC != nameC)
            Snackbar.Add($"\"{_pendingNameC}\" was not saved (press Save before moving on).", Severity.Warning);
        _pendingNameC = null;
        _pendingBox = "";
        _bulkLabel = nameC;
        var c = _controls.FirstOrDefault(x => x.NameC == nameC);
        // The search text is the stored NameOp when there is one, otherwise NameC. A null NameC
        // becomes "".
        _bulkText = !string.IsNullOrWhiteSpace(c?.NameOp) ? c!.NameOp : (nameC ?? "");
        await FindBulkInPanelAsync();
    }

    // Busca el texto del control seleccionado en el panel actual y deja
    // pendiente de guardar la caja encontrada.
    private async Task FindBulkInPanelAsync()
    {
        var text = _bulkText.Trim();
        if (text.Length == 0 || string.IsNullOrWhiteSpace(selectedAircraft) || string.IsNullOrWhiteSpace(selectedPanel)) return;
        _bulkBusy = true;
        StateHasChanged();
        try
        {
            var resp = await Http.PostAsJsonAsync("api/checklists/panel-search",
                new { aircraft = selectedAircraft, text, panel = selectedPanel, glareshield = (string?)null });
            var result = await resp.Content.ReadFromJsonAsync<PanelSearchResponse>();
            // A match is only accepted when it is on the panel that is open now. A hit on another
            // panel counts as not found, so the overlay never shows a different panel's image.
            if (result?.Found == true && string.Equals(result.Panel, selectedPanel, StringComparison.OrdinalIgnoreCase))
            {
                panelOverlayDataUrl = result.ImageDataUrl;
                _currentPanelPath = result.Path;
                // The box is only pending here. Nothing is written until SaveBulkItemAsync runs,
                // which is why HasPending guards that method.
                _pendingNameC = _bulkLabel;
                _pendingBox = result.HighlightBox ?? "";
                Snackbar.Add($"\"{text}\" found on this panel: press Save to write it on the rows of \"{_bulkLabel}\".", Severity.Success);
            }
            else
                Snackbar.Add($"\"{text}\" not found on this panel: adjust the text if needed (e.g. APU START) and double-click the control to write it.", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Search failed: " + ex.Message, Severity.Error);
        }
        finally
        {
            _bulkBusy = false;
            StateHasChanged();
        }
    }

    // Guarda lo PRESENTADO (texto y caja) como valores persistidos del control
    private async Task SaveBulkItemAsync()
    {
        // Only a control that was found and left pending can be saved. The text sent is the
        // presented text, which may have been edited after the search, and not the stored NameOp.
        if (!HasPending || string.IsNullOrWhiteSpace(selectedAircraft)) return;
        var nameC = _pendingNameC!;
        var text = _bulkText.Trim();
        if (text.Length == 0) { Snackbar.Add("The text (NameOp) is empty", Severity.Warning); return; }

        // Instantánea del estado previo (para poder deshacerlo).
        var prev = _controls.FirstOrDefault(x => x.NameC == nameC);
        var prevNameOp = prev?.NameOp ?? "";
        var prevFileName = prev?.FileName ?? "";
        var prevBox = prev?.HighlightBox ?? "";

        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsJsonAsync("api/ChecklistControls/save-item", new
            {
                aircraft = selectedAircraft,
                nameC,
                nameOp = text,
                panel = selectedPanel ?? "",
                highlightBox = _pendingBox
            });
        }
        catch (Exception ex)
        {
            Snackbar.Add("Not saved: " + ex.Message, Severity.Error);
            return;
        }
        if (!resp.IsSuccessStatusCode)
        {
            Snackbar.Add("Not saved: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
            return;
        }

        // Refleja lo guardado en la copia local del control.
        if (prev != null)
        {
            prev.NameOp = text;
            // The file name is derived from the panel name, the same way path is set in
            // ShowPanelImage, for example "OVERHEAD" becomes "OVERHEAD.png".
            prev.FileName = selectedPanel + ".png";
            prev.HighlightBox = _pendingBox;
        }
        // The undo record is reused when the same control is saved again, so the earlier ImagePath
        // it holds is kept. It is reset for any other control.
        if (_bulkUndo == null || _bulkUndo.NameC != nameC)
            _bulkUndo = new BulkUndo { ImagePath = "", NameC = nameC };
        _bulkUndo.RowsSaved = true;
        (_bulkUndo.PrevNameOp, _bulkUndo.PrevFileName, _bulkUndo.PrevBox) = (prevNameOp, prevFileName, prevBox);
        // A control with no checklist rows (Rows 0), or one missing from the local list, gets the
        // panel-control message instead of the row count.
        Snackbar.Add(prev?.Rows > 0
            ? $"\"{text}\" saved on {prev.Rows} row(s) of \"{nameC}\""
            : $"\"{text}\" saved (a panel control, not in the checklist)", Severity.Success);
        _pendingNameC = null;
        _pendingBox = "";
        StateHasChanged();
    }



    // Borra un item del checklist, previa confirmación.
    private async Task DeleteItemAsync(ChecklistItem item)
    {
        // Uses the browser confirm dialog, and nothing is sent if the user cancels.
        var ok = await JS.InvokeAsync<bool>("confirm",
            $"Delete item {item.Sequence} \"{item.NameC}\" from {item.Group}?");   // Pide confirmación al usuario y no lo borra si se cancela
        if (!ok) return;

        try
        {
            var resp = await Http.PostAsJsonAsync("api/checklists/delete-item",
                new { aircraft = item.Aircraft, group = item.Group, sequence = item.Sequence, nameC = item.NameC });
            if (resp.IsSuccessStatusCode)
            {
                await LoadChecklists();      // Vuelve a cargar la lista (la fila desaparece)
                Snackbar.Add("Item deleted", Severity.Success);
            }
            else
                Snackbar.Add("Delete failed: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Delete failed: " + ex.Message, Severity.Error);
        }
    }

    // ------- Insertar item en la checklist -------

    // Abre el dialogo para editar un item existente
    private void OpenEditDialog(ChecklistItem item)
    {
        _editMode = true;
        _insertNextTo = item;
        _insertName = item.NameC ?? "";
        _insertAction = item.Action ?? "";
        _insertMust = item.Prioritary;
        _insertVisible = true; // Muestra dialogo
    }

    /// <summary>
    /// One dialog serves both edit and insert. _editMode, set by whichever Open method ran last,
    /// decides which request is sent.
    /// </summary>
    private Task SaveItemDialogAsync() => _editMode ? EditItemAsync() : InsertItemAsync();

    // Corrige la redacción de un item ya existente; la posición y el tipo no se tocan
    private async Task EditItemAsync()
    {
        // An empty or whitespace name is ignored without any message, and the dialog stays open.
        if (_insertNextTo == null || string.IsNullOrWhiteSpace(_insertName)) return;
        _inserting = true;
        try
        {
            var resp = await Http.PostAsJsonAsync("api/checklists/edit-item", new
            {
                id = _insertNextTo.Id,
                nameC = _insertName.Trim(),
                action = _insertAction?.Trim() ?? "",
                prioritary = _insertMust
            });
            if (resp.IsSuccessStatusCode)
            {
                _insertVisible = false;
                await LoadChecklists();      // recarga la lista
                Snackbar.Add($"\"{_insertName.Trim()}\" saved", Severity.Success);
            }
            else
                Snackbar.Add("Save failed: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Save failed: " + ex.Message, Severity.Error);
        }
        finally { _inserting = false; StateHasChanged(); }
    }

    // Abre el dialogo sobre un item concreto; por defecto el nuevo va DEBAJO
    private void OpenInsertDialog(ChecklistItem item)
    {
        _editMode = false;
        _insertNextTo = item;
        _insertBefore = false;
        _insertName = "";
        _insertAction = "";
        // New items start as priority items and go below the chosen item unless the user changes
        // it.
        _insertMust = true;
        _insertVisible = true; // Muestra dialogo
    }

    // Crea el item en el sitio elegido y recarga la lista
    private async Task InsertItemAsync()
    {
        if (_insertNextTo == null || string.IsNullOrWhiteSpace(_insertName)) return;
        _inserting = true;
        try
        {
            var resp = await Http.PostAsJsonAsync("api/checklists/insert-item", new
            {
                id = _insertNextTo.Id,
                before = _insertBefore,
                nameC = _insertName.Trim(),
                action = _insertAction?.Trim() ?? "",
                prioritary = _insertMust
            });
            if (resp.IsSuccessStatusCode)
            {
                _insertVisible = false;
                await LoadChecklists();      // recarga la lista
                // The group named is the one of the neighbouring item, since the new item is
                // placed next to it.
                Snackbar.Add($"\"{_insertName.Trim()}\" inserted in {_insertNextTo.Group}", Severity.Success);
            }
            else
                Snackbar.Add("Insert failed: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Insert failed: " + ex.Message, Severity.Error);
        }
        finally { _inserting = false; StateHasChanged(); }
    }

    // Corrige el tipo de aproximación de un item ya existente.
    private async Task OnItemApproachTypeChanged(ChecklistItem item, string type)
    {
        // The old value is kept so the item can be reverted if the server rejects the change or
        // the request throws. A null type is stored as "", meaning common.
        var old = item.ApproachType;
        item.ApproachType = type ?? "";

        try
        {
            var tipo = item.ApproachType; // "" = común
            var resp = await Http.PostAsJsonAsync("api/checklists/approach-type", new
            {
                aircraft = item.Aircraft,
                group = item.Group,
                sequence = item.Sequence,
                nameC = item.NameC,
                approachType = tipo
            });
            if (!resp.IsSuccessStatusCode)
            {
                item.ApproachType = old;   // el servidor rechazó: volvemos atrás
                Snackbar.Add("Approach type not saved: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
            }
        }
        catch (Exception ex)
        {
            item.ApproachType = old;
            Snackbar.Add("Approach type not saved: " + ex.Message, Severity.Error);
        }

        StateHasChanged();
    }

    // ------- The checklist run: the section's Must items in ChecklistConfirmDialog -------

    [Inject] private IDialogService DialogService { get; set; } = default!;

    private async Task RunChecklistAsync(string group)
    {
        var items = checklistGroups.GetValueOrDefault(group)?.Where(i => i.Prioritary).ToList() ?? new();
        await DialogService.ShowAsync<CyvaNiaBlazorClient.Components.ChecklistConfirmDialog>(group,
            new DialogParameters<CyvaNiaBlazorClient.Components.ChecklistConfirmDialog>
            {
                { x => x.Description, group },
                { x => x.Items, items },
                { x => x.OnShowPanelRequested, EventCallback.Factory.Create<ChecklistItem>(this, ShowItemPanelAsync) },
            },
            new DialogOptions { Position = DialogPosition.BottomCenter, MaxWidth = MaxWidth.Large, BackdropClick = false });
    }

    // The image button of a checklist row: its panel in PanelImageViewer, over the checklist, to
    // label its control; the viewer's Close closes it.
    private async Task ShowItemPanelAsync(ChecklistItem item)
    {
        var panel = System.IO.Path.GetFileNameWithoutExtension(item.FileName ?? "");
        try
        {
            var result = await Http.GetFromJsonAsync<PanelImageResponse>(
                $"api/checklists/panel-image/{Uri.EscapeDataString(item.Aircraft ?? "")}/{Uri.EscapeDataString(panel)}");
            IDialogReference? viewer = null;
            viewer = await DialogService.ShowAsync<CyvaNiaBlazorClient.Components.PanelImageViewer>(panel,
                new DialogParameters<CyvaNiaBlazorClient.Components.PanelImageViewer>
                {
                    { x => x.ShowViewer, true },
                    { x => x.ImageSrc, result?.ImageDataUrl ?? "" },
                    { x => x.OverlayText, string.IsNullOrWhiteSpace(item.NameOp) ? item.NameC ?? "" : item.NameOp },
                    { x => x.SelectedAircraft, item.Aircraft ?? "" },
                    { x => x.SelectedPanel, panel },
                    { x => x.OnShowViewerChanged, EventCallback.Factory.Create<bool>(this, shown => { if (!shown) viewer?.Close(); }) },
                },
                new DialogOptions { NoHeader = true, FullScreen = true });
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Error loading panel image: {ex.Message}", Severity.Error);
        }
    }

    // ------- Generacion de las reglas de fase con la IA: solo la primera vez -------

    // Las reglas se generan UNA vez por aeronave.
    // Lado cliente: pregunta, envia a la IA, recibe y SOLO envía al servidor para revisión.
    private async Task OnGeneratePhaseRulesClicked()
    {
        var aircraft = (selectedAircraft ?? "").Trim();
        // Rules are generated at most once per aircraft. RulesAlreadyMade decides this on the
        // client, and the server is asked again below before any AI call.
        if (aircraft.Length == 0 || RulesAlreadyMade) return;

        var ok = await JS.InvokeAsync<bool>("confirm",
            $"Generate the phase rules of {aircraft} from its {_sections.Count} checklist sections as they are now?\n\n" +
            $"This is done only once per aircraft: move or edit the sections first if they are not final.");
        if (!ok) return;

        _ruleGenBusy = true;
        _ruleGenResult = "";
        _ruleGenAircraft = aircraft;
        StateHasChanged();
        try
        {
            // Ultima comprobacion: quiza el servidor ya las tiene.
            await LoadPhaseRulesStateAsync();
            if (_hasPhaseRules == true)
            {
                _ruleGenResult = aircraft + " already has phase rules - nothing to generate.";
                Snackbar.Add(_ruleGenResult, Severity.Info);
                return;
            }

            Snackbar.Add("Generating rules with AI… this can take up to a minute.", Severity.Info);
            var genResp = await Http.PostAsJsonAsync("api/Aircraft/generate-phase-rules", new { aircraft });
            if (!genResp.IsSuccessStatusCode)
            {
                _ruleGenResult = "The AI rules did not pass validation:\n" + await DescribeRuleGenErrorAsync(genResp);
                Snackbar.Add("Rule generation failed.", Severity.Error);
                return;
            }
            var gen = await genResp.Content.ReadFromJsonAsync<GeneratedPhaseRulesDto>();
            // A null body or an empty rule list ends the run without submitting anything.
            if (gen == null || gen.Rules.Count == 0)
            {
                _ruleGenResult = "No rules were generated.";
                return;
            }

            // ---- Revisión ----
            // Las reglas generadas NO se insertan aún: viajan al servidor para su revisión.
            var submitResp = await Http.PostAsJsonAsync("api/flightrule/phase-rules/submit",
                new
                {
                    btnOp = aircraft,
                    actiOp = (string?)null,
                    rules = gen.Rules,
                    phases = gen.Phases
                });

            // Only 202 Accepted means the rules were queued for review. Any other status is
            // treated as a failure.
            if (submitResp.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                // Remembers the aircraft for this session so that generation is not offered again
                // before approval.
                _rulesSentThisRun.Add(aircraft);
                _ruleGenResult =
                    $"{gen.Rules.Count} rules for {gen.Phases.Count} sections generated and sent for review. " +
                    $"You'll have them once they're approved." +
                    (gen.Warnings.Count > 0 ? "\nNotes: " + string.Join(" ", gen.Warnings.Take(3)) : "");
                Snackbar.Add("Rules sent for review.", Severity.Success);
                return;
            }

            // 409: aircraft already has rules — recordar para no reintentar
            if (submitResp.StatusCode == System.Net.HttpStatusCode.Conflict)
                _rulesSentThisRun.Add(aircraft);

            _ruleGenResult = "Could not send the rules for review:\n" + await DescribeRuleGenErrorAsync(submitResp);
            Snackbar.Add("Sending the rules failed.", Severity.Error);
        }
        catch (Exception ex)
        {
            _ruleGenResult = "Error: " + ex.Message;
            Snackbar.Add("Rule generation error: " + ex.Message, Severity.Error);
        }
        finally
        {
            _ruleGenBusy = false;
            StateHasChanged();
        }
    }
}
