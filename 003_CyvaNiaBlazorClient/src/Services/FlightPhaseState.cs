using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Which flight phases Auto Phase may auto-advance into — all of them on by default; the user
/// can only switch a phase OFF from the Home phase selector. Persisted locally (per browser).
/// </summary>
/// <summary>
/// Ordered, single source of truth for which auto-phases are active in a session. Presets, the
/// manual editor and the active list all derive from this — never from a stored per-airline
/// array (which goes stale the moment the phase scheme gains or drops a phase; that drift is
/// how "Complete" could show 17 active on a 16-phase layout). "Complete" = every phase in the
/// current scheme; unknown/manual phases still phase in via SetPhase.
/// </summary>
public class FlightPhaseState
{

    /// <summary>
    /// The A320 "Complete" preset is every A320 phase except the exterior inspection, so that phase
    /// starts disabled for a fresh A320 user.
    /// </summary>
    private static readonly string[] A320CompletePreset =
        ModelPhaseMap.A320Phases.Where(p => p != "EXTERIORINSPECTION").ToArray();

    /// <summary>
    /// Listed by A320 name; other models get this set through InColumns, which maps each name to
    /// the model's own column.
    /// </summary>
    private static readonly string[] A320SimplifiedPreset = new[]
    {
        "ENGINESTART", "AFTERSTART", "TAXI",
        "BEFORETAKEOFF", "TAKEOFF", "AFTERTAKEOFF",
        "CLIMB", "CRUISE", "DESCENT",
        "APPROACHGENERAL", "MANUALLANDING",
        "AFTERLANDING", "PARKING", "GOAROUNDWITHFD",
    };

