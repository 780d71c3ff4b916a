using System.Globalization;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// Maps PMDG 777 switch ids to the SDK field names their state is read from; array fields use the
/// bracketed index, e.g. id 10 reads "ELEC_Gen_Sw_ON[1]".
/// </summary>
public static class Pmdg777Switches
{
    /// <summary>
    /// Keys are not in order and landing light ids 23 and 24 map to indices 2 and 1, so never
    /// derive a field from an id's position.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> FieldOfSwitch = new Dictionary<int, string>
    {
        [1] = "ELEC_Battery_Sw_ON", [2] = "ELEC_APUGen_Sw_ON",
        [5] = "ELEC_BusTie_Sw_AUTO[0]", [6] = "ELEC_BusTie_Sw_AUTO[1]",
        [9] = "ELEC_Gen_Sw_ON[0]", [10] = "ELEC_Gen_Sw_ON[1]",
        [11] = "ELEC_BackupGen_Sw_ON[0]", [12] = "ELEC_BackupGen_Sw_ON[1]",
        [17] = "ELEC_IFEPassSeatsSw", [18] = "ELEC_CabUtilSw",
        [39] = "HYD_PrimaryEngPump_Sw_ON[0]", [40] = "HYD_PrimaryElecPump_Sw_ON[0]",
        [41] = "HYD_PrimaryElecPump_Sw_ON[1]", [42] = "HYD_PrimaryEngPump_Sw_ON[1]",
        [45] = "ICE_WindowHeat_Sw_ON[0]", [46] = "ICE_WindowHeat_Sw_ON[1]",
        [47] = "ICE_WindowHeat_Sw_ON[2]", [48] = "ICE_WindowHeat_Sw_ON[3]",
        [51] = "COMM_ServiceInterphoneSw",
        [54] = "FCTL_ThrustAsymComp_Sw_AUTO", [55] = "FCTL_PrimFltComputersSw_AUTO",
        [59] = "ADIRU_Sw_On",
        [90] = "ENG_EECMode_Sw_NORM[0]", [92] = "ENG_EECMode_Sw_NORM[1]",
        [96] = "ENG_Autostart_Sw_ON",
        [103] = "FUEL_PumpFwd_Sw[0]", [104] = "FUEL_PumpFwd_Sw[1]",
        [105] = "FUEL_PumpAft_Sw[0]", [106] = "FUEL_PumpAft_Sw[1]",
        [107] = "FUEL_CrossFeedFwd_Sw", [108] = "FUEL_CrossFeedAft_Sw",
        [109] = "FUEL_PumpCtr_Sw[0]", [110] = "FUEL_PumpCtr_Sw[1]",
        [22] = "LTS_LandingLights_Sw_ON[0]", [23] = "LTS_LandingLights_Sw_ON[2]",
        [24] = "LTS_LandingLights_Sw_ON[1]", [27] = "LTS_Storm_Sw_ON",
        [114] = "LTS_Beacon_Sw_ON", [115] = "LTS_NAV_Sw_ON", [116] = "LTS_Logo_Sw_ON",
        [117] = "LTS_Wing_Sw_ON", [119] = "LTS_RunwayTurnoff_Sw_ON[0]",
        [120] = "LTS_RunwayTurnoff_Sw_ON[1]", [121] = "LTS_Taxi_Sw_ON", [122] = "LTS_Strobe_Sw_ON",
        [127] = "AIR_OutflowValve_Sw_AUTO[0]", [128] = "AIR_OutflowValve_Sw_AUTO[1]",
        [129] = "AIR_EngBleedAir_Sw_AUTO[0]", [130] = "AIR_EngBleedAir_Sw_AUTO[1]",
        [131] = "AIR_APUBleedAir_Sw_AUTO", [132] = "AIR_IsolationValve_Sw[0]",
        [133] = "AIR_CtrIsolationValve_Sw", [134] = "AIR_IsolationValve_Sw[1]",
        [135] = "AIR_Pack_Sw_AUTO[0]", [136] = "AIR_Pack_Sw_AUTO[1]",
        [137] = "AIR_TrimAir_Sw_On[0]", [138] = "AIR_TrimAir_Sw_On[1]",
        [142] = "AIR_RecircFan_Sw_On[0]", [143] = "AIR_RecircFan_Sw_On[1]",
        [144] = "AIR_EquipCooling_Sw_AUTO", [145] = "AIR_Gasper_Sw_On",
        [202] = "MCP_FD_Sw_On[0]", [204] = "MCP_ATArm_Sw_On[0]", [205] = "MCP_ATArm_Sw_On[1]",
        [230] = "MCP_FD_Sw_On[1]",
        [515] = "BRAKES_ParkingBrakeLeverOn",
        [520] = "ENG_FuelControl_Sw_RUN[0]", [521] = "ENG_FuelControl_Sw_RUN[1]",
    };

