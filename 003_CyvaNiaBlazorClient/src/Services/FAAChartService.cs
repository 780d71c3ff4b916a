/*
 * Wraps the server's FAA chart endpoints: one call lists charts for an airport, the other asks the
 * server to process one chart. Both methods log progress and turn every failure into a null result
 * instead of throwing, so callers must treat null as "unavailable".
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services
{
    public class FAAChartService
    {
        private readonly HttpClient _httpClient;
        private readonly ILogger<FAAChartService> _logger;

        public FAAChartService(HttpClient httpClient, ILogger<FAAChartService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// A null result means the request or deserialization failed. An empty list means the
        /// server answered with no charts.
        /// </summary>
        public async Task<List<ComboDataAll>?> GetChartListAsync(string airportId, string? chartType = null)
        {
            try
            {
                var url = $"api/FAAChart/list/{airportId}";
                // A null or empty chartType drops the filter. For example, "KJFK" gives
                // api/FAAChart/list/KJFK, and adding "APD" gives
                // api/FAAChart/list/KJFK?chartType=APD.
                if (!string.IsNullOrEmpty(chartType))
                {
                    url += $"?chartType={chartType}";
                }

                _logger.LogInformation($"Fetching chart list for {airportId}");
                // GetFromJsonAsync throws on a non-success status, so HTTP errors also land in the
                // catch and become null.
                var result = await _httpClient.GetFromJsonAsync<List<ComboDataAll>>(url);
                _logger.LogInformation($"Retrieved {result?.Count ?? 0} charts");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error fetching chart list for {airportId}");
                return null;
            }
        }

        public async Task<ProcessedChart?> ProcessChartAsync(string chartUrl, string chartName, string chartType)
        {
            try
            {
                _logger.LogInformation($"Processing chart: {chartName}");
                
                var request = new ChartProcessRequest
                {
                    ChartUrl = chartUrl,
                    ChartName = chartName,
                    ChartType = chartType
                };

                var response = await _httpClient.PostAsJsonAsync("api/FAAChart/process", request);
                
                // PostAsJsonAsync does not throw on an error status, so the status is checked here
                // explicitly.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError($"Error processing chart: {response.StatusCode}");
                    return null;
                }

                // This can still be null if the body is JSON null, even after a success status.
                var result = await response.Content.ReadFromJsonAsync<ProcessedChart>();
                _logger.LogInformation($"Chart processed successfully: {result?.ImageUrl}");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error processing chart: {chartName}");
                return null;
            }
        }
    }
}
