/*
 * Plain data carriers for chart access: a chart access response whose Mode starts as Pending, a
 * preferred departure and arrival route for a country, and a restriction-check result. Every
 * string property starts empty rather than null, so readers get "" unless a caller assigns null.
 */
namespace CyvaNia.Shared;

public sealed class ChartAccessResponse
{
    public string Mode { get; set; } = "Pending";
    public string Country { get; set; } = "";
    public string ProviderUrl { get; set; } = "";
    public string GuideSteps { get; set; } = "";
    public string CountryCode { get; set; } = "";

    public string BulkChartsUrl { get; set; } = "";
    public string DepIcao { get; set; } = "";
    public string ArrIcao { get; set; } = "";
}

public sealed class PreferredRouteDto
{
    public string Country { get; set; } = "";
    public string DepIcao { get; set; } = "";
    public string ArrIcao { get; set; } = "";
}

public class CheckRestrictionsResponse
{
    public string Outcome { get; set; } = "";
    public string ProviderUrl { get; set; } = "";
    public string ChartUrl { get; set; } = "";
    public string RobotsContent { get; set; } = "";
    public string ErrorDetail { get; set; } = "";
}
