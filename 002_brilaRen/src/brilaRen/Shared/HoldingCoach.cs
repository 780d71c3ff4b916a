/*
 * Guides a pilot through a holding pattern from periodic samples of position, track, speeds, wind
 * and altitude, with no I/O or clock of its own. Each Step call projects the position into a frame
 * aligned with the inbound course, advances a phase machine from entry to leaving, and returns a
 * Cue with a banner and an optional spoken line. Steer reads the same phase to give a target true
 * heading and turn direction, and TurnStep breaks a turn into headings at most 90 degrees apart.
 * Fix crossings are detected against the previous sample's along-track distance, so samples must
 * go through Step in time order. Outbound timing starts from a wind-triangle estimate and is
 * corrected after each timed inbound leg, while per-lap statistics accumulate for the debrief.
 */
using System.Globalization;

namespace brilaRen.Shared;

/// <summary>
/// Coaches a holding entry and the hold itself from the airborne state:
/// position from GPS, the wind, and the track as actually flown. Pure:
/// the state machine needs no I/O or clock.
/// </summary>
public sealed class HoldingCoach
{
    /// <summary>
    /// Left is terminal: Step and Steer return null once it is reached.
    /// </summary>
    public enum Phase { EntryLeg, TurnOutbound, Outbound, TurnInbound, Inbound, Left }

    private readonly HoldDefinition _h;
    private readonly HoldEntryKind _entry;
    private readonly double _entryHeadingTrue;
    private readonly double? _legMin, _legNm;
    /// <summary>
    /// Converts a true heading to the whole-degree magnetic value used in every displayed and
    /// spoken heading.
    /// </summary>
    private readonly Func<double, int> _mag;
    /// <summary>
    /// Time the fix was passed at the start of the entry; the entry leg's timer runs from it.
    /// </summary>
    private readonly DateTime _passedUtc;

    /// <summary>
    /// Start of the entry or outbound timer, start of the timed inbound leg, and first moment seen
    /// beyond the leaving range; each is null while not running.
    /// </summary>
    private DateTime? _timerStart, _inboundStart, _farSince;
    public IReadOnlyList<LapStat> LapStats => _laps;
    // The database's leg time when it has one, otherwise the altitude table.
    public double LegSecondsAt(double altFt) => (_legMin ?? HoldingGeometry.LegMinutes(altFt)) * 60.0;
    /// <summary>
    /// With a distance leg, entry and outbound legs end by range from the fix and no inbound times
    /// are recorded.
    /// </summary>
    public bool LegsInNm => _legNm is not null;
    /// <summary>
    /// Set only for timed legs, and only from an inbound leg longer than 40 percent of the planned
    /// leg.
    /// </summary>
    public double? LastInboundSeconds { get; private set; }
    public double PlannedOutboundSeconds => _outSec;
    // The first outbound time is planned from the wind triangle; every
    // later one is corrected from the last inbound leg's time.
    private double _outSec;
    private bool _outPlanned;
    /// <summary>
    /// Largest cross-track distance in NM seen on the current inbound leg.
    /// </summary>
    private double _lapMaxOff;

    public HoldingCoach(HoldDefinition hold, HoldEntryKind entry, double entryHeadingTrue,
                        double? legMinutes, double? legNm, DateTime passedUtc,
                        Func<double, int> toMagnetic)
    {
        _h = hold;
        _entry = entry;
        _entryHeadingTrue = entryHeadingTrue;
        _legMin = legMinutes;
        _legNm = legNm;
        _passedUtc = passedUtc;
        _mag = toMagnetic;
        // A direct entry goes straight to the outbound turn; every other entry flies an entry leg
        // first.
        Now = entry == HoldEntryKind.Direct ? Phase.TurnOutbound : Phase.EntryLeg;
    }

    public Phase Now { get; private set; }
    public int Laps { get; private set; }
    public bool InHold => Now != Phase.Left;
    /// <summary>One lap only: the pattern is flown as a course reversal,
    /// and the coach leaves once established inbound.</summary>
    public bool Once { get; init; }

    private string Turn => _h.RightTurns ? "right" : "left";
    private string Other => _h.RightTurns ? "left" : "right";
    private double Outbound => HoldingEntry.To360(_h.InboundTrueDeg + 180);

    private static string Clock(double s)
    {
        // Negative times show as 0:00; 75 s gives "1:15".
        int t = (int)Math.Round(Math.Max(0, s));
        return $"{t / 60}:{t % 60:00}";
    }

