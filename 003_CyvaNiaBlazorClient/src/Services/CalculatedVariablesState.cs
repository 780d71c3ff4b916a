/*
 * Keeps a calculated-variables engine fed from live flight updates and adds data fetched from the
 * server. Each update from the flight service first copies the current flight plan, flap model and
 * crossing restrictions into the engine, then runs it. Afterwards it takes the engine's outputs: a
 * pending touchdown starts a runway lookup, a landing summary is printed, and each passed
 * restriction is logged and possibly posted. The gear-limit speed is fetched once per aircraft
 * name. The handler attached in the constructor is detached by Dispose.
 */
using System.Net.Http.Json;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;
using Zenvador = brilaRen.Shared;

namespace CyvaNiaBlazorClient.Services;

public sealed class CalculatedVariablesState : IDisposable
{
    private readonly SignalRFlightService _flight;
    private readonly FlightPlanState _flightPlan;
    private readonly PlaceMarkState _placeMarks;
    private readonly HttpClient _http;
    /// <summary>
    /// Aircraft name whose gear limit was last requested, compared case-insensitively to skip
    /// repeat fetches and to drop replies for an earlier aircraft.
    /// </summary>
    private string? _gearLimitFor;

    /// <summary>
    /// Deviation in feet at which a missed restriction is also posted to the server.
    /// </summary>
    private const double ReportFromFt = 100;

    public CalculatedVariablesEngine Engine { get; } = new();

    public CalculatedVariablesState(SignalRFlightService flight, FlightPlanState flightPlan,
        PlaceMarkState placeMarks, HttpClient http)
    {
        _flight = flight;
        _flightPlan = flightPlan;
        _placeMarks = placeMarks;
        _http = http;
        _flight.FlightUpdateReceived += OnUpdate;
        // Seeds the engine with an update already received, so values exist before the next event
        // arrives.
        if (_flight.LastUpdate != null) Engine.Update(_flight.LastUpdate, DateTime.UtcNow);
    }

    private void OnUpdate(object? sender, FlightUpdate u)
    {
        // Plan, flap model and fixes are set before Engine.Update so this update is computed
        // against the current ones.
        Engine.Ofp = _flightPlan.SimBriefOfp;

        Engine.FlapModel = Zenvador.FlapAdvisor.For(CyvaNia.Shared.MyGlobalsConn.airlinername,
            CyvaNia.Shared.MyGlobalsConn.aircraftTitle);
        RefreshGearLimit(CyvaNia.Shared.MyGlobalsConn.airlinername ?? "");

        Engine.Restrictions.SetFixes(RestrictedFixes());
        Engine.Update(u, DateTime.UtcNow);

        // The lookup is not awaited; its result reaches the engine later through
        // SetTouchdownPoint.
        if (Engine.TakePendingTouchdown() is var (touchdownLat, touchdownLon, touchdownHeading))
            _ = LookUpTouchdownAsync(touchdownLat, touchdownLon, touchdownHeading);

        var landing = Engine.TakeLandingSummary();
        if (landing != null) Console.WriteLine(landing);

        foreach (var passed in Engine.TakePassedRestrictions()) ReportRestriction(passed, u);
    }

    private void RefreshGearLimit(string aircraft)
    {
        aircraft = aircraft.Trim();
        // A trimmed, case-insensitive match returns early, so " a320" after "A320" sends no new
        // request.
        if (string.Equals(aircraft, _gearLimitFor, StringComparison.OrdinalIgnoreCase)) return;

        _gearLimitFor = aircraft;
        // Cleared so the previous aircraft's limit is not used while the new one loads; an empty
        // name leaves it null.
        Engine.VloKt = null;
        if (aircraft.Length > 0) _ = LoadGearLimitAsync(aircraft);
    }

