using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared;

/// <summary>
/// The simulator variables zenvaDorGroundTool needs, and where to find each one in every supported simulator.
///
/// Each mapping has a canonical key and unit and two sources: what to read from MSFS and what to read from
/// X-Plane, each with the scale that converts its value into the canonical unit. The same quantity can arrive
/// in different units from each simulator; MSFS gives ground velocity in knots, X-Plane gives metres per second.
/// </summary>
public static class SimulatorVariableMappings
{
    /// <summary>
    /// X-Plane's CDI deflection is in dots and runs -2.5 .. 2.5. MSFS has no dot value: its NAV CDI runs
    /// -127 .. 127 and its glideslope -119 .. 119. Both are converted onto this full scale.
    /// </summary>
    public const double FullScaleDots = 2.5;

    /// <summary>
    /// A variable by its canonical key, case-insensitive. A key that is not mapped throws
    /// <see cref="KeyNotFoundException"/>.
    /// </summary>
    public static SimulatorVariableMapping Get(string key)
    {
        // GROUNDSPEEDKT is an alias of the GROUNDSPEED key rather than a second mapping for it.
        return ByKey[key.Equals("GROUNDSPEEDKT", StringComparison.OrdinalIgnoreCase)
            ? "GROUNDSPEED"
            : key];
    }

    /// <summary>
    /// MSFS NAV CDI (-127 .. 127) converted to the <see cref="FullScaleDots"/> scale. The result is the size of
    /// the deflection only, without its direction.
    /// </summary>
    public static double MsfsCdiToDots(double navCdi) => Math.Abs(navCdi) * FullScaleDots / 127;

    /// <summary>
    /// MSFS NAV glideslope (-119 .. 119) converted to the same <see cref="FullScaleDots"/> scale. The result is
    /// the size of the deflection only, without its direction.
    /// </summary>
    public static double MsfsGsiToDots(double navGsi) => Math.Abs(navGsi) * FullScaleDots / 119;

    /// <summary>
    /// One of these per variable zenvaDorGroundTool subscribes to. Each source's scale converts its value into the
    /// mapping's unit.
    /// </summary>
    public static IReadOnlyList<SimulatorVariableMapping> All { get; } = Array.AsReadOnly(new[]
    {
        new SimulatorVariableMapping("LATITUDE", "degrees",
            new SimulatorVariableSource("PLANE LATITUDE", "degrees"),
            new SimulatorVariableSource("sim/flightmodel/position/latitude", "degrees")),
        new SimulatorVariableMapping("LONGITUDE", "degrees",
            new SimulatorVariableSource("PLANE LONGITUDE", "degrees"),
            new SimulatorVariableSource("sim/flightmodel/position/longitude", "degrees")),
        new SimulatorVariableMapping("ALTITUDE", "feet",
            new SimulatorVariableSource("PLANE ALTITUDE", "feet"),
            new SimulatorVariableSource("sim/flightmodel/position/elevation", "meters", 3.280839895013123)),
        new SimulatorVariableMapping("HEADING", "degrees",
            new SimulatorVariableSource("PLANE HEADING DEGREES TRUE", "degrees"),
            new SimulatorVariableSource("sim/flightmodel/position/true_psi", "degrees")),
        new SimulatorVariableMapping("GROUNDSPEED", "knots",
            // MSFS reports ground velocity in knots while X-Plane reports metres per second.
            new SimulatorVariableSource("GROUND VELOCITY", "knots"),
            new SimulatorVariableSource("sim/flightmodel/position/groundspeed", "m/s", 1.9438444924406046)),
        // === Indicated airspeed ===
        new SimulatorVariableMapping("IAS", "knots",
            // Both simulators indicate in knots, so no scale is needed.
            new SimulatorVariableSource("AIRSPEED INDICATED", "knots"),
            new SimulatorVariableSource("sim/flightmodel/position/indicated_airspeed", "knots")),
        // === True airspeed ===
        new SimulatorVariableMapping("TAS", "knots",
            // X-Plane's dataref comes back in m/s, so it takes the same scale as ground speed.
            new SimulatorVariableSource("AIRSPEED TRUE", "knots"),
            new SimulatorVariableSource("sim/flightmodel/position/true_airspeed", "m/s", 1.9438444924406046)),
        // === The vertical speed indicator ===
        new SimulatorVariableMapping("VS", "feet per minute",
            new SimulatorVariableSource("VERTICAL SPEED", "feet per minute"),
            new SimulatorVariableSource("sim/cockpit2/gauges/indicators/vvi_fpm_pilot", "feet per minute")),
        new SimulatorVariableMapping("SPOILERSARMED", "Bool",
            new SimulatorVariableSource("SPOILERS ARMED", "Bool"),
            new SimulatorVariableSource("sim/cockpit2/controls/speedbrake_ratio", "ratio", 1,
                SimulatorValueConversion.NegativeMeansArmed)),
        new SimulatorVariableMapping("ONGROUND", "Bool",
            new SimulatorVariableSource("SIM ON GROUND", "Bool"),
            new SimulatorVariableSource("sim/flightmodel/failures/onground_any", "Bool")),
        new SimulatorVariableMapping("COMBUSTION1", "Bool",
            new SimulatorVariableSource("GENERAL ENG COMBUSTION:1", "Bool"),
            new SimulatorVariableSource("sim/flightmodel2/engines/engine_is_burning_fuel[0]", "Bool")),
        new SimulatorVariableMapping("COMBUSTION2", "Bool",
            new SimulatorVariableSource("GENERAL ENG COMBUSTION:2", "Bool"),
            new SimulatorVariableSource("sim/flightmodel2/engines/engine_is_burning_fuel[1]", "Bool"))
    });

    /// <summary>
    /// ByKey must stay below All, because static initializers run in textual order and All would
    /// still be null when ToDictionary reads it. Keys must also be unique ignoring case, or
    /// ToDictionary throws and the whole class fails to initialise. That is why GROUNDSPEEDKT is
    /// mapped in Get instead of being given its own entry. A null key passed to Get throws before
    /// the lookup is reached.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SimulatorVariableMapping> ByKey =
        All.ToDictionary(m => m.Key, StringComparer.OrdinalIgnoreCase);
}