    private static string SayClock(double s)
    {
        // Rounds to the nearest 5 s before splitting: 87 s becomes 85 and reads "1 minute 25", and
        // 20 s reads "20 seconds".
        int t = (int)Math.Round(Math.Max(0, s) / 5) * 5;
        int m = t / 60, r = t % 60;
        return m == 0 ? $"{r} seconds" : r == 0 ? $"{m} minute{(m > 1 ? "s" : "")}" : $"{m} minute{(m > 1 ? "s" : "")} {r}";
    }

    /// <summary>Wind correction angle and groundspeed for a course; below
    /// 60 kt no correction is made.</summary>
    public static (double Wca, double Gs) OnCourse(double courseTrue, double tasKt, double windFromTrue, double windKt)
    {
        if (tasKt < 60) return (0, tasKt);
        // Wind from the right of the course gives a positive angle to add to the course. Example:
        // course 000, 100 kt TAS, 20 kt from 090 gives crosswind 20, headwind 0, WCA asin 0.2 of
        // about 11.5 degrees and groundspeed about 98 kt.
        double rel = (windFromTrue - courseTrue) * Math.PI / 180.0;
        double crossWind = windKt * Math.Sin(rel);
        double headWind = windKt * Math.Cos(rel);
        // The clamp keeps Asin defined and the angle under about 64 degrees.
        double wca = Math.Asin(Math.Clamp(crossWind / tasKt, -0.9, 0.9));
        return (wca * 180.0 / Math.PI, tasKt * Math.Cos(wca) - headWind);
    }

    public double OutboundHeadingTrue(double tasKt, double windFromTrue, double windKt)
    {
        double wca = OnCourse(_h.InboundTrueDeg, tasKt, windFromTrue, windKt).Wca;
        // The outbound leg is flown with three times the inbound wind
        // correction, limited to 30 degrees.
        const double gain = 3.0, maxTrim = 30;
        // Example: an inbound WCA of +11.5 degrees triples to 34.5, clamped to 30, so the heading
        // is 30 degrees left of the outbound course.
        return HoldingEntry.To360(Outbound - Math.Clamp(gain * wca, -maxTrim, maxTrim));
    }

    public static double FirstOutboundSeconds(double legSeconds, double inboundTrue, double tasKt,
                                              double windFromTrue, double windKt)
    {
        double v1 = OnCourse(inboundTrue, tasKt, windFromTrue, windKt).Gs;
        double v2 = OnCourse(HoldingEntry.To360(inboundTrue + 180), tasKt, windFromTrue, windKt).Gs;
        // Below 30 kt groundspeed on either leg the ratio is not used and the plain leg time is
        // returned.
        if (v1 < 30 || v2 < 30) return legSeconds;
        // Scales by inbound over outbound groundspeed so the inbound leg lasts the planned time:
        // 60 s leg, 80 kt inbound, 120 kt outbound gives 40 s, inside the 24 to 150 s clamp.
        return Math.Clamp(legSeconds * v1 / v2, legSeconds * 0.4, legSeconds * 2.5);
    }

    // Hold frame in NM: along the inbound course, across it, range from fix.
    private (double Along, double Cross, double Range) Frame(double lat, double lon)
    {
        // Flat-earth approximation: a minute of latitude is one NM, and longitude is scaled by the
        // cosine of the fix latitude.
        double dLon = (lon - _h.Lon) * 60.0 * Math.Cos(_h.Lat * Math.PI / 180.0), dLat = (lat - _h.Lat) * 60.0;
        double b = _h.InboundTrueDeg * Math.PI / 180.0;
        // Along is positive past the fix in the inbound direction and negative before it; Cross is
        // positive right of the inbound course.
        return (dLon * Math.Sin(b) + dLat * Math.Cos(b), dLon * Math.Cos(b) - dLat * Math.Sin(b), Math.Sqrt(dLon * dLon + dLat * dLat));
    }

    /// <summary>
    /// A missing track never counts as near.
    /// </summary>
    private static bool Near(double? track, double course, double tol) =>
        track is { } t && Math.Abs(HoldingEntry.Signed(t - course)) <= tol;

    // Per lap: the inbound leg time, how far off the course it strayed,
    // and whether it was on the course at the fix.
    public sealed record LapStat(double? InboundSeconds, double MaxOffNm, bool OnCourseAtFix);
    private readonly List<LapStat> _laps = [];
    /// <summary>
    /// NaN compares false with zero, so the first sample can never count as a fix crossing.
    /// </summary>
    private double _prevAlong = double.NaN;

