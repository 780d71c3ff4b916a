/*
 * Lists an airport's charts, opens one, and georeferences it, keeping the page's state in fields.
 * ListAsync fetches the list for the normalised ICAO, and OpenAsync processes a chart and then
 * loads its saved corners. GeoreferenceAsync saves the dialog's corners and calls OpenAsync again
 * so that they show.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Services;
using static brilaRen.Shared.ChartGeoref;

namespace CyvaNiaBlazorClient.Pages;

public partial class FAACharts : ComponentBase
{
    [Inject] public FAAChartService Charts { get; set; } = default!;
    [Inject] public ChartGeorefClientService Georef { get; set; } = default!;
    [Inject] public IDialogService Dialogs { get; set; } = default!;

    private string _icao = "";
    private string? _listedIcao;
    // Null when the list could not be loaded.
    private List<ComboDataAll>? _charts;
    private ProcessedChart? _opened;
    private ChartCorners? _corners;
    private string? _message;

    private async Task ListAsync()
    {
        // " kjfk " becomes "KJFK". The old chart and message are cleared so they do not show
        // beside the new list.
        _listedIcao = _icao.Trim().ToUpperInvariant();
        _opened = null;
        _message = null;
        _charts = await Charts.GetChartListAsync(_listedIcao);
    }

    private async Task OpenAsync(ComboDataAll chart)
    {
        _opened = await Charts.ProcessChartAsync(chart.mychartC, chart.myname, chart.mygroup);
        _message = _opened == null ? $"{chart.myname} could not be opened." : null;
        // Corners are looked up only for a chart that opened, and cleared for one that did not.
        _corners = _opened == null ? null : await Georef.GetSavedCornersAsync(chart.mychartC);
    }

    // The dialog estimates the corners from the points marked on the chart; they are saved under
    // the chart's URL and the chart is opened to show them.
    private async Task GeoreferenceAsync(ComboDataAll chart)
    {
        var dialog = await Dialogs.ShowAsync<ChartGeorefDialog>("", new DialogParameters<ChartGeorefDialog>
        {
            { d => d.ChartUrl, chart.mychartC },
            { d => d.ChartName, chart.myname },
            { d => d.NearIcao, _listedIcao },
        }, new DialogOptions { FullScreen = true });
        if (await dialog.Result is { Canceled: false, Data: ChartGeorefDialog.Result result })
        {
            await Georef.SaveCornersAsync(chart.mychartC, result.Corners);
            await OpenAsync(chart);
        }
    }

    /// <summary>
    /// Prints latitude first, with four decimals and a point whatever the culture: (Lon -73.5, Lat
    /// 40.25) gives "40.2500, -73.5000".
    /// </summary>
    private static string Corner((double Lon, double Lat) c) =>
        string.Create(CultureInfo.InvariantCulture, $"{c.Lat:F4}, {c.Lon:F4}");
}
