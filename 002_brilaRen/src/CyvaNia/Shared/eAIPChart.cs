namespace CyvaNia.Shared
{
    /// <summary>
    /// Holds one chart entry as five strings, each empty by default: ICAO, Country, TypeProc,
    /// Procedure and ChartUrl.
    /// </summary>
    public class eAIPChart
    {
        public string ICAO { get; set; } = "";
        public string Country { get; set; } = "";
        public string TypeProc { get; set; } = "";
        public string Procedure { get; set; } = "";
        public string ChartUrl { get; set; } = "";
    }
}
