/*
 * Mutable property bag for one rule: a first condition whose fields default to non-null values,
 * two further conditions with all-nullable fields, phase filters, alert text and timing fields;
 * nothing here evaluates them.
 */
namespace brilaRen.Shared;

/// <summary>
/// App-level evaluated flight rule: up to three conditions joined by
/// <see cref="Logic"/>/<see cref="Logic2"/>, plus the alert's display copy.
/// </summary>
public class FlightRule
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Simulador { get; set; }
    public string Aircraft { get; set; }
    public string TargetVar { get; set; } = "";
    public string Var1 { get; set; } = "";
    public string Op1 { get; set; } = "<";
    public double Value1 { get; set; }
    /// <summary>
    /// Nullable, so the first condition may hold a single threshold in Value1 or a pair with this
    /// upper value.
    /// </summary>
    public double? Value1Max { get; set; }
    public string Logic { get; set; } = "AND";
    public string? Var2 { get; set; }
    public string? Op2 { get; set; }
    public double? Value2 { get; set; }
    public double? Value2Max { get; set; }
    /// <summary>
    /// Defaults to AND like Logic, so it holds a value even when Var3 is null.
    /// </summary>
    public string Logic2 { get; set; } = "AND";
    public string? Var3 { get; set; }
    public string? Op3 { get; set; }
    public double? Value3 { get; set; }
    public double? Value3Max { get; set; }
    public string? Phase { get; set; }
    public string? WhenPhase { get; set; }
    /// <summary>
    /// Rules start active unless set otherwise.
    /// </summary>
    public bool Active { get; set; } = true;
    public string? Color { get; set; }
    public string? Message { get; set; }
    public string? Speak { get; set; }
    public string Pilot { get; set; }
    public string Comments { get; set; }
    public int ConfirmSeconds { get; set; }
    public long DtUpdate { get; set; }
    public int? Sequence { get; set; }
    public string Comment { get; set; }
}
