using System.Text.Json;
using System.Text.RegularExpressions;

namespace brilaRen.Shared
{
    // Defensive cleanup for a saved rule set. While the keys of condition M are being read
    // (after a VarM/OpM key), a ValueN that shows up a second time while ValueM is still
    // missing is renamed to ValueM; a ValueNMax that follows in the same condition is
    // renamed to ValueMMax with it.
    //   {"Var1":"x","Value1":5,"Var2":"y","Value1":130}  ->  {"Var1":"x","Value1":5,"Var2":"y","Value2":130}
    // Input with nothing to fix comes back unchanged.
    public static class PhaseRuleJsonRepair
    {
        /// <summary>
        /// Only slots 1 to 3 are recognised. Any other key number is copied through untouched.
        /// </summary>
        static readonly Regex CondKey  = new(@"^(?:Var|Op)([123])$",    RegexOptions.IgnoreCase);
        static readonly Regex ValueKey = new(@"^Value([123])(Max)?$",   RegexOptions.IgnoreCase);

        // Returns the array re-serialized with the fix applied, or 'jsonArray' unchanged if
        // there was nothing to fix (or nothing parseable). 'fixes' receives one note per
        // renamed key.
        public static string Fix(string jsonArray, List<string> fixes = null)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(jsonArray, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException) { return jsonArray; }

            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return jsonArray;
                bool any = false;
                var outArr = new List<object>();
                int num = 0;
                foreach (var entry in doc.RootElement.EnumerateArray())
                {
                    num++;
                    if (entry.ValueKind != JsonValueKind.Object) { outArr.Add(entry); continue; }
                    // The keys are compared case-insensitively, so "value1" and "Value1" are
                    // treated as the same key.
                    var props = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                    var order = new List<string>();
                    int curCond = 0;                            // condition slot of the last VarN/OpN key seen (0 = none yet)
                    int movedFrom = 0, movedTo = 0;             // last ValueN renamed, and the slot it was moved to

                    foreach (var p in entry.EnumerateObject())
                    {
                        string key = p.Name;

                        var cm = CondKey.Match(key);
                        if (cm.Success) curCond = int.Parse(cm.Groups[1].Value);

                        var vm = ValueKey.Match(key);
                        // A ValueN key that appears before any VarN/OpN key is never renamed.
                        if (vm.Success && curCond != 0)
                        {
                            int n = int.Parse(vm.Groups[1].Value);
                            string max = vm.Groups[2].Success ? "Max" : "";
                            // A value is renamed only when its key has already appeared in this
                            // object and the current slot still has no value. A first occurrence
                            // is left alone.
                            bool strayValue = max.Length == 0 && n != curCond && props.ContainsKey(key) && !props.ContainsKey($"Value{curCond}");
                            // A Max key moves only when it belongs to the last value that was
                            // moved and the reading is still in the slot it was moved into.
                            bool followsMove = max.Length > 0 && n == movedFrom && curCond == movedTo && !props.ContainsKey($"Value{curCond}Max");
                            if (strayValue || followsMove)
                            {
                                string newKey = $"Value{curCond}{max}";
                                fixes?.Add($"Rule {num}: {key} -> {newKey}");
                                // Only a moved ValueN records where it came from. Moving a Max key
                                // does not change this record.
                                if (strayValue) { movedFrom = n; movedTo = curCond; }
                                key = newKey;
                                any = true;
                            }
                        }
                        if (!props.ContainsKey(key)) order.Add(key);
                        // A duplicate key that was not renamed replaces the earlier value but
                        // keeps the earlier position.
                        props[key] = p.Value;                    // later duplicate overrides
                    }
                    var entryOut = new Dictionary<string, JsonElement>();
                    foreach (var k in order) entryOut[k] = props[k];
                    outArr.Add(entryOut);
                }
                // Non-object entries are kept as the original elements. The whole array is
                // re-serialized only if something was renamed.
                return any ? JsonSerializer.Serialize(outArr) : jsonArray;
            }
        }
    }
}
