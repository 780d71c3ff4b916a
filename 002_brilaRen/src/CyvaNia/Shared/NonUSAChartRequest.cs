/*
 * Pairs a chart lookup request, keyed by country and ICAO code, with its response; the request's
 * ChartType defaults to "IAP", and the response starts unsuccessful with empty strings and an
 * empty chart list.
 */
using System.Collections.Generic;

namespace CyvaNia.Shared
{
    public class NonUSAChartRequest
    {
        public string Country { get; set; } = "";
        public string IcaoCode { get; set; } = "";
        public string ChartType { get; set; } = "IAP";
        public string OriginCoords { get; set; } = "";
        public string DestinCoords { get; set; } = "";
    }

    public class NonUSAChartResponse
    {
        public bool Success { get; set; } = false;
        public string Message { get; set; } = "";
        public string Country { get; set; } = "";
        public string IcaoCode { get; set; } = "";
        public List<ChartInfo> Charts { get; set; } = new List<ChartInfo>();
        public string DirectUrl { get; set; } = "";
    }
}
