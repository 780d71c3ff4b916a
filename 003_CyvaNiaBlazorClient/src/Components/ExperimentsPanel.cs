/*
 * A hand-built Blazor component that explores simulator input events and keeps a server-side list
 * of saved ones, calling only the api/FlightControls endpoints through the injected HttpClient. On
 * start it loads the saved records and pre-fills the aircraft name. Enumerating fills the event
 * list, which a case-insensitive name filter narrows for the select box. The chosen event can
 * either be posted with a numeric value to trigger it, or stored with aircraft, function and
 * comment as a PritaZaDto. Every change to the saved records (insert or delete) is followed by a
 * full reload of the list. All state lives in private fields that BuildRenderTree reads on each
 * render; the handlers are bound with EventCallback.Factory.Create(this, …), so the component
 * re-renders after each handler finishes.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Components
{
    /// <summary>
    /// Experiments panel — enumerate sim input events, trigger them and keep a list of saved hashes.
    /// </summary>
    public class ExperimentsPanel : ComponentBase
    {
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private HttpClient Http { get; set; } = default!;

        [Parameter] public EventCallback OnClose { get; set; }

        /// <summary>
        /// Replaced wholesale by a successful enumerate; a null reply or a failure keeps the
        /// previous list.
        /// </summary>
        private List<InputEventDto> _allEvents = new();
        /// <summary>
        /// Backing list for the saved-hashes table; it is replaced only by LoadSavedHashes.
        /// </summary>
        private List<PritaZaDto> _savedHashes = new();
        private string _filterText = "";
        private string _statusText = "";
        private string _headingDisplay = "";
        /// <summary>
        /// Raw text of the "Val" box, shared by two paths: TriggerEvent parses it as a double,
        /// while InsertPritaZa parses it as an int.
        /// </summary>
        private string _triggerValue = "1";
        private InputEventDto? _selectedEvent;
        private string _selectedEventName = "(none)";
        private string _comment = "";
        /// <summary>
        /// Set once in OnInitializedAsync and then edited freely; it is not cleared after an
        /// insert, so several records can share it.
        /// </summary>
        private string _aircraft = "";
        private string _function = "";
        /// <summary>
        /// Disables the Enumerate button and switches its caption while a request is in flight.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// One CSS class string shared by the three flex rows that BuildRenderTree emits.
        /// </summary>
        private const string RowClass = "d-flex gap-1 align-end flex-wrap mb-1";

        protected override async Task OnInitializedAsync()
        {
            // Runs before the aircraft lookup, so the table data is requested first;
            // LoadSavedHashes swallows its own errors, so the lookup always runs.
            await LoadSavedHashes();
            // Pre-fill Aircraft from the live aircraft title; fall back to the stored airline name.
            try
            {
                // The reply string is used exactly as returned, including an empty string.
                _aircraft = await Http.GetStringAsync("api/FlightControls/AircraftTitle");
            }
            catch
            {
                _aircraft = CyvaNia.Shared.MyGlobalsConn.airlinername ?? "";
            }
        }

        /// <summary>
        /// Filters by substring, ignoring case: a filter of "gear" keeps a name such as
        /// "Gear_Lever". An empty or whitespace-only filter returns the full list. The query is
        /// lazy, so it is re-run on every access.
        /// </summary>
        private IEnumerable<InputEventDto> FilteredEvents =>
            string.IsNullOrWhiteSpace(_filterText)
                ? _allEvents
                : _allEvents.Where(e => e.Name.Contains(_filterText, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Enumerates the filter a second time; it is used only for the select label.
        /// </summary>
        private int FilteredCount => FilteredEvents.Count();

        private async Task EnumerateEvents()
        {
            // The explicit StateHasChanged renders the disabled button and the "Enumerating..."
            // status before the request starts.
            _isLoading = true;
            _statusText = "Enumerating...";
            StateHasChanged();

            try
            {
                var list = await Http.GetFromJsonAsync<List<InputEventDto>>("api/FlightControls/EnumerateInputEvents");
                // The current selection is not cleared here, so a previously chosen event stays
                // selected even if it no longer appears in the new list.
                if (list != null)
                {
                    _allEvents = list;
                    _statusText = $"{_allEvents.Count} events loaded";
                    Snackbar.Add($"{_allEvents.Count} input events enumerated", MudBlazor.Severity.Success);
                }
                else
                {
                    _statusText = "No events returned";
                }
            }
            catch (Exception ex)
            {
                _statusText = "Error: " + ex.Message;
                Snackbar.Add("Enumerate failed: " + ex.Message, MudBlazor.Severity.Error);
            }
            finally
            {
                // In finally, so that the button is re-enabled after both success and failure.
                _isLoading = false;
            }
        }

        private async Task ReadHeading()
        {
            try
            {
                // Math.Round uses banker's rounding by default: 89.5 shows as 90, and 90.5 also
                // shows as 90.
                var result = await Http.GetFromJsonAsync<double>("api/FlightControls/ReadHeading");
                _headingDisplay = $"Heading: {Math.Round(result)}°";
            }
            catch (Exception ex)
            {
                // Failures go only to the heading text, not to the snackbar.
                _headingDisplay = "Error: " + ex.Message;
            }
        }

        private void OnEventSelected(InputEventDto? item)
        {
            _selectedEvent = item;
            // A null item clears the selection and resets the name to "(none)".
            _selectedEventName = item?.Name ?? "(none)";
        }

        private async Task TriggerEvent()
        {
            // A guard repeating the button's Disabled state, in case the handler runs without a
            // selection.
            if (_selectedEvent == null) return;
            // TryParse uses the current culture; for example, "1.5" parses to 1.5. On failure, a
            // warning is shown and nothing is sent.
            if (!double.TryParse(_triggerValue, out double value))
            {
                Snackbar.Add("Invalid value — enter a number", MudBlazor.Severity.Warning);
                return;
            }

            try
            {
                // The body is an anonymous object, so the JSON carries only Hash and Value.
                var resp = await Http.PostAsJsonAsync("api/FlightControls/TriggerInputEvent", new { Hash = _selectedEvent.Hash, Value = value });
                if (resp.IsSuccessStatusCode)
                {
                    _statusText = $"Sent '{_selectedEvent.Name}' = {value}";
                    Snackbar.Add($"Triggered: {_selectedEvent.Name} = {value}", MudBlazor.Severity.Success);
                }
                else
                {
                    // A non-success reply is shown only in the status text; only exceptions reach
                    // the snackbar.
                    _statusText = $"HTTP {resp.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Trigger failed: " + ex.Message, MudBlazor.Severity.Error);
            }
        }

        private async Task InsertPritaZa()
        {
            if (_selectedEvent == null) return;

            int valPar = 1;
            // TryParse sets valPar to 0 on failure, so it is reset to 1. For example, "1.5" or
            // "abc" saves as 1, even though Trigger would have sent 1.5 for "1.5".
            if (!int.TryParse(_triggerValue, out valPar)) valPar = 1;

            var dto = new PritaZaDto
            {
                Name = _selectedEvent.Name,
                HashValue = _selectedEvent.Hash,
                ValuePar = valPar,
                Comments = _comment,
                Aircraft = _aircraft,
                Function = _function,
            };

            try
            {
                var resp = await Http.PostAsJsonAsync("api/FlightControls/PritaZa", dto);
                if (resp.IsSuccessStatusCode)
                {
                    Snackbar.Add("Saved: " + _selectedEvent.Name, MudBlazor.Severity.Success);
                    // Only the comment is cleared after a successful save; aircraft and function
                    // stay for the next insert. The table is then reloaded from the server, not
                    // patched locally.
                    _comment = "";
                    await LoadSavedHashes();
                }
                else
                {
                    Snackbar.Add($"Insert failed: HTTP {resp.StatusCode}", MudBlazor.Severity.Error);
                }
            }
            catch (Exception ex)
            {
                Snackbar.Add("Insert failed: " + ex.Message, MudBlazor.Severity.Error);
            }
        }

        private async Task DeletePritaZa(int id)
        {
            try
            {
                // The response status is not checked; the list is reloaded whatever the server
                // answered, and only exceptions produce a snackbar.
                await Http.DeleteAsync($"api/FlightControls/PritaZa/{id}");
                await LoadSavedHashes();
            }
            catch (Exception ex)
            {
                Snackbar.Add("Delete failed: " + ex.Message, MudBlazor.Severity.Error);
            }
        }

        private async Task LoadSavedHashes()
        {
            try
            {
                var list = await Http.GetFromJsonAsync<List<PritaZaDto>>("api/FlightControls/PritaZa");
                // A null body becomes an empty table. On an exception, the previous list is kept
                // and the error goes to the console only.
                _savedHashes = list ?? new List<PritaZaDto>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Experiments] LoadSavedHashes error: " + ex.Message);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literal constants as Blazor's diffing expects. Each nested
            // RenderFragment lambda starts its own numbering at 0, because it writes to a separate
            // builder.
            builder.OpenElement(0, "div");

            builder.OpenComponent<MudText>(1);
            builder.AddComponentParameter(2, "Typo", Typo.caption);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0, "<b>Input Events Explorer</b>")));
            builder.CloseComponent();

            // Enumerate / heading / status row
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", RowClass);

            builder.OpenComponent<MudButton>(6);
            builder.AddComponentParameter(7, "Variant", Variant.Filled);
            builder.AddComponentParameter(8, "Color", Color.Primary);
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EnumerateEvents));
            // Disabled while loading, so a second enumerate cannot start before the first
            // finishes.
            builder.AddComponentParameter(11, "Disabled", _isLoading);
            builder.AddComponentParameter(12, "Style", "min-width: 80px; font-size: 0.7rem;");
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(b => b.AddContent(0, _isLoading ? "Loading..." : "Enumerate")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(14);
            builder.AddComponentParameter(15, "Variant", Variant.Filled);
            builder.AddComponentParameter(16, "Color", Color.Secondary);
            builder.AddComponentParameter(17, "Size", Size.Small);
            builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadHeading));
            builder.AddComponentParameter(19, "Style", "min-width: 70px; font-size: 0.7rem;");
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Heading")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(21);
            builder.AddComponentParameter(22, "Typo", Typo.caption);
            builder.AddComponentParameter(23, "Class", "mt-1");
            builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(b => b.AddContent(0, _headingDisplay)));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(25);
            builder.AddComponentParameter(26, "Typo", Typo.caption);
            builder.AddComponentParameter(27, "Class", "mt-1");
            builder.AddComponentParameter(28, "Color", Color.Info);
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(b => b.AddContent(0, _statusText)));
            builder.CloseComponent();

            builder.CloseElement();

            // Filter / event select / value / trigger row
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", RowClass);

            builder.OpenComponent<MudTextField<string>>(32);
            builder.AddComponentParameter(33, "Class", "sfm-filter");
            builder.AddComponentParameter(34, "Label", "Filter");
            builder.AddComponentParameter(35, "Variant", Variant.Outlined);
            builder.AddComponentParameter(36, "Margin", Margin.Dense);
            // Immediate makes each keystroke update _filterText. The re-render then rebuilds the
            // select items and the count in its label.
            builder.AddComponentParameter(37, "Immediate", true);
            builder.AddComponentParameter(38, "Style", "width: 120px; font-size: 0.75rem;");
            builder.AddComponentParameter(39, "Adornment", Adornment.Start);
            builder.AddComponentParameter(40, "AdornmentIcon", Icons.Material.Filled.Search);
            builder.AddComponentParameter(41, "Value", _filterText);
            builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _filterText = v));
            builder.CloseComponent();

            builder.OpenComponent<MudSelect<InputEventDto>>(43);
            builder.AddComponentParameter(44, "Value", _selectedEvent);
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<InputEventDto?>(this, OnEventSelected));
            // Shows the filtered count over the total, e.g. "Events (12/340)" after filtering 340
            // enumerated events.
            builder.AddComponentParameter(46, "Label", $"Events ({FilteredCount}/{_allEvents.Count})");
            builder.AddComponentParameter(47, "Variant", Variant.Outlined);
            builder.AddComponentParameter(48, "Margin", Margin.Dense);
            builder.AddComponentParameter(49, "Dense", true);
            builder.AddComponentParameter(50, "MaxHeight", 300);
            // The ToStringFunc formats the selected value as "Name [Hash]", and a null selection
            // as an empty string. This matches the text of each item below.
            builder.AddComponentParameter(51, "ToStringFunc", new Func<InputEventDto?, string>(e => e == null ? "" : $"{e.Name} [{e.Hash}]"));
            builder.AddComponentParameter(52, "Style", "min-width: 280px; font-size: 0.75rem;");
            builder.AddComponentParameter(53, "ChildContent", (RenderFragment)(b =>
            {
                // The items come from FilteredEvents, so typing in the filter narrows the options
                // without changing _allEvents or the current selection.
                foreach (var ev in FilteredEvents)
                {
                    b.OpenComponent<MudSelectItem<InputEventDto>>(0);
                    b.AddComponentParameter(1, "Value", ev);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c =>
                    {
                        c.AddContent(0, ev.Name);
                        c.AddContent(1, " [");
                        c.AddContent(2, ev.Hash);
                        c.AddContent(3, "]");
                    }));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // Binds the shared _triggerValue that both Trigger and Insert parse.
            AddTextField(builder, "Val", "width: 50px; font-size: 0.75rem;", _triggerValue, v => _triggerValue = v);

            builder.OpenComponent<MudButton>(54);
            builder.AddComponentParameter(55, "Variant", Variant.Filled);
            builder.AddComponentParameter(56, "Color", Color.Warning);
            builder.AddComponentParameter(57, "Size", Size.Small);
            builder.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerEvent));
            // Trigger and Insert are both enabled only while an event is selected.
            builder.AddComponentParameter(59, "Disabled", _selectedEvent == null);
            builder.AddComponentParameter(60, "Style", "min-width: 60px; font-size: 0.7rem;");
            builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Trigger")));
            builder.CloseComponent();

            builder.CloseElement();

            // Aircraft / function / comment / insert row
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", RowClass);

            AddTextField(builder, "Aircraft", "width: 120px; font-size: 0.75rem;", _aircraft, v => _aircraft = v);

            builder.OpenComponent<MudSelect<string>>(64);
            // The select stores the raw string in _function, while MobiFunc.Label supplies the
            // text shown for both the selected value and each item.
            builder.AddComponentParameter(65, "ToStringFunc", (Func<string, string>)MobiFunc.Label);
            builder.AddComponentParameter(66, "Label", "Func");
            builder.AddComponentParameter(67, "Variant", Variant.Outlined);
            builder.AddComponentParameter(68, "Margin", Margin.Dense);
            builder.AddComponentParameter(69, "Dense", true);
            builder.AddComponentParameter(70, "Style", "width: 80px; font-size: 0.75rem;");
            builder.AddComponentParameter(71, "Value", _function);
            builder.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _function = v));
            builder.AddComponentParameter(73, "ChildContent", (RenderFragment)(b =>
            {
                // Offers one item per entry in MobiFunc.All.
                foreach (var f in MobiFunc.All)
                {
                    b.OpenComponent<MudSelectItem<string>>(0);
                    b.AddComponentParameter(1, "Value", f);
                    b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, MobiFunc.Label(f))));
                    b.CloseComponent();
                }
            }));
            builder.CloseComponent();

            AddTextField(builder, "Comment", "width: 120px; font-size: 0.75rem;", _comment, v => _comment = v);

            builder.OpenComponent<MudButton>(74);
            builder.AddComponentParameter(75, "Variant", Variant.Filled);
            builder.AddComponentParameter(76, "Color", Color.Success);
            builder.AddComponentParameter(77, "Size", Size.Small);
            builder.AddComponentParameter(78, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertPritaZa));
            builder.AddComponentParameter(79, "Disabled", _selectedEvent == null);
            builder.AddComponentParameter(80, "Style", "min-width: 60px; font-size: 0.7rem;");
            builder.AddComponentParameter(81, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Insert")));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenComponent<MudDivider>(82);
            builder.AddComponentParameter(83, "Class", "my-1");
            builder.CloseComponent();

            builder.OpenComponent<MudText>(84);
            builder.AddComponentParameter(85, "Typo", Typo.caption);
            builder.AddComponentParameter(86, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0, "<b>Saved Hashes</b>")));
            builder.CloseComponent();

            // Saved hashes table
            builder.OpenComponent<MudTable<PritaZaDto>>(87);
            // The table is bound to the current list instance; since LoadSavedHashes replaces the
            // list, the next render shows the new rows.
            builder.AddComponentParameter(88, "Items", (IEnumerable<PritaZaDto>)_savedHashes);
            builder.AddComponentParameter(89, "Dense", true);
            builder.AddComponentParameter(90, "Hover", true);
            builder.AddComponentParameter(91, "Bordered", true);
            builder.AddComponentParameter(92, "Striped", true);
            builder.AddComponentParameter(93, "Height", "80px");
            builder.AddComponentParameter(94, "FixedHeader", true);
            builder.AddComponentParameter(95, "Style", "font-size: 11px;");
            // The eight header cells line up one-to-one with the seven data cells and the delete
            // cell in RowTemplate.
            builder.AddComponentParameter(96, "HeaderContent", (RenderFragment)(b =>
            {
                AddHeaderCell(b, "width: 12%", "Aircraft");
                AddHeaderCell(b, "width: 10%", "Function");
                AddHeaderCell(b, "width: 20%", "Name");
                AddHeaderCell(b, "width: 16%", "Hash");
                AddHeaderCell(b, "width: 4%", "Val");
                AddHeaderCell(b, "width: 18%", "Comments");
                AddHeaderCell(b, "width: 10%", "Date");
                // A null text leaves this header cell empty above the delete-button column.
                AddHeaderCell(b, "width: 5%", null);
            }));
            // RowTemplate builds one row for each PritaZaDto; context is that row's record.
            builder.AddComponentParameter(97, "RowTemplate", (RenderFragment<PritaZaDto>)(context => b =>
            {
                AddCell(b, "Aircraft", context.Aircraft);
                AddCell(b, "Function", context.Function);
                AddCell(b, "Name", context.Name);
                AddCell(b, "Hash", context.HashValue);
                AddCell(b, "Val", context.ValuePar);
                AddCell(b, "Comments", context.Comments);
                AddCell(b, "Date", context.DtInsert);

                b.OpenComponent<MudTd>(10);
                b.AddComponentParameter(11, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudIconButton>(0);
                    c.AddComponentParameter(1, "Icon", Icons.Material.Filled.Delete);
                    c.AddComponentParameter(2, "Size", Size.Small);
                    c.AddComponentParameter(3, "Color", Color.Error);
                    // The lambda captures this row's Id, so each delete button removes only its
                    // own record and then reloads the table.
                    c.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePritaZa(context.Id)));
                    c.CloseComponent();
                }));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Emits one outlined text field. The setter is wrapped in an EventCallback bound to this
        /// component, so each value change re-renders. Immediate is not set here, unlike the filter
        /// field.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, string label, string style, string value, Action<string> setter)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Label", label);
            builder.AddComponentParameter(2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(3, "Margin", Margin.Dense);
            builder.AddComponentParameter(4, "Style", style);
            builder.AddComponentParameter(5, "Value", value);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
            builder.CloseComponent();
        }

        private static void AddHeaderCell(RenderTreeBuilder builder, string style, string? text)
        {
            builder.OpenComponent<MudTh>(0);
            builder.AddComponentParameter(1, "Style", style);
            // When text is null, no ChildContent is passed, giving an empty header cell.
            if (text != null)
            {
                builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Takes object so that strings, the int ValuePar and DtInsert all go through AddContent.
        /// DataLabel gives the cell its column caption.
        /// </summary>
        private static void AddCell(RenderTreeBuilder builder, string label, object? value)
        {
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "DataLabel", label);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, value)));
            builder.CloseComponent();
        }
    }
}
