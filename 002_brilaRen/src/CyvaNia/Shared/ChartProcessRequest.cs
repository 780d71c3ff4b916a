/*
 * Carries a chart's URL, name and type as three strings, each empty by default.
 */
namespace CyvaNia.Shared
{
	public class ChartProcessRequest
	{
		public string ChartUrl { get; set; } = string.Empty;
		public string ChartName { get; set; } = string.Empty;
		public string ChartType { get; set; } = string.Empty;
	}
}
