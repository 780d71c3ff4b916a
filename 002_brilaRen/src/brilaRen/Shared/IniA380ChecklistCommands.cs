/*
 * Turns rows of the iniBuilds A380 normal checklist into simulator command scripts. Steps is a
 * fixed table whose scripts are built once, at type initialization, from small helpers that emit
 * three kinds of fragment: lvar writes of the form "value (>L:name, unit)", instrument events
 * "(IE:AIRLINER_name=value)", and "(SPLIT:ms)" pauses between them, all joined by single spaces.
 * For finds the table row for a checklist row's section name and sequence number.
 */
using System.Linq;

namespace brilaRen.Shared;

/// <summary>
/// The iniBuilds Airbus A380 normal checklist as simulator command scripts: a button is a
/// push (set 1, hold, set 0), everything else is a set — an instrument event for selectors,
/// a direct write to an iniBuilds lvar for the items with no event of their own.
/// </summary>
public static class IniA380ChecklistCommands
{
    private const int Top = 0;
    private const int Middle = 1;
    private const int Bottom = 2;
    /// <summary>
    /// Section names as the checklist rows spell them; the Section strings in Steps are written out
    /// with the same text, and For matches them ignoring case.
    /// </summary>
    private const string Prelim = "PRELIMINARY COCKPIT PREP";
    private const string Cockpit = "COCKPIT PREPARATION";
    private const string BeforeStart = "BEFORE START";
    private const string EngStart = "ENGINE START - CHOOSE ONE";
    private const string AfterStart = "AFTER START";
    private const string Taxi = "TAXI";
    private const string TakeOff = "TAKE-OFF";
    private const string ApClimb = "AUTOPILOT - CLIMB";
    private const string Descent = "DESCENT";
    private const string Approach = "APPROACH CONFIGURATION";
    private const string Landing = "LANDING";
    private const string AfterLanding = "AFTER LANDING";
    private const string Parking = "PARKING";
    private const string Securing = "SECURING";

    /// <summary>The step for a checklist row's section and sequence number, or null.</summary>
    public static A380ChecklistCommands.Step? For(string? description, string? sequence)
    {
        // A blank description, or a sequence that is null or does not parse as an integer, gives
        // null; the sequence is trimmed first, so " 6 " parses to 6.
        if (string.IsNullOrWhiteSpace(description) || !int.TryParse(sequence?.Trim(), out int seq)) return null;
        var d = description.Trim();
        // A match needs an equal sequence number and a section equal to the trimmed description,
        // ignoring case, so (" taxi ", "6") finds the TO CONFIG row. Table order within a section
        // does not matter here, but if two rows shared a section and number the earlier one would
        // win; no match gives null.
        return Steps.FirstOrDefault(s => s.Seq == seq && string.Equals(s.Section, d, StringComparison.OrdinalIgnoreCase));
    }

    // ── lvar writes ──

    private static string Set(string lvar, int value, string unit = "Bool")
        => $"{value} (>L:{lvar}, {unit})";
    /// <summary>
    /// Writes the same Bool value to each lvar in order, space-separated: SetAll(0, "A", "B") gives
    /// "0 (&gt;L:A, Bool) 0 (&gt;L:B, Bool)"; no lvars gives an empty string.
    /// </summary>
    private static string SetAll(int value, params string[] lvars)
        => string.Join(" ", lvars.Select(v => Set(v, value)));

    /// <summary>
    /// The four battery lvars, the essential and APU ones included, always move together.
    /// </summary>
    private static string Batteries(bool on)
        => SetAll(on ? 1 : 0, "INI_BATTERY_1_SWITCH", "INI_BATTERY_ESS_SWITCH", "INI_BATTERY_2_SWITCH", "INI_BATTERY_APU_SWITCH");
    private static string ExternalPower(bool on)
        => SetAll(on ? 1 : 0, "INI_GPU1_CMD", "INI_GPU2_CMD", "INI_GPU3_CMD", "INI_GPU4_CMD");
    private static string ApuMaster(bool on) => Set("INI_APU_MASTER_SWITCH", on ? 1 : 0);
    private static string ApuBleed(bool on) => Set("INI_AIR_BLEED_APU", on ? 1 : 0);
    /// <summary>
    /// Writes the same mode as a Number to IRS 1 to 3; the table passes 1 for NAV and 0 for OFF.
    /// </summary>
    private static string Irs(int mode)
        => string.Join(" ", Enumerable.Range(1, 3).Select(n => Set($"INI_IRS{n}_STATE", mode, "Number")));
    /// <summary>
    /// The table passes 1 for NORM and 2 for START.
    /// </summary>
    private static string Ignition(int mode) => Set("INI_IGNITION_KNOB", mode, "Number");
    /// <summary>
    /// Sets the mixture-ratio handle lvar of each engine number given, in the order given, to 1 or
    /// 0; Masters(true, 3) touches only engine 3, which lets the start rows put a pause between
    /// engines.
    /// </summary>
    private static string Masters(bool on, params int[] engines)
        => string.Join(" ", engines.Select(n => Set($"INI_MIXTURE_RATIO{n}_HANDLE", on ? 1 : 0, "Number")));
    /// <summary>
    /// Expands FuelPumps: a main and a standby feed pump for each of engines 1 to 4, plus six tank
    /// pumps per side, 20 lvars in all.
    /// </summary>
    private static string AllFuelPumps(bool on) => SetAll(on ? 1 : 0, FuelPumps);

