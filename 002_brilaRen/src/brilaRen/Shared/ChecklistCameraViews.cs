/*
 * Maps a simulator RPN command string to one of the camera view slot numbers declared below, or
 * null when no view applies. Commands that fire a ROTOR_BRAKE event are read by their numeric
 * event value, which is turned into a switch id and bucketed by range. All other commands are read
 * by the name of their first "(>L:" variable, which is matched against the Areas prefix table.
 */
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

public static class ChecklistCameraViews
{
    public const int Overhead = 1;
    public const int Pedestal = 2;
    public const int Mcdu = 3;
    public const int Mcp = 4;
    public const int PilotView = 5;

    public const bool Enabled = true;

    public const string CockpitRpn = "(>K:VIEW_COCKPIT_FORWARD)";

    public static long? PmdgSwitchId(string rpn)
    {
        if (string.IsNullOrWhiteSpace(rpn)) return null;
        Match m = RotorBrakeRx.Match(rpn);
        // Group 1 is the run of three or more digits before (>K:ROTOR_BRAKE), with an optional "N
        // +" allowed in between. Integer division by 100 drops the last two digits: for example
        // "12345 (>K:ROTOR_BRAKE)" gives switch id 123, and "7201 1 + (>K:ROTOR_BRAKE)" gives 72.
        // Text without the event, or digits too large for a long, yield null.
        return m.Success && long.TryParse(m.Groups[1].Value, out long id) ? id / 100 : null;
    }

    private static int? PmdgSlot(string rpn)
    {
        // The arms are tried top to bottom, so 872 must come before the range arms or it would
        // fall into the >= 600 Pedestal bucket. Examples: 123 gives Overhead, 350 gives Mcp, 650
        // gives Pedestal, and anything from 450 to 599 gives null.
        return PmdgSwitchId(rpn) switch
        {
            null => null,
            872L => Overhead,
            < 300 => Overhead,
            < 450 => Mcp,
            >= 600 => Pedestal,
            _ => null
        };
    }

    public static int? SlotFor(string rpn)
    {
        if (string.IsNullOrWhiteSpace(rpn)) return null;
        // Any command that mentions ROTOR_BRAKE goes only through the switch-id path, even if it
        // also writes an L: variable.
        if (rpn.Contains("ROTOR_BRAKE", StringComparison.OrdinalIgnoreCase)) return PmdgSlot(rpn);
        int at = rpn.IndexOf("(>L:", StringComparison.OrdinalIgnoreCase);
        if (at < 0) return null;
        // Skipping four characters drops the "(>L:" marker itself, so the prefixes are compared
        // against the bare variable name. Only the first L: write in the string is examined.
        string rest = rpn.Substring(at + 4);

        // The first matching prefix wins, so the table's order decides overlaps. For example
        // "(>L:S_FCU_HDG)" leaves "S_FCU_HDG", which matches "S_FCU_" and returns Mcp.
        // "S_FC_FLAPS" does not match "S_FCU_" because the fifth character differs.
        foreach ((string prefix, int slot) in Areas)
            if (rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return slot;
        return null;
    }

    private static readonly (string prefix, int slot)[] Areas =
    {
        ("S_OH_", Overhead),
        ("S_FC_FLAPS", Pedestal),
        ("A_FC_SPEEDBRAKE", Pedestal),
        ("S_ENG_MASTER", Pedestal),
        ("S_ENG_MODE", Pedestal),
        ("S_ECAM_", Pedestal),
        ("S_XPDR_", Pedestal),
        ("S_WR_", Pedestal),
        ("S_MIP_PARKING_BRAKE", Pedestal),
        ("S_CDU", Mcdu),
        ("S_FCU_", Mcp),
    };

    private static readonly Regex RotorBrakeRx =
        new(@"(\d{3,})(?:\s+\d+\s+\+)?\s*\(>K:ROTOR_BRAKE\)", RegexOptions.IgnoreCase);
}
