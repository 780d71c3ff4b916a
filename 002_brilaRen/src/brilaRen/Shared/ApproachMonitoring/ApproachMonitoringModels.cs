namespace brilaRen.Shared.ApproachMonitoring;

/// <summary>
/// IlsLocalizer is 0 and the default; adding members elsewhere than the end shifts later values.
/// </summary>
public enum ApproachGuidanceMode
{
    IlsLocalizer,
    RnpRnav,
    /// <summary>Non-precision without vertical path (VOR/NDB/LDA); no deviation alerts.</summary>
    Conventional,
    /// <summary>SBAS approach with vertical guidance.</summary>
    Lpv,
}

/// <summary>
/// Order is the severity ranking used when taking the highest alert level.
/// </summary>
public enum ApproachAlertLevel
{
    Normal,
    Caution,
    Warning,
    GoAround
}

public enum AircraftMaker
{
    Airbus,
    Boeing
}

/// <summary>Segment of an RNAV procedure, used to pick the RNP value applicable to it.</summary>
public enum RnpSegmentType
{
    Terminal,
    InitialApproach,
    Intermediate,
    FinalApproach,
    MissedApproach
}
