using System.Globalization;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// The PMDG switch guard grammar: a step guarded by one or more
/// "(PMDG:FIELD op value)" tests applies only while every test holds
/// against the aircraft's live switch state.
/// </summary>
public static class PmdgGuard
{
    /// <summary>
    /// A field is an identifier with optional [n] indices; the value is an optional minus, digits
    /// and an optional fraction, so exponents and leading dots do not match.
    /// </summary>
    public static readonly Regex GuardRx = new(
        @"\(PMDG:([A-Za-z_][A-Za-z0-9_]*(?:\[\d+\])*)\s*(==|!=|<=|>=|<|>)\s*(-?\d+(?:\.\d+)?)\)",
        RegexOptions.Compiled);
    private static readonly Regex SplitRx = new(
        @"\(SPLIT:\d+\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// ToString drops spaces, e.g. Field "X", Op "!=", Value 1 gives "X!=1".
    /// </summary>
    public sealed record Test(string Field, string Op, double Value)
    {
        public override string ToString() =>
            Field + Op + Value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>The guard tests on one piece and the piece without its
    /// guards, trimmed.</summary>
    public static (List<Test> Tests, string Body) Split(string? piece)
    {
        var tests = new List<Test>();
        var body = piece ?? "";
        foreach (Match m in GuardRx.Matches(body))
            tests.Add(new Test(m.Groups[1].Value, m.Groups[2].Value,
                double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)));
        // Removing the guards only when some exist means an unguarded piece is just trimmed, and a
        // null piece yields an empty body.
        return (tests, tests.Count == 0 ? body.Trim() : GuardRx.Replace(body, "").Trim());
    }

    /// Does a live value satisfy one guard test? Equality and the
    /// inclusive bounds allow a tolerance of 1e-6.
    public static bool Holds(Test t, double actual) => t.Op switch
    {
        "==" => Math.Abs(actual - t.Value) < 1e-6,
        "!=" => Math.Abs(actual - t.Value) >= 1e-6,
        "<" => actual < t.Value,
        ">" => actual > t.Value,
        "<=" => actual <= t.Value + 1e-6,
        ">=" => actual >= t.Value - 1e-6,
        _ => false,
    };

    /// Does a command carry any guard test at all.
    public static bool HasTests(string? command) =>
        !string.IsNullOrEmpty(command) && GuardRx.IsMatch(command);

    /// <summary>
    /// One target per "!=" guard test in each (SPLIT:n) piece of a
    /// command, paired with that piece's other tests that aren't "!=".
    /// </summary>
    public static List<(List<Test> Others, Test Target)> Targets(string? command)
    {
        var targets = new List<(List<Test> Others, Test Target)>();
        // Each SPLIT piece is paired separately, so a test never takes partners from another
        // piece.
        foreach (var atom in SplitRx.Split(command ?? ""))
        {
            var (tests, _) = Split(atom);
            foreach (var your in tests.Where(t => t.Op == "!="))
                targets.Add((tests.Where(o => !ReferenceEquals(o, your) && o.Op != "!=").ToList(), your));
        }
        return targets;
    }
}
