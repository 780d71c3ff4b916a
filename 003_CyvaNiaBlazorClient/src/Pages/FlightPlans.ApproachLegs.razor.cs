/*
 * Builds map legs for the selected approach at the arrival airport. It fetches the approach rows
 * for a runway and keeps the selected procedure's rows, putting the chosen transition's rows
 * before the common ones. It then turns them into legs and drops repeated fixes.
 */
using Microsoft.AspNetCore.Components;
using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        private async Task<List<brilaRen.Shared.ProcedureLegs.Leg>> LoadApproachLegsForMapAsync()
        {
            List<brilaRen.Shared.ProcedureLegs.Leg> legs = new();
            // Without a procedure or arrival airport nothing can be fetched, so an empty list is
            // returned.
            if (string.IsNullOrWhiteSpace(selectedAppProc) || string.IsNullOrWhiteSpace(ArrivalIcao))
                return legs;

            // When the procedure ident yields no runway, the plan's arrival runway is used, or
            // AllApproaches if that is blank.
            string? runway = ExtractRunwayFromApproachIdent(selectedAppProc)
                             ?? (string.IsNullOrWhiteSpace(flightPlanArrRunway) ? AllApproaches : flightPlanArrRunway);
            List<CyvaNia.Shared.Transition> iaps = await UtilsSvc.leIAPProcedures(Http, ArrivalIcao.Trim(), runway!);
            List<CyvaNia.Shared.Transition> allRows = iaps
                .Where(t => string.Equals(t.Proc, selectedAppProc, StringComparison.OrdinalIgnoreCase)).ToList();
            List<CyvaNia.Shared.Transition> orderedRows = new();
            // Rows of other transitions are never included; blank-transition rows always follow
            // any selected transition's rows.
            if (!string.IsNullOrWhiteSpace(selectedIacTransit))
                orderedRows.AddRange(allRows.Where(t => string.Equals(t.MyTransition?.Trim(), selectedIacTransit.Trim(), StringComparison.OrdinalIgnoreCase)));
            orderedRows.AddRange(allRows.Where(t => string.IsNullOrWhiteSpace(t.MyTransition)));

            foreach (CyvaNia.Shared.Transition t in orderedRows)
            {
                string pt = (t.PathAndTermination ?? "").Trim().ToUpperInvariant();
                // A row at the previous leg's fix is skipped if it is an IF or repeats that leg's
                // path terminator.
                if (legs.Count > 0 && string.Equals(legs[^1].Fix, t.Waypoint, StringComparison.OrdinalIgnoreCase))
                {
                    if (pt == "IF") continue;
                    if (pt == legs[^1].PathTerminator) continue;
                }
                legs.Add(new brilaRen.Shared.ProcedureLegs.Leg(
                    t.Waypoint ?? "",
                    pt,
                    t.Altitude, "", false, t.Latitude, t.Longitude,
                    t.IsRfLeg, t.IsRightTurn, t.CenterLatitude, t.CenterLongitude,
                    "", false));
            }
            return legs;
        }
    }
}
