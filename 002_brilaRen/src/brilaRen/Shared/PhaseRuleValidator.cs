/*
 * Checks and normalizes one aircraft's phase rules. A phase name is reduced by NormalizePhase and
 * mapped through PhaseAliases.Canonical. It is then matched against the fixed token list, or
 * against the cleaned section list when a non-empty one is given. Canonicalize writes that match
 * back into each rule. Validate uses the same match to find unknown and duplicate phases, checks
 * up to three conditions per rule against RuleVariableCatalog and Ops, and compares condition
 * signatures across rules.
 */
using CyvaNia.Shared;

namespace brilaRen.Shared
{
    // Server-side validation of a per-aircraft phase ruleset.
    //
    // Minimal only: the server normalizes each rule's phase to the canonical token
    // (so a rule saved as "Descent preparation" is stored as "DESCENTPREPARATION"),
    // normalizes the logic to AND/OR, and rejects the hard errors below.
    // Rules whose conditions can't tell two phases apart and phases without a rule
    // only produce warnings.
    public static class PhaseRuleValidator
    {
        /// <summary>
        /// Only Validate enforces MinRules; MaxRules also caps the length of the list CleanSections
        /// returns.
        /// </summary>
        public const int MinRules = 3;
        public const int MaxRules = 40;

        // Canonical phase tokens.
        static readonly string[] PhaseTokens =
        {
            "PRELIMINARYCOCKPITPREPARATION","EXTERIORINSPECTION","COCKPITPREPARATION",
            "BEFOREPUSHBACKORSTART","ENGINESTART","AFTERSTART","TAXI","BEFORETAKEOFF",
            "TAKEOFF","AFTERTAKEOFF","CLIMB","CRUISE","DESCENTPREPARATION","DESCENT",
            "APPROACHGENERAL","MANUALLANDING","AFTERLANDING","PARKING","SECURINGTHEAIRCRAFT",
            "GOAROUNDWITHFD"
        };

        /// <summary>
        /// Case-insensitive, so "between" is accepted; Validate trims the operator before looking
        /// it up.
        /// </summary>
        static readonly HashSet<string> Ops = new(StringComparer.OrdinalIgnoreCase)
        {
            "<", ">", "<=", ">=", "==", "=", "!=", "<>", "BETWEEN", "NOT BETWEEN"
        };

        // "Descent preparation" / "DESCENTPREPARATION" -> "DESCENTPREPARATION".
        public static string NormalizePhase(string s)
        {
            // Removes inner whitespace as well, so "Before take off" becomes "BEFORETAKEOFF"; null
            // becomes "".
            return new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        }

        public static string CanonicalPhase(string s)
        {
            var n = PhaseAliases.Canonical(NormalizePhase(s));
            // Ordinal exact match, so a name that is not in PhaseTokens after alias mapping gives
            // null.
            return PhaseTokens.FirstOrDefault(p => p == n);
        }

        // The checklist section a rule's Phase belongs to (normalised-match), or null if it doesn't.
        public static string SectionPhase(string s, IReadOnlyList<string> sections)
        {
            var n = PhaseAliases.Canonical(NormalizePhase(s));
            // A blank phase gives null here instead of matching whatever section normalizes to "".
            return n.Length == 0 ? null : sections.FirstOrDefault(x => PhaseAliases.Canonical(NormalizePhase(x)) == n);  // returns the section as listed
        }

        // Clean a checklist's section list: trimmed, 1-60 chars, de-duplicated by canonical phase, at most MaxRules.
        public static List<string> CleanSections(IEnumerable<string> sections)
        {
            // The length limit applies to the trimmed text, and each canonical group keeps its
            // first spelling in input order. For example, ["Taxi", " TAXI "] gives ["Taxi"].
            return (sections ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x) && x.Trim().Length <= 60)
                .Select(x => x.Trim())
                .GroupBy(x => PhaseAliases.Canonical(NormalizePhase(x)))
                .Select(g => g.First())
                .Take(MaxRules)
                .ToList();
        }

        // Normalize each rule's phase to the canonical token, normalize the logic. Mutates in place.
        // If 'sections' is provided and non-empty (the checklist's), map against those instead of the flight-phase tokens.
        public static void Canonicalize(IEnumerable<FlightRule> rules)
        {
            Canonicalize(rules, null);
        }

