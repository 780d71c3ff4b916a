/*
 * A MudBlazor page that browses LVar names and AAO scripts fetched from the server and registers
 * chosen entries as saved rows. It builds its markup in code, so field values shown in the inputs
 * come from private fields, and input callbacks write straight back into them. Loading buttons
 * fill _allLVars or _allScripts, and picking a row from either table copies values into the LVar
 * or script editing fields. Save and Register post a PritaZaDto tagged AAO_LVAR or AAO_SCRIPT, and
 * then re-fetch the saved list, which keeps only those two tags. Picking a saved row routes on
 * that same tag back into the matching editing fields.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

[Route("/aao")]
public class AAO : ComponentBase
{
    /// <summary>
    /// Both services are injected before OnInitializedAsync runs, so the default! placeholders are
    /// never read by the page's own methods.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Full lists from the last successful load; the Filtered* properties derive from them, and a
    /// failed load leaves the previous contents in place.
    /// </summary>
    private List<string> _allLVars = new();
    private List<AaoScriptDto> _allScripts = new();
    private List<PritaZaDto> _savedVars = new();
    /// <summary>
    /// Shared by both tables: one filter box narrows the LVar list and the script list at the same
    /// time.
    /// </summary>
    private string _filterText = "";
    private string _statusText = "";
    private string _lvarName = "";
    private string _lvarValueDisplay = "";
    /// <summary>
    /// Empty means no baseUrl parameter is added to AAO requests (see BuildAaoBaseUrlQuery), so the
    /// server chooses its own default.
    /// </summary>
    private string _aaoBaseUrl = "";
    private bool _isLoading;
    private bool _isLoadingScripts;
    private string _scriptLabel = "";
    private string _scriptCommand = "";
    private string _comment = "";
    private string _aircraft = "";
    /// <summary>
    /// Defaults that SaveLVar and SaveScript also fall back to when the user blanks these inputs.
    /// </summary>
    private string _simulator = "MSFS";
    private string _function = "LVAR";
    /// <summary>
    /// The saved list is fetched first, then the configured base URL and then the aircraft title.
    /// Each step has its own catch, so a failure in one still lets the later ones run.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadSavedVars();
        try
        {
            // A failed or null config response both leave the base URL empty rather than failing
            // page initialisation.
            var cfg = await Http.GetFromJsonAsync<AaoConfigResponse>("api/AAO/Config");
            _aaoBaseUrl = cfg?.BaseUrl ?? "";
        }
        catch
        {
            _aaoBaseUrl = "";
        }
        try
        {
            // The raw response body becomes the aircraft name; on any exception it falls back to
            // MyGlobalsConn.airlinername, or to an empty string if that is null.
            _aircraft = await Http.GetStringAsync("api/FlightControls/AircraftTitle");
        }
        catch { _aircraft = MyGlobalsConn.airlinername ?? ""; }
    }

    /// <summary>
    /// Recomputed on every access, with no caching. A blank or whitespace filter returns the whole
    /// list; otherwise it keeps names containing the text in any letter case, so "flap" matches
    /// "L:FLAP_LEVER".
    /// </summary>
    private IEnumerable<string> FilteredLVars =>
        string.IsNullOrWhiteSpace(_filterText)
            ? (IEnumerable<string>)_allLVars
            : _allLVars.Where(v => v.Contains(_filterText, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Enumerates FilteredLVars again each time, so the count always reflects the current filter
    /// text at render time.
    /// </summary>
    private int FilteredCount => FilteredLVars.Count();
    /// <summary>
    /// A script matches when the filter text occurs, ignoring case, in its label, its script text,
    /// its group or any single entry of Variables. Each of these is read, so they are expected to
    /// be non-null.
    /// </summary>
    private IEnumerable<AaoScriptDto> FilteredScripts =>
        string.IsNullOrWhiteSpace(_filterText)
            ? (IEnumerable<AaoScriptDto>)_allScripts
            : _allScripts.Where(s =>
                s.Label.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                s.Script.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                s.Group.Contains(_filterText, StringComparison.OrdinalIgnoreCase) ||
                s.Variables.Any(v => v.Contains(_filterText, StringComparison.OrdinalIgnoreCase)));

    private int FilteredScriptCount => FilteredScripts.Count();

    /// <summary>
    /// The _isLoading flag disables the load button and switches its caption while the request is
    /// in flight; finally clears it on both success and failure.
    /// </summary>
    private async Task EnumerateLVars()
    {
        _isLoading = true;
        _statusText = "Reading Fenix script LVars...";
        // Forces a render before the first await so the disabled button and "Loading..." caption
        // appear before the request starts.
        StateHasChanged();
        try
        {
            // Non-success responses throw, so the server's error body reaches the snackbar through
            // the catch below; a JSON null body becomes an empty list.
            var result = await GetJsonOrThrowAsync<List<string>>(
                "api/AAO/LVars" + BuildAaoBaseUrlQuery("?"));
            _allLVars = result ?? new List<string>();
            _statusText = $"{_allLVars.Count} script LVars loaded";
            Snackbar.Add($"{_allLVars.Count} Fenix script LVars loaded", Severity.Success);
        }
        catch (Exception ex)
        {
            _statusText = "Script LVars unavailable";
            Snackbar.Add("Script LVars failed: " + ex.Message, Severity.Error);
        }
        finally { _isLoading = false; }
    }

    /// <summary>
    /// Called by the LVar table on selection. The name is normalised to carry the "L:" prefix, and
    /// any previously read value is cleared so it cannot be mistaken for the new variable's value.
    /// </summary>
    private void OnLVarSelected(string item)
    {
        if (string.IsNullOrWhiteSpace(item)) return;
        _lvarName = NormalizeLVarName(item);
        _lvarValueDisplay = "";
        _statusText = "Selected " + _lvarName;
    }

    /// <summary>
    /// Same flag-and-render pattern as EnumerateLVars, using its own flag so the two loads can run
    /// independently; the group filter is fixed in the query string.
    /// </summary>
    private async Task EnumerateScripts()
    {
        _isLoadingScripts = true;
        _statusText = "Reading AAO scripts XML...";
        StateHasChanged();
        try
        {
            // No baseUrl parameter is appended here, unlike the LVar requests.
            var result = await GetJsonOrThrowAsync<List<AaoScriptDto>>(
                "api/AAO/Scripts?group=FENIX_A3XX");
            _allScripts = result ?? new List<AaoScriptDto>();
            _statusText = $"{_allScripts.Count} Fenix AAO scripts loaded";
            Snackbar.Add($"{_allScripts.Count} Fenix AAO scripts loaded", Severity.Success);
        }
        catch (Exception ex)
        {
            _statusText = "AAO scripts unavailable";
            Snackbar.Add("AAO scripts failed: " + ex.Message, Severity.Error);
        }
        finally { _isLoadingScripts = false; }
    }

    /// <summary>
    /// Copies the picked script into the script fields; the label also becomes the Function value,
    /// and the variables, joined with ", ", become the comment.
    /// </summary>
    private void OnScriptSelected(AaoScriptDto item)
    {
        if (item == null) return;
        _scriptLabel = item.Label;
        _scriptCommand = item.Script;
        _function = item.Label;
        _comment = string.Join(", ", item.Variables);
        // Only an "L:" entry, in any case, replaces the LVar name. For Variables ["K:EV",
        // "L:SW_1"] the comment becomes "K:EV, L:SW_1" and the LVar name becomes "L:SW_1"; with no
        // such entry the current name is kept.
        var firstLVar = item.Variables.FirstOrDefault(v => v.StartsWith("L:", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(firstLVar))
        {
            _lvarName = firstLVar;
        }
        _statusText = "Selected AAO script: " + item.Label;
    }

    /// <summary>
    /// Does nothing on a blank name; the Read button is also disabled in that case at render time.
    /// </summary>
    private async Task ReadLVar()
    {
        if (string.IsNullOrWhiteSpace(_lvarName)) return;
        try
        {
            // The trimmed name is percent-escaped so characters such as ':' or spaces survive as
            // one query value; the base URL is added with "&" because name= already opened the
            // query string.
            var lvarEscaped = Uri.EscapeDataString(_lvarName.Trim());
            var result = await GetJsonOrThrowAsync<AaoLVarValueResponse>(
                $"api/AAO/LVarValue?name={lvarEscaped}" + BuildAaoBaseUrlQuery("&"));
            // The numeric Value is preferred, written with at most six decimals and a '.'
            // separator whatever the browser culture: 2 gives "2", 1.5 gives "1.5", 0.1234567
            // gives "0.123457". When Value is null, Raw is shown, and when both are missing an
            // empty string is shown.
            _lvarValueDisplay = result?.Value?.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
                                ?? result?.Raw ?? "";
            _statusText = $"Read {_lvarName} = {_lvarValueDisplay}";
        }
        catch (Exception ex)
        {
            _lvarValueDisplay = "";
            _statusText = "AAO read failed";
            Snackbar.Add("AAO read failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Registers the current LVar as a saved row. The name is normalised before the emptiness
    /// check, so the stored Name and RpnCommand both carry the "L:" prefix.
    /// </summary>
    private async Task SaveLVar()
    {
        var lvar = NormalizeLVarName(_lvarName);
        if (string.IsNullOrWhiteSpace(lvar))
        {
            Snackbar.Add("LVar name is empty", Severity.Warning);
            return;
        }
        // CommandType AAO_LVAR is what LoadSavedVars filters on and OnSavedSelected branches on,
        // so changing it hides the row from this page. Blank Function or Simulator inputs fall
        // back to the page defaults.
        var dto = new PritaZaDto
        {
            Name = lvar,
            HashValue = 0,
            ValuePar = 0,
            Comments = _comment,
            Aircraft = _aircraft,
            Function = string.IsNullOrWhiteSpace(_function) ? "LVAR" : _function,
            Simulator = string.IsNullOrWhiteSpace(_simulator) ? "MSFS" : _simulator,
            CommandType = "AAO_LVAR",
            RpnCommand = lvar
        };
        try
        {
            // Only a success status clears the comment and reloads the list; an error status is
            // reported with its code and leaves the form untouched.
            var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
            if (resp.IsSuccessStatusCode)
            {
                Snackbar.Add("Saved AAO LVar: " + lvar, Severity.Success);
                _comment = "";
                await LoadSavedVars();
            }
            else Snackbar.Add($"Save failed: HTTP {resp.StatusCode}", Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Save failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Sends the script text unchanged apart from trimming; nothing is saved. The label is used
    /// only in the status message and may be empty.
    /// </summary>
    private async Task SendScript()
    {
        if (string.IsNullOrWhiteSpace(_scriptCommand))
        {
            Snackbar.Add("AAO script is empty", Severity.Warning);
            return;
        }
        try
        {
            var script = _scriptCommand.Trim();
            // The anonymous object serialises as a JSON body with a single "command" property.
            var resp = await Http.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { command = script });
            if (resp.IsSuccessStatusCode)
            {
                _statusText = "Sent AAO script: " + _scriptLabel;
                Snackbar.Add(_statusText, Severity.Success);
            }
            else
            {
                _statusText = $"AAO script HTTP {resp.StatusCode}";
                Snackbar.Add($"AAO script failed: HTTP {resp.StatusCode}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            _statusText = "AAO script send failed";
            Snackbar.Add("AAO script failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Trims first, so a script made only of whitespace counts as empty here even though the
    /// Register button's own check also treats it as blank.
    /// </summary>
    private async Task SaveScript()
    {
        var script = _scriptCommand.Trim();
        if (string.IsNullOrWhiteSpace(script))
        {
            Snackbar.Add("AAO script is empty", Severity.Warning);
            return;
        }
        // A blank label falls back to the script text itself, so every saved script row has a
        // non-empty Name.
        var label = string.IsNullOrWhiteSpace(_scriptLabel) ? script : _scriptLabel.Trim();
        var dto = new PritaZaDto
        {
            Name = label,
            HashValue = 0,
            ValuePar = 0,
            Comments = _comment,
            Aircraft = _aircraft,
            Function = string.IsNullOrWhiteSpace(_function) ? "AAO_SCRIPT" : _function,
            Simulator = string.IsNullOrWhiteSpace(_simulator) ? "MSFS" : _simulator,
            CommandType = "AAO_SCRIPT",
            RpnCommand = script
        };
        try
        {
            var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
            if (resp.IsSuccessStatusCode)
            {
                Snackbar.Add("Saved AAO script: " + dto.Name, Severity.Success);
                await LoadSavedVars();
            }
            else Snackbar.Add($"Save script failed: HTTP {resp.StatusCode}", Severity.Error);
        }
        catch (Exception ex)
        {
            Snackbar.Add("Save script failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Restores the shared fields first, so Aircraft, Sim, Function and Comment reflect the row
    /// whichever branch follows. Blank Simulator and Function fall back to the page defaults.
    /// </summary>
    private void OnSavedSelected(PritaZaDto item)
    {
        if (item == null) return;
        _aircraft = item.Aircraft;
        _simulator = string.IsNullOrWhiteSpace(item.Simulator) ? "MSFS" : item.Simulator;
        _function = string.IsNullOrWhiteSpace(item.Function) ? "LVAR" : item.Function;
        _comment = item.Comments;
        // Script rows fill only the script fields; the LVar name stays as it was.
        if (string.Equals(item.CommandType, "AAO_SCRIPT", StringComparison.OrdinalIgnoreCase))
        {
            _scriptLabel = item.Name;
            _scriptCommand = item.RpnCommand;
            _statusText = "Loaded AAO script: " + _scriptLabel;
            return;
        }
        // LVar rows prefer RpnCommand and fall back to Name when it is blank; either is normalised
        // to the "L:" form.
        if (string.Equals(item.CommandType, "AAO_LVAR", StringComparison.OrdinalIgnoreCase))
        {
            _lvarName = NormalizeLVarName(string.IsNullOrWhiteSpace(item.RpnCommand) ? item.Name : item.RpnCommand);
            _statusText = "Loaded AAO LVar: " + _lvarName;
            return;
        }
        // Any other command type uses Name as-is, without normalisation.
        _lvarName = item.Name;
        _statusText = "Loaded saved row: " + item.Name;
    }

    /// <summary>
    /// The response status is not inspected; the list is reloaded afterwards in either case, so the
    /// table shows what the server now returns.
    /// </summary>
    private async Task DeleteSaved(int id)
    {
        try
        {
            await Http.DeleteAsync($"api/FlightControls/PritaZa/{id}");
            await LoadSavedVars();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Delete failed: " + ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Called at start-up and after each save or delete, so the saved table reflects the server
    /// after every change made from this page.
    /// </summary>
    private async Task LoadSavedVars()
    {
        try
        {
            var all = await Http.GetFromJsonAsync<List<PritaZaDto>>("api/FlightControls/PritaZa");
            // Only AAO rows are kept out of everything the PritaZa endpoint returns. On failure
            // the previous list stays in place and the error goes only to the console.
            _savedVars = all?
                .Where(v => string.Equals(v.CommandType, "AAO_LVAR", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(v.CommandType, "AAO_SCRIPT", StringComparison.OrdinalIgnoreCase))
                .ToList() ?? new List<PritaZaDto>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AAO] LoadSavedVars error: " + ex.Message);
        }
    }

    /// <summary>
    /// Trims, then adds "L:" only when missing, comparing the prefix without regard to case: " SW_1
    /// " gives "L:SW_1", and "l:SW_1" is kept as "l:SW_1". The input must be non-null.
    /// </summary>
    private static string NormalizeLVarName(string value)
    {
        var trimmed = value.Trim();
        return trimmed.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : "L:" + trimmed;
    }

    /// <summary>
    /// Returns an empty string when no base URL is set; otherwise the trimmed URL is escaped as one
    /// value, so "abc def" with prefix "?" gives "?baseUrl=abc%20def". Pass "?" when it is the
    /// first parameter and "&amp;" when it follows others.
    /// </summary>
    private string BuildAaoBaseUrlQuery(string prefix = "?")
    {
        return string.IsNullOrWhiteSpace(_aaoBaseUrl)
            ? ""
            : prefix + "baseUrl=" + Uri.EscapeDataString(_aaoBaseUrl.Trim());
    }

    /// <summary>
    /// The response is disposed when the method returns. A success status deserialises the body,
    /// which can yield null for a JSON null. Any other status throws HttpRequestException carrying
    /// the body text.
    /// </summary>
    private async Task<T?> GetJsonOrThrowAsync<T>(string url)
    {
        using var response = await Http.GetAsync(url);
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<T>();

        // An empty error body is replaced with the numeric status and reason, such as "404 Not
        // Found", so the snackbar never shows a blank message.
        var body = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(body))
            body = $"{(int)response.StatusCode} {response.ReasonPhrase}";
        throw new HttpRequestException(body);
    }

    /// <summary>
    /// Builds the page by hand. Sequence numbers are spaced by tens so the helper methods, which
    /// add up to 3 (or 11 for the saved table) to the number they receive, never collide within the
    /// same builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddAttribute(1, "Elevation", 2);
        builder.AddAttribute(2, "Class", "pa-4 ma-4");
        builder.AddAttribute(3, "Style", "background: rgba(255,255,255,0.92); border-radius: 8px;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(10);
            paper.AddAttribute(11, "Typo", Typo.h5);
            paper.AddAttribute(12, "ChildContent", (RenderFragment)(t => t.AddContent(0, "AAO LVars / Fenix Scripts Explorer")));
            paper.CloseComponent();

            paper.OpenComponent<MudDivider>(20);
            paper.AddAttribute(21, "Class", "my-2");
            paper.CloseComponent();

            // Each row lays out its MudItem widths on MudGrid's 12-column scale; the toolbar's
            // 2+2+2+3+1+2 and the LVar row's 5+1+2+2+1+1 each fill exactly 12.
            RenderGrid(paper, 30, "mb-2", RenderToolbarRow);
            RenderGrid(paper, 40, "mb-2", RenderLVarRow);
            RenderGrid(paper, 50, "mb-2", RenderDetailsRow);
            RenderGrid(paper, 60, "mb-2", RenderScriptRow);
            RenderGrid(paper, 70, null, RenderListsRow);

            paper.OpenComponent<MudDivider>(80);
            paper.AddAttribute(81, "Class", "my-3");
            paper.CloseComponent();

            paper.OpenComponent<MudText>(90);
            paper.AddAttribute(91, "Typo", Typo.h6);
            paper.AddAttribute(92, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Saved Aircraft Variables")));
            paper.CloseComponent();

            RenderSavedTable(paper, 100);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The optional Class attribute is skipped when null, while the other attributes keep fixed
    /// offsets so a given call site always emits the same sequence numbers.
    /// </summary>
    private static void RenderGrid(RenderTreeBuilder builder, int seq, string? cssClass, RenderFragment content)
    {
        builder.OpenComponent<MudGrid>(seq);
        builder.AddAttribute(seq + 1, "Spacing", 2);
        if (cssClass != null)
            builder.AddAttribute(seq + 2, "Class", cssClass);
        builder.AddAttribute(seq + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The xs value is a span out of MudGrid's 12 columns on the smallest breakpoint.
    /// </summary>
    private static void RenderItem(RenderTreeBuilder builder, int seq, int xs, RenderFragment content)
    {
        builder.OpenComponent<MudItem>(seq);
        builder.AddAttribute(seq + 1, "xs", xs);
        builder.AddAttribute(seq + 2, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment rather than rendering directly so it can be passed as an item's content.
    /// Creating the callback with this as receiver makes the page re-render after the handler's
    /// task completes, which is how loading flags and status text reach the screen.
    /// </summary>
    private RenderFragment Button(Color color, Func<Task> onClick, bool disabled, string style, string text) => b =>
    {
        b.OpenComponent<MudButton>(0);
        b.AddAttribute(1, "Variant", Variant.Filled);
        b.AddAttribute(2, "Color", color);
        b.AddAttribute(3, "Size", Size.Small);
        // Binding the Task-returning handler lets the re-render wait until the async work,
        // including its finally block, has finished.
        b.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddAttribute(5, "Disabled", disabled);
        b.AddAttribute(6, "Style", style);
        b.AddAttribute(7, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    };

    /// <summary>
    /// The setter simply assigns a field; because the callback is bound to this page, each change
    /// re-renders it, so button Disabled states computed from these fields follow the input.
    /// </summary>
    private RenderFragment TextField(string label, string value, Action<string> setter, bool immediate) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddAttribute(1, "Label", label);
        b.AddAttribute(2, "Variant", Variant.Outlined);
        b.AddAttribute(3, "Margin", Margin.Dense);
        // Immediate makes MudBlazor push the value on every keystroke instead of when the field
        // loses focus; it is used where the value drives enabling or filtering.
        if (immediate)
            b.AddAttribute(4, "Immediate", true);
        b.AddAttribute(5, "Value", value);
        b.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        b.CloseComponent();
    };

    /// <summary>
    /// Color is optional; when it is absent the attribute is omitted and MudText keeps its default
    /// colour.
    /// </summary>
    private static RenderFragment SmallText(RenderFragment content, Color? color = null) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddAttribute(1, "Typo", Typo.body2);
        b.AddAttribute(2, "Class", "mt-2");
        if (color.HasValue)
            b.AddAttribute(3, "Color", color.Value);
        b.AddAttribute(4, "ChildContent", content);
        b.CloseComponent();
    };

    /// <summary>
    /// The filter box is written out inline because it needs adornment attributes that the
    /// TextField helper does not set. The count cell shows filtered over total, for example "12 /
    /// 340 LVars".
    /// </summary>
    private void RenderToolbarRow(RenderTreeBuilder b)
    {
        RenderItem(b, 0, 2, Button(Color.Primary, EnumerateLVars, _isLoading, "min-width: 130px;",
            _isLoading ? "Loading..." : "Load Script LVars"));
        RenderItem(b, 10, 2, Button(Color.Secondary, EnumerateScripts, _isLoadingScripts, "min-width: 130px;",
            _isLoadingScripts ? "Loading..." : "Enumerate Fenix Scripts"));
        RenderItem(b, 20, 2, f =>
        {
            f.OpenComponent<MudTextField<string>>(0);
            f.AddAttribute(1, "Class", "sfm-filter");
            f.AddAttribute(2, "Label", "Filter LVars");
            f.AddAttribute(3, "Variant", Variant.Outlined);
            f.AddAttribute(4, "Margin", Margin.Dense);
            f.AddAttribute(5, "Immediate", true);
            f.AddAttribute(6, "Adornment", Adornment.Start);
            f.AddAttribute(7, "AdornmentIcon", Icons.Material.Filled.Search);
            f.AddAttribute(8, "Value", _filterText);
            f.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _filterText = v));
            f.CloseComponent();
        });
        // Changing this value affects only later requests, since BuildAaoBaseUrlQuery reads the
        // field on each call.
        RenderItem(b, 30, 3, TextField("AAO URL", _aaoBaseUrl, v => _aaoBaseUrl = v, true));
        RenderItem(b, 40, 1, SmallText(t =>
        {
            t.AddContent(0, FilteredCount);
            t.AddContent(1, " / ");
            t.AddContent(2, _allLVars.Count);
            t.AddContent(3, " LVars");
        }));
        RenderItem(b, 50, 2, SmallText(t => t.AddContent(0, _statusText), Color.Info));
    }

    /// <summary>
    /// Both Read and Save are disabled while the LVar name is blank. The value box is read-only and
    /// shows only what ReadLVar last produced.
    /// </summary>
    private void RenderLVarRow(RenderTreeBuilder b)
    {
        RenderItem(b, 0, 5, TextField("LVar name", _lvarName, v => _lvarName = v, true));
        // This check does not trim, so a whitespace-only name disables the button just as an empty
        // one does.
        RenderItem(b, 10, 1, Button(Color.Secondary, ReadLVar, string.IsNullOrWhiteSpace(_lvarName), "min-width: 80px;", "Read"));
        RenderItem(b, 20, 2, f =>
        {
            f.OpenComponent<MudTextField<string>>(0);
            f.AddAttribute(1, "Value", _lvarValueDisplay);
            f.AddAttribute(2, "Label", "Value");
            f.AddAttribute(3, "Variant", Variant.Outlined);
            f.AddAttribute(4, "Margin", Margin.Dense);
            f.AddAttribute(5, "ReadOnly", true);
            f.CloseComponent();
        });
        RenderItem(b, 30, 2, TextField("Aircraft", _aircraft, v => _aircraft = v, false));
        RenderItem(b, 40, 1, TextField("Sim", _simulator, v => _simulator = v, false));
        RenderItem(b, 50, 1, Button(Color.Success, SaveLVar, string.IsNullOrWhiteSpace(_lvarName), "min-width: 80px;", "Save"));
    }

    /// <summary>
    /// Function and Comment are shared by both save paths, so whatever is typed here goes into the
    /// next saved LVar or script row.
    /// </summary>
    private void RenderDetailsRow(RenderTreeBuilder b)
    {
        RenderItem(b, 0, 2, TextField("Function", _function, v => _function = v, false));
        RenderItem(b, 10, 10, TextField("Comment", _comment, v => _comment = v, false));
    }

    /// <summary>
    /// The script box is inlined to set two lines of height; Send and Register are disabled while
    /// it is blank, and the count shows filtered over loaded scripts.
    /// </summary>
    private void RenderScriptRow(RenderTreeBuilder b)
    {
        RenderItem(b, 0, 3, TextField("AAO script label", _scriptLabel, v => _scriptLabel = v, true));
        RenderItem(b, 10, 6, f =>
        {
            f.OpenComponent<MudTextField<string>>(0);
            f.AddAttribute(1, "Label", "AAO script / RPN");
            f.AddAttribute(2, "Variant", Variant.Outlined);
            f.AddAttribute(3, "Margin", Margin.Dense);
            f.AddAttribute(4, "Immediate", true);
            f.AddAttribute(5, "Lines", 2);
            f.AddAttribute(6, "Value", _scriptCommand);
            f.AddAttribute(7, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _scriptCommand = v));
            f.CloseComponent();
        });
        // Send runs the script without saving, while Register stores it as an AAO_SCRIPT row;
        // 3+6+1+1+1 fills the 12 columns.
        RenderItem(b, 20, 1, Button(Color.Warning, SendScript, string.IsNullOrWhiteSpace(_scriptCommand), "min-width: 80px;", "Send"));
        RenderItem(b, 30, 1, Button(Color.Success, SaveScript, string.IsNullOrWhiteSpace(_scriptCommand), "min-width: 80px;", "Register"));
        RenderItem(b, 40, 1, SmallText(t =>
        {
            t.AddContent(0, FilteredScriptCount);
            t.AddContent(1, " / ");
            t.AddContent(2, _allScripts.Count);
            t.AddContent(3, " scripts");
        }));
    }

    /// <summary>
    /// A null style or text omits that attribute, which leaves the delete column's header cell
    /// empty.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder b, int seq, string? style, string? text)
    {
        b.OpenComponent<MudTh>(seq);
        if (style != null)
            b.AddAttribute(seq + 1, "Style", style);
        if (text != null)
            b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// DataLabel is what MudTable shows beside a cell when rows stack on narrow screens; null skips
    /// it, as for the delete column.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder b, int seq, string? dataLabel, string? style, RenderFragment content)
    {
        b.OpenComponent<MudTd>(seq);
        if (dataLabel != null)
            b.AddAttribute(seq + 1, "DataLabel", dataLabel);
        if (style != null)
            b.AddAttribute(seq + 2, "Style", style);
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Lets long variable names and script text break at any character so they stay inside
    /// fixed-layout cells.
    /// </summary>
    private const string WrapStyle = "overflow-wrap:anywhere; white-space:normal;";

    /// <summary>
    /// The LVar table appears only after LVars have loaded, and the script table then narrows from
    /// 12 to 9 columns so the two fill one row (3+9).
    /// </summary>
    private void RenderListsRow(RenderTreeBuilder b)
    {
        if (_allLVars.Count > 0)
        {
            RenderItem(b, 0, 3, t =>
            {
                t.OpenComponent<MudTable<string>>(0);
                t.AddAttribute(1, "Items", FilteredLVars);
                t.AddAttribute(2, "Dense", true);
                t.AddAttribute(3, "Hover", true);
                t.AddAttribute(4, "Bordered", true);
                t.AddAttribute(5, "Striped", true);
                t.AddAttribute(6, "Height", "360px");
                t.AddAttribute(7, "FixedHeader", true);
                t.AddAttribute(8, "SelectedItemChanged", EventCallback.Factory.Create<string>(this, OnLVarSelected));
                t.AddAttribute(9, "Style", "font-size: 12px; table-layout: fixed;");
                t.AddAttribute(10, "HeaderContent", (RenderFragment)(h => RenderHeader(h, 0, null, "LVar")));
                t.AddAttribute(11, "RowTemplate", (RenderFragment<string>)(context => row =>
                    RenderCell(row, 0, "LVar", WrapStyle, c => c.AddContent(0, context))));
                t.CloseComponent();
            });
        }
        // The script table is always rendered, even when empty. Its four header widths,
        // 13+20+30+37, add up to 100% under fixed table layout.
        RenderItem(b, 10, _allLVars.Count > 0 ? 9 : 12, t =>
        {
            t.OpenComponent<MudTable<AaoScriptDto>>(0);
            t.AddAttribute(1, "Items", FilteredScripts);
            t.AddAttribute(2, "Dense", true);
            t.AddAttribute(3, "Hover", true);
            t.AddAttribute(4, "Bordered", true);
            t.AddAttribute(5, "Striped", true);
            t.AddAttribute(6, "Height", "360px");
            t.AddAttribute(7, "FixedHeader", true);
            t.AddAttribute(8, "SelectedItemChanged", EventCallback.Factory.Create<AaoScriptDto>(this, OnScriptSelected));
            t.AddAttribute(9, "Style", "font-size: 12px; table-layout: fixed; width: 100%;");
            // Variables and Script cells sit in scrolling divs capped at 54px so long content does
            // not make rows uneven.
            t.AddAttribute(10, "HeaderContent", (RenderFragment)(h =>
            {
                RenderHeader(h, 0, "width: 13%", "Group");
                RenderHeader(h, 10, "width: 20%", "Label");
                RenderHeader(h, 20, "width: 30%", "Variables");
                RenderHeader(h, 30, "width: 37%", "Script");
            }));
            t.AddAttribute(11, "RowTemplate", (RenderFragment<AaoScriptDto>)(context => row =>
            {
                RenderCell(row, 0, "Group", WrapStyle, c => c.AddContent(0, context.Group));
                RenderCell(row, 10, "Label", WrapStyle, c => c.AddContent(0, context.Label));
                RenderCell(row, 20, "Variables", WrapStyle, c =>
                {
                    c.OpenElement(0, "div");
                    c.AddAttribute(1, "style", "max-height: 54px; overflow: auto;");
                    c.AddContent(2, string.Join(", ", context.Variables));
                    c.CloseElement();
                });
                RenderCell(row, 30, "Script", WrapStyle, c =>
                {
                    c.OpenElement(0, "div");
                    c.AddAttribute(1, "style", "max-height: 54px; overflow: auto; font-family: Consolas, monospace; font-size: 11px; line-height: 1.25;");
                    c.AddContent(2, context.Script);
                    c.CloseElement();
                });
            }));
            t.CloseComponent();
        });
    }

    /// <summary>
    /// Binds to _savedVars, which LoadSavedVars replaces wholesale, so the table picks up new rows
    /// on the next render. Selecting a row loads it back into the editing fields.
    /// </summary>
    private void RenderSavedTable(RenderTreeBuilder b, int seq)
    {
        b.OpenComponent<MudTable<PritaZaDto>>(seq);
        b.AddAttribute(seq + 1, "Items", (IEnumerable<PritaZaDto>)_savedVars);
        b.AddAttribute(seq + 2, "Dense", true);
        b.AddAttribute(seq + 3, "Hover", true);
        b.AddAttribute(seq + 4, "Bordered", true);
        b.AddAttribute(seq + 5, "Striped", true);
        b.AddAttribute(seq + 6, "Height", "250px");
        b.AddAttribute(seq + 7, "FixedHeader", true);
        // Row selection and the delete button both live on the row, so clicking delete may also
        // select that row.
        b.AddAttribute(seq + 8, "SelectedItemChanged", EventCallback.Factory.Create<PritaZaDto>(this, OnSavedSelected));
        b.AddAttribute(seq + 9, "Style", "font-size: 12px;");
        b.AddAttribute(seq + 10, "HeaderContent", (RenderFragment)(h =>
        {
            RenderHeader(h, 0, "width: 9%", "Type");
            RenderHeader(h, 10, "width: 7%", "Sim");
            RenderHeader(h, 20, "width: 14%", "Aircraft");
            RenderHeader(h, 30, "width: 10%", "Function");
            RenderHeader(h, 40, "width: 28%", "Name");
            RenderHeader(h, 50, "width: 20%", "Comments");
            RenderHeader(h, 60, "width: 10%", "Date");
            RenderHeader(h, 70, "width: 5%", null);
        }));
        b.AddAttribute(seq + 11, "RowTemplate", (RenderFragment<PritaZaDto>)(context => row =>
        {
            RenderCell(row, 0, "Type", null, c => c.AddContent(0, context.CommandType));
            RenderCell(row, 10, "Sim", null, c => c.AddContent(0, context.Simulator));
            RenderCell(row, 20, "Aircraft", null, c => c.AddContent(0, context.Aircraft));
            RenderCell(row, 30, "Function", null, c => c.AddContent(0, context.Function));
            RenderCell(row, 40, "Name", null, c => c.AddContent(0, context.Name));
            RenderCell(row, 50, "Comments", null, c => c.AddContent(0, context.Comments));
            RenderCell(row, 60, "Date", null, c => c.AddContent(0, context.DtInsert));
            RenderCell(row, 70, null, null, c =>
            {
                c.OpenComponent<MudIconButton>(0);
                c.AddAttribute(1, "Icon", Icons.Material.Filled.Delete);
                c.AddAttribute(2, "Size", Size.Small);
                c.AddAttribute(3, "Color", Color.Error);
                // The lambda captures this row's Id, so each button deletes its own row even
                // though every row shares one template.
                c.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSaved(context.Id)));
                c.CloseComponent();
            });
        }));
        b.CloseComponent();
    }
}
