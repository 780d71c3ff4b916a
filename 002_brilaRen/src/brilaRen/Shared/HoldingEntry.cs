namespace brilaRen.Shared;

/// <summary>What the three-sector "70° rule" says for the track the aircraft is flying onto the holding fix: DIRECT, TEARDROP or PARALLEL.</summary>
/// <remarks>Relative to the inbound course (mirrored for left turns): from −70° to +110° is DIRECT, beyond +110° is TEARDROP, below −70° is PARALLEL.</remarks>
public static class HoldingEntry
{
    /// <summary>Buffer either side of a sector boundary: <see cref="Recommend"/> keeps the sector the track is in but names the neighbouring one as the alternative.</summary>
    public const double BufferDeg = 5;

    /// A heading difference folded into −180…180.
    public static double Signed(double deg) => ((deg % 360 + 540) % 360) - 180;

    /// 0…360.
    public static double To360(double deg) => ((deg % 360) + 360) % 360;

    /// The entry for an aircraft tracking <paramref name="aircraftTrackTrueDeg"/> toward a fix held on <paramref name="inboundTrueDeg"/> (both true).
    public static HoldEntryAdvice Recommend(double inboundTrueDeg, bool rightTurns, double aircraftTrackTrueDeg)
    {
        // Folding into −180…180 keeps the sector tests valid across north: track 010 on inbound
        // 350 gives +20, not −340.
        double rel = Signed(aircraftTrackTrueDeg - inboundTrueDeg);
        // Mirroring lets one set of thresholds serve left turns; a left-hand hold with rel −120 is
        // tested as +120, a teardrop.
        if (!rightTurns) rel = -rel;       // positive is "against" the published pattern either way

        HoldEntryKind band;
        HoldEntryKind? alt = null;
        // Both boundaries fall in DIRECT, so exactly −70 or +110 is direct.
        if (rel >= -70 && rel <= 110)
        {
            band = HoldEntryKind.Direct;
            // The 5° alternative bands sit just inside each boundary, so the recommendation never
            // changes, only the alternative.
            if (rel < -65) alt = HoldEntryKind.Parallel;
            else if (rel > 105) alt = HoldEntryKind.Teardrop;
        }
        else if (rel > 110)
        {
            band = HoldEntryKind.Teardrop;
            // Teardrop and parallel also meet at ±180, so both ends of the teardrop sector name a
            // neighbour.
            if (rel < 115) alt = HoldEntryKind.Direct;
            else if (rel > 175) alt = HoldEntryKind.Parallel;
        }
        else
        {
            band = HoldEntryKind.Parallel;
            // At rel −178 the track lies within 5° of the ±180 seam, beyond which it folds to
            // +178, the teardrop side.
            if (rel > -75) alt = HoldEntryKind.Direct;
            else if (rel < -175) alt = HoldEntryKind.Teardrop;
        }

        // The first heading is the outbound course — on a teardrop, 30° off it toward the holding side.
        double outbound = To360(inboundTrueDeg + 180);
        // Inbound 090 with right turns: outbound 270, teardrop first heading 240; with left turns
        // 300.
        double first = band == HoldEntryKind.Teardrop ? To360(outbound + (rightTurns ? -30 : 30)) : outbound;
        // Relative is rounded for display only; the sector was chosen from the unrounded value.
        return new HoldEntryAdvice(band, alt, Math.Round(rel, 1), first);
    }

