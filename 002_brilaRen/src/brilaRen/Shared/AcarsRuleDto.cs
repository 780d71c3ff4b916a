namespace brilaRen.Shared;

/// <summary>
/// An ACARS rule as it travels between the parts of the program.
/// </summary>
public class AcarsRuleDto
{
    /// <summary>
    /// Zero is the value a new rule carries before anything assigns it an id.
    /// </summary>
    public int Id { get; set; }

    public string Kind { get; set; } = "threshold";
    public string Variable { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Name { get; set; } = "";
    public string Short { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>
    /// The context and the operators start at the values a new threshold rule uses, so a rule built
    /// in code is usable before every field is set.
    /// </summary>
    public string Context { get; set; } = "BeforeTakeoff";
    public string DoneOp { get; set; } = ">=";
    public double DoneValue { get; set; } = 1;
    public double WarnValue { get; set; }
    public double DueValue { get; set; }
    public string WarnVar { get; set; } = "";
    public string WarnOp { get; set; } = ">";
    public string WarnNeeds { get; set; } = "";
    public string DueVar { get; set; } = "";
    public string DueOp { get; set; } = ">";
    public string DueNeeds { get; set; } = "";
    public string Var1 { get; set; } = "";
    public string Op1 { get; set; } = "==";
    public double Value1 { get; set; }
    /// <summary>
    /// A null maximum leaves the first condition with its single value; the second and third
    /// conditions also leave their value null when unused.
    /// </summary>
    public double? Value1Max { get; set; }
    public string Var2 { get; set; } = "";
    public string Op2 { get; set; } = "";
    public double? Value2 { get; set; }
    public double? Value2Max { get; set; }
    /// <summary>
    /// Logic joins the first and second conditions and Logic2 joins the third onto them; both
    /// default to AND.
    /// </summary>
    public string Logic { get; set; } = "AND";
    public string Var3 { get; set; } = "";
    public string Op3 { get; set; } = "";
    public double? Value3 { get; set; }
    public double? Value3Max { get; set; }
    public string Logic2 { get; set; } = "AND";
    public string Color { get; set; } = "";
    public int ConfirmSeconds { get; set; }
    public string Message { get; set; } = "";
    public string Speak { get; set; } = "";
    public int Points { get; set; }
    public int? Sequence { get; set; }

    public string Pack { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public string Simulator { get; set; } = "";
    public string Pilot { get; set; } = "";

    public string Comment { get; set; } = "";
    /// <summary>
    /// A new rule starts active, so a caller has to clear this flag to hold a rule back.
    /// </summary>
    public bool Active { get; set; } = true;

    /// True on a phase detector: a conditions rule with a phase, no points and no warning colour.
    public bool IsPhaseDetector() => string.Equals(Kind, "conditions", System.StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(Phase)
        && Points == 0
        && (Color ?? "").Trim().ToLowerInvariant() is not ("red" or "orange" or "amber" or "yellow");

    /// The flight phases a phase value lists, split on ',' or ';', trimmed, upper-cased, in their
    /// own order with the empty parts and the repeats taken off.
    public static List<string> SplitPhases(string phase) =>
        (phase ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim().ToUpperInvariant()).Where(p => p.Length > 0).Distinct().ToList();
}
