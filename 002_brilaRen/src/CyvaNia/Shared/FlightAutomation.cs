using System;
using System.Collections.Generic;

namespace CyvaNia.Shared;

public sealed record FlightAutomationRequest(
    string Mode,
    string Simulator,
    string Aircraft,
    AutomationRunway? Runway = null,
    string? Csv = null,
    int ApproachSpeedKt = 140,
    string? AircraftTitle = null,
    string? MobiAircraft = null,
    AutomationRunway? LandingRunway = null);

public sealed record FlightAutomationPreviewRequest(string Csv);

public sealed record FlightAutomationPoint(
    double Latitude,
    double Longitude,
    int Altitude,
    double SpeedKt,
    int SourceRow = 0);

public sealed record FlightAutomationStatus(
    bool Active,
    bool TakeoffActive,
    bool ReplayActive,
    bool FakeIlsActive,
    string Status,
    int Point = 0,
    List<FlightAutomationPoint>? Waypoints = null);

/// <summary>
/// Detects a position jump between two consecutive samples.
///
///   - Anything short of a real position is ignored (unscaled markers).
///   - A gap longer than <see cref="MaxGapSeconds"/> is held untrustworthy
///     and never reported as a jump.
///   - Otherwise it is a jump when the distance exceeds both
///     <see cref="MinJumpNm"/> and twice what the fastest aircraft
///     (<c>FastestKt</c>) could cover in the gap.
/// </summary>
public static class FlightRelocation
{
    /// <summary>Five nautical miles.</summary>
    public const double MinJumpNm = 5.0;

    /// <summary>
    /// Gap, in seconds, above which a track's samples are held
    /// untrustworthy rather than judged as a jump.
    /// </summary>
    public const double MaxGapSeconds = 60.0;

    // The fastest anything flies.
    private const double FastestKt = 700.0;

    /// <summary>
    /// Unscaled markers: a latitude and longitude both at zero are not a position.
    /// </summary>
    public static bool IsPosition(double lat, double lon) =>
        !(Math.Abs(lat) < 1e-6 && Math.Abs(lon) < 1e-6);

    /// <summary>A jump between two samples — either one being unknown ignores it.</summary>
    public static bool IsJump(double lat1, double lon1, DateTime t1,
                              double lat2, double lon2, DateTime t2)
    {
        // A zero marker on either side must never count as a jump, or every unscaled sample would
        // look like a leap to 0,0.
        if (!IsPosition(lat1, lon1) || !IsPosition(lat2, lon2))
            return false;
        // Abs makes the test symmetric, so samples may be passed in either time order. Equal times
        // give dt 0, and the threshold falls back to MinJumpNm.
        double dt = Math.Abs((t2 - t1).TotalSeconds);
        if (dt > MaxGapSeconds)
            return false;
        // The limit is twice the distance at FastestKt. At 30 s that is 700·30/3600·2 ≈ 11.7 nm.
        // At 10 s it is ≈ 3.9 nm, so the 5 nm floor governs short gaps.
        return Nm(lat1, lon1, lat2, lon2) > Math.Max(MinJumpNm, FastestKt * dt / 3600 * 2);
    }

    /// <summary>Great-circle distance in nautical miles.</summary>
    public static double Nm(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 6880.13 is twice the earth's radius in nautical miles, since the distance is
        // 2R·asin(√a). Min caps rounding that pushes √a above 1, which would make Asin return NaN.
        return 6880.13 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
    }
}
