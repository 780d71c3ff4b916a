/*
 * Maps each rule variable name to an allowed Min/Max range, matched ignoring case. TryGet trims a
 * name, swaps a known alias for its canonical name once, then looks up the range. The two
 * enumerations expose the table to callers. PhaseRuleValidationResult gathers errors and warnings
 * and passes only when no error was recorded.
 */
namespace brilaRen.Shared;

/// <summary>
/// Catalog of valid variables for phase config rules, with their value ranges.
/// </summary>
public static class RuleVariableCatalog
{
    public record VarInfo(double Min, double Max);

    /// <summary>
    /// Keys compare case-insensitively, so 'ias' and 'IAS' hit the same entry; two keys contain
    /// inner spaces, which lookups must keep intact.
    /// </summary>
    private static readonly Dictionary<string, VarInfo> Canonical = new(StringComparer.OrdinalIgnoreCase)
    {
        // Position / motion
        ["LATITUDE"]                  = new(-90,    90),
        ["LONGITUDE"]                 = new(-180,   180),
        ["ALTITUDE"]                  = new(-2000,  60000),
        ["HEADING"]                   = new(0,      360),
        ["GROUNDSPEED"]               = new(0,      800),
        ["GROUNDSPEEDKT"]             = new(0,      800),
        ["IAS"]                       = new(0,      700),
        ["VS"]                        = new(-10000, 10000),
        ["ABSVVI"]                    = new(0,      10000),

        // Power / state
        ["ELECMBUSVOLT"]              = new(0,      40),
        ["ONGROUND"]                  = new(0,      1),
        ["EXTPOWERAVAILABLE"]         = new(0,      1),
        ["APUBLEED"]                  = new(0,      1),
        ["PUSHBACKATCD"]              = new(0,      10),
        ["BRAKEPARKING"]              = new(0,      1),

        // Configuration
        ["FLAPSHANDLEIDX"]            = new(0,      10),
        ["SPOILERSARMED"]             = new(0,      1),
        ["GEARCHECKDOWN"]             = new(0,      10),
        ["GLIDESLOPE"]                = new(0,      10),
        ["FUELVALVE"]                 = new(0,      10),
        ["ENGMODSELECTOR"]            = new(0,      10),
        ["FDMODE"]                    = new(0,      10),
        ["DISTOAIRPORT"]              = new(0,      20000),
        ["DISTTODESTNM"]              = new(0,      20000),

        // Engines
        ["N1AVERAGE"]                 = new(0,      130),
        ["N1MAX"]                     = new(0,      130),
        ["N1MIN"]                     = new(0,      130),
        ["RPM"]                       = new(0,      15000),

        // Nav deviation and combustion
        ["ABSNAVROUTE"]  = new(-1000, 1000),
        ["ABSNAVGS"]     = new(-1000, 1000),
        ["COMBUSTION1"]  = new(0, 1),
        ["COMBUSTION2"]  = new(0, 1),

        // Ambient environment
        ["AMBIENT WIND VELOCITY"] = new(0, 300),
        ["AMBIENT WIND DIRECTION"]= new(0, 360)
    };

    /// <summary>
    /// Aliases — synonyms that map to a canonical variable.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PARKINGBRAKE"]         = "BRAKEPARKING",
        ["GROUNSPEED"]           = "GROUNDSPEED",
        ["N1_avg"]               = "N1AVERAGE",
        ["N1_min"]               = "N1MIN",
        ["N1_max"]               = "N1MAX",
        ["DistanceToDestinationNm"] = "DISTTODESTNM",
        ["AbsVvi"]                  = "ABSVVI",
        ["AbsNav1HdefDot"]           = "ABSNAVROUTE",
        ["AbsNav1VdefDot"]           = "ABSNAVGS",
        ["ABSNAV1H"]                 = "ABSNAVROUTE",
        ["ABSNAV1V"]                 = "ABSNAVGS",
        ["FDM"]                      = "FDMODE"
    };

    public static bool TryGet(string name, out VarInfo info)
    {
        // This placeholder covers the early return for blank names, where the out parameter must
        // still be assigned.
        info = new(0, 0);
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Only the ends are trimmed, so ' IAS ' matches while inner spaces, as in 'AMBIENT WIND
        // VELOCITY', stay.
        var canonical = name.Trim();
        // Aliases are resolved in a single step: 'parkingbrake' becomes 'BRAKEPARKING', range 0 to
        // 1. Every alias target shown is itself a canonical key, so no chain is needed.
        if (Aliases.TryGetValue(canonical, out var alias)) canonical = alias;
        // A name found in neither table, such as 'FOO', returns false.
        return Canonical.TryGetValue(canonical, out info!);
    }

    /// <summary>
    /// Lists canonical entries only; aliases are left out.
    /// </summary>
    public static IEnumerable<(string Name, double Min, double Max)> CanonicalWithRanges
        => Canonical.Select(kv => (kv.Key, kv.Value.Min, kv.Value.Max));

    /// <summary>
    /// Canonical keys come first, then alias keys; 'ABSVVI' and 'AbsVvi' both appear, differing
    /// only in case.
    /// </summary>
    public static IEnumerable<string> AllNames => Canonical.Keys.Concat(Aliases.Keys);
}

public sealed class PhaseRuleValidationResult
{
    public List<string> Errors   { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Warnings never affect Ok; only a recorded error fails the result.
    /// </summary>
    public bool Ok => Errors.Count == 0;
}
