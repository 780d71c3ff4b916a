// A stand-in for the CyvaNia server: the simulator variable catalogue, variable profiles, phase
// profiles and their mappings and aircraft script lists, for the Variables and
// Tools2 pages. Catalogue data comes from Data/variables.json; what the client sends is kept in
// memory; live values come from the plain simulator state; aircraft names from AircraftStore.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using brilaRen.Shared;
using CyvaNia.Shared;
using static CyvaNiaBlazorClient.Pages.Tools2;

namespace CyvaNiaServer;

public class VariablesStore(IConfiguration config, IWebHostEnvironment env)
{
    public sealed class ScriptList
    {
        public string Aircraft { get; set; } = "";
        public string Pack { get; set; } = "";
        public List<FenixScriptItem> Items { get; set; } = new();
    }

    public sealed class SampleData
    {
        public Dictionary<string, List<DataRefsSql>> DataRefs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<PhaseProfileItem>> PhaseProfiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<ScriptList> Scripts { get; set; } = new();
    }

    private readonly Lazy<SampleData> _data = new(() =>
    {
        string path = NavData.DataPath(env, config, "variables.json");
        var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, PropertyNameCaseInsensitive = true };
        var data = JsonSerializer.Deserialize<SampleData>(File.ReadAllText(path), options) ?? new();
        data.DataRefs = new(data.DataRefs, StringComparer.OrdinalIgnoreCase);
        data.PhaseProfiles = new(data.PhaseProfiles, StringComparer.OrdinalIgnoreCase);
        return data;
    });

    public SampleData Data => _data.Value;

    /// <summary>
    /// Saved variable profiles by (simulator, aircraft, name) in upper case, with the name as
    /// typed; a save replaces the rows.
    /// </summary>
    public ConcurrentDictionary<(string Sim, string Aircraft, string Name), (string Name, List<DataRefsSelSql> Rows)> Profiles { get; } = new();

    /// <summary>Kept mappings; lock it to use it.</summary>
    public List<VarMapItem> Maps { get; } = new();

    public static string Key(string? s) => (s ?? "").Trim().ToUpperInvariant();
}

public static class VariablesApi
{
    /// <summary>The body of api/DataRefsSel: the rows come as Variables or, from Tools2's propagate, as Dados.</summary>
    private sealed record SaveRequest(string? Simulador, string? Name, string? Aircraft, List<DataRefsSelSql>? Variables, List<DataRefsSelSql>? Dados);

    private sealed record FindRequest(string? Simulador, string? Aircraft, List<string>? Nomes);

    public static void MapVariablesApi(this WebApplication app)
    {
        app.MapGet("/api/DataRefs/{simulator}/{vtype}", (string simulator, string vtype, VariablesStore store) =>
            new { data = store.Data.DataRefs.GetValueOrDefault(simulator, new()).Where(d => d.vtype.Equals(vtype, StringComparison.OrdinalIgnoreCase)) });

        // Variable profiles.
        app.MapPost("/api/DataRefsSel", (SaveRequest req, VariablesStore store) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Results.BadRequest("A profile needs a name.");
            var rows = req.Variables ?? req.Dados ?? new();
            store.Profiles[(VariablesStore.Key(req.Simulador), VariablesStore.Key(req.Aircraft), VariablesStore.Key(req.Name))] = (req.Name.Trim(), rows);
            return Results.Ok();
        });
        app.MapGet("/api/DataRefsSel/profiles/{simulator}", (string simulator, string? aircraft, VariablesStore store) =>
            new { data = store.Profiles.Where(p => p.Key.Sim == VariablesStore.Key(simulator) && p.Key.Aircraft == VariablesStore.Key(aircraft))
                .Select(p => p.Value.Name).Order().ToList() });
        app.MapGet("/api/DataRefsSel/{simulator}/{name}", (string simulator, string name, string? aircraft, VariablesStore store) =>
            store.Profiles.TryGetValue((VariablesStore.Key(simulator), VariablesStore.Key(aircraft), VariablesStore.Key(name)), out var profile)
                ? Results.Ok(new { data = profile.Rows })
                : Results.NotFound());
        app.MapPost("/api/DataRefsSel/find", (FindRequest req, VariablesStore store) =>
        {
            var names = new HashSet<string>(req.Nomes ?? new(), StringComparer.OrdinalIgnoreCase);
            return new
            {
                data = store.Profiles.Where(p => p.Key.Sim == VariablesStore.Key(req.Simulador) && p.Key.Aircraft == VariablesStore.Key(req.Aircraft))
                    .SelectMany(p => p.Value.Rows).Where(r => names.Contains(r.Variavel)).ToList()
            };
        });