    /// <summary>Every fuel pump's lvar: main and standby feed per engine, and the inner, mid,
    /// outer and trim tank pumps per side.</summary>
    private static readonly string[] FuelPumps =
        Enumerable.Range(1, 4).SelectMany(n => new[] { $"INI_FUEL_PUMP_MAIN_FEED_{n}", $"INI_FUEL_PUMP_STBY_FEED_{n}" })
        .Concat(new[] { "LEFT", "RIGHT" }.SelectMany(s => new[] { $"INI_FUEL_PUMP_FWD_INR_{s}", $"INI_FUEL_PUMP_AFT_INR_{s}", $"INI_FUEL_PUMP_FWD_MID_{s}", $"INI_FUEL_PUMP_AFT_MID_{s}", $"INI_FUEL_PUMP_OUTR_{s}", $"INI_FUEL_PUMP_TRIM_{s}" })).ToArray();
    /// <summary>
    /// Built once at type initialization: the four engine anti-ice lvars and one wing anti-ice
    /// lvar, all set to 0.
    /// </summary>
    private static readonly string AntiIceOff = SetAll(0, "INI_ENG_ANTI_ICE1_STATE", "INI_ENG_ANTI_ICE2_STATE", "INI_ENG_ANTI_ICE3_STATE", "INI_ENG_ANTI_ICE4_STATE", "INI_WING_ANTI_ICE1_STATE");
    private static readonly string WipersOff = SetAll(0, "INI_WIPER_SWITCH_LEFT", "INI_WIPER_SWITCH_RIGHT");

    // ── instrument events ──

    private static string IE(string name, int value) => $"(IE:AIRLINER_{name}={value})";
    /// <summary>
    /// Holds a button: event to 1, a pause of holdMs milliseconds, then event back to 0.
    /// Press("CVR_TEST", 3000) gives "(IE:AIRLINER_CVR_TEST=1) (SPLIT:3000)
    /// (IE:AIRLINER_CVR_TEST=0)".
    /// </summary>
    private static string Press(string name, int holdMs) => $"{IE(name, 1)} (SPLIT:{holdMs}) {IE(name, 0)}";
    /// <summary>
    /// Selector positions as the table uses them: for the strobe 0 is ON and 1 is AUTO; for the
    /// nose light 1 is TAXI; for the seat belts 0 is ON and 2 is OFF.
    /// </summary>
    private static string Strobe(int pos) => IE("LIGHTS_EXT_STROBE", pos);
    private static string Nose(int pos) => IE("LIGHTS_EXT_NOSE", pos);
    private static string SeatBelts(int pos) => IE("SIGNS_SEAT_BELTS", pos);
    /// <summary>
    /// Both invert the flag, so on writes 0 and off writes 1; the beacon goes through an instrument
    /// event, the landing lights through a direct lvar write.
    /// </summary>
    private static string Beacon(bool on) => IE("LIGHTS_EXT_BEACON", on ? 0 : 1);
    private static string LandingLights(bool on) => Set("INI_LIGHTS_LANDING", on ? 0 : 1);

    /// <summary>
    /// Switches the APU master on, waits three seconds, then sets the start button lvar to 1; being
    /// a field, the PRELIMINARY COCKPIT PREP and AFTER LANDING rows share one string.
    /// </summary>
    private static readonly string ApuStart = $"{ApuMaster(true)} (SPLIT:3000) {Set("INI_APU_START_BUTTON", 1)}";
    /// <summary>
    /// Position 0 of the runway turn-off light event, which the TAXI and AFTER LANDING rows use for
    /// ON.
    /// </summary>
    private static readonly string TurnoffOn = IE("LIGHTS_EXT_TURNOFF", 0);

