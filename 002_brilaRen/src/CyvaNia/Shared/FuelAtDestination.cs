using System;
using System.Collections.Generic;

namespace CyvaNia.Shared;

/// <summary>
/// Estimates fuel remaining at destination from observed cruise burn. Burn rate is computed over
/// level-flight segments of simulated time and smoothed over a ~10 minute window so climb/cruise
/// transitions don't distort it. Returns null until there's enough measured level-flight time, or
/// when the aircraft isn't airborne / has no destination distance yet.
/// </summary>
public sealed class FuelAtDestination
{
    public const double LevelVsFpm = 500; // |VS| below this counts as level flight
    public const double WindowMinutes = 10; // smoothing window for the burn rate
    public const double MinMeasuredMinutes = 2; // need at least this much level time before estimating
    const double MaxStepSeconds = 5; // ignore a segment if samples are further apart than this

    /// <summary>
    /// Each entry is one level-flight step in sim minutes with the fuel burned in it; the two sums
    /// track the whole queue.
    /// </summary>
    readonly Queue<(double simMinutes, double burned)> _segments = new();
    double _sumMinutes, _sumBurned;
    DateTime _prevAt = DateTime.MinValue;
    double _prevFuel, _prevDist;
    bool _prevLevel;

    public void Reset()
    {
        _segments.Clear();
        _sumMinutes = _sumBurned = 0;
        _prevAt       = DateTime.MinValue;
        _prevLevel    = false;
    }

    public double? BurnPerMinute => _sumMinutes >= MinMeasuredMinutes && _sumBurned > 0
        ? _sumBurned / _sumMinutes : null;

    /// <param name="fuelLbs">Current total fuel.</param>
    /// <param name="vsFpm">Current vertical speed.</param>
    /// <param name="groundSpeedKt">Current ground speed (used for the ETA-at-destination).</param>
    /// <param name="distToDestNm">Great-circle distance to the destination, if known.</param>
    /// <param name="simRate">Current sim rate.</param>
    public double? Update(DateTime now, bool onGround, double fuelLbs, double vsFpm,
                          double groundSpeedKt, double distToDestNm, double simRate)
    {
        // Zero or negative fuel returns null but keeps the history; only being on the ground
        // clears it.
        if (onGround || fuelLbs <= 0) { if (onGround) Reset(); return null; }

        var level = Math.Abs(vsFpm) < LevelVsFpm;
        // A step counts only when both ends are level, so climb and descent steps never enter the
        // rate.
        if (_prevAt != DateTime.MinValue && level && _prevLevel)
        {
            var wallSeconds = (now - _prevAt).TotalSeconds;
            // Requires a change in distance or fuel, so a paused sim, where both hold still, adds
            // no time.
            var moved = Math.Abs(distToDestNm - _prevDist) > 1e-6 || Math.Abs(fuelLbs - _prevFuel) > 1e-6;
            var burned = _prevFuel - fuelLbs;
            // A refuel makes burned negative and the step is dropped.
            if (wallSeconds > 0 && wallSeconds <= MaxStepSeconds && moved && burned >= 0)
            {
                // Rates below 1x are treated as 1x. Example: 4 s at 2x gives 4 / 60 * 2 = 0.133
                // sim minutes.
                var simMinutes = (wallSeconds / 60.0) * Math.Max(simRate, 1);
                Add(simMinutes, burned);
            }
        }
        _prevAt = now; _prevFuel = fuelLbs; _prevDist = distToDestNm; _prevLevel = level;

        if (BurnPerMinute is not { } rate) return null;
        if (double.IsNaN(distToDestNm) || distToDestNm <= 0 || groundSpeedKt < 30) return null;

        // Example: 6000 lbs at 50 lbs/min gives 120 min; 300 nm at 450 kt gives 40 min; returns
        // 80.0.
        var timeLeftMin = fuelLbs / rate;                    // burn physics: fuel / burn-per-minute
        var minutesToArr = distToDestNm / groundSpeedKt * 60.0; // ground physics: nm / gs-per-min
        return Math.Round(timeLeftMin - minutesToArr, 1);
    }

    void Add(double minutes, double burned)
    {
        _segments.Enqueue((minutes, burned));
        _sumMinutes += minutes; _sumBurned += burned;
        // Drops the oldest steps while the rest still cover the window, and always keeps at least
        // one.
        while (_segments.Count > 1 && _sumMinutes - _segments.Peek().simMinutes >= WindowMinutes)
        {
            var d = _segments.Dequeue();
            _sumMinutes -= d.simMinutes; _sumBurned -= d.burned;
        }
    }
}
