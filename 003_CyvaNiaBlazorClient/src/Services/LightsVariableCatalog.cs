using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Shared variable inventory for the Lights and Datarefs section.
/// Keeping this outside the panel component lets us verify completeness without
/// duplicating the list in JavaScript or Blazor markup.
/// </summary>
public static class LightsVariableCatalog
{
    // Canonical built-in SIMCONNECT variables used by the monitor UI.
    // Keep a single entry per variable even when aircraft profiles/tooltips refer to
    // the same underlying dataref by a different alias name where needed.
    public static readonly string[] BuiltIn =
    [
        "LATITUDE","LONGITUDE","ALTITUDE","HEADING","GROUNDSPEED","IAS","VS",
        "ELECMBUSVolt","ONGROUND","EXTPOWERAVAILABLE","APUBLEED","PUSHBACKATCD",
        "BRAKEPARKING","FLAPSHANDLEIDX","SPOILERSARMED","GEARCHECKDOWN",
        "GLIDESLOPE","FUELVALVE","ENGMODSELECTOR","FDMODE","DISTOAIRPORT",
        "DISTTODESTNM","GROUNDSPEEDKT","RPM","N1AVERAGE","N1MIN","N1MAX","ABSVVI",
        "ABSNAV1H","ABSNAV1V","COMBUSTION1","COMBUSTION2","AMBIENT WIND VELOCITY",
        "AMBIENT WIND DIRECTION","LIGHTLANDING","LIGHTSTROBE","LIGHTTAXI",
        "LIGHTNAV","LIGHTBEACON","ALTAGL","TOUCHDOWNFPM","TOUCHDOWNBANK",
        "TOUCHDOWNPITCH","GFORCE","MAXGFORCE","OVERSPEEDWARNING","STALLWARNING",
        "TOTALWEIGHT","MAXGROSSWEIGHT","FUELWEIGHT","SLEWACTIVE","SIMRATE",
        "SIMDISABLED","CRASHFLAG","MACH","SEATBELTS"
    ];

    // Backwards-compatible aliases for aircraft packs and user profiles that use
    // older/non-SIMCONNECT member names. They are kept out of the editable rows.
    public static readonly HashSet<string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABSNAV1H","ABSNAV1V"
    };

    /// <summary>
    /// Membership moves a BuiltIn name from the fixed grid to the calculated grid. Names not in
    /// BuiltIn, such as TAILWIND, reach the calculated grid only through CalculatedRows' explicit
    /// ABSNAVROUTE and ABSNAVGS or through CalculatedVariablesEngine.Keys. All comparisons ignore
    /// case, so "absvvi" counts as ABSVVI. ABSNAV1H and ABSNAV1V are also in Aliases, so they
    /// appear in neither row list. Both row lists deduplicate without regard to case, so a key
    /// present in both BuiltIn and the engine's Keys is shown once, in the position of its first
    /// occurrence.
    /// </summary>
    public static readonly HashSet<string> Calculated = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABSVVI","N1AVERAGE","N1MIN","N1MAX","DISTOAIRPORT","DISTTODESTNM",
        "ABSNAVROUTE","ABSNAVGS","ABSNAV1H","ABSNAV1V",
        // Touchdown detail + graded efficiency + weighted scorecard/badges
        // (TouchdownDetailTracker / SmoothLandingTracker).
        "TOUCHDOWNFPM","TAILWIND","CROSSWIND","TOUCHDOWNS","BOUNCES",
        "TDGS","TDVS","TDIAS","TDG","TDFPM","LANDINGGRADE","OVERWEIGHT",
        "TDDIST","TDDISTPCT","AUTOBRAKE","TDAUTOBRAKE"
    };

    /// <summary>
    /// Row placement contract used by the Blazor panel:
    /// <list type="bullet">
    /// <item><description><b>Fixed flight instruments</b>: non-calculated canonical built-ins.</description></item>
    /// <item><description><b>Calculated variables</b>: dynamic aircraft packs plus calculated built-ins.</description></item>
    /// <item><description><b>Hidden alias rows</b>: compatibility aliases and noisy navigation defaults.</description></item>
    /// </list>
    /// </summary>
    public static readonly string[] HiddenByDefault =
    [
        "LATITUDE","LONGITUDE","HEADING","GROUNDSPEEDKT",
        "ENGMODSELECTOR","ELECMBUSVolt",
        "DISTOAIRPORT","DISTTODESTNM","ABSNAVROUTE","ABSNAVGS"
    ];

    /// <summary>Rows rendered in the fixed flight grid below variable states.</summary>
    public static IEnumerable<string> FixedRows() =>
        BuiltIn.Where(k => !Calculated.Contains(k) && !Aliases.Contains(k))
               .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rows rendered in the calculated-variable grid.</summary>
    public static IEnumerable<string> CalculatedRows() =>
        BuiltIn.Where(k => Calculated.Contains(k) && !Aliases.Contains(k))
               .Concat(new[] { "ABSNAVROUTE", "ABSNAVGS" })
               .Concat(Services.CalculatedVariablesEngine.Keys)
               .Distinct(StringComparer.OrdinalIgnoreCase);
}
