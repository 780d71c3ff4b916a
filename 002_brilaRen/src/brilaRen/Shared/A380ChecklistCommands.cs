// Table-driven mapping from an FBW A380X checklist item (description + sequence, as read from
// `pilot.sequenceChecklist`) to its MSFS LVar/K-event RPN. Pure data, no MSFS-SDK dependency.
using System.Linq;

namespace brilaRen.Shared;

/// <summary>
/// Static lookup table: Steps holds each automated checklist row, built once from the helper
/// methods below, and For returns the row whose section title and sequence number match the
/// caller's, or null when none does.
/// </summary>
public static class A380ChecklistCommands
{
    /// <summary>
    /// Section and Seq form the lookup key used by For, Item and Action are display text, and Rpn
    /// is the command string sent for the row; InFlight is true only on the TAKE-OFF, AUTOPILOT -
    /// CLIMB, DESCENT, APPROACH CONFIGURATION and LANDING rows.
    /// </summary>
    public sealed record Step(string Section, int Seq, string Item, string Action, string Rpn, bool InFlight);

    /// <summary>
    /// These titles are compared with the incoming description, ignoring case, after it is trimmed;
    /// any change in spelling or punctuation, such as the hyphen in TAKE-OFF, leaves every row of
    /// that section unmatched.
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

    /// <summary>
    /// Builds one Bool LVar write; for example Set("X", 1) yields "1 (&gt;L:X, Bool)", and the
    /// other helpers join several of these with single spaces.
    /// </summary>
    private static string Set(string lvar, int value) => $"{value} (>L:{lvar}, Bool)";
    /// <summary>
    /// Emits four writes in the order BAT_1, BAT_ESS, BAT_2, BAT_APU, each with 1 for on and 0 for
    /// off.
    /// </summary>
    private static string Batteries(bool on) => string.Join(" ",
        new[] { "BAT_1", "BAT_ESS", "BAT_2", "BAT_APU" }.Select(b => Set("A32NX_OVHD_ELEC_" + b + "_PB_IS_AUTO", on ? 1 : 0)));
    /// <summary>
    /// When turning on, each of the four units is pushed only if its availability LVar reads true;
    /// for n = 2 this gives "(L:A32NX_EXT_PWR_AVAIL:2, Bool) if{ 1
    /// (&gt;L:A32NX_OVHD_ELEC_EXT_PWR_2_PB_IS_ON, Bool) }", since doubled braces become literal
    /// braces. When turning off, all four are cleared without a check.
    /// </summary>
    private static string ExternalPower(bool on) => string.Join(" ",
        Enumerable.Range(1, 4).Select(n => on
            ? $"(L:A32NX_EXT_PWR_AVAIL:{n}, Bool) if{{ 1 (>L:A32NX_OVHD_ELEC_EXT_PWR_{n}_PB_IS_ON, Bool) }}"
            : Set($"A32NX_OVHD_ELEC_EXT_PWR_{n}_PB_IS_ON", 0)));
    private static string ApuMaster(bool on) => Set("A32NX_OVHD_APU_MASTER_SW_PB_IS_ON", on ? 1 : 0);
    private static string ApuBleed(bool on) => Set("A32NX_OVHD_PNEU_APU_BLEED_PB_IS_ON", on ? 1 : 0);
    /// <summary>
    /// Writes the same mode value to all three IR knobs; Steps pass 1 for NAV and 0 for OFF.
    /// </summary>
    private static string Adirs(int mode) => string.Join(" ",
        Enumerable.Range(1, 3).Select(n => $"{mode} (>L:A32NX_OVHD_ADIRS_IR_{n}_MODE_SELECTOR_KNOB, Enum)"));
    // XMLVAR_ENG_MODE_SEL + TURBINE_IGNITION_SWITCH_SETn: mode 1 = norm, mode 2 = start.
    private static string EngineMode(int mode) => $"{mode} (>L:XMLVAR_ENG_MODE_SEL, Bool) " +
        string.Join(" ", Enumerable.Range(1, 4).Select(n => $"{mode} (>K:TURBINE_IGNITION_SWITCH_SET{n})"));
    /// <summary>
    /// Acts only when fuel valve n reads closed. It opens the valve and toggles starter n only if
    /// the starter reads off, so running the row twice does not toggle the starter back.
    /// </summary>
    private static string MasterOn(int n) =>
        $"(A:FUELSYSTEM VALVE SWITCH:{n}, Bool) ! if{{ {n} (>K:FUELSYSTEM_VALVE_OPEN) (A:GENERAL ENG STARTER:{n}, Bool) ! if{{ (>K:TOGGLE_STARTER{n}) }} }}";
    /// <summary>
    /// Mirror of MasterOn: acts only when the valve is open, closes it, and toggles the starter
    /// only if it reads engaged.
    /// </summary>
    private static string MasterOff(int n) =>
        $"(A:FUELSYSTEM VALVE SWITCH:{n}, Bool) if{{ {n} (>K:FUELSYSTEM_VALVE_CLOSE) (A:GENERAL ENG STARTER:{n}, Bool) if{{ (>K:TOGGLE_STARTER{n}) }} }}";
    /// <summary>
    /// Both write a numeric switch position. The AUTO row passes 1 and the securing OFF row passes
    /// 2.
    /// </summary>
    private static string EmerExit(int pos) => $"{pos} (>L:XMLVAR_SWITCH_OVHD_INTLT_EMEREXIT_Position, Number)";
    private static string NoMobile(int pos) => $"{pos} (>L:XMLVAR_SWITCH_OVHD_INTLT_NOSMOKING_Position, Number)";
    /// <summary>
    /// Passes 1 or 0 as the parameter of the BEACON_LIGHTS_SET event rather than writing an LVar.
    /// </summary>
    private static string Beacon(bool on) => $"{(on ? 1 : 0)} (>K:BEACON_LIGHTS_SET)";

