using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Tools2 : ComponentBase, IDisposable
    {
        // ------------------------------------------------------------------
        // Candidate search: tokenized similarity, no dependency.
        //
        // A concept's identifiers and the candidate SimConnect variables are
        // split into tokens on every non-alphanumeric character, so exact
        // matching is not required. The score is the fraction of the
        // concept's discriminative (non-generic) tokens covered: not
        // symmetric Jaccard, because a CSV vocabulary does not name every
        // aircraft-side element.
        // ------------------------------------------------------------------

        private async Task SaveMappingAsync(string csvVariable, String abrev, String variavel, String unidade, String source)
        {
            VarMapItem item;

            var aircraft = SetupState!.ProfileAircraft;
            if (string.IsNullOrWhiteSpace(aircraft))
            {
                Snackbar!.Add("Select an aircraft first: a mapping belongs to one aircraft.", Severity.Warning);
                return;
            }

            item = new VarMapItem
            {
                Aircraft = aircraft,
                CsvVariable = csvVariable,
                Abrev = abrev,
                Variavel = variavel,
                Unidade = unidade,
                Source = source
            };

            try
            {
                (await Http!.PostAsJsonAsync("api/VarMap", item)).EnsureSuccessStatusCode();

                // Memory is updated only after the server accepts the item, so a failed POST
                // leaves _maps unchanged.
                if (!_maps.TryGetValue(csvVariable, out var list))
                    _maps[csvVariable] = list = new();
                // A target already mapped to this CSV variable, compared without case, is replaced
                // rather than duplicated; one CSV variable may still map to several targets.
                list.RemoveAll(m => string.Equals(m.Variavel, variavel, StringComparison.OrdinalIgnoreCase));
                list.Add(item);
            }
            catch (System.Exception ex)
            {
                Snackbar!.Add("Mapping not saved: " + ex.Message, Severity.Error);
            }
        }

        // ------------- Heurística de tokenização do nome de variável -------------

        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return tokens;
            foreach (var raw in Regex.Split(text, "[^A-Za-z0-9]+"))
            {
                // Trailing digits are stripped before the length check, so "V1" becomes "V" and is
                // dropped as shorter than two characters.
                var clean = Regex.Replace(raw, @"\d+$", ""); // Vs0 -> Vs
                // Tokens of one character and stop words never reach the score, so a name made
                // only of them yields an empty list and a zero score.
                if (clean.Length < 2 || StopWords.Contains(clean)) continue;
                // A synonym token becomes its canonical form; everything
                // else is compared in upper case.
                tokens.Add(Synonyms.TryGetValue(clean, out var canonical) ? canonical : clean.ToUpperInvariant());
            }
            return tokens;
        }

        // Tokens match when one contains the other and the shorter is at least
        // three letters: "ALTIMETER" ~ "ALTIMETERSETTING" or "BUG" ~ "BUGS",
        // but not "LEG" ~ "ALTIMETER" or "VS" ~ "IVS".
        private static bool TokenMatches(string a, string b)
        {
            if (a == b) return true;
            if (a.Length < 3 || b.Length < 3) return false;
            // Either token may be the prefix of the other, so "BUG" matches "BUGS" in both orders.
            // Equal tokens are accepted before the length check, which lets two-letter tokens such
            // as "VS" match only themselves.
            return a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal);
        }

        // Fraction of the concept's discriminative tokens covered by the
        // candidate: a candidate that only shares INDEXED is
        // not a candidate.
        private static double Score(List<string> concept, List<string> candidate)
        {
            if (concept.Count == 0 || candidate.Count == 0) return 0;
            // Each distinct concept token counts once, however many candidate tokens it matches.
            var matched = concept.Distinct().Where(c => candidate.Any(x => TokenMatches(c, x))).ToList();
            // A match made up only of generic tokens scores zero, so a candidate never qualifies
            // on shared vocabulary alone.
            if (matched.Count == 0 || matched.All(GenericTokens.Contains))
                return 0;
            // Duplicates are removed on both sides of the ratio: concept tokens {ALTIMETER, BUG,
            // INDEXED} with ALTIMETER and BUG matched give 2/3 ≈ 0.67, which passes the 0.5
            // threshold.
            return (double)matched.Count / concept.Distinct().Count();
        }

        /// <summary>
        /// This is computed on first use and cached in _indexedBases, so the cache must be reset
        /// whenever _dataRefs is replaced.
        /// </summary>
        private HashSet<string> IndexedBases =>
            _indexedBases ??= _dataRefs
                .Where(d => d.Variable.EndsWith(":index", StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Variable[..^":index".Length].Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // "TRANSPONDER_CODE:1" -> 1, though only when TRANSPONDER_CODE is a
        // real indexed variable on the aircraft.
        private int? ConceptIndex(string variable)
        {
            var m = Regex.Match(variable ?? "", @"^(.*):(\d+)$");
            // The index counts only when the base name is a real ":index" template on the
            // aircraft; otherwise "NAME:3" is treated as a plain name and the method returns null.
            return m.Success && IndexedBases.Contains(m.Groups[1].Value.Trim())
                && int.TryParse(m.Groups[2].Value, out var i) ? i : null;
        }

        // An L var's numbers (L_UKXX_5050 for L:S_OH_NAVPOWER) are registry
        // addresses, not the variable's own instance: discard one that
        // contradicts the concept's index, accept the rest.
        private static bool LVarFitsIndex(string lvar, int? index)
        {
            if (index == null) return true;
            var numbers = Regex.Matches(lvar, @"\d+");
            // With no number, or with several, the index cannot be attributed to one instance, so
            // the L var is kept.
            if (numbers.Count != 1) return true;
            return int.TryParse(numbers[0].Value, out var n) && n == index;
        }

        private static Dictionary<string, string> BuildUnitDimensions()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Add(string dim, params string[] units) { foreach (var u in units) map[u] = dim; }
            Add("bool", "bool", "boolean");
            Add("percent", "percent", "percent over 100", "percentage", "position", "position 16k", "position 32k", "position 128");
            Add("speed", "knots", "knot", "mach", "kph", "kilometers per hour", "miles per hour", "mph", "feet per second", "feet per minute", "meters per second", "meters per minute", "fpm");
            Add("length", "feet", "foot", "meters", "meter", "nautical miles", "nmiles", "miles", "statute miles", "kilometers", "inches");
            Add("angle", "degrees", "degree", "radians", "degrees per second", "radians per second");
            Add("pressure", "psi", "inhg", "inches of mercury", "millibars", "mbar", "pascal", "kpa", "kilopascals", "psf", "bar");
            Add("temp", "celsius", "fahrenheit", "rankine", "kelvin");
            Add("mass", "pounds", "pound", "lbs", "kilograms", "kg", "pounds per hour", "kilograms per hour", "gallons", "liters", "slugs");
            Add("rpm", "rpm", "rpm 1 over 16384");
            Add("volt", "volts", "volt", "amperes", "amps", "watts");
            Add("number", "number", "enum", "scaler", "scalar", "ratio", "mask", "seconds", "radians per second squared");
            return map;
        }

        private static string UnitDimension(string? unit)
        {
            // "radians (-1 to 1)" is a range note, not a unit: drop the
            // parenthetical, then look the whole unit up.
            var u = Regex.Replace(unit ?? "", @"\s*\(.*?\)", "").Trim().TrimEnd(':').Trim();
            if (u.Length == 0) return "unknown";
            if (UnitDimensions.TryGetValue(u, out var dim)) return dim;
            if (u.StartsWith("frequency", StringComparison.OrdinalIgnoreCase)
                || u.Equals("hz", StringComparison.OrdinalIgnoreCase)
                || u.Equals("khz", StringComparison.OrdinalIgnoreCase)
                || u.Equals("mhz", StringComparison.OrdinalIgnoreCase))
                return "frequency";
            // An unlisted unit keeps its own name under an "other:" prefix, so two unlisted units
            // are compatible only if their text is the same.
            return "other:" + u.ToLowerInvariant();
        }

        // A candidate is compatible when both dimensions are known and
        // agree, or when either side is unknown (permissive until the
        // SimConnect unit column is populated). A bool is compatible only
        // with a bool; 'number' accepts any other dimension.
        private static bool UnitCompatible(string? conceptUnit, string? candidateUnit)
        {
            var a = UnitDimension(conceptUnit);
            var b = UnitDimension(candidateUnit);
            // Equality runs first, so bool with bool, and "other:x" with the same "other:x", pass
            // before the bool rule below.
            if (a == b) return true;
            if (a == "unknown" || b == "unknown") return true;
            if (a == "bool" || b == "bool") return false;
            return a == "number" || b == "number";
        }

        // L vars carry a type prefix in their first character: a prefixless
        // var fits any dimension, a boolean concept takes B_, I_ or S_, a
        // number takes anything, every other dimension A_ or I_.
        private static bool LVarFitsUnit(string lvar, string? conceptUnit)
        {
            var dim = UnitDimension(conceptUnit);
            // A prefix counts only when the second character is an underscore and the name is
            // longer than two characters; anything else is '?'.
            var prefix = lvar.Length > 2 && lvar[1] == '_' ? char.ToUpperInvariant(lvar[0]) : '?';
            if (dim == "bool") return prefix == '?' || prefix == 'B' || prefix == 'I' || prefix == 'S';
            if (dim == "number") return true;
            return prefix == '?' || prefix == 'A' || prefix == 'I';
        }
        private List<(string Source, double Confidence, string Variable, string Unit, string Evidence)>
            ComputeCandidates(PhaseProfileItem concept)
        {
            var conceptTokens = Tokens(concept.Variavel);
            // Abbreviation tokens are appended only when they are new, so the score's denominator
            // is the union of both vocabularies.
            foreach (var t in Tokens(concept.Abrev)) if (!conceptTokens.Contains(t)) conceptTokens.Add(t);
            var found = new List<(string Source, double Confidence, string Variable, string Unit, string Evidence)>();

            // 1. The same name is already a verified variable: unit known,
            //    SimConnect side only.
            var sameName = _dataRefs.FirstOrDefault(d => string.Equals(d.Variable, concept.Variavel, StringComparison.OrdinalIgnoreCase))
                ?? (ConceptIndex(concept.Variavel) is int idx
                    ? _dataRefs.FirstOrDefault(d => string.Equals(d.Variable,
                        Regex.Replace(concept.Variavel, @":\d+$", ":index"), StringComparison.OrdinalIgnoreCase))
                    : null);
            if (sameName != null)
                found.Add(("SimConnect", 1.0, concept.Variavel, sameName.Unit ?? "", "same name as the CSV variable"));

            // 2. SimConnect variables by token: templates (:index) are
            //    skipped, and units from another dimension cannot hold the
            //    concept's value.
            found.AddRange(_dataRefs
                .Where(d => !ReferenceEquals(d, sameName) && !d.Variable.EndsWith(":index", StringComparison.OrdinalIgnoreCase)
                    && UnitCompatible(concept.Unidade, d.Unit))
                .Select(d => (d, s: Score(conceptTokens, Tokens(d.Variable))))
                .Where(x => x.s >= 0.5)
                // Among close scores a candidate whose SimConnect unit is
                // recorded ranks before one whose unit is not.
                .OrderByDescending(x => x.s - (UnitDimension(x.d.Unit) == "unknown" ? 0.05 : 0))
                .ThenBy(x => x.d.Variable.Length)
                .Take(4)
                .Select(x => ("SimConnect", x.s, x.d.Variable, x.d.Unit ?? "",
                    UnitDimension(x.d.Unit) == "unknown" ? "similar name, unit not recorded" : "similar name, unit " + x.d.Unit)));

            // 3. Fenix script L vars (animation channels skipped), keyed by
            //    name with the procedures that use them, then scored.
            var byLVar = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in _fenixRows)
                foreach (var l in f.LVars)
                {
                    if (l.EndsWith("_Anim", StringComparison.OrdinalIgnoreCase)) continue; // animation channel
                    if (!byLVar.TryGetValue(l, out var procs)) byLVar[l] = procs = new();
                    procs.Add(f.Label);
                }
            found.AddRange(byLVar
                .Where(kv => LVarFitsUnit(kv.Key, concept.Unidade) && LVarFitsIndex(kv.Key, ConceptIndex(concept.Variavel)))
                .Select(kv => (kv.Key, kv.Value, s: Score(conceptTokens, Tokens(kv.Key).Concat(kv.Value.SelectMany(Tokens)).ToList())))
                .Where(x => x.s >= 0.5)
                .OrderByDescending(x => x.s).ThenBy(x => x.Key.Length)
                .Take(4)
                .Select(x => ("Scripts", x.s, "L:" + x.Key, "Number", "used by " + string.Join(", ", x.Value.Distinct().Take(3)))));

            // 4. Simulator input events. Enumerated only on request, and only
            //    for concepts a SimConnect event can implement: booleans or
            //    numbers.
            var eventDim = UnitDimension(concept.Unidade);
            bool eventFit = eventDim == "bool" || eventDim == "number";
            // When the concept is neither bool nor number, an empty list is used, so no events are
            // scored; _allEvents is also empty until events have been enumerated.
            found.AddRange((eventFit ? _allEvents : new List<InputEventDto>())
                .Select(e => (e, s: Score(conceptTokens, Tokens(e.Name))))
                .Where(x => x.s >= 0.5)
                .OrderByDescending(x => x.s).ThenBy(x => x.e.Name.Length)
                .Take(4)
                .Select(x => ("Event", x.s, "E:" + x.e.Name, "hash:" + x.e.Hash, "input event, hash " + x.e.Hash)));

            return found;
        }

        private void FindCandidates(PhaseProfileItem concept)
        {
            // Rows added by the previous search are the keys of _candidates, so removing them
            // before clearing leaves only the rows that were there originally.
            foreach (var old in _candidates.Keys.ToList()) _rows.Remove(old);
            _candidates.Clear();

            var found = ComputeCandidates(concept);
            var rule = SplitRules.FirstOrDefault(x => concept.Abrev.Contains(x.Aircraft));
            // A default tuple has a null Variavel, so this test means a split rule matched. The first
            // rule whose Aircraft appears in the abbreviation wins, and the match is
            // case-sensitive.
            bool split = rule.Variavel != null;
            if (split)
            {
                // A candidate with the concept's own name gains one per
                // instance of the rule (NAME:1, NAME:2).
                var expanded = new List<(string Source, double Confidence, string Variable, string Unit, string Evidence)>();
                foreach (var c in found)
                {
                    expanded.Add(c);
                    // Only an exact-name SimConnect candidate is expanded; the instances share its
                    // confidence and unit.
                    if (c.Source == "SimConnect" && string.Equals(c.Variable, concept.Variavel, StringComparison.OrdinalIgnoreCase))
                        foreach (var n in rule.Indexes)
                            expanded.Add((c.Source, c.Confidence, $"{c.Variable}:{n}", c.Unit, c.Evidence + ", instance " + n));
                }
                found = expanded;
            }
            foreach (var (source, confidence, variable, unit, evidence) in found)
            {
                // A variable already present among the rows, whether an earlier candidate or a
                // real row, is skipped, so found duplicates are also added only once.
                if (_rows.Any(v => string.Equals(v.Variavel, variable, StringComparison.OrdinalIgnoreCase))) continue;
                var candidate = new DataRefsSelSql
                {
                    Simulador = MapSimToDbCatalogue(SetupState!.SelectedSimulator),
                    Name = ProfileName,
                    Abrev = SplitAbrev(concept, variable),
                    Variavel = variable,
                    Unidade = unit
                };
                _rows.Add(candidate);
                _candidates[candidate] = new CandidateInfo(source, confidence, concept.Abrev, evidence, concept.Variavel, concept.Unidade);
            }

            var eventsNote = _allEvents.Count == 0 ? " (input events were not enumerated: use Enumerate Events to include them)" : "";
            var unitNote = " [unit " + (string.IsNullOrWhiteSpace(concept.Unidade) ? "?" : concept.Unidade) + "]";
            Snackbar!.Add(_candidates.Count == 0
                ? $"No candidates found for {concept.Abrev} - {concept.Variavel}{unitNote}{eventsNote}"
                : $"{_candidates.Count} candidates for {concept.Abrev} - {concept.Variavel}{unitNote}{eventsNote}",
                _candidates.Count == 0 ? Severity.Info : Severity.Success);
        }

        /// <summary>
        /// Counts each distinct CSV variable once, no matter how many targets it maps to.
        /// </summary>
        private int MappedDistinctCount => _phaseRows.Select(r => r.Variavel).Distinct(StringComparer.OrdinalIgnoreCase).Count(_maps.ContainsKey);

        // Human-readable root: L_NUM_STARTER_VALVES_0 -> L_NUM_STARTER_VALVES_#.
        private static string LVarRoot(string name) => Regex.Replace(name, @"\d+", "#");

        private int DistinctCsvVariables => _phaseRows.Select(r => r.Variavel).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        private string MappedText(PhaseProfileItem row) =>
            _maps.TryGetValue(row.Variavel, out var list) ? string.Join(", ", list.Select(m => m.Variavel)) : "";

        private async Task LoadMappingsAsync()
        {
            // The old mappings are discarded before the aircraft check, so with no aircraft
            // selected the page shows no mappings.
            _maps = new(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(SetupState!.ProfileAircraft)) return;
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var res = await Http!.GetFromJsonAsync<VarMapResponse>("api/VarMap?aircraft=" + Uri.EscapeDataString(SetupState.ProfileAircraft), options);
                foreach (var item in res?.Data ?? new())
                {
                    // Keys are case-insensitive, so server rows whose CSV names differ only by
                    // case end up in one list.
                    if (!_maps.TryGetValue(item.CsvVariable, out var list)) _maps[item.CsvVariable] = list = new();
                    list.Add(item);
                }
            }
            catch (Exception ex) { Console.WriteLine("[Tools2] mappings not loaded: " + ex.Message); }
        }

        private async Task ClearMapping(PhaseProfileItem row)
        {
            if (string.IsNullOrWhiteSpace(SetupState!.ProfileAircraft) || !_maps.ContainsKey(row.Variavel)) return;
            try
            {
                // The DELETE status code is not checked: the local entry is removed unless the
                // request throws.
                await Http!.DeleteAsync("api/VarMap?aircraft=" + Uri.EscapeDataString(SetupState.ProfileAircraft) + "&csvVariable=" + Uri.EscapeDataString(row.Variavel));
                _maps.Remove(row.Variavel);
            }
            catch (Exception ex) { Snackbar!.Add("Mapping not removed: " + ex.Message, Severity.Error); }
        }

        private bool IsFenixAircraft => (SetupState!.ProfileAircraft ?? "").Contains("fenix", StringComparison.OrdinalIgnoreCase);
    }
}
