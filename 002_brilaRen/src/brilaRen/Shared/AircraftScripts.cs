using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// Sorts cockpit scripts into commands a checklist can use, toggles and scripts that cannot
/// be used, and builds guarded switch commands for PMDG aircraft.
/// </summary>
public static class AircraftScripts
{
    public const string PmdgLightPositions = "OFF=0;ON=100";

    private static readonly Regex WaitRx = new(@"\(WAIT:(\d+)\)", RegexOptions.IgnoreCase);
    /// <summary>
    /// The number before (&gt;IE:name) becomes the token's value, so "5 (&gt;IE:X)" turns into
    /// "(IE:X=5)".
    /// </summary>
    private static readonly Regex IeWriteRx = new(@"(-?\d+(?:\.\d+)?)\s*\(>IE:([A-Za-z0-9_]+)\)");
    private static readonly Regex IeTokenRx = new(@"\(IE:([A-Za-z0-9_]+)=(-?\d+(?:\.\d+)?|\{v\})\)");
    /// <summary>
    /// The third group keeps an optional ", unit" so WithValue can write it back unchanged.
    /// </summary>
    private static readonly Regex LWriteRx = new(@"(-?\d+(?:\.\d+)?|\{v\})\s*\(>L:([A-Za-z0-9_\.]+)(\s*,\s*[A-Za-z ]+)?\)");
    private static readonly Regex AnyLWriteRx = new(@"\(>L:([A-Za-z0-9_\.]+)");
    private static readonly Regex ToggleLabelRx = new(@"\bTOGGLE\b|_TOGGLE\b|_Toggle\b", RegexOptions.IgnoreCase);
    private static readonly Regex FlipRx = new(@"\)\s*!\s*\(>");
    /// <summary>
    /// Only the digits before the trailing 01 form the id: "4501 (&gt;K:ROTOR_BRAKE)" clicks switch
    /// 45.
    /// </summary>
    private static readonly Regex PmdgClickRx = new(@"(\d+)01\s*\(>K:ROTOR_BRAKE\)");
    private static readonly Regex SplitPieceRx = new(@"\(SPLIT:\d+\)");
    private static readonly Regex SwitchVarRx = new(@"L:switch_\d+_([A-Za-z0-9]+)");

    /// <summary>The words a control's position is given by; the one found earliest in an
    /// action wins.</summary>
    private static readonly string[] PositionWords =
    {
        "CUTOFF", "CUT-OFF", "OFF", "ON", "AUTO", "ARMED", "ARM", "RTO",
        "STBY", "STANDBY", "START", "RUN", "XPNDR", "TA/RA", "TA ONLY",
        "DOWN", "UP", "SET", "NORM", "MAX", "IDLE", "OPEN", "CLOSED",
        "RETRACT", "EXTEND", "PUSH",
    };

    public static ScriptCommand Classify(string group, string label, string script)
    {
        group ??= "";
        // Null and blank inputs are treated as empty so every later test works on a real string.
        script = (script ?? "").Trim();
        label = (label ?? "").Trim();

        // A bare "1" and separator labels with "-----" count as empty scripts.
        if (label.Length == 0 || script.Length == 0 || script == "1" || label.Contains("-----"))
            return new ScriptCommand(group, label, ScriptKind.NotUsable, script, "empty");

        // MobiFlight cannot send a B: event.
        if (script.Contains("(>B:", StringComparison.OrdinalIgnoreCase))
            return new ScriptCommand(group, label, ScriptKind.NotUsable, script,
                "a B: event - MobiFlight cannot send it");

        // A wait cannot be turned into a split once it sits inside an if{ } branch.
        if (WaitRx.IsMatch(script) && script.Contains("if{", StringComparison.Ordinal))
            return new ScriptCommand(group, label, ScriptKind.NotUsable, script, "waits inside a condition");

        // Turn waits into splits and input-event writes into tokens, then judge what is left.
        var expr = WaitRx.Replace(script, m => "(SPLIT:" + m.Groups[1].Value + ")");
        // Writes are tokenised before the read check, so any (IE:...) or (>IE:...) still left here
        // is a read.
        expr = IeWriteRx.Replace(expr, m => $"(IE:{m.Groups[2].Value}={m.Groups[1].Value})");
        if (Regex.IsMatch(expr, @"\(>?IE:[A-Za-z0-9_]+\)"))
            return new ScriptCommand(group, label, ScriptKind.NotUsable, script, "reads an input event");

        // Toggles: by label, and by the (@x) !  flip. A flip cannot be asked what it is.
        if (ToggleLabelRx.IsMatch(label) || FlipRx.IsMatch(expr))
            return new ScriptCommand(group, label, ScriptKind.Toggle, expr,
                "a toggle - the checklist wants a position");

        // Only expressions that passed every rejection above get here; an IE token makes the kind
        // InputEvent.
        var kind = IeTokenRx.IsMatch(expr) ? ScriptKind.InputEvent : ScriptKind.MobiFlight;
        return new ScriptCommand(group, label, kind, expr, "");
    }