    /// <summary>What a flown entry actually looked like, read from the track <b>after</b> the aircraft reached the fix.
    /// <para>The first settled, straight 20 s stretch (starting at least 5 s after arrival) is compared with the outbound course and the inbound line; an unclear or too short track returns null.</para></summary>
    public static HoldEntryKind? Flown(HoldDefinition hold, IReadOnlyList<TrackPoint> after)
    {
        // Fewer than four points cannot hold a start, middle and end leg reading.
        if (after.Count < 4) return null;
        double outbound = To360(hold.InboundTrueDeg + 180);
        for (int start = 0; start < after.Count; start++)
        {
            // Offsets are measured from the first point after arrival, so the window opens 5 s
            // after the fix.
            if ((after[start].Utc - after[0].Utc).TotalSeconds < 5) continue; // let the arrival settle
            int end = start;
            while (end < after.Count && (after[end].Utc - after[start].Utc).TotalSeconds < 20) end++;
            // A window that runs off the end of the track is never judged, which keeps legs the
            // full 20 s.
            if (end >= after.Count) break;
            var leg = after.Skip(start).Take(end - start + 1).ToList();
            if (Nm(leg[0], leg[^1]) < 0.5) continue;       // barely moved — not a flown leg
            // Comparing the first-half and second-half bearings checks that the leg is straight,
            // not mid-turn.
            double heading = Bearing(leg[0], leg[leg.Count / 2]);
            if (Math.Abs(Signed(Bearing(leg[leg.Count / 2], leg[^1]) - heading)) > 8) continue; // not settled — read past the arrival turn
            double crossesAt = Signed(Bearing(leg[0], leg[^1]) - outbound);
            double endOff = CrossTrackNm(hold, leg[^1]), startOff = CrossTrackNm(hold, leg[0]);
            if (!hold.RightTurns) { crossesAt = -crossesAt; endOff = -endOff; startOff = -startOff; } // mirror for left turns
            // Tested first because a direct entry already turned inbound can also fall inside the
            // teardrop angles.
            if (startOff > 0.8 && endOff > 0.3 && Math.Abs(crossesAt) <= 35) return HoldEntryKind.Direct; // turning inbound already
            // With right turns the teardrop leaves 15–60° left of outbound, still ending on the
            // holding side.
            if (crossesAt <= -15 && crossesAt >= -60 && endOff > 0) return HoldEntryKind.Teardrop;        // angled off the outbound course on the holding side
            if (Math.Abs(crossesAt) < 15 && endOff > 0.3) return HoldEntryKind.Direct;
            if (Math.Abs(crossesAt) < 15 && endOff < -0.3) return HoldEntryKind.Parallel;
            // Only the first settled leg is judged; a settled leg that fits nothing ends the
            // search.
            return null;   // settled, but fits no entry
        }
        return null; // too short / never settled
    }

    /// <summary>Entry kinds spelled for the pilot (&ldquo;teardrop&rdquo;, not &ldquo;Teardrop&rdquo;).</summary>
    public static string Name(HoldEntryKind k) => k.ToString().ToLowerInvariant();

    /// Signed nautical miles from the inbound line through the fix, positive to the right of the inbound course.
    static double CrossTrackNm(HoldDefinition h, TrackPoint p)
    {
        // Flat-earth approximation scaled at the fix latitude, good only close to the fix.
        double cosLat = Math.Cos(h.Lat * Math.PI / 180);
        double east = (p.Lon - h.Lon) * 60 * cosLat, north = (p.Lat - h.Lat) * 60;
        double inb = h.InboundTrueDeg * Math.PI / 180;
        // Rotates east/north into the inbound frame; inbound 000 with a point 1 NM east gives +1.
        return east * Math.Cos(inb) - north * Math.Sin(inb);
    }

    /// Approximate true bearing between two read positions.
    static double Bearing(TrackPoint a, TrackPoint b)
    {
        // One degree of latitude is taken as 60 NM and longitude scaled by the start point's
        // latitude.
        double cosLat = Math.Cos(a.Lat * Math.PI / 180);
        return To360(Math.Atan2((b.Lon - a.Lon) * cosLat, b.Lat - a.Lat) * 180 / Math.PI);
    }

    /// Nautical miles between two read positions.
    static double Nm(TrackPoint a, TrackPoint b)
    {
        double cosLat = Math.Cos(a.Lat * Math.PI / 180);
        return Math.Sqrt(Math.Pow((b.Lon - a.Lon) * cosLat * 60, 2) + Math.Pow((b.Lat - a.Lat) * 60, 2));
    }

    /// <summary>One read position with its read time (UTC) — the input shape of <see cref="Flown"/>.</summary>
    public readonly record struct TrackPoint(DateTime Utc, double Lat, double Lon);
}
