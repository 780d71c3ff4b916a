/*
 * Reads checklist sequence text as invariant-culture numbers and picks new sequence values that
 * fall between existing neighbours.
 */
using System.Globalization;

namespace brilaRen.Shared;

public static class ChecklistSequence
{
    public static double? Value(string sequence) =>
        double.TryParse(sequence?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    /// <summary>
    /// Text that is missing or not a number sorts after every numeric sequence.
    /// </summary>
    public static double SortKey(string sequence) => Value(sequence) ?? double.MaxValue;
    /// <summary>
    /// With no next item, this rounds the previous value down and adds one: 2.5 gives 3, and no
    /// neighbours at all gives 1. Otherwise it takes the midpoint, treating a missing previous
    /// value as 0: 2 and 3 give 2.5, and null and 1 give 0.5.
    /// </summary>
    public static double Between(double? previous, double? next) =>
        next is null ? Math.Floor(previous ?? 0) + 1 : ((previous ?? 0) + next.Value) / 2;
    /// <summary>
    /// Rounds to six decimals and drops trailing zeros, so 2.5 prints as "2.5" and 3 prints as "3".
    /// </summary>
    public static string Format(double value) => Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);
}
