/*
 * Holds one airport gate's optional name and its latitude and longitude.
 */
namespace brilaRen.Shared
{
    public class AirportGate
    {
        public string? GateName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
