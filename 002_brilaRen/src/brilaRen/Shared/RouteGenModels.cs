namespace brilaRen.Shared;

/// <summary>
/// The departure and arrival positions the generator joins. SID exit and STAR entry are optional
/// anchors, and a 0,0 lat/lon means unset.
/// </summary>
public class RouteGenRequest
{
    public double DepLat { get; set; }
    public double DepLon { get; set; }
    public double ArrLat { get; set; }
    public double ArrLon { get; set; }
    public string? SidExitIdent { get; set; }
    public string? SidExitIcao { get; set; }
    public string? StarEntryIdent { get; set; }
    public string? StarEntryIcao { get; set; }
    public double SidExitLat { get; set; }
    public double SidExitLon { get; set; }
    public double StarEntryLat { get; set; }
    public double StarEntryLon { get; set; }
    public bool ConventionalOnly { get; set; }
    /// <summary>
    /// Cruise altitude in feet, applied by RouteProfile to fixes without a known altitude.
    /// </summary>
    public int CruiseFt { get; set; } = 35000;

    // Margem em graus que a caixa de busca acrescenta em volta do fix de saída da SID e da entrada da STAR
    public double BoxMarginDeg { get; set; } = 2.0;

    // Raio em que dep/arr fazem o snap aos fixes próximos
    public double SnapRadiusNm { get; set; } = 80;
}

/// <summary>
/// Result of one generation. Waypoints and TotalDistanceNm are read by RouteGenEndpoints.Connect
/// only when Status is "ok".
/// </summary>
public class RouteGenResponse
{
    // ok = rota encontrada; no_path = entradas válidas mas aerovias não conectam; inputs = entradas inválidas
    public string Status { get; set; } = "ok";
    public string? Error { get; set; }
    public List<RouteWaypoint> Waypoints { get; set; } = new();
    public double TotalDistanceNm { get; set; }

    // Diagnóstico da busca: quantos waypoints/segmentos estavam na caixa geográfica e quantos N foram visitados pelo Dijkstra
    public int EdgesLoaded { get; set; }
    public int NodesVisited { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// The search box bounds, in degrees, reported for diagnostics and drawing.
    /// </summary>
    public double BoxMinLat { get; set; }
    public double BoxMaxLat { get; set; }
    public double BoxMinLon { get; set; }
    public double BoxMaxLon { get; set; }

    // Corredor que o Dijkstra efetivamente pesquisou: os fixes REAIS das aerovias dentro da caixa — as linhas, não o retângulo
    public List<RouteWaypoint> CorridorCorners { get; set; } = new();
    // Os segmentos reais desse corredor, para desenhar as aerovias por onde a rota poderia ter passado
    public List<AirwaySegment> CorridorAirways { get; set; } = new();
}

/// <summary>
/// One airway segment inside the searched corridor, from one fix to the next.
/// </summary>
public class AirwaySegment
{
    public string Airway { get; set; } = "";
    public double FromLat { get; set; }
    public double FromLon { get; set; }
    public double ToLat { get; set; }
    public double ToLon { get; set; }
}

public class RouteWaypoint
{
    public string Ident { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string Icao { get; set; } = "";
    /// <summary>
    /// The airway used to reach this fix. It is empty for direct legs, such as those added by
    /// Connect.
    /// </summary>
    public string Airway { get; set; } = "";
}

/// <summary>
/// Dep and Arr are the end points and Route is the route text.
/// </summary>
public class ExpandRouteRequest
{
    public string Dep { get; set; } = "";
    public string Arr { get; set; } = "";
    public string Route { get; set; } = "";
}
