using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared.ApproachMonitoring
{
    /// <summary>
    /// Judges an approach that has already been flown, from the position report the pilot
    /// recorded: was it stabilised (speeds, gear, flaps, sink rate, lateral and vertical path),
    /// were the minimums respected, where was the go-around begun.
    ///
    /// Purely a function of the recorded samples and the chart data: no clock, no I/O, deterministic.
    /// </summary>
    public static class ApproachDebrief
    {
        /// <summary>The stabilisation gate: the last look at the gauges at 1000 ft AGL.</summary>
        public const double GateFt = 1000;
        /// <summary>Below this the aircraft is in the flare: leaving the speed, the sink rate, or the lateral centre ceases to count.</summary>
        public const double FlareFt = 100;
        /// <summary>A failure only counts as such if it holds for at least this long: a gust, or a course change turning the speed bugs, is not one.</summary>
        public const double PersistSeconds = 3;
        /// <summary>A go-around or a fix crossing is "below" an altitude only if it is more than this many feet under it.</summary>
        public const double FixMarginFt = 50;
        /// <summary>A "level" segment: flying this little up and down for at least this long is level.</summary>
        public const double LevelVsFpm = 300;
        public const double LevelSeconds = 15;
        /// <summary>Allowances of a distance / altitude DME table: up to 100 ft below the table's altitude, up to 150 above it.</summary>
        public const double DmeTableLowFt = 100;
        public const double DmeTableHighFt = 150;
        /// <summary>Angular limits: one localizer dot and one glide-slope dot.</summary>
        public const double IlsDotDeg = 1.25;
        public const double GsDotDeg = 0.35;
        /// <summary>RNP/RNAV: lateral limit from the final course and vertical limit from the path.</summary>
        public const double RnavFinalNm = 0.15;
        public const double RnavVerticalFt = 75;
        /// <summary>Departure from the final course (seen from the NAVAID) that a conventional approach keeps the final one by.</summary>
        public const double ConventionalDeg = 5;

        private const double FtPerNm = 6076.115;

        /// <summary>
        /// Runs the debrief of the approach in <paramref name="all"/>, the whole loaded flight:
        /// stabilisation from the gate down to the flare, the minimums, the go-around and the chart's checks.
        /// </summary>
        public static ApproachDebriefResult Analyze(IReadOnlyList<DebriefSample> all, ApproachDebriefContext c)
        {
            // An empty ident is treated as conventional without asking the engine. noIdent then
            // turns off every check that needs the procedure's geometry.
            var mode = c.ApproachIdent.Length == 0 ? ApproachGuidanceMode.Conventional : ApproachStabilityEngine.ResolveGuidanceMode(c.ApproachIdent);
            bool noIdent = c.ApproachIdent.Length == 0;

            // The approach: from the last position 2000 ft or more above the threshold on.
            int gate = 0;
            // Scanning backwards finds the last sample at or above 2000 ft, so an earlier approach
            // flown higher up does not move the start. If no sample reaches 2000 ft, gate stays 0
            // and the whole flight counts as the approach.
            for (int i = all.Count - 1; i >= 0; i--)
                if (AglFt(all[i]) >= 2000) { gate = i; break; }
            var flown = all.Skip(gate).ToList();
            var faf = c.Final.FirstOrDefault(f => f.Role == "FAF");
            var mapt = c.Final.LastOrDefault(f => f.Role == "MAPT");
            // Only when both the FAF and the MAPt are known is the reference moved from the
            // threshold to the MAPt. All along-course distances below are then measured from the
            // MAPt.
            bool tableVertical = mode == ApproachGuidanceMode.Conventional && !noIdent && faf != null && mapt != null;   // conventional approach with its FAF and MAPt known
            (double lat, double lon) refPt = (c.ThresholdLat, c.ThresholdLon);
            double refCourse = c.RunwayTrueDeg;
            if (tableVertical)
            {
                refPt = (mapt.Lat, mapt.Lon);
                // The reference course is the FAF-to-MAPt bearing rather than the runway heading,
                // because a conventional final need not be aligned with the runway.
                refCourse = Bearing(faf.Lat, faf.Lon, mapt.Lat, mapt.Lon);   // along the final course of the table
            }
            double stLat = c.StationLat ?? (mapt?.Lat ?? c.ThresholdLat);    // the station, else the MAPt, else the threshold
            double stLon = c.StationLon ?? (mapt?.Lon ?? c.ThresholdLon);
            // A missing or zero path angle falls back to 3°. tan(3°) is about 0.0524.
            double pathDeg = c.PathAngleDeg > 0 ? c.PathAngleDeg : 3.0;
            double tan = Math.Tan(pathDeg * Math.PI / 180.0);
            bool checkGlideSlope = mode == ApproachGuidanceMode.Lpv ||
                                   (mode == ApproachGuidanceMode.IlsLocalizer &&
                                    "GIJ".IndexOf(ApproachStabilityEngine.TypeLetter(c.ApproachIdent)) >= 0);

            var descent = flown.Where(x => AglFt(x) <= GateFt && AglFt(x) > FlareFt).ToList();
            double? vref = c.Profile?.VrefKt(0);                              // typical only
            var faults = new List<(string code, string text, double height)>();
            var runs = new Dictionary<string, (DateTime since, DebriefSample at, string text)>();
            foreach (var x in descent)
            {
                double h = AglFt(x);
                double xtk = CrossNm(refPt, refCourse, x);
                double toThrNm = ToThresholdNm(c, x);

                Note("GEAR", !x.GearDown, x, () => $"gear not down at {h:0} ft");
                // The 0.1 tolerance lets a lever reading stored as a fraction just under the
                // landing index still count as set.
                if (c.LandingFlapsIndex is int f) Note("FLAPS", x.FlapsIdx < f - 0.1, x, () => $"flaps not at the landing setting at {h:0} ft (lever {x.FlapsIdx:0})");
                // The limit is the sink rate needed to hold the path at this ground speed, plus
                // 300 fpm, and never less than 1000 fpm. Example: 140 kt on 3° gives 140 ×
                // 6076.115 / 60 × 0.0524 ≈ 743 fpm, + 300 = 1043 fpm.
                double sinkLimit = Math.Max(GateFt, x.GsKt * FtPerNm / 60 * tan + LevelVsFpm);   // ~ the continuous-descent profile
                Note("SINK", -x.VsFpm > sinkLimit, x, () => $"sink rate {-x.VsFpm:0} fpm at {h:0} ft (limit {sinkLimit:0})");
                if (vref is double v)
                {
                    Note("FAST", x.IasKt > v + 20, x, () => $"{x.IasKt:0} kt at {h:0} ft, more than Vref + 20 ({v + 20:0} kt, Vref estimated)");
                    Note("SLOW", x.IasKt < v - 5, x, () => $"{x.IasKt:0} kt at {h:0} ft, below Vref - 5 ({v - 5:0} kt, Vref estimated)");
                }

                if (!noIdent)
                {
                    if (mode == ApproachGuidanceMode.IlsLocalizer || mode == ApproachGuidanceMode.Lpv)
                    {
                        // One localizer dot, the cone opening from the threshold outwards
                        double lim = Math.Tan(IlsDotDeg * Math.PI / 180) * (toThrNm + 1.5);
                        Note("LATERAL", Math.Abs(xtk) > lim, x, () => $"{Math.Abs(xtk):0.00} NM {(xtk > 0 ? "right" : "left")} of the localizer at {h:0} ft (more than 1 dot, {lim:0.00} NM there)");
                    }
                    else if (mode == ApproachGuidanceMode.RnpRnav)
                    {
                        Note("LATERAL", Math.Abs(xtk) > RnavFinalNm, x, () => $"{Math.Abs(xtk):0.00} NM {(xtk > 0 ? "right" : "left")} of the final course at {h:0} ft (limit {RnavFinalNm:0.00} NM)");
                    }
                    else if (tableVertical)
                    {
                        double fromSt = Nm(stLat, stLon, x.Lat, x.Lon);
                        // The angular limit becomes a distance at the aircraft's range from the
                        // station. Example: tan(5°) × 10 NM ≈ 0.87 NM.
                        double lim = Math.Tan(5 * Math.PI / 180) * fromSt;
                        // Within 1 NM of the station a small offset is a large angle, so no
                        // lateral judgement is made there.
                        if (fromSt >= 1)
                            Note("LATERAL", Math.Abs(xtk) > lim, x, () => $"{Math.Abs(xtk):0.00} NM {(xtk > 0 ? "right" : "left")} of the final course at {h:0} ft, {Math.Atan(Math.Abs(xtk) / fromSt) * 180 / Math.PI:0.0}° off seen from {(c.StationIdent.Length > 0 ? c.StationIdent : "the station")} (limit {5:0}°)");
                    }

                    // Vertical: the glide slope over the threshold, or the RNAV path.
                    double desired = c.TchFt + toThrNm * FtPerNm * tan;
                    double dev = h - desired;
                    // Within 0.3 NM the angle from the threshold swings widely for small height
                    // errors, and at 0 NM the division would be by zero.
                    if (checkGlideSlope && toThrNm > 0.3)
                    {
                        double devDeg = Math.Atan((h - c.TchFt) / (toThrNm * FtPerNm)) * 180 / Math.PI - pathDeg;
                        Note("VERTICAL", Math.Abs(devDeg) > GsDotDeg, x, () => $"{(devDeg > 0 ? "above" : "below")} the glide slope by {Math.Abs(devDeg):0.00}° at {h:0} ft (more than 1 dot, {GsDotDeg:0.00}°)");
                    }
                    else if (mode == ApproachGuidanceMode.RnpRnav)
                    {
                        Note("VERTICAL", Math.Abs(dev) > RnavVerticalFt, x, () => $"{dev:+0;-0} ft from the {c.PathAngleDeg:0.0}° path at {h:0} ft (limit {RnavVerticalFt:0} ft, VNAV assumed)");
                    }
                }
            }

            // The gate: the position nearest to 1000 ft above the threshold.
            var gate1000 = descent.Count > 0 ? descent.OrderBy(d => Math.Abs(AglFt(d) - GateFt)).First() : (DebriefSample?)null;
            ApproachDebriefResult r = new() { Mode = mode };
            if (gate1000 is DebriefSample g)
                r.GateLine = $"At {AglFt(g):0} ft above the threshold: {g.IasKt:0} kt, {-g.VsFpm:0} fpm down, gear {(g.GearDown ? "down" : "UP")}, flap lever {g.FlapsIdx:0}" + (vref is double v ? $" (Vref estimated {v:0} kt)" : "");
            // Fewer than 10 samples between 1000 and 100 ft leave the approach unjudged, even if
            // faults were noted.
            if (descent.Count < 10)
            {
                r.Seal = "NOT JUDGED";
                r.Findings.Add(new("SEAL", false, "Too few positions recorded between 1000 and 100 ft above the threshold to judge the approach.", null));
            }
            else if (faults.Count == 0)
            {
                r.Seal = "STABILIZED";
                r.Findings.Add(new("SEAL", false, "Stabilized from 1000 ft above the threshold down to the flare.", null));
            }
            else
            {
                // The fault with the greatest height was the first one met on the way down, so it
                // is reported as the main cause.
                var first = faults.OrderByDescending(f => f.height).First();
                r.Seal = "UNSTABILIZED";
                r.MainCause = first.text;
                r.Findings.Add(new("SEAL", true, "Unstabilized: " + first.text + ".", first.height));
                // Excluding by tuple value removes the main cause from the list. An identical
                // tuple would be removed as well.
                foreach (var f in faults.OrderByDescending(f => f.height).Where(f => (f.code, f.text, f.height) != first))
                    r.Findings.Add(new(f.code, true, Cap(f.text) + ".", f.height));
            }

            // --- The go-around: starts at the lowest altitude, then climbs. ---
            int ga = -1;
            double gaLowH = double.MaxValue;
            var after = all.Skip(gate).ToList();
            for (int i = 0; i < after.Count; i++)
                if (AglFt(after[i]) < gaLowH) { gaLowH = AglFt(after[i]); ga = i; }
            // A go-around is recognised only if the lowest point is under 1500 ft above the
            // threshold and the aircraft later climbs more than 400 ft above it. Without both, ga
            // is -1 and every go-around finding is skipped.
            if (ga < 0 || gaLowH >= 1500 || !after.Skip(ga).Any(x => AglFt(x) > gaLowH + 400))
                ga = -1;                                // ... no climb after that: it isn't a go-around

            // The chart's minimum (DA / MDA).
            if (c.MinimumFt is double mda)
            {
                r.Findings.Add(new("MINIMUMS", false, $"Minimums: {c.MinimumLabel}.", null));
                if (ga >= 0)
                {
                    // ga indexes after, which starts at the approach start in all, so it is read
                    // from after.
                    var below = after[ga];
                    // Altitudes here are compared as altitudes, not heights above the threshold,
                    // because the DA/MDA is charted as an altitude.
                    bool b = below.AltFt < mda - FixMarginFt;
                    r.Findings.Add(new("GA_MINIMUMS", b,
                        b ? $"The go-around began at {below.AltFt:0} ft, {mda - below.AltFt:0} ft below the {(c.MinimumIsMda ? "MDA" : "DA")} ({mda:0} ft): below it only with the runway in sight."
                          : $"The go-around began at {below.AltFt:0} ft, at or above the {(c.MinimumIsMda ? "MDA" : "DA")} ({mda:0} ft).", gaLowH));
                }
            }

            // --- The chart's DME table: each row against the nearest position within 0.3 NM of its distance. ---
            if (c.DmeTable.Count >= 2 && !noIdent)
            {
                // From the threshold when the table says so, otherwise from the station (ident + position).
                bool toThr = c.DmeTableStation is "THR" or "RWY" or "";
                // Distances come from the threshold for THR, RWY or a blank station. Otherwise the
                // station must have a position, and its ident must be empty or match the table's
                // station.
                if (toThr || (c.StationLat is double && c.StationLon is double && (c.StationIdent.Length == 0 || c.StationIdent.Equals(c.DmeTableStation, StringComparison.OrdinalIgnoreCase))))
                {
                    double Dme(DebriefSample x) => toThr ? ToThresholdNm(c, x) : Nm(c.StationLat!.Value, c.StationLon!.Value, x.Lat, x.Lon);
                    // Samples past the threshold or in the flare are left out, because
                    // ToThresholdNm clamps them to 0.
                    var after1000 = flown.Where(x => AglFt(x) > FlareFt && ToThresholdNm(c, x) > 0.0).ToList();
                    var alt = new List<string>();
                    int below = 0, above = 0, asked = 0;
                    foreach (var (dme, want) in c.DmeTable)
                    {
                        // The cast to a nullable makes FirstOrDefault return null when nothing is
                        // within 0.3 NM, instead of a default sample.
                        DebriefSample? hit = after1000.Where(s => Math.Abs(Dme(s) - dme) <= 0.3).OrderBy(s => Math.Abs(Dme(s) - dme)).Cast<DebriefSample?>().FirstOrDefault();
                        if (hit is not DebriefSample x) { alt.Add($"D{dme:0.#} {want:0}: not flown by"); continue; }
                        asked++;
                        double diff = x.AltFt - want;
                        // The band is asymmetric: more than 100 ft low is marked LOW, and more
                        // than 150 ft high is marked high.
                        string mark = diff < -DmeTableLowFt ? " LOW" : diff > DmeTableHighFt ? " high" : "";
                        if (diff < -DmeTableLowFt) below++;
                        else if (diff > DmeTableHighFt) above++;
                        alt.Add($"D{dme:0.#} {want:0} -> {x.AltFt:0} ({Math.Round(diff):+0;-0;0}{mark})");
                    }
                    // If no row of the table was flown by, nothing is reported.
                    if (asked > 0)
                    {
                        bool bad = below > 0 || above > 0;
                        string from = toThr ? "to the threshold" : "from " + c.DmeTableStation;
                        string why = !bad ? $"on the table (within {DmeTableLowFt:0} ft low / {DmeTableHighFt:0} ft high)"
                            : below > 0 ? $"below it at {below} distance(s): the table's altitudes keep the path clear of the obstacles"
                                        : $"above it at {above} distance(s): too high for a stable continuous descent";
                        r.Findings.Add(new("DMETABLE", bad, $"Distance / altitude table of the chart ({from}): {string.Join(", ", alt)} - {why}.", null));
                    }
                }
                else
                    r.Findings.Add(new("DMETABLE", false, $"The chart's distance / altitude table counts from {c.DmeTableStation}, whose position is not in the navigation data: not checked.", null));
            }
            if (mode == ApproachGuidanceMode.Conventional && !noIdent && !tableVertical)
                r.Findings.Add(new("VORCHECKS", false, $"The FAF and the MAPt of {c.ApproachIdent} are not marked in the navigation data (the airport not read from the simulator yet: choose it in Flight Plans with the simulator connected): its altitudes, the continuous descent and the MAPt not judged.", null));

            // --- The step-down fixes of the table, the continuous descent, the per-fix path, the MAPt. ---
            if (tableVertical)
            {
                foreach (var f in c.Final.Where(f => f.Role is "FAF" or "SDF" && f.AltFt is double))
                {
                    // The fix is wrapped as a sample only so that AlongNm can place it on the
                    // final course; its other fields are unused.
                    double at = AlongNm(refPt, refCourse, new DebriefSample(default, f.Lat, f.Lon, 0, 0, 0, 0, 0, false));
                    DebriefSample? nearest = flown.Where(x => Math.Abs(AlongNm(refPt, refCourse, x) - at) < 0.5)
                        .OrderBy(x => Math.Abs(AlongNm(refPt, refCourse, x) - at)).Cast<DebriefSample?>().FirstOrDefault();
                    if (nearest is DebriefSample n)
                    {
                        double want = f.AltFt!.Value, got = n.AltFt - want;
                        // Only fixes with an "at or above", "at" or blank constraint are judged
                        // for being crossed low. A margin of 50 ft is allowed.
                        bool bad = f.AltDesc is "+" or "@" or "" or " " && got < -FixMarginFt;
                        r.Findings.Add(new(f.Role == "FAF" ? "FAF" : "STEPDOWN", bad,
                            bad ? $"{f.Ident} ({(f.Role == "FAF" ? "FAF" : "step-down fix")}) crossed at {n.AltFt:0} ft, {-got:0} ft below its {want:0} ft."
                                : $"{f.Ident} ({(f.Role == "FAF" ? "FAF" : "step-down fix")}) crossed at {n.AltFt:0} ft ({want:0} ft on the chart).", AglFt(n)));
                    }
                }
                double fafAt = AlongNm(refPt, refCourse, new DebriefSample(default, faf.Lat, faf.Lon, 0, 0, 0, 0, 0, false));
                // The leg starts 0.2 NM before the FAF and ends at 200 ft above the threshold, so
                // the level-off of the flare is not counted.
                var leg = flown.Where(x => AlongNm(refPt, refCourse, x) > fafAt - 0.2 && AglFt(x) > 200).ToList();
                // With fewer than 10 samples, neither the continuous descent nor the path
                // deviation is judged.
                if (leg.Count >= 10)
                {
                    // Longest level segment after the FAF.
                    double longest = 0; DebriefSample? runStart = null;
                    DebriefSample? run = null;
                    foreach (var x in leg)
                    {
                        // run keeps the first level sample of the current stretch. longest is the
                        // time from there to the latest level sample, and any climb or descent
                        // beyond 300 fpm restarts the stretch.
                        if (Math.Abs(x.VsFpm) <= LevelVsFpm) { run ??= x; double s = (x.Utc - run.Value.Utc).TotalSeconds; if (s > longest) { longest = s; runStart = run; } }
                        else { run = null; }
                    }
                    // A level stretch shorter than 15 s still counts as a continuous descent.
                    bool continuous = longest < LevelSeconds;
                    r.ContinuousDescent = continuous;
                    if (continuous) r.Findings.Add(new("CDFA", false, $"Continuous descent from the FAF (CDFA): no level-off on the way down.", null));
                    else
                    {
                        // runStart is set whenever longest has grown, and longest ≥ 15 s here, so
                        // it is not null.
                        var runAt = runStart!.Value;
                        double nmFromThr = ToThresholdNm(c, runAt);
                        // A level-off within 100 ft of an MDA is flagged as being at the MDA.
                        string tableMin = c.MinimumFt is double m && c.MinimumIsMda && Math.Abs(runAt.AltFt - m) <= 100 ? " - at the MDA" : "";
                        r.Findings.Add(new("CDFA", true, $"Not a continuous descent: level for {longest:0} s at {runAt.AltFt:0} ft ({AglFt(runAt):0} ft above the threshold){tableMin}, {nmFromThr:0.0} NM out - \"dive and drive\"; the final is flown on the {c.PathAngleDeg:0.0}° path (CDFA).", AglFt(runAt)));
                    }
                    var worst = leg.Select(x => (x, dev: AglFt(x) - (c.TchFt + ToThresholdNm(c, x) * FtPerNm * tan))).OrderByDescending(d => Math.Abs(d.dev)).First();
                    r.Findings.Add(new("PATH", false, $"Largest distance from the {c.PathAngleDeg:0.0}° path after the FAF: {Math.Round(worst.dev):+0;-0;0} ft at {AglFt(worst.x):0} ft above the threshold (advice: no vertical guidance).", AglFt(worst.x)));
                }
                if (ga >= 0)
                {
                    var bottom = after[ga];
                    // Where, along the final course, the go-around was begun.
                    double along = AlongNm(refPt, refCourse, bottom);
                    // The reference point is the MAPt, so a positive along-course distance is
                    // beyond it. Up to 0.3 NM past still counts as at the MAPt.
                    bool past = along > 0.3;
                    r.Findings.Add(new("MAPT", past, past ? $"Go-around begun {along:0.0} NM past the MAPt ({mapt.Ident}) at {bottom.AltFt:0} ft: the missed approach begins at the MAPt at the latest." : $"Go-around begun {-along:0.0} NM before the MAPt ({mapt.Ident}) at {bottom.AltFt:0} ft.", gaLowH));
                }
                if (c.MinimumFt is double mda2)
                {
                    if (c.MinimumIsMda)
                    {
                        var fixB = flown.FirstOrDefault(x => x.AltFt < mda2 - FixMarginFt);
                        // DebriefSample is a struct, so a default Utc means no sample went below
                        // the MDA.
                        if (fixB.Utc != default)
                        {
                            double along = AlongNm(refPt, refCourse, fixB);
                            bool past = along > 0.3;
                            r.Findings.Add(new("MDA_MAPT", past,
                                past ? $"Went below the MDA ({mda2:0} ft) {along:0.0} NM past the MAPt ({mapt.Ident}): at the MAPt without the runway in sight it is a go-around."
                                     : $"Went below the MDA ({mda2:0} ft) {Math.Max(0, -along):0.0} NM before the MAPt ({mapt.Ident}).", AglFt(fixB)));
                        }
                    }
                }
            }
            return r;

            // Height above the threshold.
            double AglFt(DebriefSample s) => s.AltFt - c.ThresholdElevFt;

            // A failure is recorded once, with its first height, after it has held for PersistSeconds.
            void Note(string code, bool bad, DebriefSample x, Func<string> text)
            {
                // A single good sample clears the run, and the PersistSeconds count starts again.
                if (!bad) { runs.Remove(code); return; }
                if (!runs.TryGetValue(code, out var run))
                    runs[code] = run = (x.Utc, x, text());
                // Each code is recorded once per approach, with the text and height of the sample
                // where its run began.
                if ((x.Utc - run.since).TotalSeconds >= PersistSeconds && !faults.Any(f => f.code == code))
                    faults.Add((code, run.text, AglFt(run.at)));
            }
        }

        /// <summary>
        /// Along-course distance is negative before the threshold, so it is negated. Past the
        /// threshold it is clamped to 0.
        /// </summary>
        private static double ToThresholdNm(ApproachDebriefContext c, DebriefSample x) =>
            Math.Max(0, -AlongNm((c.ThresholdLat, c.ThresholdLon), c.RunwayTrueDeg, x));

        private static string Cap(string t) => t.Length == 0 ? t : char.ToUpperInvariant(t[0]) + t.Substring(1);

        /// <summary>Along the course (NM) and across it, seen at the reference latitude (East / North components, equirectangular).</summary>
        private static double AlongNm((double Lat, double Lon) p, double courseDeg, DebriefSample x)
        {
            var (e, n) = En(p, x);
            double th = courseDeg * Math.PI / 180;
            // This is the component along the course, positive in the direction of the course.
            return e * Math.Sin(th) + n * Math.Cos(th);
        }
        private static double CrossNm((double Lat, double Lon) p, double courseDeg, DebriefSample x)
        {
            var (e, n) = En(p, x);
            double th = courseDeg * Math.PI / 180;
            // This is the component across the course, positive to the right of it.
            return e * Math.Cos(th) - n * Math.Sin(th);
        }
        private static (double E, double N) En((double Lat, double Lon) p, DebriefSample x)
        {
            double cos = Math.Cos(p.Lat * Math.PI / 180);
            // One degree of latitude is taken as 60 NM, and longitude is scaled by the cosine of
            // the reference latitude. This is a flat approximation, good over the few miles of a
            // final.
            return ((x.Lon - p.Lon) * 60 * cos, (x.Lat - p.Lat) * 60);
        }
        private static double Nm(double la1, double lo1, double la2, double lo2)
        {
            double cos = Math.Cos((la1 + la2) / 2 * Math.PI / 180);
            // The same flat approximation is used, scaled at the mean latitude of the two points.
            return Math.Sqrt(Math.Pow((lo2 - lo1) * cos * 60, 2) + Math.Pow((la2 - la1) * 60, 2));
        }
        private static double Bearing(double la1, double lo1, double la2, double lo2)
        {
            double t1 = la1 * Math.PI / 180, t2 = la2 * Math.PI / 180, dl = (lo2 - lo1) * Math.PI / 180;
            double cos = Math.Cos((t1 + t2) / 2);
            // This is a flat-earth bearing normalised to 0-360°.
            return (Math.Atan2(dl * cos, (t2 - t1)) * 180 / Math.PI + 360) % 360;
        }
    }
}
