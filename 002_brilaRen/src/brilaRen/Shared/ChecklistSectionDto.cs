/*
 * Carries one checklist section's order, name and item count, with Items bound to the JSON key
 * "count".
 */
using System.Text.Json.Serialization;

namespace brilaRen.Shared;

public class ChecklistSectionDto
{
    [JsonPropertyName("o")] public int Order { get; set; }
    [JsonPropertyName("n")] public string Section { get; set; } = "";
    [JsonPropertyName("count")] public int Items { get; set; }
}