    /// <summary>
    /// Group 1 is the switch id before the trailing "01", so "10901 (&gt;K:ROTOR_BRAKE)" yields id
    /// 109; the greedy digits leave exactly the last "01" for the literal.
    /// </summary>
    private static readonly Regex ClickRx = new(@"(\d+)01\s*\(>K:ROTOR_BRAKE\)");

    /// 777 aircraft name, e.g.
    /// "PMDG 777-200ER: United Airlines".
    public static bool Is777(string? name) =>
        !string.IsNullOrEmpty(name) &&
        name.Contains("777", StringComparison.OrdinalIgnoreCase);

    /// Offset field names a click command writes, or null when the
    /// command isn't a pure PMDG switch click.
    public static List<string>? FieldsOf(string command)
    {
        // Null from here means the command holds something other than PMDG clicks, and that
        // rejection passes straight through.
        var ids = AircraftScripts.PmdgClickIds(command);
        if (ids == null) return null;
        var fields = new List<string>();
        foreach (var id in ids)
        {
            // One unmapped switch makes the whole command unusable, rather than returning a
            // partial field list.
            if (!FieldOfSwitch.TryGetValue(id, out var f)) return null;
            fields.Add(f);
        }
        return fields;
    }

    /// The command with each click wrapped in a guard that holds only
    /// while its field doesn't read the given value yet:
    /// "(PMDG:FIELD!=value) 10901 (>K:ROTOR_BRAKE)" — repeated clicks
    /// stop on their own once the switch moves. Null when a clicked
    /// switch has no value given.
    public static string? Guarded(string command, IReadOnlyDictionary<int, double> values)
    {
        // Checked first so a command with an unmapped switch is refused before any rewriting
        // happens.
        if (FieldsOf(command) == null) return null;
        var missing = false;
        var guarded = ClickRx.Replace(command, m =>
        {
            // The click pattern captures only digits, so this parse cannot fail on a matched
            // click.
            var id = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // The click stays unwrapped here, but the flag discards the whole result below so no
            // half-guarded command escapes.
            if (!values.TryGetValue(id, out var v)) { missing = true; return m.Value; }
            // Values print with up to three decimals and invariant culture, e.g. 1.0 becomes "1"
            // and 0.5 "0.5", so the guard grammar's number pattern can read them back.
            return $"(PMDG:{FieldOfSwitch[id]}!=" +
                   $"{v.ToString("0.###", CultureInfo.InvariantCulture)}) {m.Value}";
        });
        return missing ? null : guarded;
    }

    /// A click command that sets every switch in the command to `on` —
    /// PMDG clicks toggle, so this self-guards too: a switch already
    /// moved by the pilot isn't clicked again. Null when the command
    /// isn't a pure PMDG switch click (a switch this table doesn't map).
    public static string? OnOffCommand(string? command, bool on)
    {
        // FieldsOf also rejects a command with no PMDG clicks, so ids below is set whenever this
        // check passes.
        if (command == null || FieldsOf(command) == null) return null;
        var ids = AircraftScripts.PmdgClickIds(command);
        // Distinct keeps ToDictionary from throwing when the same switch is clicked more than once
        // in the command.
        var values = ids.Distinct().ToDictionary(id => id, _ => on ? 1.0 : 0.0);
        return Guarded(command, values);
    }
}
