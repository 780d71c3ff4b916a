using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

// The event's own material, as the organiser wrote it.
public class EventChartLink
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

public static class EventChartLinks
{
    // Enough for a book, short of a list that buries the links it is here to show.
    private const int MaxLinks = 8;

    /// <summary>
    /// Matches a Markdown link or a bare http(s) address; both alternatives fill the same "url"
    /// group, and only the Markdown form fills "label".
    /// </summary>
    private static readonly Regex Link = new(
        @"\[(?<label>[^\]\r\n]*)\]\((?<url>https?://[^\s)]+)\)|(?<url>https?://[^\s\)\]""'<>]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // The word alone is not enough: a charter is not a chart.
    private static readonly Regex AboutCharts = new(@"chart(?!er)|(?<![a-z])e?aip(?![a-z])|brief",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Every link in the description that is about the charts, written as a Markdown link or as a bare address.</summary>
    public static List<EventChartLink> Extract(string description)
    {
        var links = new List<EventChartLink>();
        // Null, empty or blank text gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(description)) return links;

        foreach (Match match in Link.Matches(description))
        {
            // Trailing punctuation belongs to the sentence, not the address.
            string url = match.Groups["url"].Value.TrimEnd('.', ',', ';', ':', '!', '?', '*', '_');
            string label = match.Groups["label"].Value.Trim();
            // A link is kept when either its address or its label mentions charts, an AIP or a
            // brief.
            if (!(AboutCharts.IsMatch(url) || AboutCharts.IsMatch(label))) continue;
            // The address must still parse as absolute after trailing punctuation is trimmed, or
            // it is skipped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            // Duplicates are found by case-insensitive address, so the first label seen for an
            // address wins.
            if (links.Any(l => string.Equals(l.Url, url, StringComparison.OrdinalIgnoreCase))) continue;

            // A label that is itself an address is no help to a reader, so the host name is shown
            // in its place.
            bool wordedAsWritten = label.Length > 0 && !label.Contains("://")
                && !label.StartsWith("www.", StringComparison.OrdinalIgnoreCase);
            links.Add(new EventChartLink { Label = wordedAsWritten ? label : uri.Host, Url = url });
            // The loop stops at MaxLinks, so any later chart links are dropped.
            if (links.Count == MaxLinks) break;
        }
        return links;
    }
}
