/*
 * Location is a latitude/longitude pair with a whole-number altitude. It nests two plain property
 * classes: ReverseLoc keeps every field as a string, while navaidc keeps numeric coordinates,
 * altitude limits, distances and courses.
 */
namespace CyvaNia.Shared
{
    /// <summary>
    /// Location is a struct, so default(Location) or new() reads 0, 0, 0, and assigning it copies
    /// the values.
    /// </summary>
    public struct Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Altitude { get; set; }

        public Location(double lat, double lon, int alt)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
        }
        /// <summary>
        /// Formats only the coordinates, to seven decimals, and leaves out Altitude. For example,
        /// 38.5 and -9.1 give "38.5000000, -9.1000000" under a culture that uses a point for
        /// decimals.
        /// </summary>
        public override string ToString()
        {
            return $"{Latitude:F7}, {Longitude:F7}";
        }

        public class ReverseLoc
        {
            public string _ident { get; set; }
            public string _nome { get; set; }
            public string _altitude { get; set; }
            public string _latitude { get; set; }
            public string _longitude { get; set; }
        }

        public class navaidc
        {
            public string _ident { get; set; }
            public string _nome { get; set; }
            public double _minaltitude { get; set; }
            public double _maxaltitude { get; set; }
            public double _latitude { get; set; }
            public double _longitude { get; set; }
            public string _icaoairport { get; set; }
            public double _distance { get; set; }
            public double _outbound { get; set; }
            public double _inbound { get; set; }
            public double _movingaverage { get; set; }
            public int sequence { get; set; }
            public string _transitionidentifier { get; set; }
        }

    }
}
