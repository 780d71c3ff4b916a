using System.Text.Json.Serialization;

namespace CyvaNia.Shared
{
    /// <summary>
    /// One recorded point of the flown track: the time, the position, and the altitude and speed where known.
    /// </summary>
    public sealed class TrackPointDto
    {
        public long TimestampUnix { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        /// <summary>
        /// Altitude and speed stay null when the point had no value for them.
        /// </summary>
        public int? AltitudeFt { get; set; }
        public double? SpeedKt { get; set; }
        public double? HeadingDeg { get; set; }
    }
}