    // APU start: APU master ON, wait, then press the A32NX_OVHD_APU_START_PB_IS_ON LVar.
    private static readonly string ApuStart = ApuMaster(true) + " (SPLIT:3000) " + Set("A32NX_OVHD_APU_START_PB_IS_ON", 1);

    /// <summary>
    /// Applies MasterOff to engines 1 through 4 and is shared by three rows: the preliminary,
    /// cockpit preparation and parking ENG MASTERS OFF rows.
    /// </summary>
    private static readonly string AllMastersOff = string.Join(" ", Enumerable.Range(1, 4).Select(MasterOff));

    /// <summary>
    /// Sets switch position 0 and sends the toggle only when the sim alert switch reads 0, so the
    /// toggle always ends at 1. SeatBeltsOff uses position 2 and toggles only from 1.
    /// </summary>
    private static readonly string SeatBeltsOn =
        "0 (>L:XMLVAR_SWITCH_OVHD_INTLT_SEATBELT_Position, Number) (A:CABIN SEATBELTS ALERT SWITCH, Bool) 0 == if{ (>K:CABIN_SEATBELTS_ALERT_SWITCH_TOGGLE) }";
    private static readonly string SeatBeltsOff =
        "2 (>L:XMLVAR_SWITCH_OVHD_INTLT_SEATBELT_Position, Number) (A:CABIN SEATBELTS ALERT SWITCH, Bool) 1 == if{ (>K:CABIN_SEATBELTS_ALERT_SWITCH_TOGGLE) }";

