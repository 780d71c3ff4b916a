/*
 * Turns a chosen network event route into a ready flight. Both airports are upper-cased into the
 * setup state and each is loaded with its planned runway. The flight plan state then gets a
 * pending IFR route, runways and approach. These shared state objects carry the choice to the
 * Flight Plans tab, and the airports are also posted to the server config. Last, the route is
 * copied to the clipboard, the result is reported and the page moves to Flight Plans.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages;

public partial class Events : ComponentBase, IDisposable
{
    /// <summary>
    /// "Fly to": sets both airports, hands the event's route and runways to Flight Plans and opens it.
    /// </summary>
    private async Task Fly(NetworkEventRoute r)
    {
        if (r.Departure.Length == 0) { Snackbar.Add($"Type the airport you depart from in From, then Fly to {r.Arrival}.", Severity.Warning); return; }
        SetupState.DepartureIcao = r.Departure.ToUpperInvariant();
        SetupState.DestinationIcao = r.Arrival.ToUpperInvariant();
        // A missing plan leaves p null, so runways, approach and aircraft below fall back to empty
        // strings.
        _plans.TryGetValue(r, out RoutePlan? p);        // one lookup: route/runways/aircraft

        SetupState.AirportsSetElsewhere = true;
        if (r.Departure.Length > 0) await LoadAirportAsSetupDoesAsync(SetupState.DepartureIcao, true, p?.DepRunway ?? "");
        await LoadAirportAsSetupDoesAsync(SetupState.DestinationIcao, false, p?.ArrRunway ?? "");
        SetupState.NotifyStateChanged();

        FlightPlanState.FlightRules = "ifr";            // events fly IFR
        // Routes in _airportRoutes take the plan's route text instead of the event's own. A null
        // or blank result becomes empty, so no pending route is set.
        string routeText = (_airportRoutes.Contains(r) ? p?.RouteText : r.Route)?.Trim() ?? "";

        FlightPlanState.PendingRoute = routeText.Length == 0 ? null : new MyRoute
        { Deparr = $"{SetupState.DepartureIcao}-{SetupState.DestinationIcao}", Route = routeText,
            Source = $"{Traffic.Selected?.Network} event", Aircraft = p?.Aircraft.Trim().ToUpperInvariant() ?? "" };
        FlightPlanState.PendingDepRunway = r.Departure.Length > 0 ? p?.DepRunway ?? "" : FlightPlanState.PendingDepRunway;
        FlightPlanState.PendingArrRunway = p?.ArrRunway ?? "";
        FlightPlanState.PendingApproach  = p?.Approach  ?? "";

        // This must follow the airport loads above, because it reads the runways that setup
        // selected while loading.
        FlightPlanState.SetFlightPlan(SetupState.DepartureIcao, r.Departure.Length > 0 ? SetupState.SelectedDepartureRunway : FlightPlanState.DepartureRunway,
                                      SetupState.DestinationIcao, SetupState.SelectedArrivalRunway);
        UtilsSvc.DepartureIcao = SetupState.DepartureIcao;
        UtilsSvc.ArrivalIcao   = SetupState.DestinationIcao;

        // A failed sync is only logged and does not stop the navigation.
        try { await Http.PostAsJsonAsync("api/Config/globals", new { DepartureIcao = SetupState.DepartureIcao, Arrival = SetupState.DestinationIcao }); }
        catch (Exception e) { Console.WriteLine($"[Events] ICAO sync failed: {e.Message}"); }

        bool copied = false; // the curated route, so SimBrief's filed route is one paste away
        // Clipboard errors are swallowed, which leaves copied false and keeps the SimBrief note
        // out of the message.
        if (routeText.Length > 0) try { await JS.InvokeVoidAsync("navigator.clipboard.writeText", routeText); copied = true; } catch { }

        if (_airportRoutes.Contains(r))
        {
            // "RW" is stripped for display, so "RW27L" shows as "27L".
            Snackbar.Add($"Destination {r.Arrival}{(p?.ArrRunway.Length > 0 ? $", runway {p.ArrRunway.Replace("RW", "")}" : "")}{(p?.Approach.Length > 0 ? $", approach {p.Approach}" : "")}: " + 
                         $"from {SetupState.DepartureIcao}{(p?.DepRunway.Length > 0 ? $" runway {p.DepRunway.Replace("RW", "")}" : "")} - the event publishes no route.", Severity.Success);
        }
        else Snackbar.Add($"{r.Departure} → {r.Arrival}: the event route is drawn in Flight Plans (first line of the IFR routes).{(copied ? " Also copied, for SimBrief." : "")}", Severity.Success);

        Console.WriteLine($"[Events] fly {r.Departure} -> {r.Arrival} ({r.Route})");
        Navigation.NavigateTo("/workspace?tab=flight-plans"); // straight to the drawn route
    }
}
