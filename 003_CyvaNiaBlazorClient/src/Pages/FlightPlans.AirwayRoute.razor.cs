using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using System.Net.Http.Json;
using System.Text.Json;
using CyvaNiaBlazorClient.Services;
using System.Text.RegularExpressions;

namespace CyvaNiaBlazorClient.Pages;

public partial class FlightPlans : IAsyncDisposable
{
    private async Task DisplayAirwayRoute(string airwayId, string originWaypoint)
    {
        try
        {
            Console.WriteLine($"[DisplayAirwayRoute] Displaying airway {airwayId}");

            var response = await Http.GetFromJsonAsync<AirwayWaypointsResponse>($"api/Airways/waypointsdetail/{airwayId}");

            if (response?.Data != null && response.Data.Count > 0)
            {
                var waypoints = response.Data;
                Console.WriteLine($"[DisplayAirwayRoute] Airway {airwayId} has {waypoints.Count} waypoints");

                var coordinates = new List<double[]>();
                foreach (var waypoint in waypoints)
                {
                    // A point with a zero latitude or longitude is skipped, so it gets no label
                    // and no polyline vertex.
                    if (waypoint.Latitude != 0 && waypoint.Longitude != 0)
                    {
                        coordinates.Add(new[] { waypoint.Longitude, waypoint.Latitude });

                        // Use custom style for airway waypoints to differentiate from regular waypoints
                        await customlabelstyle(
                            waypoint.FixIdentifier,
                            new Location { Latitude = waypoint.Latitude, Longitude = waypoint.Longitude },
                            "#FFA500", // Orange color for airway waypoints
                            $"{waypoint.FixIdentifier}\nAirway: {airwayId}",
                            "default",
                            ""
                        );
                    }
                }

                // Draw an orange polyline to represent the airway route
                // Use airway_{airwayId} as identifier to make it easy to clear later
                if (coordinates.Count > 1)
                {
                    await JS.InvokeVoidAsync("drawPolyline",
                        $"airway_{airwayId}", // Identifier for clearing
                        coordinates,          // Array of waypoint coordinates
                        "#FFA500",            // Orange color
                        3,                    // Line width
                        $"Airway: {airwayId}", // Description
                        $"airway_{airwayId}"  // Group name for bulk clearing
                    );

                    Console.WriteLine($"[DisplayAirwayRoute] Drew polyline for airway {airwayId} with {coordinates.Count} points");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DisplayAirwayRoute] Error displaying airway {airwayId}: {ex.Message}");
            // Don't throw - displaying routes is not critical for the flight plan functionality
        }
    }
    
    private static string ConvertEquivaleNav(string proc)
    {
        return proc;
    }

    private static string GeraLog(Exception ex, string type, string message)
    {
        return $"[{type}] {message}\n{ex.Message}\n{ex.StackTrace}";
    }

    private bool PointInPolygon2(Location p, List<Location> poly) 
    {
        int n = poly.Count();
        List<Location> polyls = new List<Location>(poly);

        // Closes the ring by repeating the first vertex, so the loop can always read polys[i + 1]
        // for the last edge. An empty poly throws here.
        polyls.Add(new Location { Latitude = poly[0].Latitude, Longitude = poly[0].Longitude });
        Location[] polys = polyls.ToArray();
        // Winding number: each upward crossing with P to the left adds one, each downward crossing
        // with P to the right subtracts one. Any non-zero total means inside, so self-overlapping
        // polygons still count as inside.
        int wn = 0;
        for (int i = 0; i < n; i++)
        {

            // The <= here and > on the next edge test treat the start vertex as below and the end
            // as above. A vertex lying exactly on P's latitude is then counted once, not twice.
            if (polys[i].Latitude <= p.Latitude)
            { // start y <= P.y
                if (polys[i + 1].Latitude > p.Latitude)      // an upward crossing
                    if (isLeft(polys[i], polys[i + 1], p) > 0)  // P left of edge
                        ++wn;            // have  a valid up intersect
            }
            else
            {                       // start y > P.y (no test needed)
                if (polys[i + 1].Latitude <= p.Latitude)     // a downward crossing
                    if (isLeft(polys[i], polys[i + 1], p) < 0)  // P right of edge
                        --wn;            // have  a valid down intersect
            }
        }
        return wn != 0;
    }
    
    /// <summary>
    /// Cross product of (P1 - P0) and (P2 - P0), with longitude as x and latitude as y. It is
    /// positive when P2 is left of the line P0→P1, negative when right and zero when on it.
    /// Example: P0=(0,0), P1=(1,0), P2=(0,1) gives 1*1 - 0*0 = 1.
    /// </summary>
    private double isLeft(Location P0, Location P1, Location P2)
    {
        return (
            (P1.Longitude - P0.Longitude) * (P2.Latitude - P0.Latitude)
                - (P2.Longitude - P0.Longitude) * (P1.Latitude - P0.Latitude)
            );
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel before Dispose so a pending suggestion does not fire after the page is gone.
        _ifrSuggestionTimer?.Cancel();
        _ifrSuggestionTimer?.Dispose();
        FlightPlanState.OnChange -= OnFlightPlanStateChanged;
        // The JS calls can fail once the circuit or page is gone. Errors are swallowed so the .NET
        // reference below is still released.
        try
        {
            await JS.InvokeVoidAsync("unregisterFlightPlansComponent");
            await JS.InvokeVoidAsync("disposeRouteTracingOverlay");
        }
        catch { }
        _routeTracingRef?.Dispose();
        _routeTracingRef = null;
        await Task.CompletedTask;
    }
}