    public Cue? Step(DateTime now, double lat, double lon, double? trackTrue,
                     double gsKt, double tasKt, double windFromTrue, double windKt,
                     double altFt, double bankDeg = 0)
    {
        if (Now == Phase.Left) return null;
        var (along, cross, range) = Frame(lat, lon);

        double sec = _legMin is { } legMin ? legMin * 60 : HoldingGeometry.LegMinutes(altFt) * 60;
        // A floor of 100 kt keeps distance-based times and the leaving range from shrinking at low
        // groundspeed.
        double obGs = Math.Max(gsKt, 100);
        // Leaving range: one leg's distance, two turn radii and 5 NM; a 60 s leg at 100 kt adds
        // about 1.7 NM.
        double obNm = (_legNm ?? obGs * sec / 3600) + 2 * HoldingGeometry.TurnRadiusNm(obGs) + 5;
        double outHdg = OutboundHeadingTrue(tasKt, windFromTrue, windKt);
        // Planned from the first sample's wind only; later changes come from inbound corrections.
        if (!_outPlanned) { _outSec = FirstOutboundSeconds(sec, _h.InboundTrueDeg, tasKt, windFromTrue, windKt); _outPlanned = true; }

        // The finally stores _prevAlong after every return path, so gotos within this sample still
        // compare against the previous sample.
        try
        {
        // Away from the hold for more than a minute: the hold was left.
        if (range > obNm) { _farSince ??= now; if ((now - _farSince.Value).TotalSeconds > 60) { Now = Phase.Left; return new Cue($"Left the hold at {_h.Fix} after {Laps} lap(s)"); } }
        else _farSince = null;

        switch (Now)
        {
            case Phase.EntryLeg:
            {
                string nm = HoldingEntry.Name(_entry);
                // The entry timer starts at the fix passage time, not at the first sample's time.
                _timerStart ??= _passedUtc;
                double entryHdg = HoldingEntry.To360(_entryHeadingTrue + OnCourse(_entryHeadingTrue, tasKt, windFromTrue, windKt).Wca);
                // A distance leg converts the remaining NM to seconds at the floored groundspeed.
                double remaining = _legNm is { } legNm
                    ? (legNm - range) / obGs * 3600.0
                    : sec - (now - _timerStart.Value).TotalSeconds;
                if (remaining > 0)
                    return new Cue($"{Cap(nm)} entry at {_h.Fix}: heading {_mag(entryHdg):000} — turn {(_entry == HoldEntryKind.Teardrop ? Turn : Other)} in {Clock(remaining)}");
                Now = Phase.TurnInbound;
                // _backFromEntry makes Steer head for the fix after a parallel entry; _entryReturn
                // makes the next fix crossing end the entry instead of counting a lap.
                _backFromEntry = true;
                _entryReturn = true;
                return _entry == HoldEntryKind.Teardrop
                    ? new Cue($"Turn {Turn} now, onto the inbound course {_mag(_h.InboundTrueDeg):000} to {_h.Fix}", $"Turn {Turn} now, onto the inbound course {Digits(_mag(_h.InboundTrueDeg))}.")
                    : new Cue($"Turn {Other} now, back to {_h.Fix}, then the inbound course {_mag(_h.InboundTrueDeg):000}", $"Turn {Other} now, back to the fix, inbound course {Digits(_mag(_h.InboundTrueDeg))}.");
            }
            case Phase.TurnOutbound:
                // The outbound leg begins only once the track is within 25 degrees of the outbound
                // course.
                if (!Near(trackTrue, Outbound, 25)) return new Cue($"Turn {Turn} outbound, heading {_mag(outHdg):000}");
                Now = Phase.Outbound;
                // Cleared so the outbound clock starts fresh abeam the fix.
                _timerStart = null;
                goto case Phase.Outbound;
            case Phase.Outbound:
            {
                // The clock starts abeam the fix, wings level.
                if (_timerStart is null)
                {
                    // along > 0 means the aircraft has not yet come back abeam the fix.
                    if (along > 0 || Math.Abs(bankDeg) >= 5) return new Cue($"Outbound heading {_mag(outHdg):000} — the clock starts abeam {_h.Fix}, wings level");
                    _timerStart = now;
                    string abeam = _legNm is { } n ? $"to {n:0.#} NM from {_h.Fix}" : Clock(_outSec);
                    string sayAbeam = _legNm is { } m
                        ? $"Outbound, heading {Digits(_mag(outHdg))}, to {m:0.#} miles."
                        : $"Abeam. Outbound, heading {Digits(_mag(outHdg))}, {SayClock(_outSec)}.";
                    return new Cue($"Outbound heading {_mag(outHdg):000}, {abeam}", sayAbeam);
                }
                // A distance leg measures remaining NM at the floored speed; a timed leg counts
                // down the planned outbound time.
                double toTurn = _legNm is { } ln ? (ln - range) / obGs * 3600.0 : _outSec - (now - _timerStart.Value).TotalSeconds;
                if (toTurn > 0) return new Cue($"Outbound heading {_mag(outHdg):000} — turn {Turn} inbound in {Clock(toTurn)}");
                Now = Phase.TurnInbound;
                return new Cue($"Turn {Turn} inbound now, course {_mag(_h.InboundTrueDeg):000} to {_h.Fix}", $"Turn {Turn} inbound now.");
            }
            case Phase.TurnInbound:
                // Crossing the fix close in counts as joining the course.
                if (along >= 0 && _prevAlong < 0 && range < 2.0)
                {
                    if (Once)
                    {
                        Now = Phase.Left;
                        return new Cue($"Course reversal at {_h.Fix} done, continue the approach", "Continue the approach.");
                    }
                    // With no inbound start the lap records no leg time; because _prevAlong still
                    // holds the previous sample, Inbound handles this same crossing at once.
                    _inboundStart = null;
                    _lapMaxOff = Math.Abs(cross);
                    Now = Phase.Inbound;
                    goto case Phase.Inbound;
                }
                // Otherwise the inbound leg begins once the track is within 20 degrees of the
                // inbound course, and its timer starts.
                if (!Near(trackTrue, _h.InboundTrueDeg, 20)) return new Cue($"Turning inbound, course {_mag(_h.InboundTrueDeg):000} to {_h.Fix}");
                Now = Phase.Inbound;
                _inboundStart = now;
                _lapMaxOff = 0;
                if (Once)
                {
                    Now = Phase.Left;
                    return new Cue($"Inbound {_mag(_h.InboundTrueDeg):000} - course reversal at {_h.Fix} done, continue the approach", "Established inbound. Continue the approach.");
                }
                goto case Phase.Inbound;
            case Phase.Inbound:
            {
                // Once inbound, Steer stops heading for the fix.
                _backFromEntry = false;
                if (along >= 0 && _prevAlong < 0 && Math.Abs(cross) < 2.5)
                {
                    // After an entry, the first crossing ends the entry and is not counted as a
                    // lap.
                    if (_entryReturn)
                    {
                        _entryReturn = false;
                        _lapMaxOff = 0;
                        Now = Phase.TurnOutbound;
                        return new Cue($"{_h.Fix} — entry done. Turn {Turn} outbound, heading {_mag(outHdg):000}", $"Entry done. Turn {Turn} outbound, heading {Digits(_mag(outHdg))}.");
                    }
                    double insec = _inboundStart is { } t ? (now - t).TotalSeconds : 0;
                    Laps++;
                    // A leg time is kept only for timed legs longer than 40 percent of plan, which
                    // excludes the zero from a course joined at the fix; on course at the fix
                    // means under 0.5 NM off.
                    _laps.Add(new LapStat(_legNm is null && insec > sec * 0.4 ? insec : null, Math.Max(_lapMaxOff, Math.Abs(cross)), Math.Abs(cross) < 0.5));
                    _lapMaxOff = 0;
                    // The next outbound is corrected by what this inbound
                    // leg was off the planned leg time.
                    string adj = "";
                    if (_legNm is null && insec > sec * 0.4)
                    {
                        LastInboundSeconds = insec;
                        // Adds the inbound shortfall to the outbound time: plan 60 s, outbound 40
                        // s, inbound 70 s gives 30 s, clamped to 18 to 150 s; the banner mentions
                        // it only if it moves by 5 s or more.
                        double next = Math.Clamp(_outSec + (sec - insec), sec * 0.3, sec * 2.5);
                        if (Math.Abs(next - _outSec) >= 5) adj = $", next outbound {Clock(next)}";
                        _outSec = next;
                    }
                    Now = Phase.TurnOutbound;
                    // Shows the last recorded inbound time, which may come from an earlier lap
                    // when this one was not timed.
                    string fix = _legNm is null && LastInboundSeconds is { } ls ? $" Inbound leg {Clock(ls)}{adj}." : "";
                    return new Cue($"{_h.Fix} — lap {Laps}.{fix} Turn {Turn} outbound, heading {_mag(outHdg):000}", $"Turn {Turn} outbound, heading {Digits(_mag(outHdg))}.{(adj.Length > 0 ? " Next outbound " + SayClock(_outSec) + "." : "")}");
                }
                _lapMaxOff = Math.Max(_lapMaxOff, Math.Abs(cross));
                // Positive cross is right of course, so the cue says fly left.
                string side = Math.Abs(cross) > 0.3 ? $" — fly {(cross > 0 ? "left" : "right")} onto the course ({Math.Abs(cross):0.0} NM off)" : "";
                // Distance still to go to the fix; zero once past it.
                return new Cue($"Inbound {_mag(_h.InboundTrueDeg):000} to {_h.Fix}, {Math.Max(0, -along):0.0} NM{side}");
            }
            default:
                return null;
        }
        }
        finally { _prevAlong = along; }
    }

