/*
 * Request and response shapes for winds along a route. The request lists waypoints with CruiseFt
 * and TasKt, and the response holds a Legs list of LegWind entries, plus totals, an average wind
 * component, a pressure level and an optional Error text.
 */
namespace brilaRen.Shared;

public class WindsAlongRouteRequest
{
    public List<RouteWaypoint> Waypoints { get; set; } = new();
    /// <summary>
    /// The defaults of 30000 ft and 200 kt stay whenever a caller leaves these unset.
    /// </summary>
    public int CruiseFt { get; set; } = 30000;
    public int TasKt { get; set; } = 200;
}

public class LegWind
{
    public string FromIdent { get; set; } = "";
    public string ToIdent { get; set; } = "";
    public double DistanceNm { get; set; }
    public int BearingDegT { get; set; }
    public int WindDirDegT { get; set; }
    public int WindSpeedKt { get; set; }
    public int WindComponentKt { get; set; }
    public int GroundSpeedKt { get; set; }
    public int EtaMinutes { get; set; }
}

public class WindsAlongRouteResponse
{
    public List<LegWind> Legs { get; set; } = new();
    public double TotalDistanceNm { get; set; }
    public int TotalEtaMinutes { get; set; }
    public int AvgWindComponentKt { get; set; }
    public int PressureLevelHpa { get; set; }
    public string? Error { get; set; }
}