    /// <summary>
    /// What a command writes: ("IE", name) for an input-event token, else ("L", name) for the
    /// first L: write anywhere in the expression.
    /// </summary>
    public static (string Kind, string Name)? WrittenVariable(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;

        // An IE token is preferred over an L: write when a command holds both.
        var ie = IeTokenRx.Match(command);
        if (ie.Success) return ("IE", ie.Groups[1].Value);

        var l = AnyLWriteRx.Match(command); // an anywhere L: write, with or without a value
        return l.Success ? ("L", l.Groups[1].Value) : null;
    }

    /// <summary>
    /// A command with its value replaced. Null unless the expression is a single IE token or a
    /// single L: write.
    /// </summary>
    public static string? WithValue(string command, double value)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;

        var expr = command.Trim();
        // Invariant culture keeps the decimal point a dot; 2.5 gives "2.5", and 1.23456 gives
        // "1.235".
        var v = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        var ies = IeTokenRx.Matches(expr);
        // The token must be the whole expression; a token inside a longer script is not rewritten.
        if (ies.Count == 1 && ies[0].Value == expr)
            return $"(IE:{ies[0].Groups[1].Value}={v})";

        var ls = LWriteRx.Matches(expr);
        // The extra count rejects scripts with a second L: write that LWriteRx did not match.
        if (ls.Count == 1 && ls[0].Value == expr && AnyLWriteRx.Matches(expr).Count == 1)
            return $"{v} (>L:{ls[0].Groups[2].Value}{ls[0].Groups[3].Value})";

