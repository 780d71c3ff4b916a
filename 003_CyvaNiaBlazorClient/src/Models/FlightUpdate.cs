using System;
using System.Collections.Generic;

namespace CyvaNiaBlazorClient.Models;

/// <summary>
/// One snapshot of simulator state per update. Flag-like values are kept as int or double as
/// received rather than bool.
/// </summary>
public class FlightUpdate
{
    /// <summary>
    /// -1 is the default when no autobrake value has been set, distinct from a real selector
    /// position of 0.
    /// </summary>
    public int AutobrakeSelector { get; set; } = -1;
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Heading { get; set; }
    public double GroundSpeed { get; set; }
    public double IndicatedAirspeed { get; set; }
    public double TrueAirspeed { get; set; }
    public double VerticalSpeed { get; set; }
    public double BankDegrees { get; set; }
    public int Combustion1 { get; set; }
    public int Combustion2 { get; set; }
    public double MBusVoltage { get; set; }
    public int Onground { get; set; }
    public int ExtPwrAvail { get; set; }
    public int ApuBleed { get; set; }
    public int PusbbackAtcd { get; set; }
    public int BrakeParking { get; set; }
    public double FlapsHandleIdx { get; set; }
    public int SpoilersArmed { get; set; }
    /// <summary>
    /// Starts empty, never null. DynamicVariableTexts below has no default and may be null.
    /// </summary>
    public Dictionary<string, double> DynamicVariables { get; set; } = [];
    public Dictionary<string, string> DynamicVariableTexts { get; set; }
    public int GearCheckDn { get; set; }
    public int GlideSlope { get; set; }
    public int EngModSelector { get; set; }
    public int DirectorMode { get; set; }
    public double ThrotLLimit { get; set; }
    public double FuelValve { get; set; }
    public double FuelRightWing { get; set; }
    public double FuelCenter { get; set; }
    public double FuelLeftWing { get; set; }
    public double FuelFlow1 { get; set; }
    public double FuelFlow2 { get; set; }
    public double WindSpeed { get; set; }
    public double WindDirection { get; set; }
    public double DisToAirport { get; set; }
    public double N1_1 { get; set; }
    public double N1_2 { get; set; }
    public double N1_3 { get; set; }
    public double N1_4 { get; set; }
    public double Rpm { get; set; }
    public double n1Avg { get; set; }
    public double n1Min { get; set; }
    public double n1Max { get; set; }
    public DateTime Timestamp { get; set; }
    // Flight Factor API fields
    public double AbsVSfpm { get; set; }          // VS: Vertical speed at the moment of the TOD crossing
    public double AB { get; set; }              // AB|GEO: AFCS Badge (Navigation Mode)
    public double AbsNavroute { get; set; }      // LEG|DIS: Distance to the next waypoint (nm)
    public double AbsNavGS { get; set; }         // ETA: Estimated Time of Arrival (s from now)
    public double NeedleLocDots { get; set; }    // LOC|DEV: LOC deviation (raw dots)
    public double NeedleGsDots { get; set; }     // GS|DEV: GS deviation (raw dots)
    public string NextWaypoint { get; set; }     // LEG|NAV: Name of the next waypoint
    public int HeadingSlotIndex { get; set; }    // HDG: Heading mode (1=HDG, 3=TRK)
    public int AutopilotMaster { get; set; } = 0;          // AP: Autopilot engaged (from the Flight Factor API)
    /// <summary>
    /// 0 means not configured, as the trailing comment states.
    /// </summary>
    public int AutopilotMasterMobiFlight { get; set; } = 0; // AP: Autopilot send value (0 = NOT CONFIGURED, the user accepts the risk)
    public double GroundSpeedKt { get; set; }        // VAL: Groundspeed (knots) for the minimum calculation
    // Cockpit lights for the VC Annunciators (SimConnect LIGHT ON STATES, bit 0x04 = landing/strobe/taxi/nav/beacon)
    public double LightLanding { get; set; }
    public double LightStrobe { get; set; }
    public double LightTaxi { get; set; }
    public double LightNav { get; set; }
    public double LightBeacon { get; set; }
    // Landing report
    public double AltAgl { get; set; }           // ALT|AGL height above the ground (ft)
    public double TouchdownFpm { get; set; }     // FPM|TD peak descent rate at touchdown (ft/min)
    public double TouchdownBank { get; set; }    // BNK|TD max bank angle during touchdown (deg)
    public double TouchdownPitch { get; set; }   // PIT|TD max pitch angle during touchdown (deg)
    public double GForce { get; set; }            // G-forces at the last touchdown
    public double MaxGForce { get; set; }        // Max G-force during the flight
    public double OverspeedWarning { get; set; }
    public double StallWarning { get; set; }
    public double TotalWeight { get; set; }
    public double MaxGrossWeight { get; set; }
    public double FuelWeight { get; set; }
    public double SlewActive { get; set; }
    public double SimRate { get; set; }
    public double SimDisabled { get; set; }
    public double CrashFlag { get; set; }
    public double Mach { get; set; }
    public double SeatBelts { get; set; }
    /// <summary>
    /// Tells whether the extra values were supplied; when false, the fields that depend on it may
    /// just hold defaults.
    /// </summary>
    public bool ExtraVarsAvailable { get; set; }
    public double DistancetoDestinationNM { get; set; }
}

/// <summary>The gear handle position that GearCheckDn reports: 0 up, 1 down.</summary>
public enum GearCheck { Up, Down }
