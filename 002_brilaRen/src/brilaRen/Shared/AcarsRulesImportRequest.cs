namespace brilaRen.Shared;

/// <summary>
/// A request to import ACARS rules from text, with the aircraft, the variables and the phases
/// that go with it.
/// </summary>
public class AcarsRulesImportRequest
{
    public string Text { get; set; } = "";
    public string Aircraft { get; set; } = "";
    public List<string> Variables { get; set; } = new();
    public List<string> Phases { get; set; } = new();
}

public class AcarsRulesImportResult
{
    /// <summary>
    /// Each imported rule keeps the source line it came from, so a caller can show rules and
    /// unconverted lines side by side.
    /// </summary>
    public List<ImportedRule> Rules { get; set; } = new();

    /// Source lines that were not converted into rules.
    public List<string> NotConverted { get; set; } = new();
}

public class ImportedRule
{
    public AcarsRuleDto Rule { get; set; } = new();

    /// The source line the rule comes from.
    public string Source { get; set; } = "";
}
