/*
 * Renders a compact weather panel for a set of airport codes. OnParametersSetAsync compares the
 * joined Icaos against the last fetched set, and when they differ LoadAsync normalises the codes,
 * requests METARs from api/Weather/metar and stores the decoded reports. BuildRenderTree draws one
 * block per entry in _reports, a progress bar while _loading is set, and an optional sim wind line
 * from the SimWind parameters. The refresh button calls LoadAsync directly and skips the change
 * check. _reports and _loading are the state shared between fetching and rendering, and a fetch
 * calls StateHasChanged at its start and end so the panel redraws.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using brilaRen.Shared;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Small METAR panel.
/// Takes the current dep/arr ICAOs as a parameter and fetches their
/// METARs from the server.
/// </summary>
public class WeatherCard : ComponentBase
{
    /// <summary>
    /// SVG path markup handed to MudIconButton as its Icon.
    /// </summary>
    private const string RefreshIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    [Inject] private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// For fetching, case and stray spaces do not matter because LoadAsync trims, upper-cases and
    /// de-duplicates the codes and drops blank entries.
    /// </summary>
    [Parameter] public string[] Icaos { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Optional sim wind.
    /// When provided, displayed alongside the real-world METAR for
    /// comparison.
    /// </summary>
    [Parameter] public double? SimWindDeg { get; set; }
    /// <summary>
    /// Either value alone is enough to show the sim wind line, and a missing one is shown as a
    /// dash.
    /// </summary>
    [Parameter] public double? SimWindKt { get; set; }

    /// <summary>
    /// Appended after the base inline style. A property set here overrides the same property in the
    /// defaults, because later CSS declarations win.
    /// </summary>
    [Parameter] public string ExtraStyle { get; set; } = "";

    /// <summary>
    /// Replaced as a whole by each fetch that succeeds. It is kept unchanged when a fetch throws,
    /// so the previous METARs stay on screen.
    /// </summary>
    private List<MetarReport> _reports = new();
    /// <summary>
    /// True while a request is in flight. It disables the refresh button and swaps the empty-state
    /// text for a progress bar.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Comma-joined raw Icaos from the last parameter set that triggered a fetch. It starts empty,
    /// so an empty Icaos array never triggers a load from OnParametersSetAsync.
    /// </summary>
    private string _lastIcaosSig = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style",
            "background:rgba(255,255,255,0.92);border-radius:6px;padding:6px 10px;box-shadow:0 2px 6px rgba(0,0,0,0.3);min-width:220px;max-width:340px;" + ExtraStyle);

        // header with the refresh button
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex;align-items:center;justify-content:space-between;margin-bottom:4px;");
        builder.AddMarkupContent(4, "<span style=\"font-size:12px;font-weight:bold;\">WX</span>");
        builder.OpenComponent<MudIconButton>(5);
        builder.AddComponentParameter(6, "Icon", RefreshIcon);
        builder.AddComponentParameter(7, "Size", Size.Small);
        builder.AddComponentParameter(8, "Style", "height:20px;width:20px;min-width:0;padding:0;");
        // Calls LoadAsync without touching _lastIcaosSig, so a manual refresh always fetches the
        // same airports again.
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReloadAsync()));
        builder.AddComponentParameter(10, "Disabled", _loading);
        builder.CloseComponent();
        builder.CloseElement();

        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(11);
            builder.AddComponentParameter(12, "Indeterminate", true);
            builder.AddComponentParameter(13, "Color", Color.Secondary);
            builder.AddComponentParameter(14, "Style", "height:2px;");
            builder.CloseComponent();
        }

        // Shown only once loading has finished, because the progress bar takes its place during a
        // fetch. It also appears after a failed first fetch, since _reports is then still empty.
        if (_reports.Count == 0 && !_loading)
            builder.AddMarkupContent(15, "<span style=\"font-size:11px;color:#888;\">No METAR (set Dep/Arr first).</span>");

        foreach (var report in _reports)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "style", "border-top:1px solid #ddd;padding-top:4px;margin-top:4px;");

            // station, flight category and observation time
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "style", "display:flex;align-items:center;gap:6px;");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "style", "font-weight:bold;font-size:12px;");
            builder.AddContent(22, report.Icao);
            builder.CloseElement();
            builder.OpenElement(24, "span");
            // The badge colour comes from CategoryColor, so unknown or missing categories get
            // grey.
            builder.AddAttribute(25, "style",
                "background:" + CategoryColor(report.FlightCategory) + ";color:#fff;font-size:10px;font-weight:bold;padding:1px 6px;border-radius:8px;");
            builder.AddContent(26, report.FlightCategory);
            builder.CloseElement();
            if (report.ObservedUtc.HasValue)
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "style", "font-size:10px;color:#666;margin-left:auto;");
                // The observation time shows UTC hours and minutes followed by a Z suffix, for
                // example 14:53Z.
                builder.AddContent(29, report.ObservedUtc.Value.ToString("HH:mm"));
                builder.AddMarkupContent(30, "Z");
                builder.CloseElement();
            }
            builder.CloseElement();

            // decoded values
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "style", "font-size:11px;color:#333;margin-top:2px;line-height:1.3;");
            // The wind line needs a speed, and a missing direction prints VRB. For example,
            // direction 50, speed 12 and gust 20 give "050° / 12 kt G20".
            if (report.WindSpeedKt.HasValue)
            {
                var wind = $"{report.WindDirectionDegT?.ToString("000") ?? "VRB"}° / {report.WindSpeedKt} kt";
                if (report.WindGustKt.HasValue)
                    wind += $" G{report.WindGustKt}";
                builder.OpenElement(34, "div");
                builder.AddContent(35, "Wind: ");
                builder.AddContent(36, wind);
                builder.CloseElement();
            }
            if (report.VisibilitySm.HasValue)
            {
                builder.OpenElement(37, "div");
                builder.AddContent(38, "Vis: ");
                // The "0.#" format drops a trailing zero: 10 prints as 10 and 1.5 as 1.5.
                builder.AddContent(39, report.VisibilitySm.Value.ToString("0.#"));
                builder.AddContent(40, " sm");
                builder.CloseElement();
            }
            if (report.CeilingFt.HasValue)
            {
                builder.OpenElement(41, "div");
                builder.AddContent(42, "Ceiling: ");
                builder.AddContent(43, (object?)report.CeilingFt);
                builder.AddContent(44, " ft");
                builder.CloseElement();
            }
            // Shown when either value exists, and the missing one prints as a dash, for example
            // "15/- °C".
            if (report.TemperatureC.HasValue || report.DewPointC.HasValue)
            {
                builder.OpenElement(45, "div");
                builder.AddContent(46, "T/Td: ");
                builder.AddContent(47, report.TemperatureC?.ToString("0") ?? "-");
                builder.AddContent(48, "/");
                builder.AddContent(49, report.DewPointC?.ToString("0") ?? "-");
                builder.AddMarkupContent(50, " °C");
                builder.CloseElement();
            }
            if (report.AltimeterInHg.HasValue)
            {
                // Converts inches of mercury to whole hectopascals. For example, 29.92 × 33.8639 =
                // 1013.2, shown as 1013 hPa next to the inHg value.
                var hpa = (int)Math.Round(report.AltimeterInHg.Value * 33.8639);
                builder.OpenElement(51, "div");
                builder.AddContent(52, "QNH: ");
                builder.AddContent(53, report.AltimeterInHg.Value.ToString("0.00"));
                builder.AddContent(54, " inHg / ");
                builder.AddContent(55, (object)hpa);
                builder.AddContent(56, " hPa");
                builder.CloseElement();
            }
            builder.CloseElement();

            // raw METAR, collapsed
            builder.OpenElement(58, "details");
            // The raw report sits in a details element, so it stays collapsed until its summary is
            // clicked.
            builder.AddAttribute(59, "style", "margin-top:2px;");
            builder.AddMarkupContent(60, "<summary style=\"font-size:10px;color:#666;cursor:pointer;\">raw</summary>");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "style", "font-family:monospace;font-size:10px;color:#333;word-break:break-all;");
            builder.AddContent(63, report.RawText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Drawn independently of the METAR list, so it appears even when no reports are loaded.
        if (SimWindKt.HasValue || SimWindDeg.HasValue)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "style", "border-top:1px dashed #aaa;margin-top:4px;padding-top:4px;font-size:11px;color:#0066cc;");
            builder.AddMarkupContent(66, "Sim wind: ");
            builder.AddContent(67, SimWindDeg?.ToString("000") ?? "—");
            builder.AddMarkupContent(68, "° / ");
            builder.AddContent(69, SimWindKt?.ToString("0") ?? "—");
            builder.AddMarkupContent(70, " kt");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // re-fetch when the tracked airports change
        var sig = string.Join(",", Icaos ?? Array.Empty<string>());
        // Example: ["KJFK","EGLL"] joins to "KJFK,EGLL". A re-render with the same codes in the
        // same order skips the fetch. A reordering, or a change only in case or spacing, triggers
        // one because the raw strings are compared.
        if (sig != _lastIcaosSig)
        {
            // Stored before awaiting, so a parameter set that arrives during the fetch with the
            // same codes does not start another request.
            _lastIcaosSig = sig;
            await LoadAsync();
        }
    }

    private async Task ReloadAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Normalises the codes. For example, [" kjfk", "KJFK", "", "egll"] becomes ["KJFK",
        // "EGLL"], which gives the query icaos=KJFK,EGLL.
        var icaos = (Icaos ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToUpperInvariant())
            .Distinct()
            .ToArray();

        // With no usable codes, the list is cleared and no request is made. The loading flag is
        // left untouched.
        if (icaos.Length == 0)
        {
            _reports.Clear();
            return;
        }

        // The flag is set and a re-render requested before the await, so the progress bar shows
        // and the refresh button stays disabled for the whole request.
        _loading = true;
        StateHasChanged();
        try
        {
            var url = $"api/Weather/metar?icaos={string.Join(",", icaos)}";
            var resp = await Http.GetFromJsonAsync<MetarResponse>(url);
            // A null response body yields an empty list instead of keeping the old reports.
            _reports = resp?.Reports ?? new();
        }
        catch (Exception ex)
        {
            // Failures are only written with Console.WriteLine, and _reports keeps its previous
            // contents.
            Console.WriteLine($"[WeatherCard] METAR fetch failed: {ex.Message}");
        }
        finally
        {
            // Runs on success and on failure alike, so the spinner is turned off and the panel
            // redrawn after every request.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps the four flight categories to badge colours. Any other string, including an empty one
    /// or null, falls through to the grey default.
    /// </summary>
    private static string CategoryColor(string cat) => cat switch
    {
        "VFR"  => "#2e7d32",   // green
        "MVFR" => "#1565c0",   // blue
        "IFR"  => "#c62828",   // red
        "LIFR" => "#6a1b9a",   // purple
        _ => "#757575",
    };
}
