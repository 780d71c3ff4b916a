using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Builds the table of variables, in capital letters, that the engine evaluates, from the
/// last flight envelope. The envelope carries the core in loose fields and the rest of the
/// tier when <see cref="FlightUpdate.ExtraVarsAvailable"/> is set; merge them into a single table.
/// </summary>
public static class FlightUpdateValues
{
    /// <summary>
    /// Returns a new dictionary on every call; keys match case-insensitively, so rules may write
    /// "ElecMBusVolt" or "ELECMBUSVOLT" alike.
    /// </summary>
    public static Dictionary<string, double> Build(FlightUpdate u)
    {
        // DISTOAIRPORT and DISTTODESTNM both read DisToAirport, so either name in a rule sees the
        // same distance.
        var v = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["LATITUDE"] = u.Latitude, ["LONGITUDE"] = u.Longitude, ["ALTITUDE"] = u.Altitude,
            ["HEADING"] = u.Heading, ["GROUNDSPEED"] = u.GroundSpeed, ["GROUNDSPEEDKT"] = u.GroundSpeedKt,
            ["IAS"] = u.IndicatedAirspeed, ["VS"] = u.VerticalSpeed, ["ABSVVI"] = u.AbsVSfpm,
            ["ELECMBUSVolt"] = u.MBusVoltage, ["ONGROUND"] = u.Onground, ["EXTPOWERAVAILABLE"] = u.ExtPwrAvail,
            ["APUBLEED"] = u.ApuBleed, ["PUSHBACKATCD"] = u.PusbbackAtcd, ["BRAKEPARKING"] = u.BrakeParking,
            ["FLAPSHANDLEIDX"] = u.FlapsHandleIdx, ["SPOILERSARMED"] = u.SpoilersArmed, ["GEARCHECKDOWN"] = u.GearCheckDn,
            ["GLIDESLOPE"] = u.GlideSlope, ["FUELVALVE"] = u.FuelValve, ["ENGMODSELECTOR"] = u.EngModSelector,
            ["FDMODE"] = u.DirectorMode, ["DISTOAIRPORT"] = u.DisToAirport, ["DISTTODESTNM"] = u.DisToAirport,
            ["N1AVERAGE"] = u.n1Avg, ["N1MIN"] = u.n1Min, ["N1MAX"] = u.n1Max, ["RPM"] = u.Rpm,
            ["ABSNAVROUTE"] = u.AbsNavroute, ["ABSNAVGS"] = u.AbsNavGS, ["COMBUSTION1"] = u.Combustion1,
            ["COMBUSTION2"] = u.Combustion2, ["AMBIENT WIND VELOCITY"] = u.WindSpeed,
            ["AMBIENT WIND DIRECTION"] = u.WindDirection,
        };
        // The Pro turns these on to be able to feed the rules with them.
        if (u.ExtraVarsAvailable)
        {
            // These keys exist only when ExtraVarsAvailable is set; otherwise a rule naming them
            // finds no entry rather than a zero.
            v["LIGHTLANDING"] = u.LightLanding; v["LIGHTSTROBE"] = u.LightStrobe; v["LIGHTTAXI"] = u.LightTaxi;
            v["LIGHTNAV"] = u.LightNav; v["LIGHTBEACON"] = u.LightBeacon; v["ALTAGL"] = u.AltAgl;
            v["SEATBELTS"] = u.SeatBelts; v["TOUCHDOWNFPM"] = u.TouchdownFpm; v["TOUCHDOWNBANK"] = u.TouchdownBank;
            v["TOUCHDOWNPITCH"] = u.TouchdownPitch; v["GFORCE"] = u.GForce; v["MAXGFORCE"] = u.MaxGForce;
            v["OVERSPEEDWARNING"] = u.OverspeedWarning; v["STALLWARNING"] = u.StallWarning;
            v["TOTALWEIGHT"] = u.TotalWeight; v["MAXGROSSWEIGHT"] = u.MaxGrossWeight; v["FUELWEIGHT"] = u.FuelWeight;
            v["SLEWACTIVE"] = u.SlewActive; v["SIMRATE"] = u.SimRate; v["SIMDISABLED"] = u.SimDisabled;
            // Later assignments overwrite by key, so an extra name equal to a core name (ignoring
            // case) would replace the core value.
            v["CRASHFLAG"] = u.CrashFlag; v["MACH"] = u.Mach;
        }
        return v;
    }
}
