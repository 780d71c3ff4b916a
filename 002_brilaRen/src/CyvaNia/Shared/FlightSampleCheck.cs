/*
 * Flags bad simulator position samples and summarizes a flight from the rest. Summarize walks the
 * samples in order and passes each one, with its immediate predecessor, to WhyInvalid, which
 * returns the first matching reason or null. Valid samples update the maxima and the flown flag,
 * and Nm adds haversine distance between consecutive valid samples.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared;

/// Sanity checks and summaries over a flight's recorded position samples.
public static class FlightSampleCheck
{
    public const double MaxGroundSpeedKt = 900;     // implied GS between samples above this → teleport
    public const double MaxVerticalSpeedFpm = 12000;
    public const double FlownIasKt = 80;            // IAS that counts as "actually flown"

    public readonly record struct Sample(long Ts, double Lat, double Lon, double AltFt,
        double IasKt, double GsKt, double Crash = 0, double Slew = 0, double SimRate = 1);

    public static string? WhyInvalid(Sample s, Sample? previous)
    {
        if (s.Crash != 0) return "crash";
        if (s.Slew != 0) return "slew";
        // A sim rate of zero or below skips this check; otherwise 1.02 fails and 1.005 passes.
        if (s.SimRate > 0 && System.Math.Abs(s.SimRate - 1.0) > 0.01) return "sim rate";
        if (s.GsKt < 2 && s.IasKt > 100) return "airspeed without movement";
        if (previous != null)
        {
            var dt = s.Ts - previous.Value.Ts;
            // The 3600 and 60 factors treat Ts as seconds, and gaps over 10 seconds, zero or
            // backwards skip both jump checks. For example, 1.5 nm in 5 s gives 1080 kt, a
            // position jump.
            if (dt > 0 && dt <= 10)
            {
                var impliedGs = Nm(previous.Value, s) / dt * 3600.0;
                if (impliedGs > MaxGroundSpeedKt) return "position jump";
                var vs = System.Math.Abs(s.AltFt - previous.Value.AltFt) / dt * 60.0;
                if (vs > MaxVerticalSpeedFpm) return "altitude jump";
            }
        }
        return null;
    }

    public sealed record Stats(double MaxAltFt, double MaxIasKt, double DistanceNm,
        bool Flown, int InvalidSamples, bool Crashed);

    public static Stats Summarize(IEnumerable<Sample> samples)
    {
        // Maxima start at zero, so empty input yields zeros and false.
        var maxAlt = 0.0; var maxIas = 0.0; var nm = 0.0;
        var flown = false; var invalid = 0; var crashed = false;
        Sample? prev = null; Sample? prevValid = null;
        foreach (var s in samples)
        {
            var why = WhyInvalid(s, prev);
            prev = s;
            // prev still advances to the invalid sample, so the next jump check compares against
            // it, but clearing prevValid stops distance from bridging across it.
            if (why is not null) { invalid++; if (why == "crash") crashed = true; prevValid = null; continue; }
            maxAlt = System.Math.Max(maxAlt, s.AltFt);
            maxIas = System.Math.Max(maxIas, s.IasKt);
            if (s.IasKt > FlownIasKt) flown = true;
            if (prevValid != null) nm += Nm(prevValid.Value, s);
            prevValid = s;
        }
        return new Stats(maxAlt, maxIas, nm, flown, invalid, crashed);
    }

    private static double Nm(Sample a, Sample b)
    {
        const double earthRadiusNm = 3440.065;
        var dLat = (b.Lat - a.Lat) * System.Math.PI / 180.0;
        var dLon = (b.Lon - a.Lon) * System.Math.PI / 180.0;
        var h = System.Math.Sin(dLat / 2) * System.Math.Sin(dLat / 2)
              + System.Math.Cos(a.Lat * System.Math.PI / 180) * System.Math.Cos(b.Lat * System.Math.PI / 180)
                * System.Math.Sin(dLon / 2) * System.Math.Sin(dLon / 2);
        // Min clamps rounding above 1 so Asin never gets an out-of-range value.
        return 2 * earthRadiusNm * System.Math.Asin(System.Math.Min(1, System.Math.Sqrt(h)));
    }
}