    /// <summary>
    /// Each row gives section, sequence number, item text, expected setting, script and a flag that
    /// is true only for the rows from TAKE-OFF through LANDING. Rows are not sorted by sequence
    /// within a section, because For looks them up by value. This field must stay below FuelPumps,
    /// AntiIceOff, WipersOff, ApuStart and TurnoffOn: static initializers run in textual order, so
    /// if it were moved above them, those fields would still be null while the table is built.
    /// </summary>
    public static readonly A380ChecklistCommands.Step[] Steps =
    {
        // ── Cockpit preparation ──
        new("PRELIMINARY COCKPIT PREP", 1, "ENG MASTERS 1,2,3,4", "OFF", Masters(false, 1, 2, 3, 4), false),
        new("PRELIMINARY COCKPIT PREP", 20, "ECAM RDL - PRESS & HOLD 3 S", "ON", Press("PED_ECP_RCL", 3000), false),
        new("PRELIMINARY COCKPIT PREP", 24, "APU AGENT PB", "IN & FIREGUARDED", IE("FIRE_PB_APU_COVER", 0), false),
        new("PRELIMINARY COCKPIT PREP", 26, "ENG FIRE PBs", "IN & FIREGUARDED", string.Join(" ", Enumerable.Range(1, 4).Select(n => IE($"FIRE_PB_ENG_{n}_COVER", 0))), false),
        new("PRELIMINARY COCKPIT PREP", 33, "XBLEED SELECTOR", "AUTO", IE("AIR_XBLEED", 1), false),
        new("PRELIMINARY COCKPIT PREP", 42, "OXYGEN CREW SUPPLY", "ON", IE("OXYGEN_CREW_SUPPLY", 0), false),
        new("PRELIMINARY COCKPIT PREP", 44, "PROBE & WINDOW HEAT", "AUTO", IE("ANTI_ICE_PROBE_WINDOW_HEAT", 1), false),
        new("PRELIMINARY COCKPIT PREP", 46, "ELT", "ARMED", IE("ELT", 1), false),
        new("PRELIMINARY COCKPIT PREP", 47, "EXT LTG - STROBE", "AUTO", Strobe(1), false),
        new("PRELIMINARY COCKPIT PREP", 50, "SEAT BELTS", "ON", SeatBelts(0), false),
        new("PRELIMINARY COCKPIT PREP", 51, "NO MOBILE - EMER EXIT LT", "AUTO", $"{IE("SIGNS_NO_MOBILE", 1)} {IE("SIGNS_EMER_EXIT", 1)}", false),
        new("PRELIMINARY COCKPIT PREP", 2, "ENG START SELECTOR", "NORM", Ignition(1), false),
        new("PRELIMINARY COCKPIT PREP", 4, "WIPERS", "OFF", WipersOff, false),
        new("PRELIMINARY COCKPIT PREP", 5, "BATTERIES", "CONNECT", Batteries(true), false),
        new("PRELIMINARY COCKPIT PREP", 6, "EXT PWR (EFB - 3-1-4)", "ON", ExternalPower(true), false),
        new("PRELIMINARY COCKPIT PREP", 30, "APU MASTER", "ON", ApuMaster(true), false),
        new("PRELIMINARY COCKPIT PREP", 31, "APU START", "ON (+ S)", ApuStart, false),
        new("PRELIMINARY COCKPIT PREP", 32, "APU BLEED", "ON", ApuBleed(true), false),
        new("PRELIMINARY COCKPIT PREP", 45, "IR MODE SELECTORS", "NAV", Irs(1), false),
        new("PRELIMINARY COCKPIT PREP", 48, "BEACON", "ON", Beacon(true), false),
        new("PRELIMINARY COCKPIT PREP", 52, "ENG START SELECTOR", "NORM", Ignition(1), false),
        new("PRELIMINARY COCKPIT PREP", 55, "ALL BATTERIES", "OFF THEN ON", $"{Batteries(false)} (SPLIT:2000) {Batteries(true)}", false),
        new("PRELIMINARY COCKPIT PREP", 56, "ALL FUEL PUMPS", "ON", AllFuelPumps(true), false),

        new("COCKPIT PREPARATION", 3, "CVR TEST", "PERFORM", Press("CVR_TEST", 3000), false),
        new("COCKPIT PREPARATION", 9, "PARK BRK", "ON", IE("PED_PARK_BRK", 1), false),
        new("COCKPIT PREPARATION", 14, "ENG MASTERS 1-2-3-4", "OFF", Masters(false, 1, 2, 3, 4), false),

        // ── Before start & engine start ──
        new("BEFORE START", 5, "EXT POWER", "DISCONNECT", ExternalPower(false), false),
        new("ENGINE START - CHOOSE ONE", 2, "APU BLEED SOURCE", "ON", ApuBleed(true), false),
        new("ENGINE START - CHOOSE ONE", 6, "ENG START SELECTOR", "START", Ignition(2), false),
        new("ENGINE START - CHOOSE ONE", 7, "ENG MASTER 1 THEN 2", "ON", $"{Masters(true, 1)} (SPLIT:1000) {Masters(true, 2)}", false),
        new("ENGINE START - CHOOSE ONE", 8, "ENG 1 & 2 AT IDLE; MASTER 3 THEN 4", "ON", $"{Masters(true, 3)} (SPLIT:1000) {Masters(true, 4)}", false),

        // ── After start ──
        new("AFTER START", 1, "ENG START SELECTOR", "NORM", Ignition(1), false),
        new("AFTER START", 2, "APU BLEED", "OFF", ApuBleed(false), false),
        new("AFTER START", 4, "APU MASTER", "OFF", ApuMaster(false), false),
        new("AFTER START", 6, "RUDDER TRIM", "ZERO", Press("PED_RUD_TRIM_RESET", 300), false),

        // ── Taxi ──
        new("TAXI", 2, "NOSE RWY TURNLIGHTS", "ON", $"{Nose(1)} {TurnoffOn}", false),
        new("TAXI", 3, "PARK BRK", "OFF", IE("PED_PARK_BRK", 0), false),
        new("TAXI", 6, "TO CONFIG", "PRESS TO TEST", "1 (>L:PUSH_ECAM_TOCONFIG, Bool) (SPLIT:150) 0 (>L:PUSH_ECAM_TOCONFIG, Bool)", false),
        new("TAXI", 9, "ENTERING RWY - LANDING RWY", "ON", $"{LandingLights(true)} {TurnoffOn}", false),
        new("TAXI", 10, "STROBE", "ON", Strobe(0), false),

        // ── Take-off & climb ──
        new("TAKE-OFF", 14, "APU BLEED - APU", "OFF (IF USED)", $"{ApuBleed(false)} (SPLIT:500) {ApuMaster(false)}", true),
        new("TAKE-OFF", 15, "APU MASTER", "OFF", ApuMaster(false), true),
        new("AUTOPILOT - CLIMB", 2, "HDG KNOB", "PUSH (NAV)", Press("FCU_HDG_KNOB_PUSH", 150), true),
        new("AUTOPILOT - CLIMB", 3, "ALT KNOB", "PUSH (CLB)", Press("FCU_ALT_KNOB_PUSH", 150), true),
        new("AUTOPILOT - CLIMB", 4, "SPD KNOB", "PUSH (MANAGED)", Press("FCU_SPD_KNOB_PUSH", 150), true),
        new("AUTOPILOT - CLIMB", 8, "10,000 FT - LAND LTS", "OFF", LandingLights(false), true),

        // ── Descent & approach ──
        new("DESCENT", 1, "ALT - DES", "LOWER - PUSH", Press("FCU_ALT_KNOB_PUSH", 150), true),
        new("DESCENT", 5, "20,000 FT - SEAT BELTS", "ON", SeatBelts(0), true),
        new("DESCENT", 7, "10,000 FT - LAND LTS", "ON", LandingLights(true), true),
        new("APPROACH CONFIGURATION", 11, "APPR", "PRESS", Press("FCU_APPR", 150), true),

        // ── Landing roll ──
        new("LANDING", 1, "AP", "DISCONNECT (MANUAL LDG)", Press("SIDE_STICK_DISCO_CPT", 200), true),

        // ── Taxi in & parked ──
        new("AFTER LANDING", 3, "APU MASTER - START", "ON (+ S)", ApuStart, false),
        new("AFTER LANDING", 5, "STROBE - RWY TURNOFF", "AUTO - ON", $"{Strobe(1)} {TurnoffOn}", false),
        new("AFTER LANDING", 6, "LAND - NOSE", "OFF - TAXI", $"{LandingLights(false)} {Nose(1)}", false),
        new("PARKING", 2, "ANTI-ICE", "OFF", AntiIceOff, false),
        new("PARKING", 3, "APU BLEED", "ON", ApuBleed(true), false),
        new("PARKING", 4, "ENG MASTER 1-2-3-4", "OFF", Masters(false, 1, 2, 3, 4), false),
        new("PARKING", 5, "SEAT BELTS", "OFF", SeatBelts(2), false),
        new("PARKING", 6, "BEACON", "OFF", Beacon(false), false),
        new("PARKING", 7, "ALL FUEL PUMPS", "OFF", AllFuelPumps(false), false),
        new("SECURING", 1, "OXYGEN CREW SUPPLY", "OFF", IE("OXYGEN_CREW_SUPPLY", 2), false),
        new("SECURING", 2, "IR MODE SELECTORS", "OFF", Irs(0), false),
        new("SECURING", 4, "APU BLEED - APU MASTER", "OFF", $"{ApuBleed(false)} (SPLIT:500) {ApuMaster(false)}", false),
        new("SECURING", 5, "EMER EXIT LT - NO MOBILE", "OFF", $"{IE("SIGNS_EMER_EXIT", 2)} {IE("SIGNS_NO_MOBILE", 2)}", false),
        new("SECURING", 7, "BAT 1 - BAT 2 - APU BAT", "OFF", Batteries(false), false),
    };
}
