/*
 * Chooses departure and arrival airports and loads each one's runways, country and region into
 * SetupState. It then pushes the result to FlightPlanState, Utils, the static MyGlobalsConn fields
 * and the server's globals endpoint. SetForEventAsync derives a departure from an event's airport
 * list and skips the work when nothing would change. SetAsync does the writing, and
 * LoadAirportAsync fills in one side at a time. Lookup failures are logged or shown as warnings
 * instead of thrown, so a caller can end up with a partly filled setup rather than an exception.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services
{
    /// Sets the flight plan's departure/arrival airports and loads their data.
    public sealed class SetupAirports
    {
        private readonly HttpClient _http;
        private readonly NavigationManager _nav;
        private readonly ISnackbar _snackbar;
        private readonly SetupState _setup;
        private readonly FlightPlanState _plan;
        private readonly Utils _utils;

        public SetupAirports(HttpClient http, NavigationManager nav, ISnackbar snackbar,
            SetupState setup, FlightPlanState plan, Utils utils)
        {
            _http = http;
            _nav = nav;
            _snackbar = snackbar;
            _setup = setup;
            _plan = plan;
            _utils = utils;
        }

        /// Returns true if it actually applied something.
        public async Task<bool> SetForEventAsync(string arrival, IEnumerable<string> eventAirports,
            string arrRunway = "", Func<string, string>? runwayOf = null)
        {
            // Anything other than a four-character code after trimming and upper-casing is
            // rejected before any state is touched.
            var arr = (arrival ?? "").Trim().ToUpperInvariant();
            if (arr.Length != 4) return false;

            // Event codes are normalised the same way and invalid ones dropped; the arrival is
            // appended so Distinct counts it once. For example, arrival "lppt" with events
            // ["LPPR", "lppt", "X"] gives [LPPR, LPPT].
            var ev = eventAirports
                .Select(a => (a ?? "").Trim().ToUpperInvariant())
                .Where(a => a.Length == 4)
                .Append(arr).Distinct().ToList();

            // One distinct airport means departure equals arrival, and exactly two means the other
            // one departs (LPPR in the example). With three or more, the current departure is
            // kept, which may be empty.
            var depIcao = ev.Count == 1 ? arr
                : ev.Count == 2 ? ev.First(a => a != arr)
                : (_setup.DepartureIcao ?? "").Trim().ToUpperInvariant();

            // The arrival runway is reused when both airports are the same; otherwise runwayOf
            // supplies it, or it is empty if no lookup was given.
            var depRunway = depIcao == arr ? arrRunway : (runwayOf?.Invoke(depIcao) ?? "");

            // Nothing changed (runways included): don't reload airport data
            // and don't mark AirportsSetElsewhere.
            if (depIcao.Equals(_setup.DepartureIcao, StringComparison.OrdinalIgnoreCase) &&
                arr.Equals(_setup.DestinationIcao, StringComparison.OrdinalIgnoreCase) &&
                Same(arrRunway, _setup.SelectedArrivalRunway) &&
                Same(depRunway, _setup.SelectedDepartureRunway))
                return false;

            await SetAsync(depIcao, arr, arrRunway, depRunway);
            return true;
        }

        /// <summary>
        /// An empty wanted runway counts as a match, so a caller with no runway preference never
        /// forces a reload; otherwise both names are compared after ActiveRunwayPicker.Normalize.
        /// </summary>
        internal static bool Same(string want, string now) =>
            want.Length == 0 ||
            ActiveRunwayPicker.Normalize(want) == ActiveRunwayPicker.Normalize(now ?? "");

        /// Nav position of a plan airport.
        public async Task<(double Lat, double Lon)?> PositionAsync(string icao)
        {
            try
            {
                var info = await _utils.GetAirportLocationInfo(
                    (icao ?? "").Trim().ToUpperInvariant(), _nav.BaseUri);
                // A 0,0 coordinate is treated like a missing airport and yields null.
                return info != null && (info.Latitude != 0 || info.Longitude != 0)
                    ? (info.Latitude, info.Longitude) : null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SetupAirports] {icao} position: {ex.Message}");
                return null;
            }
        }

        public async Task SetAsync(string departure, string arrival,
            string arrRunway = "", string depRunway = "")
        {
            var dep = (departure ?? "").Trim().ToUpperInvariant();
            var arr = (arrival ?? "").Trim().ToUpperInvariant();

            // Invalid codes leave the stored airport unchanged, but AirportsSetElsewhere is set
            // regardless.
            if (dep.Length == 4) _setup.DepartureIcao = dep;
            if (arr.Length == 4) _setup.DestinationIcao = arr;
            _setup.AirportsSetElsewhere = true;

            // Departure loads before arrival; when both codes are the same, the departure side
            // uses the arrival runway, as SetForEventAsync does.
            if (dep.Length == 4)
                await LoadAirportAsync(dep, departure: true,
                    planRunway: dep == arr ? (arrRunway ?? "") : (depRunway ?? ""));
            if (arr.Length == 4)
                await LoadAirportAsync(arr, departure: false, planRunway: arrRunway ?? "");

            // Listeners are notified once after both sides load, and the plan then reads the
            // runways LoadAirportAsync actually selected, not the requested ones.
            _setup.NotifyStateChanged();

            _plan.SetFlightPlan(_setup.DepartureIcao, _setup.SelectedDepartureRunway,
                _setup.DestinationIcao, _setup.SelectedArrivalRunway);
            _utils.DepartureIcao = _setup.DepartureIcao;
            _utils.ArrivalIcao = _setup.DestinationIcao;

            // Keep the server's globals in step with the plan.
            try
            {
                await _http.PostAsJsonAsync("api/Config/globals",
                    new { DepartureIcao = _setup.DepartureIcao,
                          ArrivalIcao = _setup.DestinationIcao });
            }
            catch (Exception ex)
            {
                // A failed server sync is only logged, and the local plan stays applied.
                Console.WriteLine($"[SetupAirports] ICAO sync failed: {ex.Message}");
            }

            Console.WriteLine($"[SetupAirports] {_setup.DepartureIcao} -> {_setup.DestinationIcao}");
        }

        public async Task LoadAirportAsync(string icao, bool departure, string planRunway)
        {
            try
            {
                var info = await _utils.GetAirportLocationInfo(icao, _nav.BaseUri);
                if (info == null)
                {
                    // A missing airport returns early, so that side keeps its earlier runways,
                    // country and region.
                    _snackbar.Add($"Airport '{icao}' not found", Severity.Warning);
                    return;
                }

                var runways = await _utils.lerunways(icao, _nav.BaseUri) ?? new List<string>();
                // Prefers the runway that matches planRunway after normalising, then the first
                // listed runway, then empty. An empty planRunway or a null runway list skips the
                // match step.
                var selected = runways.FirstOrDefault(x =>
                                   planRunway.Length > 0 &&
                                   ActiveRunwayPicker.Normalize(x) == ActiveRunwayPicker.Normalize(planRunway))
                               ?? runways.FirstOrDefault() ?? "";

                if (departure)
                {
                    _setup.DepartureRunways = runways;
                    _setup.SelectedDepartureRunway = selected;
                    _setup.SelectedCountryDep = info.CountryName;
                    _setup.SelectedRegionDep = info.RegionName;
                    MyGlobalsConn.PaisOrigem = info.CountryName;
                    // Invariant formatting keeps a dot as the decimal separator, so the
                    // comma-separated ICAO,lat,lon value does not pick up locale commas; the
                    // trailing space is part of the value.
                    MyGlobalsConn.airportorigin = FormattableString.Invariant($"{icao},{info.Latitude},{info.Longitude} ");
                    _utils.DepartureRunway = selected;
                }
                else
                {
                    _setup.ArrivalRunways = runways;
                    _setup.SelectedArrivalRunway = selected;
                    _setup.SelectedCountryArr = info.CountryName;
                    _setup.SelectedRegionArr = info.RegionName;
                    MyGlobalsConn.PaisDestino = info.CountryName;
                    MyGlobalsConn.airportdestino = FormattableString.Invariant($"{icao},{info.Latitude},{info.Longitude} ");
                    MyGlobalsConn.runwayArr = selected;
                    _utils.ArrivalRunway = selected;
                }

                Console.WriteLine(
                    $"[SetupAirports] {(departure ? "departure" : "arrival")} {icao}: {runways.Count} runways, {selected} selected, {info.CountryName} / {info.RegionName}");
            }
            catch (Exception ex)
            {
                _snackbar.Add($"Failed to load information for {icao}", Severity.Warning);
                Console.WriteLine($"[SetupAirports] {icao} not loaded: {ex.Message}");
            }
        }
    }
}