    /// <summary>
    /// Strips all whitespace and upper-cases, so " engine start " and "ENGINESTART" normalize to
    /// the same string; null becomes an empty string.
    /// </summary>
    internal static string NormalizePhase(string? s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();


    // The plane (own-aircraft) model drives WHICH phases exist; user toggles (storage-backed)
    // remain a per-model subset. Switching models therefore re-filters the toggles:
    // A320 choices don't carry to other airlines, and other airlines' phases start enabled.
    public static ModelPhaseMap Scheme => ModelPhaseMap.For(MyGlobalsConn.airlinername);
    public static string[] AllPhases => Scheme.Columns;

    /// <summary>
    /// Keeps the scheme's column order and drops any A320 name the current model has no column for,
    /// so a preset can be shorter on other airliners.
    /// </summary>
    private static string[] InColumns(IEnumerable<string> a320) =>
        AllPhases.Where(c => a320.Select(Scheme.ToColumn).Contains(c)).ToArray();
    public static string[] CompletePreset => InColumns(A320CompletePreset);
    public static string[] SimplifiedPreset => InColumns(A320SimplifiedPreset);

    // A320 keeps the historical (unsuffixed) key so users' saved toggles survive.
    private static string StorageKey(ModelPhaseMap m) =>
        m.IsA320 ? EnabledKey : EnabledKey + "." + m.Model;
    private const string EnabledKey = "sfm.phases.enabled";
    /// <summary>
    /// Keyed by model name ignoring case, so each airliner keeps its own enabled set for the
    /// session once loaded.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _enabledByModel =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Microsoft.JSInterop.IJSInProcessRuntime? _js;

    public FlightPhaseState(Microsoft.JSInterop.IJSRuntime js)
    {
        // Stays null when the runtime is not in-process; storage reads and writes are then skipped
        // and the defaults apply.
        _js = js as Microsoft.JSInterop.IJSInProcessRuntime;
    }

    // The ENABLED set is scoped per plane model: each airliner remembers its OWN enabled
    // phases, and an airline with no saved choice gets every phase of its OWN scheme enabled.
    private HashSet<string> Enabled
    {
        get
        {
            var m = Scheme;
            // Storage is read only on the first access per model; later reads use the cached set
            // even if storage changes.
            if (_enabledByModel.TryGetValue(m.Model, out var cached)) return cached;
            cached = new HashSet<string>(CompletePreset, StringComparer.OrdinalIgnoreCase);
            try
            {
                var json = _js?.Invoke<string?>("localStorage.getItem", StorageKey(m));
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // Saved phases the current scheme no longer has are dropped, so a stale list
                    // cannot inflate the enabled count.
                    var parsed = (Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json)
                                  ?? new List<string>()).Where(p => Array.IndexOf(m.Columns, p) >= 0).ToList();
                    // An empty or fully filtered list falls back to the Complete preset instead of
                    // leaving nothing enabled.
                    if (parsed.Count > 0)
                        cached = new HashSet<string>(parsed, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { /* defaults */ }
            _enabledByModel[m.Model] = cached;
            return cached;
        }
    }

    /// <summary>The user's enabled set, in flight order — for manual presets/editor.</summary>
    public IReadOnlyList<string> EnabledPhases => AllPhases.Where(Enabled.Contains).ToList();

    public bool IsPhaseEnabled(string phase)
    {
        var token = ToToken(phase);
        // An empty or unknown phase is reported as enabled, so manual or unmapped phases are never
        // blocked here.
        if (token.Length == 0 || Array.IndexOf(AllPhases, token) < 0) return true; // unknown: don't block
        return Enabled.Contains(token);   // token keys the model's enabled set
    }

    public void SetEnabledPhases(IEnumerable<string> phases)
    {
        // Input is mapped to model tokens and anything outside the current scheme is dropped
        // before comparing.
        var clean = new HashSet<string>(
            phases.Select(ToToken).Where(p => Array.IndexOf(AllPhases, p) >= 0),
            StringComparer.OrdinalIgnoreCase);
        if (clean.Count == 0) return;   // never let the user end up with nothing enabled
        if (clean.SetEquals(Enabled)) return;  // opening the editor and closing it unchanged is not a preset switch
        var m = Scheme;
        _enabledByModel[m.Model] = clean;
        // Saves EnabledPhases, which is read after the cache is replaced, so the stored list is in
        // flight order; a storage failure still keeps the in-memory change.
        try { _js?.InvokeVoid("localStorage.setItem", StorageKey(m),
                  Newtonsoft.Json.JsonConvert.SerializeObject(EnabledPhases)); } catch { }
        EnabledPhasesChanged?.Invoke();
    }

    /// <summary>Which preset the current selection corresponds to, for the config title.</summary>
    public string PresetName
    {
        get
        {
            // Complete is checked first, so a set matching both presets is reported as Complete.
            if (Enabled.SetEquals(CompletePreset)) return "Complete";
            if (Enabled.SetEquals(SimplifiedPreset)) return "Simplified";
            return "Custom";
        }
    }

    public event Action? EnabledPhasesChanged;
#region phasses


        /// <summary>
        /// Canonical current phase (upper-cased startphasefly value). Set ONCE per cycle by the
        /// caller before ApplyLivePhaseRules; read by the rule-apply path and the phase status display.
        /// </summary>
        public string? CurrentPhase { get => _current; private set { if (PhasesEquivalent(_current, value)) return; _current = value; PhaseChanged?.Invoke(_current); } }
    private string? _current;

    public event Action<string?>? PhaseChanged;

    /// <summary>Two auto-phase names match if they're the same after removing whitespace and
    /// ignoring case (so a manual "EnginesStart" still matches the auto "ENGSTART"). Kept for
    /// the no-change guard only.</summary>
    private static bool PhasesEquivalent(string? a, string? b) =>
        string.Equals(NormalizePhase(a), NormalizePhase(b), StringComparison.OrdinalIgnoreCase);


    /// <summary>
    /// Single chokepoint for writing CurrentPhase (the only direct writer). Every write is
    /// attributed: the caller frame is logged to the console, so a "phase" that isn't real
    /// phase code is easy to trace to its source.
    /// </summary>
    public void SetPhase(string? phase)
    {
        if (PhasesEquivalent(_current, phase)) return;
        // Skips the StackTrace line and this method's own frame so the logged frame is the caller.
        var caller = Environment.StackTrace.Split('\n').Skip(2).FirstOrDefault(l => l.Contains("at "))?.Trim()
                     ?? "(unknown caller)";
        Console.WriteLine($"[PhaseState] SetPhase '{_current ?? "(null)"}' → '{phase ?? "(null)"}'  caller: {caller}");
        // Goes through the property setter, which raises PhaseChanged.
        CurrentPhase = phase;
    }
        /// <summary>
        /// Suppress phase-transition rule callouts (speak / audio / email) while a FIRST-ASSIGNMENT is being
        /// reconciled — at login or replayed from localStorage — so the initial phase never announces.
        /// </summary>
        public bool SuppressPhaseCallouts { get => _suppress; set { if (_suppress == value) return; _suppress = value; SuppressChanged?.Invoke(_suppress); } }
    private bool _suppress;
    public event Action<bool>? SuppressChanged;
    #endregion phasses
 #region new4.11 announce _fh_

        /// <summary>
        /// True while a phase was APPLIED (by AutoPhase while on); false when Auto Phase is off
        /// (manual) — flight-phase rule blocks then must not run.
        /// </summary>
        public bool AutoPhaseActive { get; set; }
        /// <summary>
        /// Uses the scheme of the current airliner, so the same phase name can map to different
        /// tokens after a model switch.
        /// </summary>
        public static string ToToken(string phase) => Scheme.ToColumn(phase);   // model-aware, normalized, suffix-aware
        #endregion new4.11 announce _fh_

}
