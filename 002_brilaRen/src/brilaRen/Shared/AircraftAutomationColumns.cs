namespace brilaRen.Shared;

/// <summary>
/// The automation values an aircraft settings file can define, in display order.
/// </summary>
public static class AircraftAutomationColumns
{
    /// <summary>
    /// Order here is the display order. The names are also the keys of
    /// AircraftAiFillResponse.Automation, so renaming one breaks matching with existing drafts.
    /// </summary>
    public static readonly string[] All =
    [
        "MinClimbSpeedKt", "SpeedLimitBelow10kKt", "MaxIasKt", "MinRouteIasKt",
        "MaxDescentFpm", "MaxClimbFpm", "ClimbIasKt", "ClimbMachX100", "GearDownHeightFt",
        "GearAlertHeightFt", "VloKt", "ThresholdCrossingFt", "SpeedbrakeDeployOverKt",
        "SpeedbrakeRetractOverKt", "VrKt", "FlapRetractHeightFt", "FlapRetractSpeedKt",
        "ThrustReductionFt", "InitialClimbSpeedKt", "InitialClimbVsFpm", "GearUpHeightFt",
        "VappKt"
    ];
}
