using MudBlazor;
using brilaRen.Shared;
using static brilaRen.Shared.ChartGeoref;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using CyvaNiaBlazorClient.Services;
using System.Globalization;
namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Georeferences a chart image: the pilot marks at least 2 known points (fixes, runway thresholds)
/// over the picture and the chart's corners are estimated from where they are on the ground.
/// The caller gets back the image and the corners: it decides what key to save under and refreshes the map.
///
/// ### The fixes to pick
/// Choose at least 2, ideally 3 (more make the result steadier), preferably spread around the airport.
/// The shortlist shows the fixes the AI read on the chart that SFM knows (and the ones typed by hand).
/// Do not pick fixes drawn inside a "NOT TO SCALE" box: their position on the chart is not the real one.
/// </summary>
public partial class ChartGeorefDialog : ComponentBase, IDisposable
{
    [Inject] public ChartGeorefClientService GeorefSvc { get; set; } = null!;
    [Inject] public IJSRuntime JS { get; set; } = null!;
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>ICAO code the fixes are looked up near. When not passed, it is guessed from the chart's URL.</summary>
    [Parameter] public string? NearIcao { get; set; }
    /// <summary>URL of the chart to render; empty when the image was pasted.</summary>
    [Parameter] public string ChartUrl { get; set; } = "";
    /// <summary>Image pasted from the clipboard, as a data URL (instead of a chart URL).</summary>
    [Parameter] public string? PastedImageDataUrl { get; set; }
    /// <summary>Natural width of the pasted image.</summary>
    [Parameter] public double PastedWidth { get; set; }
    /// <summary>Natural height of the pasted image.</summary>
    [Parameter] public double PastedHeight { get; set; }
    /// <summary>Names offered for a pasted chart.</summary>
    [Parameter] public List<string>? NameSuggestions { get; set; }
    /// <summary>Names already prepared for this airport.</summary>
    [Parameter] public List<string>? ExistingNames { get; set; }
    /// <summary>Name of the chart, shown in the title and returned when the chart comes from a URL.</summary>
    [Parameter] public string ChartName { get; set; } = "";
    /// <summary>Word put before "procedure" in the name field's label.</summary>
    [Parameter] public string KindLabel { get; set; } = "";
    /// <summary>Title of the event a pasted chart is kept for; empty when there is none.</summary>
    [Parameter] public string EventTitle { get; set; } = "";

    bool _imageReady;
    bool _disposed;
    bool _isLoading = true;
    string? _errorMessage;
    string _loadingMessage = "Loading the chart...";
    //the name a pasted chart is kept under (prefilled with the chart's title read by the AI):
    // the pilot can correct it here.
    string _name = "";
    //the procedure's name read from the chart's title
    string _nameFromTitle = "";
    string? _notice;
    string? _nearIcao;
    string _busyMessage = "Looking for known fixes on the chart...";
    //secondary field "a fix missing from the list?": the pilot types any ident and it
    //is looked up near the same ICAO.
    string _manualIdent = "";
    bool _manualBusy;
    string? _manualMessage;

    byte[] _imageBytes = Array.Empty<byte>();
    string _mimeType = "image/jpeg";
    string _imageDataUrl = "";
    double _naturalWidth;
    double _naturalHeight;

    ElementReference _imgRef;

    //the ident to be marked next on the image
    string? _selectedIdent;
    //the ident whose coordinates are being typed by hand
    string? _coordIdent;
    string _coordText = "";
    string? _coordMessage;
    //the idents with coordinates, to be marked on the image
    List<string> _pendingIdents = new();
    //the found fixes (coordinates), including the ones typed by hand
    Dictionary<string, (double Lon, double Lat)> _resolved = new();
    //pixel of each ident clicked over the image, in the image's natural size (what's used)
    Dictionary<string, (double X, double Y)> _clicks = new(StringComparer.OrdinalIgnoreCase);
    //position of each name on the image, in pixels, from the AI: a box is drawn over each
    //so the pilot can see which fix is which
    readonly List<ChartGeorefClientService.IdentBox> _identBoxes = new();
    //named on the chart but not in SFM's data
    List<string> _unresolved = new();
    //the runway ends, from SFM's own airport data: the chart only names them (24L / 24R), so
    //without them a chart can end up rotated 180° with the minima on the wrong threshold.
    readonly HashSet<string> _thresholds = new(StringComparer.OrdinalIgnoreCase);
    //fixes whose coordinates the chart itself PRINTS under its name (French AIP ILS plates):
    //exact values, not a guess.
    readonly HashSet<string> _printed = new(StringComparer.OrdinalIgnoreCase);
    //chart kept straight, turned about a pivot point
    bool _northUp = true;

