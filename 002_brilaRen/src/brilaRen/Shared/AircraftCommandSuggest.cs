/*
 * Builds the prompts for a two-round model query and reads the model's replies back into checklist
 * items and control labels. BuildEssentialPrompt lists the checklist items so the model can pick
 * the essential ones, and ParseEssential turns its array of numbers back into those items.
 * BuildPrompt then lists the kept items together with the control labels, and Parse turns that
 * reply into CommandSuggestion rows. Both prompts number the items 1, 2, 3 by their position in
 * the list, and both parsers index back by that number, so each parser must get the same list, in
 * the same order, that built its prompt. Separately, IsFlightSection classes a section name by a
 * pattern.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

/// <summary>
/// One checklist item offered to the model; a reply names it by its position in the list.
/// </summary>
public sealed class CommandSuggestItem
{
    /// <summary>
    /// Seq is carried through to the suggestion unchanged; the prompts never show it, since they
    /// number items by position.
    /// </summary>
    public int Seq { get; set; }
    public string Section { get; set; } = "";
    public string Name { get; set; } = "";
    public string Action { get; set; } = "";
}

/// <summary>The aircraft and the two lists one model request is made of.</summary>
public sealed class CommandSuggestRequest
{
    public string Aircraft { get; set; } = "";
    public List<CommandSuggestItem> Items { get; set; } = new();
    public List<string> Labels { get; set; } = new();
}

/// <summary>
/// One picked item and the labels that set its control, resolved against both lists, together
/// with the cockpit panel the model says the control sits on.
/// </summary>
public sealed class CommandSuggestion
{
    public int Seq { get; set; }
    public string Section { get; set; } = "";
    public List<string> Labels { get; set; } = new();
    public string Where { get; set; } = "";
}

/// <summary>
/// Choosing, with a model, the commands of a control list that set the items of a checklist:
/// the prompts and the reading of the replies. No network, no database.
/// </summary>
public static class AircraftCommandSuggest
{
    public const string Joiner = " (SPLIT:300) ";

    /// <summary>
    /// A null section is read as an empty name, which never matches.
    /// </summary>
    public static bool IsFlightSection(string section)
    {
        return FlightSectionRx.IsMatch(section ?? "");
    }

    /// <summary>
    /// Matches a name that holds a flight-phase word anywhere, such as "CLIMB" or "10.000", unless
    /// it starts, after spaces, with BEFORE TAKE or AFTER LANDING, ignoring case: "TAKEOFF" is
    /// true, but "BEFORE TAKEOFF" and "AFTER LANDING" are false.
    /// </summary>
    static readonly Regex FlightSectionRx = new(@"^(?!\s*BEFORE TAKE)(?!\s*AFTER LANDING).*(TAKE-?\s?OFF|CLIMB|CRUISE|DESCENT|APPROACH|LANDING|GO[ -]?AROUND|TRANSITION|AUTOPILOT|10\.?000)",
        RegexOptions.IgnoreCase);

    /// <summary>First round: the essential items only, over the items and no label list.</summary>
    public static string BuildEssentialPrompt(string aircraft, IReadOnlyList<CommandSuggestItem> items)
    {
        var sb = new StringBuilder();
        sb.Append("These are checklist items of the ").Append(aircraft).Append(" (a flight simulator aircraft) that SFM can set with a command.\n")
          .Append("The pilot has to try every command by hand, so pick ONLY the items strictly needed to ")
          .Append("take the aircraft from cold and dark into the air and back to the gate, and to set its exterior lights:\n")
          .Append("- electrical power: battery, APU start / off, APU generator, external power off, bus ties if the checklist sets them;\n")
          .Append("- fuel pumps; the hydraulic pumps the checklist switches on or off; packs and the APU / engine bleeds;\n")
          .Append("- engine start: start selectors / ignition and fuel control switches (levers);\n")
          .Append("- exterior lights: nav, beacon / anti-collision, strobe, logo, wing, taxi, runway turnoff, landing;\n")
          .Append("- seat belt / no smoking signs, transponder mode, autobrake, flight directors, autothrottle arm, parking brake.\n")
          .Append("Leave out everything else: tests, displays, EFIS, brightness, wipers, window heat, anti-ice, oxygen, cargo and fire ")
          .Append("controls (never a fire handle or a discharge), guarded switches, maintenance, recorders, interphone, cabin and cockpit ")
          .Append("lights, and any item that is a check, a reading or \"AS DES\" / \"AS REQ\". When the same control comes back in several ")
          .Append("sections (Battery ON at power-up, OFF at the end), pick it each time. Expect some 25-45 items for an airliner, fewer for a small aircraft.\n\n")
          .Append("Answer ONLY a JSON array of the item numbers you pick, no markdown, e.g. [3, 7, 12].\n\n")
          .Append("Items (number. [section] item - action):\n");
        for (var i = 0; i < items.Count; i++)
        {
            // The printed number is i + 1, the item's position in the list and not its Seq;
            // ParseEssential reads it back as items[number - 1].
            sb.Append(i + 1).Append(". [").Append(items[i].Section).Append("] ")
              .Append(items[i].Name).Append(" - ")
              .Append(items[i].Action).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The <paramref name="items"/> whose numbers the model kept, in the reply's order; unknown and repeated numbers dropped.</summary>
    public static List<CommandSuggestItem> ParseEssential(string content, IReadOnlyList<CommandSuggestItem> items)
    {
        var kept = new List<CommandSuggestItem>();
        if (string.IsNullOrWhiteSpace(content)) return kept;
        // Only the text from the first '[' to the last ']' is parsed, so prose or a markdown fence
        // around the array is ignored: "Here: [3, 7]" parses as [3, 7].
        var start = content.IndexOf('[');
        var end = content.LastIndexOf(']');
        if (start < 0 || end <= start) return kept;
        try
        {
            // JsonDocument.Parse reads the whole slice before the loop runs, so a malformed slice
            // throws here and the result stays empty rather than partly filled.
            using var doc = JsonDocument.Parse(content[start..(end + 1)]);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return kept;
            var seen = new HashSet<int>();
            foreach (var n in doc.RootElement.EnumerateArray())
            {
                // A value such as 3.5 or "3" is skipped, because it is not a JSON number that fits
                // an Int32.
                if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out var number))
                    continue;
                // With 10 items, [3, 7, 3, 0, 12] keeps items 3 and 7: 0 and 12 are out of range,
                // and the second 3 is a repeat.
                if (number < 1 || number > items.Count || !seen.Add(number)) continue;
                kept.Add(items[number - 1]);
            }
        }
        catch (JsonException)
        {
        }
        return kept;
    }

    /// <summary>
    /// Matches two or more name segments joined by '/', followed by '=' and one digit, as in
    /// "panel/lights/beacon=1".
    /// </summary>
    static readonly Regex XPlaneLabelRx = new(@"^[A-Za-z0-9_]+(/[A-Za-z0-9_]+)+=\d$", RegexOptions.Compiled);

    public static string BuildPrompt(string aircraft, IReadOnlyList<CommandSuggestItem> items, IReadOnlyList<string> labels)
    {
        var sb = new StringBuilder();
        sb.Append("You match the checklist items of the ").Append(aircraft).Append(" (a flight simulator aircraft) to the commands of its control list.\n")
          .Append("For each item, give the label(s) of the list that set the cockpit control the item names to the item's action.\n\n")
          .Append("Rules:\n")
          .Append("- Use ONLY labels from the list below, copied exactly.\n")
          .Append("- An item about several controls (\"L + R Fuel Pumps\", \"Fuel Pumps ALL OFF\", \"Landing Lights\" with left, right and nose) gets every label, in cockpit order.\n")
          .Append("- Prefer a label that sets the position the action asks (ON, OFF, AUTO, START...) over a TOGGLE; take a TOGGLE only when the list has nothing else for that control.\n")
          .Append("- Leave the item out when it is a check, a reading, an announcement, an FMC/CDU entry, an ATC call, something done outside the cockpit, a speed or altitude to fly, or when no label clearly is that control. A wrong command is worse than none.\n")
          .Append("- A push-button item (PUSH, RECALL, CLOCK) takes the label that pushes it.\n")
          .Append("- For each item also say WHERE that control is in the cockpit, in a few words, so the pilot finds it: for an airliner its panel ")
          .Append("(\"Overhead - Electrical\", \"Overhead - Lights\", \"Pedestal\", \"Glareshield - MCP\", \"Main panel - centre\", \"Side console - left\"); ")
          .Append("for another aircraft the panel it is on (\"Instrument panel - left\", \"Lower switch panel\", \"Centre console\", \"Throttle quadrant\"). ")
          .Append("The label's own prefix often says it (OH_ = overhead, PED_ = pedestal, MIP_ = main instrument panel, GS_ / MCP_ = glareshield).\n");
        // One matching label is enough to add the X-Plane paragraph to the prompt for the whole
        // list.
        var isXPlane = labels.Any(l => XPlaneLabelRx.IsMatch(l));
        if (isXPlane) sb
          .Append("- This is an X-Plane aircraft. A label \"panel/.../switch=N\" puts that switch in position N, whatever it was: ")
          .Append("0 is the switch OFF / down / its first position, 1 ON / up / the next one, 2 the third position of a three-position ")
          .Append("switch or selector. Pick the one N the action asks for (\"Beacon ON\" -> beacon=1, \"OFF\" -> =0). ")
          .Append("A label ending in \"(command)\" is a command of the aircraft sent once: for a push-button take its command, ")
          .Append("for a switch or a lever prefer its =N label.\n");
        // The requested reply format is an array of objects with i, labels and where, the three
        // properties Parse reads.
        sb.Append('\n')
          .Append("Answer ONLY a JSON array, no markdown: [{\"i\": <item number>, \"labels\": [\"LABEL\", ...], \"where\": \"<panel>\"}, ...] - only the items that get labels.\n\n")
          .Append("Checklist items (number. [section] item - action):\n");
        for (var i = 0; i < items.Count; i++)
        {
            sb.Append(i + 1).Append(". [").Append(items[i].Section).Append("] ")
              .Append(items[i].Name).Append(" - ")
              .Append(items[i].Action).Append('\n');
        }
        sb.Append("\nThe control list (labels):\n");
        foreach (var label in labels) sb.Append(label).Append('\n');
        return sb.ToString();
    }

    public static List<CommandSuggestion> Parse(string content, IReadOnlyList<CommandSuggestItem> items, IReadOnlyList<string> labels)
    {
        var suggestions = new List<CommandSuggestion>();
        if (string.IsNullOrWhiteSpace(content)) return suggestions;
        var start = content.IndexOf('[');
        var end = content.LastIndexOf(']');
        if (start < 0 || end <= start) return suggestions;
        // The lookup is case-insensitive over trimmed labels; TryAdd keeps the first spelling when
        // two labels differ only in case, and that spelling from the list, not the model's, goes
        // into the suggestion.
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var label in labels) known.TryAdd(label.Trim(), label.Trim());
        try
        {
            using var doc = JsonDocument.Parse(content[start..(end + 1)]);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return suggestions;
            var seen = new HashSet<int>();
            foreach (var entry in doc.RootElement.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object) continue;
                // An item number given as a string or a fraction fails the kind check or TryGetInt32
                // and the entry is skipped.
                if (!entry.TryGetProperty("i", out var iElement) || iElement.ValueKind != JsonValueKind.Number || !iElement.TryGetInt32(out var number)) continue;
                // The number is marked as seen before its labels are checked, so a later entry
                // with the same number is skipped even when the first entry yielded no label.
                if (number < 1 || number > items.Count || !seen.Add(number)) continue;
                if (!entry.TryGetProperty("labels", out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
                var chosen = new List<string>();
                foreach (var l in arr.EnumerateArray())
                {
                    if (l.ValueKind != JsonValueKind.String) continue;
                    // A label that is not in the list is dropped, and a label named twice is kept
                    // once, in the order the reply gives.
                    if (known.TryGetValue((l.GetString() ?? "").Trim(), out var label) && !chosen.Contains(label))
                        chosen.Add(label);
                }
                // An entry whose labels all fail the lookup adds no suggestion.
                if (chosen.Count == 0) continue;
                var item = items[number - 1];
                var where = entry.TryGetProperty("where", out var w) && w.ValueKind == JsonValueKind.String ? (w.GetString() ?? "").Trim() : "";
                // The panel text is cut to its first 60 characters; a missing or non-string where
                // gives an empty string.
                if (where.Length > 60) where = where[..60];
                suggestions.Add(new CommandSuggestion { Section = item.Section, Seq = item.Seq, Labels = chosen, Where = where });
            }
        }
        catch (JsonException)
        {
            // a malformed reply (for instance one cut off at the token limit) gives no suggestions
        }
        return suggestions;
    }
}
