/*
 * Places text on a panel image, undoes the last bulk placement, and shows a server-highlighted PDF
 * for the selected checklist row. JavaScript calls OnImageDoubleClicked with click coordinates; it
 * posts the text to the server and swaps in the returned image. In bulk mode it also records a
 * pending highlight and a BulkUndo entry. UndoBulkAsync consumes that entry to restore the image
 * and, when RowsSaved is set, the row fields on the server and in _controls. Both paths share
 * _bulkUndo, _pendingNameC and _pendingBox, so undo needs a prior bulk placement.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Checklists : IDisposable
    {
        /// <summary>
        /// Restores what the last bulk placement changed: the panel image and the
        /// affected rows' previous Operational Name / File Name / Highlight Box,
        /// written back via the same save API the bulk used.
        /// </summary>
        private async Task UndoBulkAsync()
        {
            // _bulkUndo holds at most one record, so only the most recent bulk placement can be
            // undone.
            var u = _bulkUndo;
            if (u == null)
            {
                Snackbar.Add("Nothing to undo", MudBlazor.Severity.Info);
                return;
            }

            // The busy flag is set and the page re-rendered before the first await; the finally
            // block clears it even when a request throws.
            _bulkBusy = true;
            StateHasChanged();
            try
            {
                // 1) Restore the panel image
                if (!string.IsNullOrWhiteSpace(u.ImagePath))
                {
                    // The request has the overlay-text shape, but Text is empty and the
                    // coordinates are zero, so only ImagePath carries data.
                    var imgResp = await Http.PostAsJsonAsync("api/checklists/overlay-undo",
                        new { ImagePath = u.ImagePath, Text = "", X = 0f, Y = 0f });
                    if (imgResp.IsSuccessStatusCode)
                    {
                        var done = await imgResp.Content.ReadFromJsonAsync<OverlayTextResponse>();
                        // The screen image is replaced only if the user is still on the undone
                        // panel, so another panel's image is never overwritten.
                        if (!string.IsNullOrWhiteSpace(done?.ImageDataUrl)
                            && u.ImagePath == _currentPanelPath)
                        {
                            panelOverlayDataUrl = done.ImageDataUrl;
                        }
                    }
                    else
                    {
                        // A failed image restore only warns; the row restore below still runs and
                        // the undo record is still cleared.
                        var msg = await imgResp.Content.ReadAsStringAsync();
                        Snackbar.Add("Image not restored: " + msg, MudBlazor.Severity.Warning);
                    }
                }

                // 2) Restore the affected rows (saved fields + local grid item)
                if (u.RowsSaved && !string.IsNullOrWhiteSpace(selectedAircraft))
                {
                    // OnImageDoubleClicked creates the record without setting RowsSaved, so rows
                    // are only restored once other code has set it. HighlightBoxIsManual is sent
                    // as true and NameOCR as empty.
                    var rowResp = await Http.PostAsJsonAsync("api/ChecklistControls/save-item", new
                    {
                        Aircraft = selectedAircraft,
                        NameC = u.NameC,
                        NameOp = u.PrevNameOp,
                        FileName = u.PrevFileName,
                        HighlightBox = u.PrevBox,
                        NameOCR = "",
                        HighlightBoxIsManual = true,
                    });
                    if (rowResp.IsSuccessStatusCode)
                    {
                        // The local grid item is updated only after the server accepts the save,
                        // so the grid matches the stored row. Only the first item with that NameC
                        // is changed.
                        var ctl = _controls.FirstOrDefault(x => x.NameC == u.NameC);
                        if (ctl != null)
                        {
                            ctl.NameOp = u.PrevNameOp;
                            ctl.FileName = u.PrevFileName;
                            ctl.HighlightBox = u.PrevBox;
                        }
                    }
                    else
                    {
                        var msg = await rowResp.Content.ReadAsStringAsync();
                        Snackbar.Add("Rows not restored: " + msg, MudBlazor.Severity.Warning);
                    }
                }

                // Forget the pending highlight for this checklist
                if (_pendingNameC == u.NameC)
                {
                    // The pending highlight is dropped only if it belongs to the undone checklist;
                    // a pending one for another checklist is kept.
                    _pendingNameC = null;
                    _pendingBox = "";
                }
                // The record is cleared even after a warning, so a second undo reports "Nothing to
                // undo". On an exception this line is skipped and the undo can be retried.
                _bulkUndo = null;
                Snackbar.Add($"Undone: \"{u.NameC}\"", MudBlazor.Severity.Info);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Undo failed: " + ex.Message, MudBlazor.Severity.Error);
            }
            finally
            {
                _bulkBusy = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Called from JavaScript when the user double-clicks on the panel overlay image.
        /// Places the Operational Name (or, in bulk mode, the bulk text) at the clicked location.
        /// </summary>
        [JSInvokable]
        public async Task OnImageDoubleClicked(double x, double y)
        {
            // Bulk mode needs both label and text non-blank. With _bulkLabel "A" and _bulkText "
            // ", bulk is false and nameOp is placed instead.
            bool bulk = !string.IsNullOrWhiteSpace(_bulkLabel) && !string.IsNullOrWhiteSpace(_bulkText);
            string textToPlace = (bulk ? _bulkText.Trim() : (nameOp?.Trim() ?? ""));
            if (string.IsNullOrWhiteSpace(textToPlace))
            {
                // In bulk mode the text is already non-blank, so this warning only fires for an
                // empty nameOp.
                Snackbar.Add("Search name (NameOp) is empty — nothing to place", MudBlazor.Severity.Warning);
                return;
            }
            try
            {
                var request = new
                {
                    ImagePath = _currentPanelPath,
                    Text = textToPlace,
                    X = (float)x,
                    Y = (float)y,
                };

                var response = await Http.PostAsJsonAsync("api/checklists/overlay-text", request);
                // A non-success status throws and is reported by the catch below as an overlay
                // error.
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<OverlayTextResponse>();

                // If the response has no image, nothing changes and no message is shown.
                if (!string.IsNullOrWhiteSpace(result?.ImageDataUrl))
                {
                    // Update the overlay image on screen
                    panelOverlayDataUrl = result.ImageDataUrl;

                    Snackbar.Add($"Placed \"{textToPlace}\" at ({(int)x}, {(int)y})", MudBlazor.Severity.Success);

                    // Each bulk placement overwrites _bulkUndo, so only the last one can be
                    // undone. The server's HighlightBox is kept as pending until Save writes it to
                    // the rows.
                    if (bulk)
                    {
                        _pendingNameC = _bulkLabel;
                        _pendingBox = result.HighlightBox ?? "";
                        // record this bulk application so 'Undo' can revert it
                        _bulkUndo = new BulkUndo { ImagePath = _currentPanelPath, NameC = _bulkLabel! };
                        Snackbar.Add($"Press Save to write \"{textToPlace}\" on the rows of \"{_bulkLabel}\".", MudBlazor.Severity.Info);
                    }

                    // The method is entered from JavaScript, outside the renderer's context, so
                    // the re-render goes through InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Error overlaying text: " + ex.Message, MudBlazor.Severity.Error);
            }
        }

        private async Task ClosePanelOverlay()
        {
            showPanelOverlay = false;
            // The flag is cleared before the script call, so the overlay is marked hidden even if
            // the call fails.
            await JS.InvokeVoidAsync("disposePanelImageOverlay");
        }

        /// <summary>
        /// The toolbar action always searches the document named "SOP".
        /// </summary>
        private Task HighlightPdf() => HighlightPdfDocument("SOP");

        private async Task HighlightPdfDocument(string pdfName)
        {
            // Both the aircraft and the row's NameC identify the text to search, so both must be
            // set.
            if (string.IsNullOrWhiteSpace(selectedAircraft) || string.IsNullOrWhiteSpace(namec))
            {
                Snackbar.Add("Select a row first (Aircraft and Name required)", MudBlazor.Severity.Warning);
                return;
            }
            try
            {
                var request = new
                {
                    Aircraft = selectedAircraft,
                    NameC = namec,
                    PdfName = pdfName
                };

                var response = await Http.PostAsJsonAsync("api/checklists/highlight-pdf", request);
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<HighlightPdfResponse>();
                    // The viewer opens only when the server reports a match and returns PDF data;
                    // otherwise the server's message or a fallback is shown.
                    if (result?.Found == true && !string.IsNullOrWhiteSpace(result.PdfDataUrl))
                    {
                        pdfDataUrl = result.PdfDataUrl;
                        showPdfViewer = true;
                        Snackbar.Add($"Found '{namec}' in {pdfName}.pdf", MudBlazor.Severity.Success);
                    }
                    else
                    {
                        Snackbar.Add(result?.Message ?? "Text not found in PDF", MudBlazor.Severity.Warning);
                    }
                }
                else
                {
                    var text = await response.Content.ReadAsStringAsync();
                    Snackbar.Add("Error: " + text, MudBlazor.Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Error highlighting PDF: " + ex.Message, MudBlazor.Severity.Error);
            }
        }

        private void ClosePdfViewer()
        {
            showPdfViewer = false;
            // The data URL is cleared so a closed viewer does not keep the PDF content.
            pdfDataUrl = string.Empty;
        }

        /// <summary>
        /// Handles keyboard events in the PDF viewer overlay.
        /// Closes the overlay when the Escape key is pressed.
        /// </summary>
        /// <param name="e">Keyboard event arguments containing the pressed key information.</param>
        private void OnPdfViewerKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Escape")
                ClosePdfViewer();
        }

        public void Dispose()
        {
            // The null-conditional allows disposal when no reference was ever created.
            _panelDotNetRef?.Dispose();
        }
    }
}
