using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia.Shared
{
    // Maps the phase columns of a model-specific checklist onto the canonical
    // A320 phase set used by the rest of the program. A320 is the identity
    // map; every other model declares its own columns, each with a title and
    // the A320 phases it covers.
    // Supporting a new model: add a ModelPhaseMap entry for it and put it in
    // Known (model names match case-insensitively).
    public sealed class ModelPhaseMap
    {
        // Every model layout ends with the go-around column; the constructor
        // appends it.
        public const string GoAround = "GOAROUNDWITHFD";

        /// <summary>
        /// Order matters: A320Of lists covered phases in this order, and the A320 map uses it
        /// directly as its column order.
        /// </summary>
        public static readonly string[] A320Phases = new[]
        {
            "PRELIMINARYCOCKPITPREPARATION",
            "EXTERIORINSPECTION",
            "COCKPITPREPARATION",
            "BEFOREPUSHBACKORSTART",
            "ENGINESTART",
            "AFTERSTART",
            "TAXI",
            "BEFORETAKEOFF",
            "TAKEOFF",
            "AFTERTAKEOFF",
            "CLIMB",
            "CRUISE",
            "DESCENTPREPARATION",
            "DESCENT",
            "APPROACHGENERAL",
            "MANUALLANDING",
            "AFTERLANDING",
            "PARKING",
            "SECURINGTHEAIRCRAFT",
            GoAround,
        };

        /// <summary>
        /// Must be declared after A320Phases, because static initializers run in textual order and
        /// the private constructor reads A320Phases.
        /// </summary>
        public static readonly ModelPhaseMap A320 = new ModelPhaseMap();

        // Boeing 737-800. Fourteen phases; titles follow the checklist's own
        // PHASE lines.
        public static readonly ModelPhaseMap B737800 = new ModelPhaseMap("B737800", new[]
        {
            ("INITIALSTATE",
             "Initial state",
             new[] { "PRELIMINARYCOCKPITPREPARATION", "EXTERIORINSPECTION" }),
            ("COCKPITPREPARATION",
             "Cockpit preparation",
             new[] { "COCKPITPREPARATION" }),
            ("BEFORESTART",
             "Before start",
             new[] { "BEFOREPUSHBACKORSTART" }),
            ("ENGINESTART",
             "Engine start",
             new[] { "ENGINESTART" }),
            ("AFTERSTART",
             "After start",
             new[] { "AFTERSTART" }),
            ("BEFORETAXI",
             "Before taxi",
             new[] { "TAXI" }),
            ("BEFORETAKE-OFF",
             "Before take-off",
             new[] { "BEFORETAKEOFF", "TAKEOFF" }),
            ("AFTERTAKE-OFF",
             "After take-off",
             new[] { "AFTERTAKEOFF" }),
            ("CLIMB",
             "Climb",
             new[] { "CLIMB" }),
            ("CRUISE",
             "Cruise",
             new[] { "CRUISE" }),
            ("DESCENT",
             "Descent",
             new[] { "DESCENTPREPARATION", "DESCENT" }),
            ("BEFORELANDING",
             "Before landing",
             new[] { "APPROACHGENERAL", "MANUALLANDING" }),
            ("AFTERLANDING",
             "After landing",
             new[] { "AFTERLANDING" }),
            ("SHUTDOWN",
             "Shutdown",
             new[] { "PARKING", "SECURINGTHEAIRCRAFT" }),
        });

        // Embraer E195. Seventeen phases.
        public static readonly ModelPhaseMap EmbraerE195 = new ModelPhaseMap("EMBRAER E195", new[]
        {
            ("GROUNDSERVICES",
             "Ground services",
             new[] { "PRELIMINARYCOCKPITPREPARATION", "EXTERIORINSPECTION" }),
            ("SAFETYINSPECTION",
             "Safety inspection",
             new string[] { }),
            ("POWERUP",
             "Power up",
             new[] { "COCKPITPREPARATION" }),
            ("FMSPROGRAMMING",
             "FMS programming",
             new string[] { }),
            ("BEFORESTART",
             "Before start",
             new[] { "BEFOREPUSHBACKORSTART" }),
            ("ENGINESTART",
             "Engine start",
             new[] { "ENGINESTART" }),
            ("BEFORETAXI",
             "Before taxi",
             new[] { "AFTERSTART", "TAXI" }),
            ("HOLDINGPOINT",
             "Holding point",
             new[] { "BEFORETAKEOFF" }),
            ("TAKEOFF",
             "Takeoff",
             new[] { "TAKEOFF" }),
            ("CLIMB",
             "Climb",
             new[] { "AFTERTAKEOFF", "CLIMB", "CRUISE" }),
            ("BEFOREDESCENT",
             "Before descent",
             new[] { "DESCENTPREPARATION" }),
            ("DESCENT",
             "Descent",
             new[] { "DESCENT" }),
            ("APPROACH",
             "Approach",
             new[] { "APPROACHGENERAL", "MANUALLANDING" }),
            ("LANDING",
             "Landing",
             new[] { "AFTERLANDING" }),
            ("TAXITOGATE",
             "Taxi to gate",
             new string[] { }),
            ("PARKING",
             "Parking",
             new[] { "PARKING" }),
            ("POWERDOWN",
             "Power down",
             new[] { "SECURINGTHEAIRCRAFT" }),
        });

        /// <summary>
        /// Only maps listed here are found by For; any other model name falls back to A320.
        /// </summary>
        private static readonly ModelPhaseMap[] Known = new[] { B737800, EmbraerE195 };

        public string Model { get; }
        public string[] Columns { get; }
        /// <summary>
        /// Compares by reference, so only the single A320 instance counts, not a map that merely
        /// has the same columns.
        /// </summary>
        public bool IsA320 => ReferenceEquals(this, A320);

        private readonly Dictionary<string, string> _titles;
        private readonly Dictionary<string, string> _fromA320;

        private ModelPhaseMap(string model, (string Column, string Title, string[] A320)[] columns)
        {
            Model = model;
            // Go-around is appended last, so a model declaring N columns exposes N+1; the B737800
            // map has 15.
            Columns = columns.Select(c => c.Column).Append(GoAround).ToArray();
            // Throws on a duplicate column name, so each declared column must be unique.
            _titles = columns.ToDictionary(c => c.Column, c => c.Title);
            _titles[GoAround] = "Go-around";
            _fromA320 = new Dictionary<string, string>();
            // When two columns list the same A320 phase, the later column wins, because the
            // dictionary entry is overwritten.
            foreach (var (column, _, sources) in columns)
                foreach (var src in sources) _fromA320[src] = column;
            // Set after the loop so go-around always maps to itself, even if a column claims it as
            // a source.
            _fromA320[GoAround] = GoAround;
        }

        private ModelPhaseMap()
        {
            Model = "A320";
            Columns = A320Phases;
            // Left empty, so TitleOf returns null for every A320 column.
            _titles = new Dictionary<string, string>();
            _fromA320 = A320Phases.ToDictionary(p => p, p => p);
        }

        public static ModelPhaseMap For(string model)
        {
            // A null or blank model name matches nothing and yields A320.
            var m = (model ?? "").Trim();
            foreach (var map in Known)
                if (string.Equals(map.Model, m, StringComparison.OrdinalIgnoreCase)) return map;
            return A320;
        }

        // Normalises a phase string: whitespace removed, upper-cased, then
        // canonicalised.
        public static string Key(string phase)
            => PhaseAliases
                .Canonical(new string((phase ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant());

        // The column a checklist phase belongs to: exact match, the column
        // covering that A320 phase, then the first column sharing a prefix of
        // at least 4 characters; otherwise the normalised phase itself.
        public string ToColumn(string phase)
        {
            var k = Key(phase);
            // An empty or whitespace-only phase gives an empty column, never a guess.
            if (k.Length == 0) return "";
            // A plain "APPROACH" is read as APPROACHGENERAL only when the map has no column of
            // that name; the E195 keeps its own APPROACH column.
            if (k == "APPROACH" && Array.IndexOf(Columns, "APPROACH") < 0)
                k = "APPROACHGENERAL";
            if (Array.IndexOf(Columns, k) >= 0) return k;
            // Reached for A320 phase names that the model renames, e.g. "TAXI" on the 737 gives
            // BEFORETAXI.
            if (_fromA320.TryGetValue(k, out var hit)) return hit;
            foreach (var col in Columns)
                if (Math.Min(col.Length, k.Length) >= 4 && (k.StartsWith(col) || col.StartsWith(k))) return col;
            return k;
        }

        // The checklist's own title for the column, null when it carries none.
        public string TitleOf(string column)
            => _titles.TryGetValue(column, out var t) ? t : null;

        // The A320 phases a column covers; the column itself when none map to it.
        public IEnumerable<string> A320Of(string column)
        {
            // The A320 map covers itself one-to-one, so it skips the reverse lookup.
            if (IsA320) return new[] { column };
            // Results follow A320Phases order. E195 CLIMB gives AFTERTAKEOFF, CLIMB, CRUISE.
            var list = A320Phases.Where(p => _fromA320.TryGetValue(p, out var c) && c == column).ToList();
            // Columns with no sources, such as E195 SAFETYINSPECTION, return themselves so callers
            // never get an empty list.
            return list.Count > 0 ? list : new List<string> { column };
        }
    }
}
