namespace brilaRen.Shared;

/// <summary>
/// One aircraft model, matched against the title a simulator gives the loaded aircraft.
/// </summary>
public class AircraftModelDto
{
    public int Id { get; set; }
    public string Model { get; set; } = "";

    /// Words ANDed, the ';' list ORed, the whole match case-insensitive: "PMDG 737;737-" is an
    /// aircraft whose title has "PMDG" and "737", or "737-".
    public string TitleMatch { get; set; } = "";
    /// <summary>
    /// May be null; Groups treats null as no exclusion.
    /// </summary>
    public string TitleExclude { get; set; }

    public string ChecklistAircraft { get; set; }

    /// <summary>
    /// Lower wins: Find orders by Priority ascending, so a built-in at 10 or 50 goes ahead of a new
    /// row at 100.
    /// </summary>
    public int Priority { get; set; } = 100;

    /// "draft" or "live".
    public string Status { get; set; } = "draft";
    public string Notes { get; set; }

    public bool Mine { get; set; }

    public bool FromPilot { get; set; }

    public string ChecklistTxt { get; set; }

    /// <summary>The patrons of the model, comma-separated.</summary>
    public string Patrons { get; set; }

    public static string PatronsLine(string patrons)
    {
        var names = (patrons ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Blank names are dropped; one name gives "Patron: A", two give "Patrons: A, B", none
        // gives "".
        return names.Length == 0 ? "" : (names.Length == 1 ? "Patron: " : "Patrons: ") + string.Join(", ", names);
    }

    public string PatronRequest { get; set; }
}

/// <summary>
/// One command of a model's control list: the checklist item, its action and the command that
/// sets it.
/// </summary>
public class AircraftCommandDto
{
    public string Model { get; set; } = "";
    public string Section { get; set; } = "";
    public int Seq { get; set; }
    public string Item { get; set; }
    public string Action { get; set; }

    public string Command { get; set; } = "";
    public bool InFlight { get; set; }
    public string Status { get; set; } = "live";

    public int? Tested { get; set; }
    public int VotesOk { get; set; }
    public int VotesBad { get; set; }
}

/// <summary>
/// One entry of a model's cockpit-lights bar: the label on the tile, the switch positions
/// it offers (Positions: "name=value;name=value"), and the command a click runs.
/// </summary>
public class AircraftLightsDto
{
    public string Model { get; set; } = "";
    public string Label { get; set; } = "";
    public string Positions { get; set; } = "";
    public string Command { get; set; } = "";
    public int SortOrder { get; set; }

    /// <summary>The positions as name/value pairs; malformed ones are skipped.</summary>
    public IEnumerable<(string Name, int Value)> PositionList() =>
        Positions.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', StringSplitOptions.None))
            .Where(p => p.Length == 2 && int.TryParse(p[1].Trim(), out _))
            .Select(p => (p[0].Trim(), int.Parse(p[1].Trim())));
}

/// <summary>
/// The aircraft models built into the program, with their checklist commands and lights bars.
/// </summary>
public static class BuiltInAircraftData
{
    public const string Pmdg737 = "PMDG 737-800";
    public const string Fenix = "Fenix A320";
    public const string FbwA380 = "FlyByWire A380X";
    public const string IniA380 = "iniBuilds A380";

    public static readonly AircraftModelDto[] Models =
    {
        new() { Model = Pmdg737, TitleMatch = "PMDG 737;737-", ChecklistAircraft = "B737800", Priority = 50, Status = "live" },
        new() { Model = Fenix, TitleMatch = "fenix;FNX_;FNX32X", ChecklistAircraft = "A320", Priority = 50, Status = "live" },
        // FlyByWire goes first by priority; the iniBuilds row also excludes its titles.
        new() { Model = FbwA380, TitleMatch = "FlyByWire A380;FBW A380;A380X", ChecklistAircraft = "A380", Priority = 10, Status = "live" },
        new() { Model = IniA380, TitleMatch = "A380-800;ini A380", TitleExclude = "FlyByWire", ChecklistAircraft = "A380", Priority = 20, Status = "live" },
    };

    /// <summary>Commands of every built-in list; a repeated model, section and seq keeps its first row.</summary>
    public static List<AircraftCommandDto> Commands()
    {
        var all = new List<AircraftCommandDto>();
        all.AddRange(Pmdg737ChecklistCommands.Steps.Select(s => Row(Pmdg737, s.Section, s.Seq, s.Item, s.Action, s.Rpn, s.InFlight)));
        // Fenix steps with no RPN are left out, and their rows are never marked in-flight.
        all.AddRange(FenixPrepSequence.Steps.Where(s => !string.IsNullOrWhiteSpace(s.Rpn))
            .Select(s => Row(Fenix, s.SectionName, s.Seq, s.Item, s.Action, s.Rpn, false)));
        all.AddRange(A380ChecklistCommands.Steps.Select(s => Row(FbwA380, s.Section, s.Seq, s.Item, s.Action, s.Rpn, s.InFlight)));
        all.AddRange(IniA380ChecklistCommands.Steps.Select(s => Row(IniA380, s.Section, s.Seq, s.Item, s.Action, s.Rpn, s.InFlight)));
        // Sections are compared upper-cased, so "Preflight" and "PREFLIGHT" with the same seq keep
        // only the earlier row, and lists added earlier win.
        return all.GroupBy(r => (r.Model, Section: r.Section.ToUpperInvariant(), r.Seq)).Select(g => g.First()).ToList();
    }

    public static List<AircraftLightsDto> Lights()
    {
        var list = new List<AircraftLightsDto>();
        void Add(string model, LightsBarCatalog.Profile p)
        {
            // One model's controls keep their order. A control without an RPN sets each of its
            // L: variables to the value.
            var order = 0;
            foreach (var c in p.Controls)
                list.Add(new AircraftLightsDto
                {
                    Model = model, SortOrder = order++, Label = c.Label,
                    Positions = string.Join(";", c.Positions.Select(x => $"{x.Label}={x.Value}")),
                    Command = c.Rpn ?? string.Join(" ", c.LVars.Select(v => $"{{v}} (>L:{v}, Number)")),
                });
        }
        Add(Pmdg737, LightsBarCatalog.Pmdg737);
        Add(Fenix, LightsBarCatalog.Fenix);
        // No lights bar is added for the FlyByWire A380.
        Add(IniA380, LightsBarCatalog.IniA380);
        return list;
    }

    static AircraftCommandDto Row(string model, string section, int seq, string item, string action, string rpn, bool inFlight) =>
        new() { Model = model, Section = section, Seq = seq, Item = item, Action = action, Command = rpn, InFlight = inFlight };
}
