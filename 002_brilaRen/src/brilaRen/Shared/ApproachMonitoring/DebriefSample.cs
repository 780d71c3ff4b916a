namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>One recorded flight sample used by the approach debrief.</summary>
public readonly record struct DebriefSample(
    DateTime Utc,
    double Lat,
    double Lon,
    double AltFt,
    double IasKt,
    double GsKt,
    double VsFpm,
    double FlapsIdx,
    bool GearDown);
