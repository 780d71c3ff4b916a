// A stand-in for the CyvaNia server: a plain simulator state in place of the real simulator link.
using System.Collections.Concurrent;
using CyvaNia.Shared;

namespace CyvaNiaServer;

/// <summary>
/// Holds only what was set through the hub; it invents no values.
/// </summary>
public class SimulatorState
{
    public bool Connected { get; set; }

    /// <summary>
    /// Numeric variables by simulator variable name, case-insensitive.
    /// </summary>
    public ConcurrentDictionary<string, double> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Text settings: the flight phase, departure and arrival.
    /// </summary>
    public ConcurrentDictionary<string, string> Texts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The variable lists each connection asked for, keyed by connection id and the hub method that
    /// sent them (SetMonitorVariables or SetDynamicVariables).
    /// </summary>
    public ConcurrentDictionary<(string ConnectionId, string Kind), List<DynamicVarDefinition>> Watches { get; } = new();

    /// <summary>
    /// The values held for the listed variables, keyed by abbreviation; variables with no value are
    /// left out.
    /// </summary>
    public Dictionary<string, double> ValuesFor(IEnumerable<DynamicVarDefinition> variables)
    {
        var result = new Dictionary<string, double>();
        foreach (var v in variables)
            if (Values.TryGetValue(v.Variable, out double value))
                result[v.Abbreviation] = value;
        return result;
    }
}