    //labels printed on charts that are not fixes
    static readonly HashSet<string> ChartLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "FAP", "FAF", "IAF", "IF", "MAP", "MAPT", "OM", "MM", "IM", "THR", "RWY",
        "DME", "VOR", "NDB", "ILS", "LOC", "GP", "MSA", "TWR", "APP", "ATIS"
    };

    protected override async Task OnInitializedAsync()
    {
        // An explicit ICAO wins and is normalised to upper case; otherwise the guess from the URL
        // may be null, and every lookup below then runs without an airport.
        _nearIcao = !string.IsNullOrWhiteSpace(NearIcao)
            ? NearIcao.Trim().ToUpperInvariant()
            : ChartGeorefClientService.GuessIcaoFromChartUrl(ChartUrl);

        //when opened with a pasted image instead of a chart URL, the image comes from the clipboard
        if (!string.IsNullOrEmpty(PastedImageDataUrl))
        {
            _name = "";//prefilled with the title the AI reads; overridable in the dialog
            // A data URL holds the base64 after the first comma. With no comma, IndexOf gives -1
            // and the whole string is decoded, which fails and lands in the error branch.
            var comma = PastedImageDataUrl.IndexOf(',');
            // Only PNG is told apart; any other pasted type is sent on labelled as JPEG.
            _mimeType = PastedImageDataUrl.StartsWith("data:image/png")
                ? "image/png" : "image/jpeg";
            try { _imageBytes = Convert.FromBase64String(PastedImageDataUrl.Substring(comma + 1)); }
            catch { _imageBytes = Array.Empty<byte>(); }
            _naturalWidth = PastedWidth;
            _naturalHeight = PastedHeight;
            _imageDataUrl = PastedImageDataUrl;
            // A pasted image with no bytes or no natural size is refused: every pixel conversion
            // divides by the natural width and height.
            if (_imageBytes.Length == 0 || _naturalWidth <= 0 || _naturalHeight <= 0)
            {
                _errorMessage = "The pasted image could not be read.";
                _isLoading = false;
                return;
            }
        }
        else
        {
            var image = await GeorefSvc.RenderChartImageAsync(ChartUrl);
            // Each await can outlive the dialog; after Dispose, nothing more is written to it.
            if (_disposed) return;
            if (image is null || image.ImageBytes.Length == 0)
            {
                _errorMessage = "The image of this chart could not be loaded.";
                _isLoading = false;
                return;
            }

            _imageBytes = image.ImageBytes;
            _mimeType = image.MimeType;
            _naturalWidth = image.Width;
            _naturalHeight = image.Height;
            _imageDataUrl = $"data:{_mimeType};base64,{Convert.ToBase64String(_imageBytes)}";
        }

        // The picture is shown as soon as it exists, while the AI reading below still runs under
        // the busy message.
        _imageReady = true;
        _busyMessage = "Looking for known fixes on the chart...";
        StateHasChanged();

        //the AI reads the chart: the fixes it names, the procedure's title (to prefill the name)
        //and the coordinates printed under some fixes
        string asPrinted = "";
        var printed = new List<ChartGeorefClientService.PrintedPoint>();
        List<string> idents;
        try
        {
            var read = await GeorefSvc.ReadChartAsync(
                _imageBytes, _mimeType == "image/png" ? "chart.png" : "chart.jpg");
            idents = read.Idents;
            asPrinted = PreparedChart.NameFromTitle(read.Procedure);
            printed = read.Printed ?? new();
        }
        catch
        {
            // A failed reading is not an error: with no idents, the notice asks the pilot to type
            // fixes.
            idents = new List<string>(); //not available: the pilot types its names
        }
        if (_disposed) return;
        // Only a pasted chart uses the title as its name. It goes first among the suggestions with
        // any case-insensitive duplicate removed, and never overwrites a name already typed.
        if (!string.IsNullOrEmpty(PastedImageDataUrl) && asPrinted.Length > 0)
        {
            NameSuggestions ??= new();
            NameSuggestions.RemoveAll(n =>
                n.Equals(asPrinted, StringComparison.OrdinalIgnoreCase));
            NameSuggestions.Insert(0, asPrinted);
            _nameFromTitle = asPrinted;
            if (string.IsNullOrWhiteSpace(_name)) _name = asPrinted;
        }
        if (idents.Count > 0)
        {
            _busyMessage = "Looking up the fixes' coordinates...";
            StateHasChanged();
            //chart labels that are not fixes (FAF, IAF, THR...) are dropped
            idents = idents.Where(i => !ChartLabels.Contains(i)).ToList();
            //fixes known to SFM get their coordinates; the others are listed apart so the pilot
            //can type the coordinates the chart gives
            _resolved = await GeorefSvc.ResolveIdentsAsync(idents, _nearIcao);
            if (_disposed) return;
            // Order of the AI's list is kept, so the first known fix is the one selected first.
            _pendingIdents = idents.Where(i => _resolved.ContainsKey(i)).ToList();
            _unresolved = idents.Where(i => !_resolved.ContainsKey(i)).ToList();
        }

        //the fixes whose coordinates the PLATE prints under their names (French ILS): the
        //very same values, no guessing - so they are the fixes to pick over the image.
        foreach (var pp in printed)
        {
            var name = pp.Name.Trim().ToUpperInvariant();
            if (!CoordinateText.TryParse(pp.Coords, out var lat, out var lon)) continue;
            // Printed coordinates overwrite a lookup of the same name: the plate's own values are
            // exact.
            _resolved[name] = (lon, lat);
            if (!_pendingIdents.Contains(name)) _pendingIdents.Add(name);
            _unresolved.Remove(name);
            _printed.Add(name);
        }

        //the runway ends, from SFM's airport data: the chart only names them, so without their
        //coordinates a chart can end up rotated 180° with the minima on the wrong end of the runway.
        if (!string.IsNullOrEmpty(_nearIcao))
        {
            var thresholds = await GeorefSvc.GetRunwayThresholdsAsync(_nearIcao);
            if (_disposed) return;
            foreach (var (name, pos) in thresholds)
            {
                // Thresholds go in last, so for the same name SFM's runway end replaces any
                // earlier value.
                _resolved[name] = pos;
                if (!_pendingIdents.Contains(name)) _pendingIdents.Add(name);
                _thresholds.Add(name);
            }
        }

        //what was NOT resolved is listed: the pilot can type the coordinates the chart gives
        var near = string.IsNullOrEmpty(_nearIcao) ? "" : $" near {_nearIcao}";
        var outside = _unresolved.Count == 0 ? ""
            : $"{string.Join(", ", _unresolved)} {(_unresolved.Count == 1 ? "is" : "are")} not in SFM's data{near} (in orange): usable only if you type the coordinates the chart gives. ";
        // Fewer than 2 points leaves Apply impossible, so the notice always asks for another fix.
        if (_pendingIdents.Count < 2)
        {
            var what = idents.Count == 0 && printed.Count == 0
                ? "The AI could not read any fix on this chart. "
                : outside;
            _notice = $"At least 2 points are needed and " +
                      (_pendingIdents.Count == 0 ? "the list has none" : "the list has only 1") +
                      ". " + what + "Type below another fix you can see on the chart.";
        }
        else if (outside.Length > 0)
            _notice = outside + "The others in the list are enough.";

        _selectedIdent = _pendingIdents.FirstOrDefault();
        _isLoading = false;
        // Fire-and-forget, so the dialog is usable before the boxes arrive. Thresholds are left
        // out since the AI reads no threshold names on the chart; unresolved names are located
        // too, to help the pilot find them.
        _ = LocateAsync(_pendingIdents.Where(i => !_thresholds.Contains(i)).Concat(_unresolved));
    }

    /// <summary>
    /// Asks the AI where the named labels are on this image (also those outside SFM's data),
    /// so each one gets a box over its name on the picture. Best-effort: without it, only the chips stand.
    /// </summary>
    private async Task LocateAsync(IEnumerable<string> idents)
    {
        // Idents that already have a box are not asked again, so repeated manual adds cost no new
        // call.
        var wanted = idents.Distinct()
            .Where(i => !_identBoxes.Any(b => b.Ident == i)).ToList();
        if (wanted.Count == 0 || _imageBytes == null || _imageBytes.Length == 0) return;

        var boxes = await GeorefSvc.LocateIdentsAsync(_imageBytes,
            _mimeType == "image/png" ? "chart.png" : "chart.jpg", wanted);
        if (_disposed) return;
        _identBoxes.AddRange(boxes);
        Console.WriteLine("[ChartGeoref] names on the chart: " +
            string.Join(", ", boxes.GroupBy(b => b.Ident).Select(g => $"{g.Key} x{g.Count()}")));
        // Runs outside the render cycle, so the refresh goes through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Style of the box drawn over an ident's name: marked, selected or plain.</summary>
    string BoxClass(string ident)
    {
        if (_clicks.ContainsKey(ident)) return "chart-georef-name done";
        // The compare with _selectedIdent ignores case, the one with _coordIdent does not.
        return ident.Equals(_selectedIdent, StringComparison.OrdinalIgnoreCase) || ident == _coordIdent
            ? "chart-georef-name sel"
            : "chart-georef-name";
    }

    /// <summary>Whether a name is already prepared for this airport.</summary>
    bool IsExisting(string name) =>
        !string.IsNullOrWhiteSpace(name) && ExistingNames != null
        && ExistingNames.Any(e => PreparedChart.IdOf("X", e) == PreparedChart.IdOf("X", name));

    /// <summary>Marks the dialog as closed: work still running in the background stops touching it.</summary>
    public void Dispose() => _disposed = true;

    //aspect ratio of the image, from its natural size
    string ImageRatio => (_naturalWidth / _naturalHeight)
        .ToString(CultureInfo.InvariantCulture);

    static string Percent(double value, double total)
        => (100d * value / total).ToString(CultureInfo.InvariantCulture) + "%";

    void SelectIdent(string ident)
    {
        _selectedIdent = ident;
    }

    //Adds the coordinates the pilot typed for an ident: it then joins the list to be marked on the image.
    void AddCoordinates()
    {
        if (_coordIdent is null) return;
        // Coordinates that cannot be read change nothing; the ident keeps its open box.
        if (!CoordinateText.TryParse(_coordText, out var lat, out var lon))
        {
            _coordMessage = "These coordinates could not be read. E.g.: N53°30.96' E050°10.32', 533058N 0501019E or 53.516, 50.172.";
            return;
        }
        var name = _coordIdent;
        _resolved[name] = (lon, lat);
        _unresolved.Remove(name);
        if (!_pendingIdents.Contains(name)) _pendingIdents.Add(name);
        _selectedIdent = name;
        _coordIdent = null;
        _coordText = "";
        _coordMessage = null;
        // The notice is cleared only once 2 points are listed, the minimum Apply needs.
        if (_pendingIdents.Count >= 2) _notice = null;
    }

    //Adds an ident typed by hand, looked up near the same ICAO.
    async Task AddManualAsync()
    {
        var id = (_manualIdent ?? "").Trim().ToUpperInvariant();
        _manualMessage = null;
        // Idents under 2 characters are ignored, and a second request while one is running is
        // dropped.
        if (id.Length < 2 || _manualBusy) return;
        // An ident already resolved is reused without a new lookup, only put back in the list.
        if (_resolved.ContainsKey(id))
        {
            if (!_pendingIdents.Contains(id)) _pendingIdents.Add(id);
            _selectedIdent = id;
            _manualIdent = "";
            return;
        }
        _manualBusy = true;
        try
        {
            var found = await GeorefSvc.ResolveIdentAsync(id, _nearIcao);
            if (_disposed) return;
            if (!found.HasValue)
            {
                _manualMessage = (string.IsNullOrWhiteSpace(_nearIcao)
                    ? $"'{id}' was not found."
                    : $"'{id}' was not found near {_nearIcao}.")
                    + " Type the coordinates the chart gives for it.";
                //not in SFM's data: `id` becomes an orange chip with its coordinates box open,
                //so the pilot types the coordinates the chart gives for it.
                if (!_unresolved.Contains(id)) _unresolved.Add(id);
                _coordIdent = id;
                _coordText = "";
                _coordMessage = null;
                _manualIdent = "";
            }
            else
            {
                _resolved[id] = found.Value;
                if (!_pendingIdents.Contains(id)) _pendingIdents.Add(id);
                _selectedIdent = id;
                _manualIdent = "";
            }
            _ = LocateAsync(new[] { id }); //background: the preview of the fix on the picture
        }
        finally
        {
            _manualBusy = false;
        }
    }

    async Task OnManualKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await AddManualAsync();
    }

    /// <summary>
    /// Where the current points put each runway threshold on the picture (the yellow dots);
    /// those falling off the page are left out.
    /// </summary>
    IEnumerable<(string Name, double X, double Y)> PreviewPins()
    {
        // The preview needs at least 2 marks and a non-zero natural size, since GeoToPixel divides
        // the picture by it.
        if (_thresholds.Count == 0 || _clicks.Count < 2
            || _naturalWidth <= 0 || _naturalHeight <= 0) yield break;
        var corners = PreviewCorners();
        if (corners is null) yield break;
        foreach (var name in _thresholds.OrderBy(t => t))
        {
            if (!_resolved.TryGetValue(name, out var pos)) continue;
            var xy = ChartGeoref.GeoToPixel(
                corners, _naturalWidth, _naturalHeight, pos.Lon, pos.Lat);
            // Thresholds projected outside the page are skipped rather than drawn at the border.
            if (xy is null || xy.Value.X < 0 || xy.Value.Y < 0
                || xy.Value.X > _naturalWidth || xy.Value.Y > _naturalHeight) continue;
            yield return (name + " THR", xy.Value.X, xy.Value.Y);
        }
    }

    /// <summary>Preview's corners the exact way Apply will compute them (null while they cannot be done).</summary>
    ChartCorners? PreviewCorners()
    {
        // Both the preview and Apply go through CornersOf, so the yellow dots show exactly what
        // Apply would keep. Any exception from the estimate just hides the preview.
        try { return MarkedPoints().Count < 2 ? null : CornersOf(MarkedPoints()); }
        catch { return null; }
    }

    /// <summary>Each ident clicked over the image with its pixel and its coordinate.</summary>
    List<(string Ident, RefPoint Point)> MarkedPoints() =>
        _clicks.Where(kv => _resolved.ContainsKey(kv.Key))
               .Select(kv => (kv.Key, new RefPoint(kv.Value.X, kv.Value.Y,
                   _resolved[kv.Key].Lon, _resolved[kv.Key].Lat))).ToList();

    /// <summary>
    /// The chart's corners from the marked points: estimated freely, or, with North up,
    /// kept straight about a pivot point.
    /// </summary>
    ChartCorners CornersOf(List<(string Ident, RefPoint Point)> marked)
    {
        var pts = marked.Select(m => m.Point).ToList();
        if (!_northUp)
            return ChartGeoref.EstimateCorners(pts, _naturalWidth, _naturalHeight);
        // north up: the corners are kept straight, anchored on the pivot point
        var pivot = PivotIdent(marked);
        return ChartGeoref.EstimateCornersNorthUp(
            pts, _naturalWidth, _naturalHeight,
            marked.FindIndex(m => m.Ident == pivot));
    }

    /// <summary>
    /// The point a north-up chart is anchored on: a marked runway threshold, else the marked
    /// point closest to the runway ends when it is within 3 NM of them. Empty when none is.
    /// </summary>
    string PivotIdent(List<(string Ident, RefPoint Point)> marked)
    {
        var onRunway = marked.FirstOrDefault(m => _thresholds.Contains(m.Ident));
        // A default tuple from FirstOrDefault has a null Ident, which is how "no threshold marked"
        // is told apart.
        if (onRunway.Ident != null) return onRunway.Ident; //a threshold was marked

        var ends = _thresholds.Where(_resolved.ContainsKey).Select(t => _resolved[t]).ToList();
        // An empty pivot leaves FindIndex in CornersOf returning -1: EstimateCornersNorthUp then
        // gets no anchor, and the message speaks of the centre of the points.
        if (ends.Count == 0 || marked.Count == 0) return "";
        var lat = ends.Average(f => f.Lat);
        var lon = ends.Average(f => f.Lon);
        const double rad = Math.PI / 180;
        var k = Math.Cos(lat * rad);
        // Equirectangular distance: 60 NM per degree of latitude, longitude shrunk by cos(lat).
        // E.g. at lat 60° (k = 0.5), 0.1° of longitude and no latitude gap give 60 × 0.05 = 3 NM,
        // the edge of what still counts as on the airport.
        double NmFromEnds(RefPoint pt) => 60 * Math.Sqrt(
            Math.Pow(pt.Lat - lat, 2) + Math.Pow((pt.Lon - lon) * k, 2));
        var closest = marked.OrderBy(m => NmFromEnds(m.Point)).First();
        return NmFromEnds(closest.Point) <= 3 ? closest.Ident : "";
    }

    /// <summary>How much the marked points alone would turn the chart, in degrees.</summary>
    double ImpliedRotation() =>
        ChartGeoref.ImpliedRotationDeg(
            MarkedPoints().Select(m => m.Point).ToList());

    /// <summary>The pivot point's name, for the message.</summary>
    string PivotName() => PivotIdent(MarkedPoints());

    /// <summary>Marks the selected ident at the double-clicked pixel, in the image's natural size.</summary>
    async Task OnImageClick(MouseEventArgs e)
    {
        // An ident already marked is never moved by a second double-click; Start again clears all
        // marks.
        if (_selectedIdent is null || _clicks.ContainsKey(_selectedIdent)) return;
        var ident = _selectedIdent;

        // The rendered size is asked at click time, not cached, because the stage resizes with the
        // window.
        var size = await JS.InvokeAsync<ElementSize>("getElementRenderedSize", _imgRef);
        if (size is null || size.Width <= 0 || size.Height <= 0) return;
        //what was clicked in the image that is drawn on the screen, back to the binary's size
        _clicks[ident] = (
            e.OffsetX * _naturalWidth / size.Width,
            e.OffsetY * _naturalHeight / size.Height);

        // The next unmarked ident in list order is selected; null when all are marked, and further
        // clicks then do nothing.
        _selectedIdent = _pendingIdents.FirstOrDefault(i => !_clicks.ContainsKey(i));
    }

    void ResetClicks()
    {
        _clicks.Clear();
        _selectedIdent = _pendingIdents.FirstOrDefault();
        _errorMessage = null;
    }

    /// <summary>
    /// Computes the corners from the marked points, refuses results that make no sense,
    /// and closes the dialog with the image, its corners and its name.
    /// </summary>
    void Apply()
    {
        try
        {
            var corners = CornersOf(MarkedPoints());
            Console.WriteLine($"[ChartGeoref] {(_northUp
                ? "north up, pivot " + (PivotName().Length > 0 ? PivotName() : "centre of the points")
                : "rotation from the points")}; " +
                $"the points alone: {ImpliedRotation():0.0}° ({_clicks.Count} points)");
            //clicks giving no sensible chart (a fix found far away, or two clicks on
            //almost the same spot) reproject the corners all over the place: refused.
            var pts = new[] { corners.TopLeft, corners.TopRight,
                              corners.BottomRight, corners.BottomLeft };
            // Degrees of latitude and longitude the four corners span; more than the limit (5°, or
            // 20° for a pasted image) means the points disagree, e.g. two clicks on nearly the
            // same pixel blow the scale up.
            var span = pts.Max(p => p.Lat) - pts.Min(p => p.Lat);
            var width = pts.Max(p => p.Lon) - pts.Min(p => p.Lon);
            // a pasted image may cover a wider area
            var limit = string.IsNullOrEmpty(PastedImageDataUrl) ? 5 : 20;
            // Corners past ±85° latitude or ±180° longitude, or NaN, cannot be placed on the map
            // and are refused along with oversized spans.
            if (pts.Any(p => double.IsNaN(p.Lat) || double.IsNaN(p.Lon)
                             || Math.Abs(p.Lat) > 85 || Math.Abs(p.Lon) > 180)
                || span > limit || width > limit)
            {
                _errorMessage = "These points do not give a sensible chart position (a fix may have been found far away, or two clicks are on the same spot). "
                    + string.Join(", ", _clicks.Keys.Select(k => $"{k} {_resolved[k].Lat:F3},{_resolved[k].Lon:F3}"))
                    + ". Start again and try other fixes.";
                return;
            }
            // A URL chart keeps the name it was opened with; a pasted one is kept under the typed
            // name, trimmed and upper-cased, the same form IsExisting warns about.
            MudDialog.Close(DialogResult.Ok(new Result(
                _imageDataUrl, corners,
                //a pasted image is kept under the name typed in the dialog
                string.IsNullOrEmpty(PastedImageDataUrl)
                    ? ChartName : _name.Trim().ToUpperInvariant())));
        }
        catch (Exception ex)
        {
            // Whatever the estimate throws is shown to the pilot and the dialog stays open.
            _errorMessage = ex.Message; //e.g. points that give no solution
        }
    }

    void Cancel() => MudDialog.Cancel();

    /// <summary>The image and the corners computed from the pilot's points.</summary>
    public record Result(string ImageDataUrl, ChartCorners Corners, string ChartName);

    sealed record ElementSize(double Width, double Height);
}
