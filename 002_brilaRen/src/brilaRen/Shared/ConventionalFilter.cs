/*
 * Decides which procedures and airways count as RNAV so a chart can be filtered down to
 * conventional ones. Approaches and airways are judged by their identifier letters. STARs are
 * judged by their route type, using rows fetched from the server and cached per airport ICAO code.
 */
using System.Net.Http.Json;

namespace brilaRen.Shared
{
    public static class ConventionalFilter
    {
        /// <summary>
        /// This is a process-wide toggle, so every reader of the filter sees the same setting.
        /// </summary>
        public static bool ConventionalOnly { get; set; }

        /// <summary>
        /// An approach is RNAV when its trimmed identifier starts with one of these letters,
        /// compared in upper case.
        /// </summary>
        private static readonly HashSet<char> RnavApproachLetters =
            new() { 'R', 'H', 'P', 'J' };

        private static readonly HashSet<char> RnavAirwayLetters =
            new() { 'L', 'M', 'N', 'P', 'Q', 'T', 'Y', 'Z' };

        private static readonly
            Dictionary<string, HashSet<string>> RnavStarsByIcao =
            new(StringComparer.OrdinalIgnoreCase);

        public static bool IsRnavApproach(string proc) =>
            !string.IsNullOrWhiteSpace(proc)
            && RnavApproachLetters.Contains(
                char.ToUpperInvariant(proc.Trim()[0]));

        /// <summary>
        /// Route types are compared as trimmed text, so "4", "5" and "6" match but "04" does not.
        /// </summary>
        public static bool IsRnavStarRouteType(string routeType) =>
            routeType?.Trim() is "4" or "5" or "6";

        public static bool IsRnavAirway(string airway)
        {
            if (string.IsNullOrWhiteSpace(airway)) return false;
            string value = airway.Trim().ToUpperInvariant();
            int i = 0;
            // A leading U, K or S followed by a letter is skipped as a prefix, and the next letter
            // decides the result. For example "UL612" is judged by 'L', which is RNAV, while a
            // lone "S" is judged by 'S' itself, which is not.
            if (value.Length >= 2
                && (value[0] is 'U' or 'K' or 'S')
                && char.IsLetter(value[1]))
                i = 1;
            return RnavAirwayLetters.Contains(value[i]);
        }

        public static HashSet<string> RnavStarNamesFrom(
            IEnumerable<RawStarRow> rows) =>
            rows.Where(r => IsRnavStarRouteType(r.RouteType)
                            && !string.IsNullOrWhiteSpace(
                                r.SIDSTARApproachIdentifier))
                .Select(r => r.SIDSTARApproachIdentifier.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        public static async Task<HashSet<string>> GetRnavStarsAsync(
            HttpClient http, string icao)
        {
            // The code is normalised before the cache lookup, so "eddf " and "EDDF" share one
            // cache entry. An empty code returns a fresh empty set without making a request.
            icao = (icao ?? "").Trim().ToUpperInvariant();
            if (icao.Length == 0)
                return new(StringComparer.OrdinalIgnoreCase);
            // The cached set is returned as is, so every caller shares one instance. Adding to or
            // removing from it changes the cache for later calls.
            if (RnavStarsByIcao.TryGetValue(icao, out HashSet<string> cached))
                return cached;

            try
            {
                List<RawStarRow> rows =
                    await http.GetFromJsonAsync<List<RawStarRow>>(
                        $"api/PROC/GetAllStarsRaw/{Uri.EscapeDataString(icao)}")
                    ?? new();
                HashSet<string> names = RnavStarNamesFrom(rows);
                RnavStarsByIcao[icao] = names;
                return names;
            }
            catch (Exception ex)
            {
                // Fail open: unverifiable routes stay in the filtered chart.
                Console.WriteLine(
                    $"[ConventionalFilter] RNAV STARs for {icao} unavailable: {ex.Message}");
                // Failures are not cached, so the next call for this ICAO code tries the request
                // again.
                return new(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
