/*
 * Route storage shapes: SaveRouteRequest carries Dep and Arr separately, while MyRoute keeps one
 * Deparr string. Every string starts empty rather than null.
 */
namespace brilaRen.Shared;

public class MyRoute
{
    /// <summary>
    /// Id has no initializer, so it is 0 until assigned.
    /// </summary>
    public int Id { get; set; }
    public string Deparr { get; set; } = "";
    public string Route { get; set; } = "";
    public string Altitude { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string Source { get; set; } = "";
    public string WaypointsJson { get; set; } = "";
}

public class SaveRouteRequest
{
    public string Dep { get; set; } = "";
    public string Arr { get; set; } = "";
    public string Source { get; set; } = "";
    public string Route { get; set; } = "";
    public string Altitude { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string WaypointsJson { get; set; } = "";
}