    private bool _backFromEntry, _entryReturn;

    /// <summary>What to fly: the heading is TRUE, and the turn direction is
    /// -1 left, 0 none, +1 right.</summary>
    public (double HeadingTrue, int Turn)? Steer(double lat, double lon, double tasKt, double windFromTrue, double windKt)
    {
        double Wca(double course) => OnCourse(course, tasKt, windFromTrue, windKt).Wca;
        if (Now == Phase.Left) return null;
        double cross = Frame(lat, lon).Cross;
        // Hold turn direction: +1 right, -1 left.
        int c = _h.RightTurns ? 1 : -1;
        // Inbound course with wind correction plus an intercept of 30 degrees per NM off, capped
        // at 45: 0.5 NM right gives 15 degrees left.
        double onCourse = HoldingEntry.To360(_h.InboundTrueDeg + Wca(_h.InboundTrueDeg) - Math.Clamp(cross * 30, -45, 45));
        switch (Now)
        {
            case Phase.EntryLeg:
                return (HoldingEntry.To360(_entryHeadingTrue + Wca(_entryHeadingTrue)), 0);
            case Phase.TurnOutbound: return (OutboundHeadingTrue(tasKt, windFromTrue, windKt), c);
            case Phase.Outbound: return (OutboundHeadingTrue(tasKt, windFromTrue, windKt), 0);
            case Phase.TurnInbound:
                // After a parallel entry the aircraft turns back to the fix first.
                if (_backFromEntry && _entry == HoldEntryKind.Parallel)
                {
                    double g = Math.Cos(lat * Math.PI / 180.0);
                    // Bearing from the aircraft to the fix on the same flat-earth scaling, using
                    // the aircraft's latitude; the turn back is opposite the hold direction.
                    double back = HoldingEntry.To360(Math.Atan2((_h.Lon - lon) * g, _h.Lat - lat) * 180.0 / Math.PI);
                    return (HoldingEntry.To360(back + Wca(back)), -c);
                }
                return (onCourse, c);
            default: return (onCourse, 0);
        }
    }

    /// <summary>The next heading of a turn: the target when it is near or
    /// lies the short way round, otherwise 90 degrees on in the turn's
    /// direction.</summary>
    public static double TurnStep(double targetTrue, double currentTrue, int dir)
    {
        double off = HoldingEntry.Signed(targetTrue - currentTrue);
        // Goes straight to the target with no turn direction, within 20 degrees, or when it lies
        // less than 170 degrees away on the turn's side.
        if (dir == 0 || Math.Abs(off) <= 20 || (dir > 0 ? off > 0 && off < 170 : off < 0 && off > -170))
            return HoldingEntry.To360(targetTrue);
        // Example: a right turn from 000 to 270 is -90 off, so it steps to 090, then 180, then
        // 270.
        return HoldingEntry.To360(currentTrue + 90 * dir);
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    /// <summary>
    /// 45 becomes "045" and reads "zero 4 5".
    /// </summary>
    public static string Digits(int n) => string.Join(" ", n.ToString("000", CultureInfo.InvariantCulture).Select(c => c == '0' ? "zero" : c.ToString()));

    /// <summary>
    /// A null Say means the banner has no separate spoken line.
    /// </summary>
    public sealed record Cue(string Banner, string? Say = null);
}
