/*
 * Lets the user pick a country, load its bulk-chart settings, confirm the provider's restrictions
 * and start a server-side chart download, then reports that download's progress. OnCountryChanged
 * fills _countryCode, _zipUrl and _access, which OnDownloadClicked and ConfirmRestrictionsAsync
 * read. After a successful start request, OnDownloadClicked launches PollStatusAsync in the
 * background. Each status it fetches goes through ApplyStatus, which sets the progress and status
 * fields the page reads. _pollCts is shared by the download click, the poll loop and Dispose, so
 * at most one poll loop is live.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Components;

namespace CyvaNiaBlazorClient.Pages;

[Route("/other-charts")]
public partial class OtherCharts : ComponentBase, IDisposable
{
    private readonly List<string> _countries = new();
    private string _country = string.Empty;
    private string _countryCode = string.Empty;
    private string _zipUrl = string.Empty;
    private string _statusText = "";
    private bool _isDownloading;
    private bool _hasError;
    /// <summary>
    /// While the server reports "indexing", this and _totalBytes hold pages done and pages total
    /// rather than bytes.
    /// </summary>
    private long _bytesDownloaded;
    private long _totalBytes;
    /// <summary>
    /// Replaced on each started download and cancelled by Dispose; its token ends the running poll
    /// loop.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private ChartAccessResponse? _access;

    [Inject] public HttpClient Http { get; set; } = default!;
    [Inject] public ISnackbar Snackbar { get; set; } = default!;
    [Inject] public IDialogService Dialogs { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var countries = await Http.GetFromJsonAsync<List<string>>("api/eAIP/playwright-countries");
            if (countries != null)
                _countries.AddRange(countries);
        }
        catch
        {
            // Country list is best-effort; if the call fails the list just stays empty.
        }
    }

    /// <summary>
    /// Country-specific fields are cleared before the lookup, so a download can never use the
    /// previous country's code or zip URL.
    /// </summary>
    private async Task OnCountryChanged(string country)
    {
        _country = country;
        _countryCode = "";
        _zipUrl = "";
        _access = null;
        _statusText = "";
        _hasError = false;

        // An empty selection leaves every field cleared, so the download button then hits the
        // missing CountryCode warning.
        if (string.IsNullOrWhiteSpace(country))
            return;

        try
        {
            var response = await Http.GetFromJsonAsync<ChartAccessResponse>(
                $"api/eAIP/chart-access/{Uri.EscapeDataString(country)}");
            // A late reply for a country that is no longer selected is dropped.
            if (response != null && _country == country)
            {
                _access = response;
                _countryCode = response.CountryCode;
                _zipUrl = response.BulkChartsUrl;
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Could not load '{country}' bulk-download settings: {ex.Message}", Severity.Warning);
        }
    }

    private async Task OnDownloadClicked()
    {
        // Ignores clicks while a download is already running.
        if (_isDownloading) return;
        if (string.IsNullOrWhiteSpace(_countryCode))
        {
            Snackbar.Add($"'{_country}' has no CountryCode configured in the eAIP table yet.", Severity.Warning);
            return;
        }
        // Nothing is sent to the server unless the restrictions dialog returns "continue".
        if (!await ConfirmRestrictionsAsync()) return;

        try
        {
            _isDownloading = true;
            _hasError = false;
            _bytesDownloaded = 0;
            _totalBytes = 0;
            _statusText = "Starting download...";
            StateHasChanged();

            var req = new OtherChartsDownloadRequest { CountryCode = _countryCode, ZipUrl = _zipUrl };
            var start = await Http.PostAsJsonAsync("api/OtherCharts/download", req);

            if (!start.IsSuccessStatusCode)
            {
                _isDownloading = false;
                _hasError = true;
                _statusText = $"Download start failed: {(int)start.StatusCode}";
                Snackbar.Add(_statusText, Severity.Error);
                return;
            }

            // Poll the download's progress until it finishes.
            _pollCts?.Cancel();
            // The previous poll loop is cancelled before its token source is replaced, so two
            // loops never update the same fields.
            _pollCts?.Dispose();
            _pollCts = new CancellationTokenSource();
            // Not awaited: the handler returns at once and the loop updates the page through
            // InvokeAsync. The loop catches its own exceptions.
            _ = PollStatusAsync(_countryCode, _pollCts.Token);
        }
        catch (Exception ex)
        {
            _isDownloading = false;
            _hasError = true;
            _statusText = ex.Message;
            Snackbar.Add($"Download failed: {ex.Message}", Severity.Error);
        }
    }

    // The official site's rules come first: true goes on with the download. Cancel stops; "site"
    // shows the steps to get the charts from the official site instead. A failed check is shown
    // as an "error" outcome.
    private async Task<bool> ConfirmRestrictionsAsync()
    {
        CheckRestrictionsResponse check;
        try
        {
            // A null body becomes a default response, so the dialog still opens.
            check = await Http.GetFromJsonAsync<CheckRestrictionsResponse>(
                $"api/eAIP/check-restrictions/{Uri.EscapeDataString(_countryCode)}?chartUrl={Uri.EscapeDataString(_zipUrl)}") ?? new();
        }
        catch (Exception ex) { check = new CheckRestrictionsResponse { Outcome = "error", ErrorDetail = ex.Message }; }
        var answer = await (await Dialogs.ShowAsync<ChartRestrictionsDialog>("", new DialogParameters<ChartRestrictionsDialog>
        {
            { d => d.Outcome, check.Outcome }, { d => d.ProviderUrl, check.ProviderUrl }, { d => d.ChartUrl, check.ChartUrl },
            { d => d.RobotsContent, check.RobotsContent }, { d => d.ErrorDetail, check.ErrorDetail },
        })).Result;
        // The guide dialog only shows when settings were loaded for this country. After it closes
        // the method returns false, because Data is "site", not "continue".
        if (answer is { Canceled: false, Data: "site" } && _access != null)
            await Dialogs.ShowAsync<OfficialChartGuideDialog>("", new DialogParameters<OfficialChartGuideDialog>
            {
                { d => d.Country, _access.Country }, { d => d.ProviderUrl, _access.ProviderUrl },
                { d => d.Instructions, _access.GuideSteps }, { d => d.SearchText, _access.ArrIcao },
            });
        return answer is { Canceled: false, Data: "continue" };
    }

    private async Task PollStatusAsync(string countryCode, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The delay comes first, so the first status request is made two seconds after the
                // start. Cancelling during the wait throws OperationCanceledException, which ends
                // the loop.
                await Task.Delay(2000, token);
                var status = await Http.GetFromJsonAsync<OtherChartsDownloadStatus>(
                    $"api/OtherCharts/download-status/{Uri.EscapeDataString(countryCode)}", token);
                // The loop runs outside the event handler, so field updates and rendering are
                // moved onto the component's dispatcher.
                await InvokeAsync(() => { ApplyStatus(status); StateHasChanged(); });
                // A null status, "done", "error" and "idle" all stop polling; any other state
                // keeps polling.
                if (status == null || status.State == "done" || status.State == "error" || status.State == "idle")
                    break;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other failure ends polling and marks the download as failed.
                await InvokeAsync(() =>
                {
                    _isDownloading = false;
                    _hasError = true;
                    _statusText = ex.Message;
                    Snackbar.Add($"Download status failed: {ex.Message}", Severity.Error);
                    StateHasChanged();
                });
                break;
            }
        }
    }

    private void ApplyStatus(OtherChartsDownloadStatus? status)
    {
        if (status == null)
        {
            _isDownloading = false;
            _statusText = "";
            return;
        }

        // For example, "indexing" with PagesDone 40 and PagesTotal 200 stores 40 and 200, so the
        // same progress fields show page progress.
        _bytesDownloaded = status.State == "indexing" ? status.PagesDone : status.BytesDownloaded;
        _totalBytes = status.State == "indexing" ? status.PagesTotal : status.TotalBytes;
        // Any state not listed here, such as "done", "error", "idle" or an unknown one, clears the
        // downloading flag.
        _isDownloading = status.State is "downloading" or "extracting" or "organizing" or "indexing";
        _hasError = status.State == "error";
        _statusText = FormatStatus(status);

        if (status.State == "done")
        {
            // An indexed chart count is reported first. If Charts is 0, the file counts are
            // reported instead, for example FilesOrganized 12 and FilesSkipped 3 give "12 files
            // organized, 3 skipped.".
            Snackbar.Add(
                status.Charts > 0
                    ? $"'{_country}' charts downloaded: {status.Charts:N0} charts indexed."
                    : $"'{_country}' charts downloaded: {status.FilesOrganized} files organized" +
                      (status.FilesSkipped > 0 ? $", {status.FilesSkipped} skipped" : "") + ".",
                Severity.Success);
        }
        else if (status.State == "error")
        {
            Snackbar.Add($"'{_country}' download failed: {status.Error}", Severity.Error);
        }
    }

    /// <summary>
    /// Byte counts are divided by 1024 twice as integers, so 5,500,000 bytes shows as 5 MB. A
    /// TotalBytes of 0 shows only the downloaded amount. An unknown state yields an empty string.
    /// </summary>
    private static string FormatStatus(OtherChartsDownloadStatus status) => status.State switch
    {
        "downloading" => status.TotalBytes > 0
            ? $"Downloading... {status.BytesDownloaded / 1024 / 1024:N0}/{status.TotalBytes / 1024 / 1024:N0} MB"
            : $"Downloading... {status.BytesDownloaded / 1024 / 1024:N0} MB",
        "extracting" => "Extracting...",
        "indexing" => $"Indexing the charts... {status.PagesDone:N0}/{status.PagesTotal:N0} pages",
        "organizing" => $"Organizing... {status.FilesOrganized} files placed so far",
        "done" => status.Charts > 0
            ? $"Done — {status.Charts:N0} charts indexed"
            : $"Done — {status.FilesOrganized} files organized" + (status.FilesSkipped > 0 ? $", {status.FilesSkipped} skipped" : ""),
        "error" => $"Failed: {status.Error}",
        _ => ""
    };

    /// <summary>
    /// Cancelling ends any running poll loop, so it makes no more requests after the component is
    /// removed.
    /// </summary>
    public void Dispose()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
    }
}
