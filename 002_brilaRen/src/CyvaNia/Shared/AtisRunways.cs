using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>
/// Reads the departure and arrival runways and the information letter out of ATIS texts.
/// </summary>
public static class AtisRunways
{
const string Rwy = @"(?:RWYS?|RUNWAYS?)\s*(?:IN USE\s*)?:?\s*(\d{1,2}\s?[LRC]?)\b";
const string Dep = @"(?:DEP(?:ARTURES?|ARTING)?|TAKE[ -]?OFF)";
const string Arr = @"(?:ARR(?:IVALS?|IVING)?|LANDING|LDG|APP(?:ROACH)?)";

/// <summary>
/// The departure runway is taken from the stations ranked for departures, the arrival runway
/// and the information letter from those ranked for arrivals. A runway said for the kind wins;
/// otherwise any runway in use, skipping the other department's ATIS.
/// </summary>
public static RunwayInUseDto Read(string icao, IEnumerable<(string station, string text)> texts)
{
// Null texts read as empty, and spoken sides are folded first, so "26 RIGHT" matches like "26R" in
// every later pattern.
var all = texts.Select(t => (t.station, text: Sides((t.text ?? "").ToUpperInvariant()))).ToList();
var departure = all.OrderBy(t => Rank(t.station, "D")).ToList();
var arrival = all.OrderBy(t => Rank(t.station, "A")).ToList();
// A runway named for departures in any station beats a bare runway in the best-ranked one; the
// fallback skips arrival-only ATIS.
var dep = departure.Select(t => FindKind(t.text, Dep)).FirstOrDefault(r => r != null)
	?? departure.Where(t => !t.station.Contains("_A_ATIS")).Select(t => Find(t.text, @"\b" + Rwy)).FirstOrDefault(r => r != null);
// Same order for arrivals; the fallback skips departure-only ATIS.
var arr = arrival.Select(t => FindKind(t.text, Arr)).FirstOrDefault(r => r != null)
	?? arrival.Where(t => !t.station.Contains("_D_ATIS")).Select(t => Find(t.text, @"\b" + Rwy)).FirstOrDefault(r => r != null);
// Only the first letter is kept, so a spelled word such as "INFORMATION BRAVO" gives "B".
var information = arrival.Select(t => Regex.Match(t.text, @"\bINFORMATION\s+([A-Z])[A-Z]*\b"))
	.FirstOrDefault(m => m.Success);
return new RunwayInUseDto
{
	Icao = icao,
	Station = string.Join("/", all.Select(t => t.station).Distinct()),
	Departure = dep ?? "",
	Arrival = arr ?? "",
	Information = information != null ? information.Groups[1].Value : "",
};
}

/// <summary>
/// The station's own department's ATIS first, then the airport's own ATIS, then any other
/// station, then the other department's ATIS.
/// </summary>
static int Rank(string station, string own) =>
	station.EndsWith($"_{own}_ATIS") ? 0
	: station.EndsWith("_ATIS") && !station.Contains("_A_ATIS") && !station.Contains("_D_ATIS") ? 1
	: station.EndsWith("_ATIS") ? 3
	: 2;

// "26 RIGHT" becomes "26R".
static string Sides(string t) =>
	Regex.Replace(t, @"\b(\d{1,2})\s+(LEFT|RIGHT|CENT(?:RE|ER))\b",
		m => m.Groups[1].Value + m.Groups[2].Value[0]);

/// <summary>
/// Two phrasings: "DEP RWY 26R" and "RWY IN USE FOR DEP 26R".
/// </summary>
static string FindKind(string text, string kind) =>
	Find(text, @"\b" + kind + @"\s+(?:RWYS?|RUNWAYS?)\s*(?:IN USE\s*)?:?\s*(\d{1,2}\s?[LRC]?)\b")
	?? Find(text, @"\b(?:RWYS?|RUNWAYS?)\s+IN USE\s+FOR\s+" + kind + @"\s*:?\s*(\d{1,2}\s?[LRC]?)\b");

static string? Find(string text, string pattern)
{
	var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
	if (!m.Success)
	{
		return null;
	}
	// Group 1 may hold a space, as in "26 L"; it is removed before padding.
	var r = m.Groups[1].Value.Replace(" ", "").ToUpperInvariant();
	var digits = new string(r.TakeWhile(char.IsDigit).ToArray());
	// Single digits are padded, e.g. "9L" becomes "09L" and "26R" stays as is.
	return digits.PadLeft(2, '0') + r.Substring(digits.Length);
}
}
