/*
 * Great-circle helpers in nautical miles and degrees used by the approach monitors: haversine
 * distance, initial bearing normalised to 0–360, and a wrap of angle differences into -180..180.
 */
using System;

namespace brilaRen.Shared.ApproachMonitoring;

internal static class ApproachGeo
{
    /// <summary>
    /// Mean Earth radius expressed in nautical miles.
    /// </summary>
    private const double EarthNm = 3440.065;

    private static double Rad(double deg) => deg * Math.PI / 180.0;

    public static double DistanceNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = Rad(lat2 - lat1);
        var dLon = Rad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * EarthNm * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    public static double BearingDeg(double lat1, double lon1, double lat2, double lon2)
    {
        var lat1R = Rad(lat1);
        var lat2R = Rad(lat2);
        var dLon = Rad(lon2 - lon1);
        var y = Math.Sin(dLon) * Math.Cos(lat2R);
        var x = Math.Cos(lat1R) * Math.Sin(lat2R) - Math.Sin(lat1R) * Math.Cos(lat2R) * Math.Cos(dLon);
        return IlsStationData.Norm360(Math.Atan2(y, x) * 180.0 / Math.PI);
    }

    /// <summary>
    /// Wraps into -180..180, for example 350 gives (350 + 540) % 360 - 180 = -10.
    /// </summary>
    public static double Signed(double deg) => ((deg % 360) + 540) % 360 - 180;
}
