/*
 * Turns a stored rule into what a checklist panel shows and tracks. PreventiveAction wraps an
 * AcarsRuleDto and derives its key, name, flight context and a plain-English hint.
 * PreventiveStatus carries one line's changing progress for that action, and PreventiveReading
 * holds ground, engine and thrust flags. The hint branches on the rule kind: "conditions" rules
 * describe up to three joined comparisons, and the others describe done, yellow and red
 * thresholds.
 */
#nullable enable
using System.Text.Json;
using Microsoft.JSInterop;
using brilaRen.Shared;
using Newtonsoft.Json;

namespace CyvaNiaBlazorClient.Services;

/// One preventive action as the panel shows it: the condition plus what it means.
public sealed class PreventiveAction
{
    public required AcarsRuleDto Rule { get; init; }
    public int RuleId => Rule.Id;
    public string Item => Rule.Variable;
    /// <summary>
    /// Pairs the rule id with this action's own Phase, so one rule placed in two phases gives two
    /// distinct keys; rule 7 in "Climb" is "7|Climb".
    /// </summary>
    public string Key => $"{Rule.Id}|{Phase}";
    public string Short => Rule.Short;
    public string Name => string.IsNullOrWhiteSpace(Rule.Name)
        ? $"{Rule.Variable} in {Rule.Phase}" : Rule.Name;
    public string Phase { get; init; } = "";
    /// <summary>
    /// An empty or unparsable context string falls back to BeforeTakeoff rather than throwing.
    /// </summary>
    public FlightContext Context =>
        Enum.TryParse(Rule.Context, out FlightContext c) ? c : FlightContext.BeforeTakeoff;
    public bool IsConditions => string.Equals(Rule.Kind, "conditions", StringComparison.OrdinalIgnoreCase);

    public string Hint
    {
        get
        {
            if (IsConditions)
            {
                var parts = new List<string> { Cond(Rule.Var1, Rule.Op1, Rule.Value1, Rule.Value1Max) };
                // The second and third conditions appear only when their variable is named, and a
                // missing value prints as 0.
                if (!string.IsNullOrWhiteSpace(Rule.Var2))
                    parts.Add($"{Rule.Logic} {Cond(Rule.Var2, Rule.Op2, Rule.Value2 ?? 0, Rule.Value2Max)}");
                if (!string.IsNullOrWhiteSpace(Rule.Var3))
                    parts.Add($"{Rule.Logic2} {Cond(Rule.Var3, Rule.Op3, Rule.Value3 ?? 0, Rule.Value3Max)}");
                // With Var1 "IAS", Op1 ">", Value1 250 and ConfirmSeconds 5, the text reads "When
                // IAS > 250 for 5 s in …", then the colour or "no colour".
                var msg = $"When {string.Join(" ", parts)}" +
                          (Rule.ConfirmSeconds > 0 ? $" for {Rule.ConfirmSeconds} s" : "") +
                          $" in {PreventiveLightsEngine.PhasesTitle(Rule.Phase)}: " +
                          $"{(string.IsNullOrWhiteSpace(Rule.Color) ? "no colour" : Rule.Color)}.";
                if (!string.IsNullOrWhiteSpace(Rule.Message))
                    msg += $" Message: \"{Rule.Message}\".";
                if (!string.IsNullOrWhiteSpace(Rule.Hint))
                    msg += $" {Rule.Hint}";
                return msg;
            }

            // Non-condition rules always state the done test; the yellow and red sentences are
            // added only when their variable is named.
            var parts2 = new List<string>
            {
                $"Done when {Rule.Variable} {Rule.DoneOp} {Fmt(Rule.DoneValue)}.",
            };
            if (!string.IsNullOrWhiteSpace(Rule.WarnVar))
                parts2.Add($"Yellow when {Rule.WarnVar} {Rule.WarnOp} {Fmt(Rule.WarnValue)}{NeedsText(Rule.WarnNeeds)}.");
            if (!string.IsNullOrWhiteSpace(Rule.DueVar))
                parts2.Add($"Red when {Rule.DueVar} {Rule.DueOp} {Fmt(Rule.DueValue)}{NeedsText(Rule.DueNeeds)}.");
            parts2.Add($"Looked at {ContextText(Rule.Context)}.");
            if (!string.IsNullOrWhiteSpace(Rule.Hint))
                parts2.Add(Rule.Hint);
            return string.Join(" ", parts2);
        }
    }

    /// <summary>
    /// Any operator containing BETWEEN, in any case, prints a range, and a null upper bound prints
    /// as 0.
    /// </summary>
    private static string Cond(string v, string op, double value, double? max)
        => op != null && op.Contains("BETWEEN", StringComparison.OrdinalIgnoreCase)
            ? $"{v} {op} {Fmt(value)} and {Fmt(max ?? 0)}"
            : $"{v} {op} {Fmt(value)}";

    /// <summary>
    /// Uses invariant culture with at most three decimals: 2.5 stays "2.5", 1.23456 becomes "1.235"
    /// and 3.0 becomes "3".
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// An unknown or empty value adds nothing, so the sentence ends right after the threshold.
    /// </summary>
    public static string NeedsText(string needs) => needs switch
    {
        "OnGround" => " (on the ground)",
        "OnGroundEnginesOn" => " (on the ground, an engine running)",
        "OnGroundEnginesOff" => " (on the ground, engines off)",
        "OnGroundTakeoffThrust" => " (on the ground, take-off thrust)",
        _ => "",
    };
    /// <summary>
    /// An unknown context is echoed back unchanged.
    /// </summary>
    public static string ContextText(string context) => context switch
    {
        "BeforeTakeoff" => "before the first take-off",
        "Airborne" => "while airborne (not descending)",
        "Descending" => "while descending",
        "AfterLanding" => "after landing",
        _ => context,
    };
}

/// One line of the panel: the condition and where it currently is.
public sealed class PreventiveStatus
{
    public required PreventiveAction Action { get; init; }
    public LightState State { get; set; }
    /// The phase was left with this still not done.
    public bool Missed { get; set; }
    /// Done only after the deadline.
    public bool DoneLate { get; set; }
    public bool Completed { get; set; }
    public LightState Latched { get; set; }
    public bool Reported { get; set; }
    public string Detail { get; set; } = "";
    public DateTime? Since { get; set; }
}

/// What the sim reports about the aircraft.
public sealed class PreventiveReading
{
    public bool OnGround;
    public bool EnginesOn;
    /// Take-off thrust set.
    public bool TakeoffThrust;
}
