/*
 * Holds the reply shapes for missed-approach and chart-region text lookups, and turns a ChartFox
 * page's JSON into chart entries. FromPage walks props.groupedCharts two levels deep through
 * Items, which accepts objects or arrays. It keeps each chart whose numeric type maps to a group
 * and whose name and view URL pass the checks.
 */
namespace CyvaNia.Shared;

public class MissedApproachResponse
{
	public string MissedApproachText { get; set; } = "";
	public string Error { get; set; } = "";
}

public class ExtractTextFromRegionResponse
{
	public string ExtractedText { get; set; } = "";
	public string Error { get; set; } = "";
}

public class ChartFoxAnswer
{
	public bool NeedsLogin { get; set; }
	public List<ComboDataAll> Charts { get; set; } = new();
}

/// <summary>
/// Charts read from a ChartFox page.
/// </summary>
public static class ChartFoxCharts
{
	public const string Site = "https://chartfox.org/";

	/// <summary>True when the URL is on the ChartFox site.</summary>
	public static bool IsChartFoxUrl(string url)
	{
		// Case is ignored, and a null URL gives false instead of throwing.
		return url != null && url.StartsWith(Site, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// ChartFox's page data (props.groupedCharts): type 4/5/6 (SID/STAR/IAP), name, view_url.
	/// Other types are left out.
	/// </summary>
	public static List<ComboDataAll> FromPage(string? pageJson)
	{
		var r = new List<ComboDataAll>();
		if (string.IsNullOrWhiteSpace(pageJson))
		{
			return r;
		}
		// Only blank input returns an empty list early; text that is not valid JSON throws from
		// Parse.
		using var doc = System.Text.Json.JsonDocument.Parse(pageJson);
		if (!doc.RootElement.TryGetProperty("props", out var props)
			|| !props.TryGetProperty("groupedCharts", out var grouped))
		{
			return r;
		}
		foreach (var block in Items(grouped))
		{
			foreach (var ch in Items(block))
			{
				// Any other number, or a type sent as a string, gives an empty group, so the check
				// below drops that chart.
				var gr = ch.TryGetProperty("type", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.Number
					? t.GetInt32() switch { 4 => "SID", 5 => "STAR", 6 => "IAP", _ => "" }
					: "";
				var name = Text(ch, "name");
				var view = Text(ch, "view_url");
				// view_url must start with the site prefix, so relative links are left out.
				if (gr.Length > 0 && name.Length > 0 && IsChartFoxUrl(view))
				{
					r.Add(new ComboDataAll { myname = name, mychartC = view, mygroup = gr });
				}
			}
		}
		return r;
	}

	static IEnumerable<System.Text.Json.JsonElement> Items(System.Text.Json.JsonElement e)
	{
		// For objects the values are taken and the keys ignored. Any other kind yields nothing, so
		// scalars inside groupedCharts are skipped.
		return e.ValueKind switch
		{
			System.Text.Json.JsonValueKind.Object => e.EnumerateObject().Select(p => p.Value).ToList(),
			System.Text.Json.JsonValueKind.Array => e.EnumerateArray().ToList(),
			_ => new List<System.Text.Json.JsonElement>(),
		};
	}

	static string Text(System.Text.Json.JsonElement e, string name)
	{
		// A missing or non-string property gives "", and values are trimmed, so a whitespace-only
		// name fails the length check.
		return e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
			? (v.GetString() ?? "").Trim()
			: "";
	}
}
