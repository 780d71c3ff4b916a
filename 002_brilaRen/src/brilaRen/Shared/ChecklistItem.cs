/*
 * Holds one checklist entry: its aircraft, group and sequence, its challenge and operator names,
 * its action, keywords, comments and file, its panel and highlight box, a priority flag and an
 * approach type. Every property is bound to a short JSON key, so changing a key breaks any data
 * written with the old one.
 */
using System.Text.Json.Serialization;

namespace brilaRen.Shared;

public class ChecklistItem
{
    [JsonPropertyName("i")]              public int Id { get; set; }
    [JsonPropertyName("ac")]             public string Aircraft { get; set; }
    [JsonPropertyName("g")]              public string Group { get; set; }
    /// <summary>
    /// The sequence is kept as text. ChecklistSequence reads text like this as an invariant-culture
    /// number for sorting.
    /// </summary>
    [JsonPropertyName("s")]              public string Sequence { get; set; }
    [JsonPropertyName("n")]              public string NameC { get; set; }
    [JsonPropertyName("a")]              public string Action { get; set; }
    [JsonPropertyName("k")]              public string Keywords { get; set; }
    [JsonPropertyName("no")]             public string NameOp { get; set; }
    [JsonPropertyName("ko")]             public string KeywordOp { get; set; }
    [JsonPropertyName("c")]              public string Comments { get; set; }
    [JsonPropertyName("f")]              public string FileName { get; set; }
    [JsonPropertyName("p")]              public string Panel { get; set; }
    /// <summary>
    /// HighlightBox and ApproachType start as empty strings, so they are not null when the JSON
    /// omits them. The other string properties stay null in that case.
    /// </summary>
    [JsonPropertyName("hb")]             public string HighlightBox { get; set; } = "";
    [JsonPropertyName("pr")]             public bool Prioritary { get; set; }
    [JsonPropertyName("at")]             public string ApproachType { get; set; } = "";
}
