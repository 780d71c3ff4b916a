using System;
using System.Linq;

namespace brilaRen.Shared
{
    /// <summary>
    /// Flap schedule advice for airliners:
    ///   - above the maximum flap speed for the current detent  -> Overspeed;
    ///   - inside the approach distance, still too fast         -> SlowDown for the next detent;
    ///   - inside the approach distance, slow enough             -> Due.
    ///
    /// It does not deploy flaps for the pilot; speeds and schedules come from the models below.
    /// </summary>
    public static class FlapAdvisor
    {
        /// <summary>Margin under the next detent's maximum speed before that detent is called.</summary>
        public const int MarginKt = 5;
        /// <summary>Inside this distance to the destination the detent schedule is in force.</summary>
        public const double ApproachWithinNm = 25.0;

        /// <summary>
        /// Labels and VfeKt are indexed by detent and must have the same length; every Detent in
        /// Schedule must be a valid index into both.
        /// </summary>
        public sealed record Model(string Name, string[] Labels, int[] VfeKt, (int Detent, double AtNm)[] Schedule);

        /// <summary>
        /// Airliners with a known flap label list, maximum flap speed per detent (index 0 is flaps up)
        /// and a schedule of detents by distance to the destination.
        /// The Fenix A32x has an extra 1+F position, so its detent numbers are shifted against the default A320.
        /// </summary>
        public static readonly Model A320 = new("A320",
            new[] { "UP", "1", "2", "3", "FULL" },
            new[] { 0, 230, 200, 185, 177 },
            new[]
            {
                (1, 18.0),
                (2, 12.0),
                (3, 8.0),
                (4, 6.0)
            });

        /// <summary>
        /// The 1+F entry shifts flaps 2, 3 and FULL up by one index, so the schedule names detents
        /// 3, 4 and 5 where the A320 uses 2, 3 and 4.
        /// </summary>
        public static readonly Model A320Fenix = new("A320 (Fenix)",
            new[] { "UP", "1", "1+F", "2", "3", "FULL" },
            new[] { 0, 230, 215, 200, 185, 177 },
            new[]
            {
                (1, 18.0),
                (3, 12.0),
                (4, 8.0),
                (5, 6.0)
            });

        /// <summary>
        /// The first three B737 detents share 250 kt, so an overspeed in any of them trips above
        /// 252 kt.
        /// </summary>
        public static readonly Model B737 = new("B737",
            new[] { "UP", "1", "2", "5", "10", "15", "25", "30", "40" },
            new[] { 0, 250, 250, 250, 210, 200, 190, 175, 162 },
            new[]
            {
                (1, 18.0),
                (3, 15.0),
                (5, 10.0),
                (7, 7.0)
            });

        /// <summary>Model for an airframe being flown right now, or null when no model exists for it. <paramref name="simAircraftTitle"/> lets the caller tell the Fenix A32x apart from the default A320.</summary>
        public static Model? For(string aircraftKey, string? simAircraftTitle = null)
        {
            // A null key becomes empty and matches no prefix, so the result is null.
            string key = (aircraftKey ?? "").Trim().ToUpperInvariant();
            if (key.StartsWith("B737") || key.StartsWith("737")) return B737;
            // A319 and A321 keys get the A320 models, so they use the A320 speeds and schedule.
            if (key.StartsWith("A32") || key.StartsWith("A319") || key.StartsWith("A321"))
            {
                bool fenix = (simAircraftTitle ?? "").Contains("Fenix", System.StringComparison.OrdinalIgnoreCase);
                return fenix ? A320Fenix : A320;
            }

            return null;
        }

        public enum Kind { Due, SlowDown, Overspeed }

        public sealed record Advice(Kind Kind, int Detent, string Text, string Spoken);

        /// <summary>
        /// One assessment, given the current flap detent, speed, distance to the destination
        /// airport and vertical speed. Returns null when nothing applies. SlowDown names the
        /// speed at which the next detent becomes Due.
        /// </summary>
        public static Advice? Advise(Model model, int flapDetent, double iasKt, double distanceToDestinationNm, double verticalSpeedFpm, bool onGround)
        {
            // A detent outside the model's table, including a negative one, gives no advice rather
            // than an index error.
            if (onGround || flapDetent < 0 || flapDetent >= model.VfeKt.Length) return null;

            // More than 2 kt above the limit of the current detent.
            if (flapDetent > 0 && iasKt > model.VfeKt[flapDetent] + 2)
                return new Advice(Kind.Overspeed, flapDetent,
                    $"Flap overspeed: {iasKt:0} kt, flaps {model.Labels[flapDetent]} max {model.VfeKt[flapDetent]} kt",
                    $"Flap overspeed. Flaps {model.Labels[flapDetent]}, max {model.VfeKt[flapDetent]} knots.");

            // Overspeed is checked before this distance and climb gate, so it is reported anywhere
            // airborne; approach advice needs 25 NM or less and no climb above 300 fpm.
            if (distanceToDestinationNm > ApproachWithinNm || verticalSpeedFpm > 300) return null;

            // For example, at 10 NM on the A320 only the 18 and 12 NM entries apply, so scheduled
            // is 2.
            int scheduled = 0;   // most-required detent by the schedule for this distance
            foreach ((int detent, double atNm) in model.Schedule)
                if (distanceToDestinationNm <= atNm) scheduled = Math.Max(scheduled, detent);
            if (scheduled <= flapDetent) return null;   // already as configured as the schedule asks

            // This is the next detent up the schedule, not the scheduled one. For example, with
            // the A320 at flaps UP and 7 NM, scheduled is 3 but nextDetent is 1, so the advice
            // steps through one detent at a time.
            int nextDetent = model.Schedule.Select(s => s.Detent).Where(d => d > flapDetent).DefaultIfEmpty(scheduled).Min();
            // For example, A320 flaps 2 has VFE 200, so it is Due at 195 kt or slower.
            int vforSpeed = model.VfeKt[nextDetent] - MarginKt;
            string label = model.Labels[nextDetent];
            if (iasKt <= vforSpeed)
                return new Advice(Kind.Due, nextDetent, $"Flaps {label} ({distanceToDestinationNm:0} NM, {iasKt:0} kt)", $"Speed checked. Flaps {label}.");
            return new Advice(Kind.SlowDown, nextDetent,
                $"Slow to {vforSpeed} kt for flaps {label} ({distanceToDestinationNm:0} NM, now {iasKt:0} kt)",
                $"Slow to {vforSpeed} knots for flaps {label}.");
        }
    }

    /// <summary>
    /// Announces autopilot and flight director disconnects: a change from engaged to
    /// disengaged since the previous observation. The first observation after a reset
    /// only records the state.
    /// </summary>
    public sealed class FlightControlDisconnectMonitor
    {
        private bool? _autopilot;
        private bool? _director;

        public void Reset()
        {
            _autopilot = null;
            _director = null;
        }

        /// <param name="autopilot">Autopilot engaged state.</param>
        /// <param name="director">Flight director state.</param>
        /// <returns>Announcement to speak, or null for no change.</returns>
        public string? Observe(bool autopilot, bool director)
        {
            // A null previous state counts as disengaged, so the first call after Reset never
            // announces anything.
            bool loseAp = (_autopilot ?? false) && !autopilot;
            bool loseFd = (_director ?? false) && !director;
            _autopilot = autopilot;
            _director = director;
            // Both disconnects in the same observation give one combined message instead of two.
            if (loseAp && loseFd) return "Autopilot and flight director disconnected.";
            if (loseAp) return "Autopilot disconnected.";
            if (loseFd) return "Flight director disconnected.";
            return null;
        }
    }
}
