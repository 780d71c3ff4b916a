/*
 * PlaceMark is one mutable point record. It combines a named position with runway, procedure and
 * ordering fields, leg flags, a speed, turn-centre data and altitude restrictions.
 */
namespace CyvaNia.Shared
{
    public class PlaceMark
    {
        public string Name { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Altitude { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string polyname { get; set; }
        public string Runway { get; set; }
        public int ordem { get; set; }
        public double distance { get; set; }
        public string origem { get; set; }
        public string sid { get; set; }
        public string star { get; set; }
        public string iap { get; set; }
        public string PathAndTermination { get; set; }
        public bool IsMissedApproach { get; set; }
        public bool IsDiscontinuousSegment { get; set; }
        public bool IsDiscontinuous { get; set; }
        public int timestamp { get; set; }
        public string tipo { get; set; }
        public double SpeedKt { get; set; }

        /// <summary>
        /// This property is a Location struct, so an unset location reads as 0, 0, 0 rather than
        /// null. It is stored apart from the Latitude, Longitude and Altitude properties above.
        /// </summary>
        public Location location { get; set; }

        public bool IsRfLeg { get; set; }
        public double CenterLatitude { get; set; }
        public double CenterLongitude { get; set; }
        public bool IsRightTurn { get; set; }

        public AltitudeRestrictionType RestrictionType { get; set; }
        /// <summary>
        /// A null limit means no value was given. Only AltitudeDescription defaults to an empty
        /// string; every other string property starts as null.
        /// </summary>
        public double? MinAltitude { get; set; }
        public double? MaxAltitude { get; set; }
        public double? GlideSlopeAltitude { get; set; }
        public string AltitudeDescription { get; set; } = "";
    }
}
