using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

public static class EventReportFile
{
    public const string SiteReports = "https://pilotsite.example/reports/";
    public const string SiteMedia = "https://downloads.example/site-media/reports/";

    // [network]-[title slug]-[date], tacked on with the airfield only where one report has several.
    public static string SiteName(string network, string title, DateTime startUtc, string icao, bool severalArrivals)
    {
        // Accents are dropped, so the slug keeps the base letters.
        string folded = new string((title ?? "").Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        // Every run of characters outside a-z and 0-9 becomes one hyphen, and hyphens at either
        // end are trimmed.
        string eventSlug = Regex.Replace((network + " " + folded).ToLowerInvariant(), @"[^a-z0-9]+", "-").Trim('-');
        // The date is taken from startUtc as given, without conversion to UTC.
        return $"{eventSlug}-{startUtc:yyyy-MM-dd}" + (severalArrivals ? "-" + (icao ?? "").ToLowerInvariant() : "") + ".html";
    }
}
