/*
 * Holds one procedure leg: fix position and altitude, sequence, route type, transition name and
 * arc data, which StarTreeBuilder groups and converts into map points.
 */
namespace brilaRen.Shared
{
    // One row of a procedure as read from the navigation database
    public class RawStarRow
    {
        public string SIDSTARApproachIdentifier { get; set; }
        public string FixIdentifier { get; set; }
        public double FixLatitude { get; set; }
        public double FixLongitude { get; set; }
        public double Altitude_1 { get; set; }
        public int SequenceNumber { get; set; }
        public string RouteType { get; set; }
        /// <summary>
        /// Null is grouped with blank, as the builder trims it to empty.
        /// </summary>
        public string? TransitionIdentifier { get; set; }
        public string PathAndTermination { get; set; }
        public string TurnDirection { get; set; }
        public double CenterLat { get; set; }
        public double CenterLon { get; set; }
        public string CenterFixIdent { get; set; } = "";
    }
}