    private async Task LoadGearLimitAsync(string aircraft)
    {
        try
        {
            var body = await _http.GetStringAsync(
                "api/Aircraft/gear-limit?name=" + Uri.EscapeDataString(aircraft));
            // If the aircraft changed during the await, this reply is dropped so it cannot
            // overwrite the newer aircraft's limit.
            if (!string.Equals(aircraft, _gearLimitFor, StringComparison.OrdinalIgnoreCase)) return;
            // Surrounding quotes are stripped, so a JSON string "250" parses to 250; zero,
            // negative or non-numeric bodies leave VloKt null.
            if (int.TryParse(body.Trim().Trim('"'), out var gear) && gear > 0)
                Engine.VloKt = gear;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CalculatedVariables] gear limit of {aircraft} not read: {ex.Message}");
        }
    }

    /// <summary>
    /// The crossing restrictions of the loaded plan.
    /// </summary>
    private IEnumerable<RestrictionCheck.Fix> RestrictedFixes()
    {
        foreach (var m in _placeMarks.PlaceMarks.OrderBy(p => p.ordem))
        {
            // Missed-approach marks and names starting with RW are skipped.
            if (m.IsMissedApproach || (m.Name ?? "").StartsWith("RW", StringComparison.OrdinalIgnoreCase)) continue;
            var min = m.MinAltitude;
            var max = m.MaxAltitude;
            // An exact restriction with only Altitude set, say 5000, becomes floor and ceiling
            // 5000.
            if (m.RestrictionType == AltitudeRestrictionType.Exact && min == null && max == null && m.Altitude > 0)
                min = max = m.Altitude;
            var (floor, ceiling) = VerticalLookAhead.Limits(m.RestrictionType, min, max, m.GlideSlopeAltitude);
            // Marks for which neither limit results are not passed on.
            if (floor == null && ceiling == null) continue;
            yield return new RestrictionCheck.Fix(m.Name ?? "", m.Latitude, m.Longitude, floor, ceiling,
                Label(ceiling, floor));
        }
    }

    private static string Label(double? ceiling, double? floor)
    {
        if (ceiling is { } c && floor is { } f)
            return Math.Abs(c - f) < 1 ? $"at {c:0} ft" : $"between {f:0} and {c:0} ft";
        return ceiling is { } only ? $"at or below {only:0} ft" : $"at or above {floor:0} ft";
    }

    /// <summary>
    /// Every crossing is logged; one off by <see cref="ReportFromFt"/> or more also
    /// goes to the server as a rule event.
    /// </summary>
    private void ReportRestriction(RestrictionCheck.Passed p, FlightUpdate u)
    {
        // With no ceiling the altitude can never count as above, so the side falls to below.
        var side = p.AltitudeFt > (p.Fix.Ceiling ?? double.MaxValue) ? "above" : "below";
        Console.WriteLine($"[Restriction] {p.Fix.Name} {p.Fix.Label}: crossed at {p.AltitudeFt:0} ft" +
            (p.DeviationFt > 0 ? $", {p.DeviationFt:0} ft {side} ({p.DeviationPct:0.#}%)" : " - met"));

        // For example, an 80 ft deviation is only logged, while 150 ft is also posted.
        if (p.DeviationFt < ReportFromFt) return;

        var message = $"{p.Fix.Name} {p.Fix.Label}: crossed at {p.AltitudeFt:0} ft, " +
            $"{p.DeviationFt:0} ft {side} ({p.DeviationPct:0.#}%).";

        var ev = new Zenvador.RuleEventDto
        {
            RuleName = "Restriction missed: " + p.Fix.Name,
            Message = message,
            Kind = "warning",
            AltFt = p.AltitudeFt,
            IasKt = u.IndicatedAirspeed,
            Lat = p.Fix.Lat,
            Lon = p.Fix.Lon
        };
        // The post is not awaited, so its failures go unobserved here.
        _ = _http.PostAsJsonAsync("api/FlightReports/rule-event", ev);
    }

    /// <summary>
    /// Asks the server which runway the touchdown is on and how far from its threshold.
    /// </summary>
    private async Task LookUpTouchdownAsync(double lat, double lon, double heading)
    {
        try
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture keeps '.' as the decimal separator in the query, whatever the
            // locale.
            var url = $"api/Runways/touchdown?lat={lat.ToString(inv)}&lon={lon.ToString(inv)}&heading={heading.ToString(inv)}";
            using var response = await _http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"[Touchdown] no runway found ({(int)response.StatusCode})");
                return;
            }
            var point = await response.Content.ReadFromJsonAsync<TouchdownPointDto>();
            if (point == null) return;

            Engine.SetTouchdownPoint(point.DistanceFromThresholdM, point.RunwayLengthM);
            Console.WriteLine($"[Touchdown] {point.Icao} {point.Runway}: " +
                $"{point.DistanceFromThresholdM:F0} m from the threshold of {point.RunwayLengthM:F0} m " +
                $"(centreline {point.CrossTrackM:F1} m)");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Touchdown] lookup failed: {ex.Message}");
        }
    }

    private sealed record TouchdownPointDto(string Icao, string Runway,
        double DistanceFromThresholdM, double RunwayLengthM, double CrossTrackM);

    /// <summary>
    /// Folds calculated values in only where nothing real has claimed the name.
    /// </summary>
    public void MergeInto(Dictionary<string, double> values)
    {
        // TryAdd leaves existing keys untouched, so an engine value is added only when the name is
        // absent.
        foreach (var kv in Engine.Values) values.TryAdd(kv.Key, kv.Value);
    }

    public void Dispose() => _flight.FlightUpdateReceived -= OnUpdate;
}
