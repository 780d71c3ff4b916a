/*
 * Lets the user double-click a panel image to drop text overlays and then save the annotated
 * image. JavaScript helpers do the pixel work: one maps click positions to image coordinates, and
 * the other draws and saves the image. The overlays list is the only state shared between these
 * steps. Double-clicks add to it, SaveImage reads it, and only CloseViewer empties it. Failures
 * are reported through Snackbar messages rather than thrown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components
{
    public partial class PanelImageViewer : ComponentBase
    {
        [Parameter]
        public bool ShowViewer { get; set; }

        [Parameter]
        public EventCallback<bool> OnShowViewerChanged { get; set; }

        [Parameter]
        public string ImageSrc { get; set; } = string.Empty;

        [Parameter]
        public string OverlayText { get; set; } = "Overlay Text";

        [Inject]
        public IJSRuntime JSRuntime { get; set; } = default!;

        [Inject]
        public ISnackbar Snackbar { get; set; } = default!;

        /// <summary>
        /// Overlays persist across saves and are cleared only when the viewer closes.
        /// </summary>
        private List<OverlayPosition> overlays = new List<OverlayPosition>();

        [Parameter]
        public string SelectedAircraft { get; set; } = string.Empty;

        [Parameter]
        public string SelectedPanel { get; set; } = string.Empty;

        public class OverlayPosition
        {
            public int X { get; set; }
            public int Y { get; set; }
            public string Text { get; set; } = string.Empty;
        }

        /// <summary>
        /// JS "getImageCoordinates" converts the click's viewport ClientX/ClientY into coordinates
        /// on the "panelImage" element. The int cast truncates toward zero, so 120.8 is stored as
        /// 120.
        /// </summary>
        private async Task OnDoubleClick(MouseEventArgs e)
        {
            try
            {
                var coords = await JSRuntime.InvokeAsync<CoordinatesResult>("getImageCoordinates",
                    e.ClientX, e.ClientY, "panelImage");

                // Each overlay takes the OverlayText in effect at click time, so later parameter
                // changes do not alter existing overlays.
                var newOverlay = new OverlayPosition
                {
                    X = (int)coords.ScaledX,
                    Y = (int)coords.ScaledY,
                    Text = OverlayText
                };
                // Repeated clicks at the same spot add duplicate entries; no check is made.
                overlays.Add(newOverlay);

                StateHasChanged();
            }
            catch (Exception ex)
            {
                // If the interop call fails, the handler stops before the add, so no overlay is
                // recorded.
                Snackbar.Add($"Error adding overlay: {ex.Message}", Severity.Error);
            }
        }

        private async Task CloseViewer()
        {
            // The parent is told to hide the viewer first; clearing afterwards makes a reopened
            // viewer start with no overlays.
            await OnShowViewerChanged.InvokeAsync(false);
            overlays.Clear();
        }

        private async Task SaveImage()
        {
            try
            {
                // The whole overlay list, with the aircraft and panel names, goes to JS
                // "drawAndSaveImage" using the "panelImage" and "imageCanvas" elements.
                await JSRuntime.InvokeVoidAsync("drawAndSaveImage",
                    "panelImage", "imageCanvas", overlays,
                    SelectedAircraft,
                    SelectedPanel);

                // Reached whenever the JS call returns without throwing.
                Snackbar.Add("Image saved successfully! Check your downloads folder.", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Error saving image: {ex.Message}", Severity.Error);
            }
        }

        /// <summary>
        /// Receives the JS result; a missing ScaledX or ScaledY field leaves that value at 0.
        /// </summary>
        public class CoordinatesResult
        {
            public double ScaledX { get; set; }
            public double ScaledY { get; set; }
        }
    }
}
