using System.Collections.Generic;

namespace brilaRen.Shared.ApproachMonitoring
{
    /// <summary>One debrief point. Fault findings become ‚fault codes‘ in
    /// the UI ('FLIGHT_PATH_DEVIATION'); non-faults read ‚note'.</summary>
    public sealed record DebriefFinding(
        string Code, bool Fault, string Text, double? HeightFt = null);

    /// <summary>The structured debrief the UI renders.</summary>
    public sealed class ApproachDebriefResult
    {
        /// <summary>
        /// Mode has no initializer, so until it is set it holds the enum's zero value. It does not
        /// reflect the reviewed approach until assigned.
        /// </summary>
        public ApproachGuidanceMode Mode { get; set; }

        /// <summary>ESTABILISED / STABLE / NO DATA / NOT JUDGED / N/A.
        /// Linear approaches are judged on the same profile rule (the
        /// trace is their common currency).</summary>
        public string Seal { get; set; } = "NOT JUDGED";

        /// <summary>ILS DME-fix stability gate, as one line for the
        /// debrief ('DME FIX 8.0 NM ALT 4480 FT (TARGET 3730 FT) ·
        /// STABLE') — empty when there is nothing to report.</summary>
        public string GateLine { get; set; } = "";

        /// <summary>
        /// The list is created empty and has no setter, so it is never null and is never replaced.
        /// Callers add findings to it. A result with no findings renders an empty list.
        /// </summary>
        public List<DebriefFinding> Findings { get; } = new();

        /// <summary>VISUAL debrief: set only when a shared point is
        /// missing or low — the primary cause the pilot works from.</summary>
        public string? MainCause { get; set; }

        /// <summary>VISUAL debrief: did the shared glide path run
        /// continuously from the first point to the last?</summary>
        public bool? ContinuousDescent { get; set; }
    }
}
