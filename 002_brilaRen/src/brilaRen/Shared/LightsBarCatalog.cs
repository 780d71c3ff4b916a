/*
 * Picks a set of exterior-light controls from an aircraft title and turns a chosen switch position
 * into a simulator RPN script. For matches the lowercased title against static profiles, and each
 * control's RpnFor either writes the position value to every LVar or substitutes it into a
 * template. PMDG templates fire ROTOR_BRAKE events, and (SPLIT:300) markers divide a script into
 * steps with a pause between them. Static fields initialise in textual order, so Camera must stay
 * above the profiles that include it, or they would hold null.
 */
using System.Linq;

namespace brilaRen.Shared;

/// <summary>Exterior-light profiles per aircraft. A control's position value is written either to
/// each of its LVars or through its RPN template, where {v} stands for the position's value.</summary>
public static class LightsBarCatalog
{
    /// <summary>PMDG switches are moved with ROTOR_BRAKE events; steps that must wait for the
    /// switch are separated by a pause of this many milliseconds.</summary>
    const int PmdgStepMs = 300;
    /// <summary>
    /// Sends event id followed by 01 only when the switch's on state (LVar above zero) differs from
    /// the requested one, so the same event serves both directions; for id 125 and ON nothing fires
    /// if the switch already reads above zero.
    /// </summary>
    static string PmdgToggle(int id) => $"(L:switch_{id}_73X, number) 0 > {{v}} 0 > != if{{ {id}01 (>K:ROTOR_BRAKE) }}";
    /// <summary>
    /// Moves a multi-position switch a single step: event id01 when the LVar is below the target,
    /// id02 when above, nothing when equal. That is why Position repeats it after a pause, since
    /// going from 0 to 100 can take two steps.
    /// </summary>
    static string PmdgStep(int id) => $"(L:switch_{id}_73X, number) {{v}} < if{{ {id}01 (>K:ROTOR_BRAKE) }} (L:switch_{id}_73X, number) {{v}} > if{{ {id}02 (>K:ROTOR_BRAKE) }}";
    /// <summary>
    /// With several ids each toggle runs as its own step: Rwy turn off toggles 115, waits 300 ms,
    /// then toggles 116.
    /// </summary>
    static Control PmdgOnOff(string label, params int[] ids) => new(label,
        new Position[] { new("OFF", 0), new("ON", 100) }, System.Array.Empty<string>(),
        string.Join($" (SPLIT:{PmdgStepMs}) ", ids.Select(PmdgToggle)));
    /// <summary>
    /// Strobe ON yields "(IE:AIRLINER_LIGHTS_EXT_STROBE=0)"; there are no LVars, so the template is
    /// always used.
    /// </summary>
    static Control IniIe(string label, string ev, params (string, int)[] positions) => new(label,
        positions.Select(p => new Position(p.Item1, p.Item2)).ToArray(), System.Array.Empty<string>(),
        "(IE:AIRLINER_" + ev + "={v})");
    /// <summary>
    /// Tests run in order, so a title containing both fenix and 737 gets Fenix, and a title
    /// containing 737-800 reaches Pmdg737 through the 737- test even without pmdg; the untouched
    /// title goes to A380Model.Of. Returns null when nothing matches.
    /// </summary>
    public static Profile? For(string? aircraftTitle)
    {
        var t = (aircraftTitle ?? "").ToLowerInvariant();
        if (t.Contains("fenix")) return Fenix;
        if (t.Contains("737") && (t.Contains("pmdg") || t.Contains("737-"))) return Pmdg737;
        if (A380Model.Of(aircraftTitle) == "iniBuilds") return IniA380;
        return null;
    }

    /// <summary>Cockpit camera control shared by the profiles: selecting COCKPIT first sends
    /// VIEW_COCKPIT_FORWARD, then the value is written to CAMERA STATE.</summary>
    public static readonly Control Camera = new("Camera",
        new Position[] { new("COCKPIT", 2), new("OUTSIDE", 3) }, System.Array.Empty<string>(),
        "{v} 2 == if{ (>K:VIEW_COCKPIT_FORWARD) } {v} (>A:CAMERA STATE, Enum)");

    /// <summary>
    /// Rpn is null, so each value goes to both throttle LVars: TOGA writes 5 to the left input and
    /// then 5 to the right.
    /// </summary>
    public static readonly Control Thrust = new("Thrust", new Position[]
    {
        new("REV", 0), new("IDLE", 2), new("CL", 3), new("FLX", 4), new("TOGA", 5),
    }, new[] { "A_FC_THROTTLE_LEFT_INPUT", "A_FC_THROTTLE_RIGHT_INPUT" }, null);

