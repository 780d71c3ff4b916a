/*
 * A mutable record of one point on a procedure transition: its position, altitude, procedure and
 * transition names, order, waypoint, leg flags and the coordinates of a centre point.
 */
namespace CyvaNia.Shared
{
    public class Transition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public Location MyLocation { get; set; }
        public int Altitude { get; set; }
        /// <summary>
        /// The string properties start as empty strings, so an unset value reads as "" rather than
        /// null.
        /// </summary>
        public string Proc { get; set; } = string.Empty;
        public string MyTransition { get; set; } = string.Empty;
        public int SequenceNumber { get; set; }
        public string Waypoint { get; set; } = string.Empty;
        public string Icao { get; set; } = string.Empty;
        public bool IsVectorHandoff { get; set; }
        public string PathAndTermination { get; set; } = string.Empty;
        public bool IsRfLeg { get; set; }
        public bool IsRightTurn { get; set; }
        public double CenterLatitude { get; set; }
        public double CenterLongitude { get; set; }
    }
}