    /// <summary>
    /// For each engine whose anti-ice reads on, and then for the wing through the structural deice
    /// switch, this sends the toggle event and flips the momentary pushbutton LVar by negating its
    /// current value. Systems that are already off are left untouched.
    /// </summary>
    private static readonly string AntiIceOff =
        string.Join(" ", Enumerable.Range(1, 4).Select(n =>
            $"(A:ENG ANTI ICE:{n}, Bool) if{{ 1 (>K:ANTI_ICE_TOGGLE_ENG{n}) (L:XMLVAR_Momentary_PUSH_OVHD_ANTIICE_ENG{n}_Pressed, Bool) ! (>L:XMLVAR_Momentary_PUSH_OVHD_ANTIICE_ENG{n}_Pressed, Bool) }}")) +
        " (A:STRUCTURAL DEICE SWITCH, Bool) if{ 1 (>K:TOGGLE_STRUCTURAL_DEICE) (L:XMLVAR_Momentary_PUSH_OVHD_ANTIICE_WING_Pressed, Bool) ! (>L:XMLVAR_Momentary_PUSH_OVHD_ANTIICE_WING_Pressed, Bool) }";

    /// <summary>
    /// Only these rows are automated, and sequence numbers may skip. Each Section and Seq pair
    /// appears once, so For finds at most one row; a duplicate pair would make the later row
    /// unreachable. A (SPLIT:n) marker divides an Rpn into the parts before and after it, as in the
    /// battery OFF THEN ON row.
    /// </summary>
    public static readonly Step[] Steps = new[]
    {
        // ---------------- PRELIMINARY COCKPIT PREP ----------------
        new Step(Prelim, 1,  "ENG MASTERS 1,2,3,4", "OFF", AllMastersOff, false),
        new Step(Prelim, 2,  "ENG START SELECTOR", "NORM", EngineMode(1), false),
        new Step(Prelim, 5,  "BATTERIES", "CONNECT", Batteries(true), false),
        new Step(Prelim, 6,  "EXT PWR (EFB - 3-1-4)", "ON", ExternalPower(true), false),
        new Step(Prelim, 30, "APU MASTER", "ON", ApuMaster(true), false),
        new Step(Prelim, 31, "APU START", "ON (+ S)", ApuStart, false),
        new Step(Prelim, 32, "APU BLEED", "ON", ApuBleed(true), false),
        new Step(Prelim, 45, "IR MODE SELECTORS", "NAV", Adirs(1), false),
        new Step(Prelim, 48, "BEACON", "ON", Beacon(true), false),
        new Step(Prelim, 50, "SEAT BELTS", "ON", SeatBeltsOn, false),
        new Step(Prelim, 51, "NO MOBILE - EMER EXIT LT", "AUTO", NoMobile(1) + " " + EmerExit(1), false),
        new Step(Prelim, 52, "ENG START SELECTOR", "NORM", EngineMode(1), false),
        new Step(Prelim, 55, "ALL BATTERIES", "OFF THEN ON", Batteries(false) + " (SPLIT:2000) " + Batteries(true), false),

        // ---------------- COCKPIT PREPARATION ----------------
        new Step(Cockpit, 14, "ENG MASTERS 1-2-3-4", "OFF", AllMastersOff, false),

        // ---------------- BEFORE START ----------------
        new Step(BeforeStart, 5, "EXT POWER", "DISCONNECT", ExternalPower(false), false),

        // ---------------- ENGINE START - CHOOSE ONE ----------------
        new Step(EngStart, 2, "APU BLEED SOURCE", "ON", ApuBleed(true), false),
        new Step(EngStart, 6, "ENG START SELECTOR", "START", EngineMode(2), false),
        new Step(EngStart, 7, "ENG MASTER 1 THEN 2", "ON", MasterOn(1) + " (SPLIT:1000) " + MasterOn(2), false),
        new Step(EngStart, 8, "ENG 1 & 2 AT IDLE; MASTER 3 THEN 4", "ON", MasterOn(3) + " (SPLIT:1000) " + MasterOn(4), false),

        // ---------------- AFTER START ----------------
        new Step(AfterStart, 1, "ENG START SELECTOR", "NORM", EngineMode(1), false),
        new Step(AfterStart, 2, "APU BLEED", "OFF", ApuBleed(false), false),
        new Step(AfterStart, 4, "APU MASTER", "OFF", ApuMaster(false), false),

        // ---------------- TAXI ----------------
        new Step(Taxi, 6, "TO CONFIG", "PRESS TO TEST", "1 (>L:A32NX_BTN_TOCONFIG, Bool) (SPLIT:100) 0 (>L:A32NX_BTN_TOCONFIG, Bool)", false),

        // ---------------- TAKE-OFF ----------------
        new Step(TakeOff, 14, "APU BLEED - APU", "OFF (IF USED)", ApuBleed(false) + " (SPLIT:500) " + ApuMaster(false), true),
        new Step(TakeOff, 15, "APU MASTER", "OFF", ApuMaster(false), true),

        // ---------------- AUTOPILOT - CLIMB ----------------
        // FCU knob pushes go through the A32NX FCU K-events.
        new Step(ApClimb, 2, "HDG KNOB", "PUSH (NAV)", "1 (>K:A32NX.FCU_HDG_PUSH)", true),
        new Step(ApClimb, 3, "ALT KNOB", "PUSH (CLB)", "1 (>K:A32NX.FCU_ALT_PUSH)", true),
        new Step(ApClimb, 4, "SPD KNOB", "PUSH (MANAGED)", "1 (>K:A32NX.FCU_SPD_PUSH)", true),

        // ---------------- DESCENT ----------------
        new Step(Descent, 1, "ALT - DES", "LOWER - PUSH", "1 (>K:A32NX.FCU_ALT_PUSH)", true),
        new Step(Descent, 5, "20,000 FT - SEAT BELTS", "ON", SeatBeltsOn, true),

        // ---------------- APPROACH CONFIGURATION ----------------
        new Step(Approach, 11, "APPR", "PRESS", "1 (>K:A32NX.FCU_APPR_PUSH)", true),

        // ---------------- LANDING ----------------
        new Step(Landing, 1, "AP", "DISCONNECT (MANUAL LDG)", "1 (>K:A32NX.FCU_AP_DISCONNECT_PUSH)", true),

        // ---------------- AFTER LANDING ----------------
        new Step(AfterLanding, 3, "APU MASTER - START", "ON (+ S)", ApuStart, false),

        // ---------------- PARKING ----------------
        new Step(Parking, 2, "ANTI-ICE", "OFF", AntiIceOff, false),
        new Step(Parking, 3, "APU BLEED", "ON", ApuBleed(true), false),
        new Step(Parking, 4, "ENG MASTER 1-2-3-4", "OFF", AllMastersOff, false),
        new Step(Parking, 5, "SEAT BELTS", "OFF", SeatBeltsOff, false),
        new Step(Parking, 6, "BEACON", "OFF", Beacon(false), false),

        // ---------------- SECURING ----------------
        new Step(Securing, 2,  "IR MODE SELECTORS", "OFF", Adirs(0), false),
        new Step(Securing, 4,  "APU BLEED - APU MASTER", "OFF", ApuBleed(false) + " (SPLIT:500) " + ApuMaster(false), false),
        new Step(Securing, 5,  "EMER EXIT LT - NO MOBILE", "OFF", EmerExit(2) + " " + NoMobile(2), false),
        new Step(Securing, 7,  "BAT 1 - BAT 2 - APU BAT", "OFF", Batteries(false), false),
    };

    // Match on description + sequence so a renumbered or shifted row is treated as unknown
    // rather than silently driving the wrong switch.
    public static Step? For(string description, string sequence)
    {
        // Returns null for a null or blank description, or for a sequence that is null or not an
        // integer. The ?. operator passes null to TryParse, which fails, and " 31 " parses to 31.
        if (string.IsNullOrWhiteSpace(description) || !int.TryParse(sequence?.Trim(), out int seq))
            return null;
        // The description is compared with the section title, not the item text; for example "
        // before start " with sequence "5" returns the EXT POWER DISCONNECT row.
        string d = description.Trim();
        return Steps.FirstOrDefault(s => s.Seq == seq && string.Equals(s.Section, d, System.StringComparison.OrdinalIgnoreCase));
    }
}