        return null;
    }

    /// <summary>
    /// The ids of the switches a PMDG command clicks, in order: null when the
    /// expression is not a plain list of "{click}01 (>K:ROTOR_BRAKE)" clicks.
    /// </summary>
    public static List<int>? PmdgClickIds(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;

        var ids = new List<int>();
        // Each SPLIT-separated piece must be exactly one click; anything else in a piece rejects
        // the whole command.
        foreach (var piece in SplitPieceRx.Split(command))
        {
            var m = PmdgClickRx.Match(piece);
            if (!m.Success || piece.Trim() != m.Value.Trim() || !int.TryParse(m.Groups[1].Value, out var id))
                return null;
            ids.Add(id);
        }

        // An empty list is reported as null so callers test only one case.
        return ids.Count > 0 ? ids : null;
    }

    /// <summary>
    /// Each click with a known position gets a guard: it is clicked only when the switch is
    /// not already at that position.
    /// </summary>
    public static string PmdgGuarded(string command, string suffix, IReadOnlyDictionary<int, double> positions) =>
        PmdgClickRx.Replace(command, m =>
        {
            // The regex captures digits only, so the parse succeeds unless the id overflows int.
            var id = int.Parse(m.Groups[1].Value);
            // Clicks whose id has no known position are left as they were.
            return positions.TryGetValue(id, out var high)
                ? $"(L:switch_{id}_{suffix}, Number) {high.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} != if{{ {id}01 (>K:ROTOR_BRAKE) }}"
                : m.Value;
        });

    /// <summary>
    /// Whether the action takes the switch on (true) or off (false); null when it says neither.
    /// </summary>
    public static bool? WantsOn(string action)
    {
        switch (PositionWord(action))
        {
            // These words mean the switch should end up on.
            case "ON" or "AUTO" or "OPEN" or "NORM" or "ARMED" or "ARM" or "RUN":
                return true;

            case "OFF" or "CUTOFF" or "CLOSED":
                return false;

            default:
                return null;
        }
    }

    /// <summary>
    /// The clicks of a switch joined by SPLIT gaps, each guarded so it fires only when the
    /// switch is not already in the wanted state.
    /// </summary>
    public static string? PmdgOnOffCommand(string command, string suffix, bool on)
    {
        var ids = PmdgClickIds(command);
        if (ids == null) return null;

        // On fires when the switch reads 0; off fires when it reads above 0. Each click waits 300
        // ms after the last.
        return string.Join(" (SPLIT:300) ", ids.Select(id =>
            $"(L:switch_{id}_{suffix}, number) {(on ? "0 ==" : "0 >")} if{{ {id}01 (>K:ROTOR_BRAKE) }}"));
    }

    /// <summary>
    /// The clicks of a light switch joined by SPLIT gaps, each guarded so it fires only when
    /// the switch's on/off state differs from the value given for {v}.
    /// </summary>
    public static string? PmdgLightCommand(string command, string suffix)
    {
        var ids = PmdgClickIds(command);
        if (ids == null) return null;

        // Both sides reduce to "above 0", so the click fires only when the current and wanted
        // on/off states differ.
        return string.Join(" (SPLIT:300) ", ids.Select(id =>
            $"(L:switch_{id}_{suffix}, number) 0 > {{v}} 0 > != if{{ {id}01 (>K:ROTOR_BRAKE) }}"));
    }

    /// <summary>The suffix of the switch variable the commands use most (a 777's
    /// switch_&lt;id&gt;_P, an NGX's switch_&lt;id&gt;_status); "a" when there is none.</summary>
    public static string PmdgSwitchSuffix(IEnumerable<string> commands) =>
        commands.SelectMany(c => SwitchVarRx.Matches(c ?? "").Select(m => m.Groups[1].Value))
            .GroupBy(s => s)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? "a";

    /// <summary>
    /// The position word found earliest in an action, with CUT-OFF given as CUTOFF and
    /// STANDBY as STBY; the whole action, upper-cased, when none is found.
    /// </summary>
    public static string PositionWord(string action)
    {
        var said = (action ?? "").ToUpperInvariant();
        var best = int.MaxValue;
        string? word = null;

        foreach (var w in PositionWords)
        {
            // The lookarounds keep "ON" from matching inside words such as "CONT" while still
            // matching "TA/RA".
            var m = Regex.Match(said, @"(?<![A-Z])" + Regex.Escape(w) + @"(?![A-Z])");
            // A tie on index keeps the word listed first, so "CUTOFF" beats "OFF" at the same
            // spot.
            if (m.Success && m.Index < best) { best = m.Index; word = w == "CUT-OFF" ? "CUTOFF" : w == "STANDBY" ? "STBY" : w; }
        }

        // No known word means the trimmed upper-cased action is the word itself.
        return word ?? said.Trim();
    }

    /// <summary>Words in any order, against group + label. Usable commands first, then toggles,
    /// then unusable ones, each in label order.</summary>
    public static IEnumerable<ScriptCommand> Search(IEnumerable<ScriptCommand> scripts, string? text)
    {
        // Underscores split words the same way the haystack turns them into spaces.
        var words = (text ?? "").ToLowerInvariant().Split(new[] { ' ', '_' }, StringSplitOptions.RemoveEmptyEntries);
        return scripts
            .Where(s =>
            {
                var hay = (s.Label + " " + s.Group).ToLowerInvariant().Replace('_', ' ');
                return words.All(w => hay.Contains(w, StringComparison.Ordinal));
            })
            .OrderBy(s => s.Kind == ScriptKind.NotUsable ? 2 : s.Kind == ScriptKind.Toggle ? 1 : 0)
            .ThenBy(s => s.Label, StringComparer.OrdinalIgnoreCase);
    }
}
