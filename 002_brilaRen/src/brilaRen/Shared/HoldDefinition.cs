namespace brilaRen.Shared;

/// <summary>A hold as the charts define it: the fix with its position, the inbound true course, the turn direction and where the definition came from.</summary>
public sealed record HoldDefinition(string Fix, double Lat, double Lon, double InboundTrueDeg, bool RightTurns, string Source, bool MissedApproach = false);