    public static readonly Profile Fenix = new("Fenix A320", new[]
    {
        new Control("Strobe", new Position[]
        {
            new("OFF", 0), new("AUTO", 1), new("ON", 2),
        }, new[] { "S_OH_EXT_LT_STROBE" }),
        new Control("Beacon", new Position[]
        {
            new("OFF", 0), new("ON", 1),
        }, new[] { "S_OH_EXT_LT_BEACON" }),
        new Control("Wing", new Position[]
        {
            new("OFF", 0), new("ON", 1),
        }, new[] { "S_OH_EXT_LT_WING" }),
        new Control("Nav & Logo", new Position[]
        {
            new("OFF", 0), new("1", 1), new("2", 2),
        }, new[] { "S_OH_EXT_LT_NAV_LOGO" }),
        new Control("Rwy turn off", new Position[]
        {
            new("OFF", 0), new("ON", 1),
        }, new[] { "S_OH_EXT_LT_RWY_TURNOFF" }),
        new Control("Landing", new Position[]
        {
            new("RETR", 0), new("OFF", 1), new("ON", 2),
        }, new[] { "S_OH_EXT_LT_LANDING_L", "S_OH_EXT_LT_LANDING_R" }),
        new Control("Nose / Taxi", new Position[]
        {
            new("OFF", 0), new("TAXI", 1), new("T.O", 2),
        }, new[] { "S_OH_EXT_LT_NOSE" }),
        Camera,
    });

    /// <summary>
    /// Landing steps 111 and 112 twice with pauses between, then toggles 113 and 114 as a third
    /// step.
    /// </summary>
    public static readonly Profile Pmdg737 = new("PMDG 737", new[]
    {
        new Control("Position", new Position[]
        {
            new("STEADY", 0), new("OFF", 50), new("STROBE", 100),
        }, System.Array.Empty<string>(), $"{PmdgStep(123)} (SPLIT:{PmdgStepMs}) {PmdgStep(123)}"),
        PmdgOnOff("Anti-coll", 124),
        PmdgOnOff("Wing", 125),
        PmdgOnOff("Wheel well", 126),
        PmdgOnOff("Logo", 122),
        PmdgOnOff("Taxi", 117),
        PmdgOnOff("Rwy turn off", 115, 116),
        new Control("Landing", new Position[]
        {
            new("OFF", 0), new("ON", 100),
        }, System.Array.Empty<string>(), $"{PmdgStep(111)} {PmdgStep(112)} (SPLIT:{PmdgStepMs}) {PmdgStep(111)} {PmdgStep(112)} (SPLIT:{PmdgStepMs}) {PmdgToggle(113)} {PmdgToggle(114)}"),
    });

    // iniBuilds exterior lights are set through AIRLINER input events; only the landing
    // lights are written as an LVar.
    public static readonly Profile IniA380 = new("iniBuilds A380", new[]
    {
        IniIe("Strobe", "LIGHTS_EXT_STROBE", ("OFF", 2), ("AUTO", 1), ("ON", 0)),
        IniIe("Beacon", "LIGHTS_EXT_BEACON", ("OFF", 1), ("ON", 0)),
        IniIe("Nav", "LIGHTS_EXT_NAV", ("OFF", 1), ("ON", 0)),
        IniIe("Logo", "LIGHTS_EXT_LOGO", ("OFF", 2), ("AUTO", 1), ("ON", 0)),
        IniIe("Rwy turn off", "LIGHTS_EXT_TURNOFF", ("OFF", 1), ("ON", 0)),
        new Control("Landing", new Position[]
        {
            new("OFF", 1), new("ON", 0),
        }, new[] { "INI_LIGHTS_LANDING" }),
        IniIe("Nose", "LIGHTS_EXT_NOSE", ("OFF", 2), ("TAXI", 1), ("T.O", 0)),
        Camera,
    });

    public sealed record Position(string Label, int Value);

    public sealed record Control(string Label, Position[] Positions, string[] LVars, string? Rpn = null)
    {
        /// <summary>
        /// Every {v} is replaced; with Rpn set the LVars are ignored, and with no Rpn and no LVars
        /// the script is empty. Fenix Landing ON gives "2 (&gt;L:S_OH_EXT_LT_LANDING_L, Number) 2
        /// (&gt;L:S_OH_EXT_LT_LANDING_R, Number)".
        /// </summary>
        public string RpnFor(Position p) => Rpn == null
            ? string.Join(" ", LVars.Select(v => $"{p.Value} (>L:{v}, Number)"))
            : Rpn.Replace("{v}", p.Value.ToString());
    }

    public sealed record Profile(string Aircraft, Control[] Controls);
}
