/*
 * Wrappers for lookup responses. Each *Response class holds a Data list of intersections, airway
 * names, airway waypoints or navaids, and each entry gives an identifier, a region and
 * coordinates.
 */
using System.Collections.Generic;

namespace CyvaNia.Shared
{
    public class IntersectionResponse
    {
        /// <summary>
        /// Data starts as an empty list in every wrapper, so a response that is never filled
        /// iterates as empty instead of failing on null.
        /// </summary>
        public List<IntersectionInfo> Data { get; set; } = new List<IntersectionInfo>();
    }

    public class IntersectionInfo
    {
        public string Identifier { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>
        /// Altitude is an int here but a double in NavaidInfo, and AirwayWaypoint has no altitude
        /// at all.
        /// </summary>
        public int Altitude { get; set; }
    }

    public class AirwaysResponse
    {
        public List<string> Data { get; set; } = new List<string>();
    }

    public class AirwayWaypointsResponse
    {
        public List<AirwayWaypoint> Data { get; set; } = new List<AirwayWaypoint>();
    }

    public class AirwayWaypoint
    {
        public string FixIdentifier { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class NavaidResponse
    {
        public List<NavaidInfo> Data { get; set; } = new List<NavaidInfo>();
    }

    public class NavaidInfo
    {
        public string Navaid { get; set; } = string.Empty;
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public string Region { get; set; } = string.Empty;
    }
}
