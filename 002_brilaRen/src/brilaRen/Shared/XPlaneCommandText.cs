using System.Globalization;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// The notation checklists use to drive X-Plane inside a piece's own text:
/// <c>(XP:dataref[=value])</c> a dataref write, <c>(XPCMD:command)</c> a
/// command, <c>(IE:parameter=value)</c> an Instructor Enhanced parameter.
/// Several in one piece are a sequence, run in order.
/// </summary>
public static class XPlaneCommandText
{
    /// <summary>One command or one dataref write inside a piece's text.</summary>
    public sealed record Step(bool IsCommand, string Name, double Value);

    /// <summary>The piece's commands and dataref writes, in order.</summary>
    public static List<Step> Steps(string? piece)
    {
        var list = new List<Step>();
        // Null text is treated as empty, giving an empty list.
        foreach (Match m in TokenRx.Matches(piece ?? ""))
        {
            // Group 1 is either XP or XPCMD; an XPCMD with a value still keeps that value.
            var isCommand = m.Groups[1].Value == "XPCMD";
            // An XP write without a value is skipped.
            if (!isCommand && !m.Groups[3].Success)
            {
                continue;
            }
            // The regex allows only digits, an optional minus and an optional decimal part, so an
            // invariant-culture parse cannot fail on a matched group.
            var value = m.Groups[3].Success
                ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                : 0.0;
            list.Add(new Step(isCommand, m.Groups[2].Value, value));
        }
        return list;
    }

    /// <summary>The value each dataref is written to by the piece; where a
    /// dataref is written more than once, the last value.</summary>
    public static Dictionary<string, double> Targets(string? command)
    {
        // Names are matched case-sensitively here, while SwitchNames ignores case.
        var targets = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var step in Steps(command))
        {
            if (!step.IsCommand)
            {
                // A later write overwrites an earlier one, so the last value wins.
                targets[step.Name] = step.Value;
            }
        }
        return targets;
    }

    /// <summary>Whether the text holds at least one XP token.</summary>
    public static bool IsXPlane(string? command)
        => !string.IsNullOrEmpty(command) && TokenRx.IsMatch(command);

    /// <summary>The piece's text with its XP tokens removed: the short
    /// instruction the checklist shows.</summary>
    public static string Strip(string? piece) => TokenRx.Replace(piece ?? "", "").Trim();

    /// <summary>The command with every 0/1 value of its XP writes and IE
    /// parameters flipped, so that it undoes what the command did.
    /// <b>null</b> where there is nothing to flip, or where a value other
    /// than 0 or 1 is written.</summary>
    public static string? Inverted(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var n = 0;
        var other = false;
        string Flip(string v)
        {
            if (v == "0") { n++; return "1"; }
            if (v == "1") { n++; return "0"; }
            other = true;
            return v;                                             // retained value: unchanged
        }
        // Only XP writes that have a value are flipped; XPCMD tokens and XP tokens without a value
        // are copied as they are.
        var inverted = TokenRx.Replace(command, m =>
            m.Groups[1].Value == "XP" && m.Groups[3].Success
                ? $"(XP:{m.Groups[2].Value}={Flip(m.Groups[3].Value)})" : m.Value);

        // IE tokens are handled separately, because TokenRx does not match them.
        inverted = IeRx.Replace(inverted,
            m => $"(IE:{m.Groups[1].Value}={Flip(m.Groups[2].Value)})");
        // Any value other than exactly "0" or "1", such as "1.0" or "2", makes the whole inversion
        // null, even when other tokens flipped.
        if (n <= 0 || other)
        {
            return null;
        }
        return inverted.Trim();
    }

    /// <summary>The names the command writes a value to: its XP dataref
    /// writes and its Instructor Enhanced parameters.</summary>
    /// <returns>Each name prefixed by its kind: <c>XP:</c> a dataref,
    /// <c>IE:</c> an Instructor Enhanced parameter.</returns>
    public static HashSet<string> SwitchNames(string? command)
    {
        // Because case is ignored, names that differ only in case collapse into one entry.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in Steps(command))
        {
            if (!step.IsCommand)
            {
                names.Add("XP:" + step.Name);
            }
        }
        foreach (Match m in IeRx.Matches(command ?? ""))
        {
            names.Add("IE:" + m.Groups[1].Value);
        }
        return names;
    }

    /// <summary>One XP token: a dataref with an optional value, or a
    /// command. The value may be negative.</summary>
    public static readonly Regex TokenRx = new(
        @"\((XP|XPCMD):([A-Za-z0-9_/\[\]\.\-]+)(?:=(-?\d+(?:\.\d+)?))?\)",
        RegexOptions.Compiled);

    /// <summary>An Instructor Enhanced parameter set to a value.</summary>
    private static readonly Regex IeRx = new(
        @"\(IE:([A-Za-z0-9_]+)=(-?\d+(?:\.\d+)?)\)",
        RegexOptions.Compiled);
}
