/*
 * Exports a stored flight track as a CSV download, and brings the flight-plan procedure comboboxes
 * in line with a procedure clicked on the map. The sync method trims and lowercases the layer,
 * then handles SID, STAR and approach clicks separately. Each branch matches the clicked names
 * case-insensitively against the lists currently in the boxes. It then calls the change handlers
 * in a fixed order: runway, then procedure, then transition, because each handler refills the list
 * the next lookup searches. The branches share the page's runway and procedure fields and a
 * map-click flag, and the method returns the arrival runway only for STAR clicks.
 */
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Plotly.Blazor;
using Plotly.Blazor.Traces.ScatterLib;
using Plotly.Blazor.LayoutLib;
using Plotly.Blazor.Traces.ScatterLib.MarkerLib;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Text.Json;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : IAsyncDisposable
    {

        /// <summary>
        /// Writes a header row and then one row per point of _fr24RawTrack, and passes the whole
        /// text to the JavaScript function downloadTextFile together with a file name. A null or
        /// empty track returns before anything is built, so no file is offered.
        /// </summary>
        private async Task DownloadFlightTrackCsv()
        {
            if (_fr24RawTrack == null || _fr24RawTrack.Count == 0)
                return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("TimestampUTC,Lat,Lon,AltFt,SpeedKt");
            foreach (var p in _fr24RawTrack)
            {
                // The point's Unix-seconds timestamp is turned into UTC and printed with a literal
                // Z, so every row is in UTC whatever the browser's zone.
                var ts = DateTimeOffset.FromUnixTimeSeconds(p.TimestampUnix).UtcDateTime;
                // The invariant culture keeps a dot as the decimal separator, so a comma-decimal
                // culture cannot add extra columns to a row.
                sb.AppendLine(FormattableString.Invariant($"{ts:yyyy-MM-ddTHH:mm:ssZ},{p.Lat},{p.Lon},{p.AltitudeFt},{p.SpeedKt}"));
            }

            // The name falls back to "Unknown" without a selected flight and to today's UTC date
            // without a search date, e.g. callsign XYZ gives FR24_XYZ_ followed by eight date
            // digits and .csv.
            var callsign = _fr24SelectedFlight?.Callsign ?? "Unknown";
            var date = (_fr24SearchDate ?? DateTime.UtcNow).Date.ToString("yyyyMMdd");
            var fileName = $"FR24_{callsign}_{date}.csv";

            await JS.InvokeVoidAsync("downloadTextFile", fileName, sb.ToString());
        }

        // React to map clicks that updated the procedure comboboxes: select the
        // clicked procedure and restore the transition the click reported.
        // Returns the arrival runway for STAR clicks, otherwise null.
        private async Task<string?> SyncCombosFromProcedureClick(string icao, string layer, string proc,
            string? transition, string source)
        {
            Console.WriteLine($"[SyncCombosFromProcedureClick] icao={icao} layer={layer} proc={proc} trans={transition} source={source}");
            // A blank layer or procedure returns null before any box changes and before the page
            // is re-rendered.
            if (string.IsNullOrWhiteSpace(layer) || string.IsNullOrWhiteSpace(proc))
                return null;

            // The layer is trimmed and lowercased, so " STAR " and "star" pick the same branch; an
            // unknown layer matches no case and only re-renders and returns null.
            var layerKey = layer.Trim().ToLowerInvariant();
            var procTrim = proc.Trim();

            // All Approaches unfolded: a click must not relist the App Proc box.
            if ((layerKey == "iap" || layerKey == "star") && _allApproachesShown)
            {
                Console.WriteLine($"[SyncCombosFromProcedureClick] {procTrim} {transition}: App Proc is ALL - unfolded, the others kept");
                return null;
            }

            switch (layerKey)
            {
                case "sid":
                    // Switch the departure runway box to the runway the
                    // transition names first.
                    string sidRwy = (transition ?? "").Trim();
                    // The runway handler runs only when the transition text is one of the listed
                    // runways and differs from the current one, so re-clicking the same runway
                    // does not reload it.
                    var sidRwyMatch = FlightPlanDepartureRunways
                        .FirstOrDefault(r => string.Equals(r, sidRwy, StringComparison.OrdinalIgnoreCase));
                    if (sidRwyMatch is not null && !string.Equals(sidRwyMatch, flightPlanDepRunway, StringComparison.Ordinal))
                        await OnDepRunwayChanged(sidRwyMatch, false);

                    // An unknown SID name leaves the procedure and transit untouched, though the
                    // runway above may already have switched.
                    var sidMatchProc = SidProcNames
                        .FirstOrDefault(n => string.Equals(n, procTrim, StringComparison.OrdinalIgnoreCase));
                    if (sidMatchProc is not null)
                    {
                        await OnSidProcChanged(sidMatchProc);

                        // OnSidProcChanged repopulates the transit list — restore
                        // the one the click reported.
                        var origTransit = (transition ?? "").Trim();
                        var sidMatchTransit = SidTransitNames
                            .FirstOrDefault(n => string.Equals(n, origTransit, StringComparison.OrdinalIgnoreCase));
                        // If the reported transit is missing from the refilled list, the entry
                        // chosen by OnSidProcChanged stays.
                        if (!string.IsNullOrWhiteSpace(sidMatchTransit))
                        {
                            Console.WriteLine($"[SyncCombosFromProcedureClick] SID transit restored → '{sidMatchTransit}'");
                            await OnSidTransitChanged(sidMatchTransit);
                        }
                    }
                    else
                        Console.WriteLine($"[SyncCombosFromProcedureClick] SID proc '{procTrim}' not in [{string.Join(",", SidProcNames)}]");
                    break;

                case "star":
                    // Remember the Setup runway the marker arrived for, then
                    // call OnStarProcChanged with it pre-set: the runway sync
                    // below then loads the final one.
                    string? pendingArrRwy = null;
                    {
                        // A non-empty runway from the Setup service wins; with no service or an
                        // empty value the runway stored in FlightPlanState is used.
                        string setupRwy = (SetupSvc?.SelectedArrivalRunway is { Length: > 0 } sr ? sr : FlightPlanState.ArrivalRunway).Trim();
                        if (!string.IsNullOrWhiteSpace(setupRwy))
                        {
                            var rwyMatch = FlightPlanArrivalRunways
                                .FirstOrDefault(r => string.Equals(r, setupRwy, StringComparison.OrdinalIgnoreCase));
                            if (rwyMatch is not null && !string.Equals(rwyMatch, flightPlanArrRunway, StringComparison.Ordinal))
                            {
                                Console.WriteLine($"[SyncCombosFromProcedureClick] STAR: will set arrival runway CB → '{rwyMatch}' after proc/transition sync");
                                pendingArrRwy = rwyMatch;
                            }
                        }
                    }

                    // Try exact match first, then fall back to the directional base match.
                    var starMatchProc = StarProcNames
                        .FirstOrDefault(n => string.Equals(n, procTrim, StringComparison.OrdinalIgnoreCase));
                    if (starMatchProc is null)
                    {
                        // When the exact name is not listed, FindByDirectionalBase is asked for a
                        // related entry; it can still return null, which ends in the not-found
                        // log.
                        starMatchProc = FindByDirectionalBase(procTrim, StarProcNames);
                        if (starMatchProc is not null)
                            Console.WriteLine($"[SyncCombosFromProcedureClick] STAR '{procTrim}' remapped to '{starMatchProc}' via base");
                    }
                    if (starMatchProc is not null)
                    {
                        // Hand OnStarProcChanged the stored Setup runway.
                        if (pendingArrRwy is not null)
                            flightPlanArrRunway = pendingArrRwy;
                        await OnStarProcChanged(starMatchProc);

                        // OnStarProcChanged re-seeds the proc's transitions —
                        // restore the one the click reported.
                        var origStarTransit = (transition ?? "").Trim();
                        var starMatchTransit = StarTransitNames
                            .FirstOrDefault(n => string.Equals(n, origStarTransit, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrWhiteSpace(starMatchTransit))
                        {
                            Console.WriteLine($"[SyncCombosFromProcedureClick] STAR transit restored → '{starMatchTransit}'");
                            await OnStarTransitChanged(starMatchTransit);
                            // A re-render follows the restored transit so the box shows it before
                            // the runway step below awaits its load.
                            StateHasChanged();
                        }
                    }
                    else
                        Console.WriteLine($"[SyncCombosFromProcedureClick] STAR proc '{procTrim}' not in [{string.Join(",", StarProcNames)}]");

                    // Final step: set the arrival runway we parked in
                    // pendingArrRwy and reload the approach-procedure CBs.
                    if (pendingArrRwy is not null)
                    {
                        // The parked runway is assigned again after the handlers, so it is the
                        // value left in the box and returned, whatever was set in between.
                        flightPlanArrRunway = pendingArrRwy;
                        Console.WriteLine($"[SyncCombosFromProcedureClick] STAR: arrival runway CB set → '{pendingArrRwy}'");
                        // Approach procedures are reloaded for the destination and the new runway,
                        // which refills the App Proc box after a STAR click.
                        await LoadApproachProcedures(flightPlanArr, pendingArrRwy);
                        StateHasChanged();
                    }
                    break;

                case "iap":
                    // Set the ARR RWY box to the Setup-picked runway before the
                    // APP-PROC click (skipped when the box already holds it).
                    if (!string.IsNullOrWhiteSpace(SetupSvc?.SelectedArrivalRunway))
                    {
                        // SetupSvc cannot be null here because the check above already required a
                        // non-blank runway from it.
                        string setupRwy = SetupSvc.SelectedArrivalRunway.Trim();
                        var rwyMatch = FlightPlanArrivalRunways
                            .FirstOrDefault(r => string.Equals(r, setupRwy, StringComparison.OrdinalIgnoreCase));
                        if (rwyMatch is not null && !string.Equals(rwyMatch, flightPlanArrRunway, StringComparison.Ordinal))
                        {
                            Console.WriteLine($"[SyncCombosFromProcedureClick] IAP: switching arrival runway → Setup '{rwyMatch}'");
                            await OnArrRunwayChanged(rwyMatch, false);
                        }
                    }

                    var iapMatch = AppProcNames
                        .FirstOrDefault(n => string.Equals(n, procTrim, StringComparison.OrdinalIgnoreCase));
                    if (iapMatch is null)
                    {
                        // As with STARs, a name missing from the list gets a second try through
                        // the directional base match.
                        iapMatch = FindByDirectionalBase(procTrim, AppProcNames);
                        if (iapMatch is not null)
                            Console.WriteLine($"[SyncCombosFromProcedureClick] IAP '{procTrim}' remapped to '{iapMatch}' via base");
                    }
                    if (iapMatch is not null)
                    {
                        // OnAppProcChanged is skipped when the approach is already selected, so
                        // its transition list is not rebuilt by a repeated click.
                        if (!string.Equals(iapMatch, selectedAppProc, StringComparison.Ordinal))
                        {
                            await OnAppProcChanged(iapMatch);
                        }
                        var clickedTransit = (transition ?? "").Trim();
                        var iacMatch = IacTransitNames
                            .FirstOrDefault(n => string.Equals(n, clickedTransit, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrWhiteSpace(iacMatch))
                        {
                            // The flag marks the transition change as coming from the map and is
                            // cleared in finally, so a failing handler cannot leave later box
                            // changes looking like map clicks.
                            _iacTransitFromMapClick = true;
                            try
                            {
                                await OnIacTransitChanged(iacMatch);
                            }
                            finally { _iacTransitFromMapClick = false; }
                        }
                        else if (_eventAwaitingTransition &&
                                 IacTransitNames.Any(n => string.IsNullOrWhiteSpace(n)))
                        {
                            // With no matching transition, a pending event, and a blank entry in
                            // the transition list, the event path takes the common trunk instead
                            // of selecting a transition.
                            await EventCommonTrunkChosenAsync(fromMapClick: true);
                        }
                        else if (string.IsNullOrWhiteSpace(clickedTransit) &&
                                 IacTransitNames.Any(n => string.IsNullOrWhiteSpace(n)))
                        {
                            // A click without a transition selects the blank entry, but only when
                            // the list offers one; otherwise the current transition stays.
                            _iacTransitFromMapClick = true;
                            try {
                                await OnIacTransitChanged("");
                            } finally {
                                _iacTransitFromMapClick = false;
                            }
                        }
                    }
                    else
                        Console.WriteLine($"[SyncCombosFromProcedureClick] IAP proc '{procTrim}' not in [{string.Join(",", AppProcNames)}]");
                    break;
            }

            // One final re-render covers every branch, including an unknown layer.
            StateHasChanged();
            // For STAR clicks this is the parked Setup runway if one was set, otherwise the runway
            // the box already held; other layers return null.
            return layerKey == "star" ? flightPlanArrRunway : null;
        }

    }
}
