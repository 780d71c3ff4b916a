namespace CyvaNia.Shared;

/// <summary>
/// One canonical simulator variable: its key and unit, and where to read it in MSFS and in X-Plane.
/// </summary>
public sealed record SimulatorVariableMapping(
    string Key,
    string Unit,
    SimulatorVariableSource Msfs,
    SimulatorVariableSource XPlane);

/// <summary>
/// A variable as one simulator names it. Scale converts its value into the mapping's unit; Conversion says
/// how the raw value is read.
/// </summary>
public sealed record SimulatorVariableSource(
    string Name,
    string Unit,
    double Scale = 1,
    SimulatorValueConversion Conversion = SimulatorValueConversion.Scale);
