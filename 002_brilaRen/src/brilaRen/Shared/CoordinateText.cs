/*
 * Parses free-form latitude and longitude text into signed decimal degrees. It accepts bare signed
 * number pairs, and hemisphere letters placed before or after each group of numbers. Each side may
 * be decimal degrees, compact DDMM or DDMMSS digits, or separate degree, minute and second fields.
 * TryParse splits the tokens into a latitude list and a longitude list, hands each to TryDegrees,
 * then applies the signs and checks the ranges.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace brilaRen.Shared;

public static class CoordinateText
{
    public static bool TryParse(string text, out double lat, out double lon)
    {
        lat = lon = 0;
        // Degree, minute and second marks and other separators become spaces, so "45°30'N" splits
        // into separate number and letter tokens.
        string cleaned = Regex.Replace((text ?? "").ToUpperInvariant(), @"[°º'""′″:,;]", " ");
        // A minus sign is kept apart from its number, in the first group.
        var matches = Regex.Matches(cleaned, @"(-?)(\d+(?:\.\d+)?|[NSEW])");
        // Tokens keep only the number or the letter. Signs are read separately from each match's
        // first group, and only in the case without letters.
        var tokens = matches.Select(m => m.Groups[2].Value).ToList();
        if (tokens.Count == 0) return false;

        List<string> latTokens, lonTokens;
        int latSign = 1, lonSign = 1;

        // Without hemisphere letters the numbers split evenly, first half latitude and second half
        // longitude. The count must be even and six at most, and a minus before a half's first
        // number puts that value south or west.
        if (!tokens.Any(t => t.Length == 1 && char.IsLetter(t[0])))
        {
            if (tokens.Count % 2 != 0 || tokens.Count > 6) return false;
            // Only a minus on the first number of each half counts, so "-45 30 73 15" puts the
            // latitude south and leaves the longitude east.
            latSign = matches[0].Groups[1].Length > 0 ? -1 : 1;
            lonSign = matches[tokens.Count / 2].Groups[1].Length > 0 ? -1 : 1;
            latTokens = tokens.Take(tokens.Count / 2).ToList();
            lonTokens = tokens.Skip(tokens.Count / 2).ToList();
        }
        else
        {
            // If the first token is a letter, each letter opens a group, as in "N45 30 W073 15".
            // Otherwise each letter closes the numbers before it, as in "45 30 N 073 15 W", and
            // any numbers after the last letter are dropped.
            bool prefixed = char.IsLetter(tokens[0][0]);
            var groups = new List<(char letter, List<string> nums)>();
            List<string> current = new();
            char? pendingLetter = null;

            foreach (string token in tokens)
            {
                if (char.IsLetter(token[0]))
                {
                    if (prefixed)
                    {
                        if (pendingLetter != null) groups.Add((pendingLetter.Value, current));
                        pendingLetter = token[0];
                        current = new List<string>();
                    }
                    else
                    {
                        groups.Add((token[0], current));
                        current = new List<string>();
                    }
                }
                else
                {
                    current.Add(token);
                }
            }
            if (prefixed && pendingLetter != null)
                groups.Add((pendingLetter.Value, current));

            // Exactly two groups are required, each holding at least one number.
            if (groups.Count != 2 || groups.Any(g => g.nums.Count == 0)) return false;
            var latGroup = groups.FirstOrDefault(g => g.letter is 'N' or 'S');
            var lonGroup = groups.FirstOrDefault(g => g.letter is 'E' or 'W');
            // If both groups use N/S letters, or both use E/W, one lookup finds nothing and
            // parsing fails.
            if (latGroup.nums == null || lonGroup.nums == null) return false;
            latTokens = latGroup.nums;
            lonTokens = lonGroup.nums;
            latSign = latGroup.letter == 'S' ? -1 : 1;
            lonSign = lonGroup.letter == 'W' ? -1 : 1;
        }

        // Latitude allows two degree digits and longitude three. These widths decide how compact
        // digit runs are split into degrees, minutes and seconds.
        if (!TryDegrees(latTokens, 2, out lat) || !TryDegrees(lonTokens, 3, out lon)) return false;
        lat *= latSign;
        lon *= lonSign;
        // The range check runs after the signs are applied, so values such as 95 degrees of
        // latitude are rejected.
        return Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
    }

    private static bool TryDegrees(List<string> nums, int degDigits, out double deg)
    {
        deg = 0;
        var values = new List<double>();
        foreach (string t in nums)
        {
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return false;
            values.Add(v);
        }

        // For a single token, the integer-part length picks the format. Up to degDigits digits
        // means plain degrees, so latitude "45.5" is 45.5. Adding two digits means DDMM, so
        // latitude "4530.5" is 45 + 30.5/60 = 45.508333. Adding four digits means DDMMSS, so
        // longitude "0731530" is 73 + 15/60 + 30/3600 = 73.258333. Any other length fails, such as
        // latitude "045".
        if (values.Count == 1)
        {
            string digits = nums[0].Split('.')[0];
            // Any decimal part belongs to the last field, minutes or seconds, and is added before
            // dividing.
            double frac = nums[0].Contains('.') ? double.Parse("0." + nums[0].Split('.')[1], CultureInfo.InvariantCulture) : 0;
            if (digits.Length <= degDigits) { deg = values[0]; return true; }
            if (digits.Length == degDigits + 2)
            {
                deg = int.Parse(digits[..degDigits]) + ((int.Parse(digits[degDigits..]) + frac) / 60d);
                return int.Parse(digits[degDigits..]) < 60;
            }
            if (digits.Length == degDigits + 4)
            {
                int m = int.Parse(digits[degDigits..(degDigits + 2)]);
                int s = int.Parse(digits[(degDigits + 2)..]);
                deg = int.Parse(digits[..degDigits]) + (m / 60d) + ((s + frac) / 3600d);
                return m < 60 && s < 60;
            }
            return false;
        }

        // Separate fields are read as degrees, minutes and optional seconds, with minutes and
        // seconds below 60. For example "45 30 36" gives 45.51.
        if (values.Count > 3 || values.Skip(1).Any(x => x >= 60)) return false;
        deg = values[0] + values[1] / 60 + (values.Count == 3 ? values[2] / 3600 : 0);
        return true;
    }
}
