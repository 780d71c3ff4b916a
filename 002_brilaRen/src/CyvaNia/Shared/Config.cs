/*
 * Two string-only settings records, each tagged with a Country: one holds AIRAC patterns and
 * replacement text, the other holds URI, link and procedure patterns plus credentials. Every
 * property starts as an empty string.
 */
namespace CyvaNia.Shared;

public class eAIPAiracConfig
{
    public string Country { get; set; } = "";
    public string FindAirac { get; set; } = "";
    public string PageAirac { get; set; } = "";
    public string DateToReplace { get; set; } = "";
    public string AiracPattern { get; set; } = "";
}

public class eAIPSettings
{
    public string Country { get; set; } = "";
    public string UriForm { get; set; } = "";
    public string ReplaceHtml { get; set; } = "";
    public string ProcPatternIAC { get; set; } = "";
    public string LinkPattern { get; set; } = "";
    public string ConcatString { get; set; } = "";
    public string ProcPatternSID { get; set; } = "";
    public string ProcPatternSTAR { get; set; } = "";
    public string ProcPatternRWY { get; set; } = "";
    public string Authentic { get; set; } = "";
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    public string Invertido { get; set; } = "";
    public string Obs { get; set; } = "";
    /// <summary>
    /// eAIPAiracConfig also has an AiracPattern; the two are separate properties and nothing here
    /// keeps them equal.
    /// </summary>
    public string AiracPattern { get; set; } = "";
    public string ProcAirport { get; set; } = "";
}
