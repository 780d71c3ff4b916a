namespace CyvaNia.Shared
{
    /// <summary>
    /// Represents a single vertex point in a polyline
    /// </summary>
    public class PolylineLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        
        /// <summary>
        /// Parameterless constructor lets serializers create an instance before setting Latitude
        /// and Longitude; both default to zero.
        /// </summary>
        public PolylineLocation() { }
        
        public PolylineLocation(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }
    }
}