        // Phase profiles: the aircraft's own rows, or the first set when it has none.
        app.MapGet("/api/PhaseProfiles", (string? aircraft, VariablesStore store) =>
        {
            var sets = store.Data.PhaseProfiles;
            var chosen = sets.Keys.FirstOrDefault(k => k.Equals(aircraft?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? sets.Keys.FirstOrDefault();
            return new { aircraft = chosen ?? "", data = chosen == null ? new() : sets[chosen] };
        });

        // Mappings of a phase variable to the aircraft's own variables.
        app.MapGet("/api/VarMap", (string? aircraft, VariablesStore store) =>
        {
            lock (store.Maps) return new { data = store.Maps.Where(m => VariablesStore.Key(m.Aircraft) == VariablesStore.Key(aircraft)).ToList() };
        });
        app.MapPost("/api/VarMap", (VarMapItem item, VariablesStore store) =>
        {
            lock (store.Maps)
            {
                store.Maps.RemoveAll(m => Same(m, item.Aircraft, item.CsvVariable) && m.Variavel.Equals(item.Variavel, StringComparison.OrdinalIgnoreCase));
                store.Maps.Add(item);
            }
        });
        app.MapDelete("/api/VarMap", (string? aircraft, string? csvVariable, VariablesStore store) =>
        {
            lock (store.Maps) store.Maps.RemoveAll(m => Same(m, aircraft, csvVariable));
        });

        // Aircraft script lists: a list is for an aircraft whose name holds every word of the list's aircraft.
        app.MapGet("/api/FenixScripts", (string? aircraft, VariablesStore store) =>
        {
            List<VariablesStore.ScriptList> lists;
            lock (store.Data.Scripts) lists = store.Data.Scripts.ToList();
            return new
            {
                data = lists.Where(l => string.IsNullOrWhiteSpace(aircraft) || l.Aircraft.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .All(w => aircraft.Contains(w, StringComparison.OrdinalIgnoreCase))).SelectMany(l => l.Items).ToList()
            };
        });
        app.MapPost("/api/FenixScripts/import", async (HttpRequest request, string? pack, string? aircraft, VariablesStore store) =>
        {
            if (string.IsNullOrWhiteSpace(aircraft)) return Results.BadRequest("Name the aircraft the list is for.");
            string text = await new StreamReader(request.Body).ReadToEndAsync();
            List<FenixScriptItem> items;
            try { items = ReadScripts(text, pack ?? ""); }
            catch (System.Xml.XmlException ex) { return Results.BadRequest("Not a readable XML file: " + ex.Message); }
            if (items.Count == 0) return Results.BadRequest("No scripts found in the file.");
            lock (store.Data.Scripts)
            {
                store.Data.Scripts.RemoveAll(l => l.Pack.Equals(pack, StringComparison.OrdinalIgnoreCase) && l.Aircraft.Equals(aircraft, StringComparison.OrdinalIgnoreCase));
                store.Data.Scripts.Add(new() { Aircraft = aircraft.Trim(), Pack = pack ?? "", Items = items });
            }
            return Results.Ok(new { count = items.Count });
        });

        // The aircraft held by AircraftStore: the one whose MobiFlight name is in the simulator's title, or whose folder is named.
        IEnumerable<AircraftDto> Aircraft(AircraftStore store) => store.Names().Select(n => store.Find(n)!);
        app.MapGet("/api/Aircraft/match-title", (string? title, AircraftStore store) =>
            Aircraft(store).FirstOrDefault(a => a.MobiFlightName.Length > 0 && (title ?? "").Contains(a.MobiFlightName, StringComparison.OrdinalIgnoreCase)) is { } a
                ? Results.Ok(new { folderChk = a.FolderCHK, mobiFlightName = a.MobiFlightName })
                : Results.NotFound());
        app.MapGet("/api/Aircraft/mobiflight-for-folder/{folder}", (string folder, AircraftStore store) =>
            Aircraft(store).FirstOrDefault(a => a.FolderCHK.Equals(folder, StringComparison.OrdinalIgnoreCase))?.MobiFlightName ?? "");
    }

    private static bool Same(VarMapItem m, string? aircraft, string? csvVariable) =>
        VariablesStore.Key(m.Aircraft) == VariablesStore.Key(aircraft) && VariablesStore.Key(m.CsvVariable) == VariablesStore.Key(csvVariable);

    /// <summary>
    /// XML: every element with a script (or code) child or attribute, labelled by its label, name
    /// or description. Text: one script a line, "label#script" or "group#label#script". The L:
    /// variables a script names are listed with it.
    /// </summary>
    private static List<FenixScriptItem> ReadScripts(string text, string pack)
    {
        var rows = new List<(string Group, string Label, string Script)>();
        if (text.TrimStart().StartsWith('<'))
        {
            string Field(XElement e, params string[] names) => names.Select(n =>
                e.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value
                ?? e.Elements().FirstOrDefault(c => c.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
            foreach (var e in XDocument.Parse(text).Descendants())
                if (Field(e, "script", "code") is { Length: > 0 } script)
                    rows.Add((Field(e, "group", "vendor") is { Length: > 0 } g ? g : pack, Field(e, "label", "name", "description"), script));
        }
        else
        {
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var parts = line.Split('#');
                rows.Add((parts.Length > 2 ? parts[0].Trim() : pack, parts.Length > 1 ? parts[^2].Trim() : parts[0], parts[^1].Trim()));
            }
        }
        return rows.Select(r => new FenixScriptItem
        {
            Group = r.Group, Label = r.Label.Length > 0 ? r.Label : r.Script, Script = r.Script,
            LVars = Regex.Matches(r.Script, @"L:([A-Za-z0-9_\.]+)").Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        }).ToList();
    }
}