        public static void Canonicalize(IEnumerable<FlightRule> rules, IReadOnlyList<string> sections)
        {
            var secs = CleanSections(sections);
            foreach (var r in rules)
            {
                // An unmatched phase keeps its original text, so Validate will still report it;
                // logic values other than "OR", null included, become "AND".
                r.Phase = (secs.Count > 0 ? SectionPhase(r.Phase, secs) : CanonicalPhase(r.Phase)) ?? r.Phase;
                r.Logic  = string.Equals(r.Logic,  "OR", StringComparison.OrdinalIgnoreCase) ? "OR"  : "AND";
                r.Logic2 = string.Equals(r.Logic2, "OR", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND";
            }
        }

        // Hard errors, plus warnings for indistinguishable rules and phases without a rule.
        public static PhaseRuleValidationResult Validate(string aircraft, IReadOnlyList<FlightRule> rules)
        {
            return Validate(aircraft, rules, null);
        }

        public static PhaseRuleValidationResult Validate(string aircraft, IReadOnlyList<FlightRule> rules, IReadOnlyList<string> sections)
        {
            var secs = CleanSections(sections);
            // 'allowed' is used only for the missing-phase warning at the end.
            var allowed = secs.Count > 0 ? secs : PhaseTokens.ToList();
            var res = new PhaseRuleValidationResult();
            if (string.IsNullOrWhiteSpace(aircraft) || aircraft.Trim().Length > 60)
                res.Errors.Add("Aircraft is required (max 60 characters).");
            if (rules == null || rules.Count < MinRules)
                res.Errors.Add($"At least {MinRules} rules are required.");
            // With null rules the count error is the only rule error; over MaxRules, no per-rule
            // checks run.
            if (rules == null) return res;
            if (rules.Count > MaxRules)
            {
                res.Errors.Add($"At most {MaxRules} rules are allowed.");
                return res;
            }

            var seenPhases = new Dictionary<string, int>();   // normalized phase token -> 1-based rule index
            var behaviour = new Dictionary<string, string>(); // behavioural signature -> first phase token

            for (int i = 0; i < rules.Count; i++)
            {
                var r = rules[i];
                string tag = $"Rule {i + 1}" + (string.IsNullOrWhiteSpace(r.Name) ? "" : $" ('{r.Name}')");

                // A null 'ph' keeps the rule out of both the duplicate-phase check and the
                // signature comparison.
                string ph = secs.Count > 0 ? SectionPhase(r.Phase, secs) : CanonicalPhase(r.Phase);
                if (ph == null) res.Errors.Add(secs.Count > 0
                    ? $"{tag}: '{r.Phase}' is not one of the checklist's sections."
                    : $"{tag}: '{r.Phase}' is not one of the flight phases.");
                else if (seenPhases.TryGetValue(ph, out var prev)) res.Errors.Add($"{tag}: phase {ph} already has a rule (rule {prev}) — one rule per phase.");
                else seenPhases[ph] = i + 1;

                var conds = new List<(string var, string op, double? v, double? vmax, int idx)>
                {
                    (r.Var1, r.Op1, r.Value1, r.Value1Max, 1),
                    (r.Var2, r.Op2, r.Value2, r.Value2Max, 2),
                    (r.Var3, r.Op3, r.Value3, r.Value3Max, 3),
                };
                var condSig = new List<string>();
                foreach (var c in conds)
                {
                    // Slot 1 is never skipped, so a blank Var1 still goes through the variable
                    // lookup.
                    if (c.idx > 1 && string.IsNullOrWhiteSpace(c.var)) continue;   // blank = unused slot
                    if (!RuleVariableCatalog.TryGet(c.var, out var vinfo)) { res.Errors.Add($"{tag}: unknown variable '{c.var}' in condition {c.idx}."); continue; }
                    if (string.IsNullOrWhiteSpace(c.op) || !Ops.Contains(c.op.Trim())) { res.Errors.Add($"{tag}: invalid operator '{c.op}' in condition {c.idx}."); continue; }
                    bool between = c.op.Trim().EndsWith("BETWEEN", StringComparison.OrdinalIgnoreCase);
                    // A null value becomes NaN, so a missing value and a non-finite value give the
                    // same error.
                    if (!double.IsFinite(c.v ?? double.NaN)) { res.Errors.Add($"{tag}: condition {c.idx} has no valid value."); continue; }
                    if (between && !double.IsFinite(c.vmax ?? double.NaN)) { res.Errors.Add($"{tag}: condition {c.idx} uses {c.op} but has no upper value."); continue; }
                    // A range error does not skip the condition, so it still goes into the
                    // signature below.
                    if ((c.v < vinfo.Min || c.v > vinfo.Max) || (between && (c.vmax < vinfo.Min || c.vmax > vinfo.Max)))
                        res.Errors.Add($"{tag}: value for {c.var} is outside its plausible range ({vinfo.Min}..{vinfo.Max}).");
                    // A null vmax prints as empty, so Alt > 1000 gives "ALT|>|1000|". The operator
                    // text stays as written, so "=" and "==" give different signatures.
                    condSig.Add($"{c.var.Trim().ToUpperInvariant()}|{c.op.Trim()}|{c.v}|{c.vmax}");
                }

                // Besides catalog variables, "CurrentPhase" in any case is accepted as a target.
                if (string.IsNullOrWhiteSpace(r.TargetVar) || (!RuleVariableCatalog.TryGet(r.TargetVar, out _) && !string.Equals(r.TargetVar.Trim(), "CurrentPhase", StringComparison.OrdinalIgnoreCase)))
                    res.Errors.Add($"{tag}: unknown target '{r.TargetVar}'.");
                if (r.ConfirmSeconds < 0 || r.ConfirmSeconds > 300) res.Errors.Add($"{tag}: ConfirmSeconds must be between 0 and 300.");
                if (r.Name?.Length > 200 || r.Message?.Length > 300 || r.Speak?.Length > 300 || r.Comments?.Length > 500 || r.Color?.Length > 20)
                    res.Errors.Add($"{tag}: a text field is too long.");

                if (condSig.Count > 0 && ph != null)
                {
                    // Conditions are joined in slot order, so the same conditions placed in
                    // swapped slots count as different behaviour. Only the first phase seen with a
                    // signature is stored.
                    string sig = string.Join("&", condSig);
                    if (behaviour.TryGetValue(sig, out var other) && other != ph)
                        res.Warnings.Add($"{tag}: same conditions as the {other} rule — the two phases can't be told apart.");
                    else behaviour[sig] = ph;
                }
            }

            var missing = allowed.Where(p => !seenPhases.ContainsKey(p)).ToList();
            // The list is reported only when res.Ok holds, and it is compared against section
            // names as listed or against canonical tokens.
            if (missing.Count > 0 && res.Ok) res.Warnings.Add($"{missing.Count} phase(s) without a rule: {string.Join(", ", missing)}.");
            return res;
        }
    }
}
