using brilaRen.Shared;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// The preventive traffic lights: judges the checking-step and condition rules against the
/// simulator telemetry and holds the SIMULATOR STATE: the context, the phase, the lights, and
/// what has happened in this flight.
///
/// The values a rule reads are built by <see cref="FlightUpdateValues"/>; this class only
/// judges them.
/// </summary>
public sealed class PreventiveLightsEngine
{
    private const double TakeoffN1 = 70d;   // N1 average at or above this counts as takeoff thrust

    /// <summary>The column key a phase belongs to, or empty outside a flight.</summary>
    public string PhaseGroup(string? phase) => NormalizePhase(phase);

    /// <summary>A checking step's approach designator as a readable approach-type category,
    /// judged by its first letter. <c>null</c> if blank or unrecognised.</summary>
    public static string? ApproachTypeFor(string? approachProc)
    {
        var c = (approachProc ?? "").Trim().ToUpperInvariant();
        if (c.Length == 0) return null;
        return c[0] switch
        {
            'B' or 'G' or 'I' or 'J' or 'L' or 'M' or 'W' or 'X' or 'Y' => "LOC/GS",
            'F' or 'H' or 'P' or 'R' => "FINAL APP",
            'D' or 'N' or 'Q' or 'S' or 'T' or 'U' or 'V' => "FPA",
            _ => null,
        };
    }

    /// <summary>The column titles, for the columns only.</summary>
    public static string PhaseTitle(string token) => string.IsNullOrEmpty(token) ? "All phases"
        : FlightPhaseState.Scheme.TitleOf(token) is { } t ? t
        : PhaseTitles.TryGetValue(token, out var title) ? title : token;

    /// <summary>
    /// Every column: a phase value may list several (comma-separated), each its own
    /// column, in column order. Blank → no columns (all phases).
    /// </summary>
    public static List<string> PhasesOf(string phase) =>
        AcarsRuleDto.SplitPhases(phase)
            .Select(NormalizePhase).Where(p => p.Length > 0)
            .Distinct().OrderBy(p => { var i = Array.IndexOf(PhaseOrder, p); return i < 0 ? int.MaxValue : i; }).ToList();

    /// <summary>"Engine start, Taxi" — the columns' titles; blank: "All phases".</summary>
    public static string PhasesTitle(string phase)
    {
        var cols = PhasesOf(phase);
        return cols.Count == 0 ? "All phases" : string.Join(", ", cols.Select(PhaseTitle));
    }

    /// <summary>
    /// What the PHASE fields store: a comma-separated list of the canonical keys the chosen
    /// columns stand for, in canonical order, blank if none (all phases).
    /// </summary>
    public static string ToStoredPhases(IEnumerable<string> columns)
    {
        var scheme = FlightPhaseState.Scheme;
        var names = columns.SelectMany(scheme.A320Of).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var order = scheme.IsA320 ? PhaseOrder : ModelPhaseMap.A320Phases;   // canonical order
        return string.Join(",", order.Where(names.Contains));
    }

    public static string[] PhaseOrder => FlightPhaseState.Scheme.Columns;   // tables pull with the scheme

    private static ModelPhaseMap? _phaseNormScheme;   // the scheme the cache below was built for
    private static readonly Dictionary<string, string> _phaseNormCache = new(StringComparer.Ordinal);

    public static string NormalizePhase(string? s)
    {
        var scheme = FlightPhaseState.Scheme;
        // The cache is keyed by raw text for one scheme only. When the scheme object changes, the
        // cache is cleared so that old column keys are never returned.
        if (!ReferenceEquals(scheme, _phaseNormScheme!)) { _phaseNormCache.Clear(); _phaseNormScheme = scheme; }
        var raw = s ?? "";
        if (_phaseNormCache.TryGetValue(raw, out var cached)) return cached;
        // Text that has no phase key maps to "" and so to no column.
        var r = ModelPhaseMap.Key(raw).Length == 0 ? "" : scheme.ToColumn(raw);
        _phaseNormCache[raw] = r;
        return r;
    }

    /// <summary>Variables the engine sets itself from the flight state.</summary>
    public static readonly string[] EngineVariables = ["STARTEDONRUNWAY"];

    public static readonly string[] Operators = [">", ">=", "<", "<=", "==", "!="];
    public static readonly string[] ConditionOperators = [">", ">=", "<", "<=", "==", "!=", "BETWEEN", "NOT BETWEEN"];
    public static readonly string[] ThresholdVariables = ["GROUNDSPEED", "ALTITUDE", "ALTAGL", "IAS", "VS", "MACH", "GFORCE"];
    public static readonly string[] Contexts = ["BeforeTakeoff", "Airborne", "Descending", "AfterLanding"];
    public static readonly string[] NeedsOptions = ["", "OnGround", "OnGroundEnginesOn", "OnGroundEnginesOff", "OnGroundTakeoffThrust"];

    private IReadOnlyList<PreventiveAction> _actions = Array.Empty<PreventiveAction>();
    private readonly Dictionary<string, PreventiveStatus> _status = [];

    /// <summary>
    /// The active rule pack: rules whose <c>Pack</c> is empty always apply, and a rule scoped
    /// TO a pack only applies while that pack is the active one.
    /// </summary>
    public string ActivePack { get; private set; } = "";

    /// <summary>
    /// Which PHASE COLUMNS are switched on in Setup. A rule tied to a switched-off column is
    /// neither used for phase detection nor judged.
    /// </summary>
    public Func<string, bool> PhaseEnabled { get; set; } = _ => true;

    private readonly HashSet<int> _warnedRules = [];
    private DateTime _shutdownSince = DateTime.MinValue;
    private int _lastEvalRank = -2;   // phase rank at the last evaluation; -2 = never evaluated
    private System.DateTime _landedAt = System.DateTime.MinValue;   // touchdown (after-landing clock)
    private bool _wasAirborne;
    private int _airborneCount;

    /// <summary>The flight context, derived from the telemetry.</summary>
    public FlightContext Context { get; private set; } = FlightContext.BeforeTakeoff;

    /// <summary>
    /// Set by the caller once the flight context can be trusted; only then is the
    /// first phase of the flight detected.
    /// </summary>
    public bool FlightContextKnown { get; set; }

    /// <summary>The detected starting phase of the flight, null until detected.</summary>
    public string? FirstPhase => _firstPhase;

    /// <summary>
    /// <see cref="FirstPhase"/> became known.
    /// </summary>
    public event Action<string>? FirstPhaseDetermined;

    /// <summary>The phase the engine believes the plane is in right now.</summary>
    public string? ActivePhase { get; private set; }

    private string? _firstPhase;     // where the flight began — null until detected
    private bool _flightOver;          // flight ended — restart from zero when the plane moves again

    /// <summary>A rule fired: a condition was met, or a checking step is due and not done.</summary>
    public event Action<PreventiveAction, PreventiveStatus>? RuleFired;

    /// <summary>A checking step entered its warning ("coming up") window.</summary>
    public event Action<PreventiveAction, PreventiveStatus>? RuleWarned;

    /// <summary>
    /// Rebuild a flight's lights from its saved <see cref="CurrentFlightEventDto"/>s: mark the
    /// rules that had happened and restore the detected first phase. Called once per flight,
    /// as the flight is reported again.
    /// </summary>
    public void Restore(string? firstPhase, IEnumerable<CurrentFlightEventDto> events)
    {
        if (!string.IsNullOrWhiteSpace(firstPhase))
            _firstPhase = NormalizePhase(firstPhase);
        foreach (var e in events)
        {
            var phase = NormalizePhase(e.Phase);
            // An event matches the rule in its own column or a rule without a phase. If neither
            // exists, the first entry of that rule is used, so a rule whose columns changed is
            // still marked.
            var matched = _actions.Where(a => a.RuleId == e.RuleId && (a.Phase == phase || a.Phase.Length == 0)).ToList();
            if (matched.Count == 0)
                matched = [.. _actions.Where(a => a.RuleId == e.RuleId).Take(1)];
            foreach (var a in matched)
                if (_status.TryGetValue(a.Key, out var st))
                {
                    // Already reported, so it is not reported again.
                    st.Reported = true;
                    if (a.IsConditions)
                    {
                        var colour = ColourState(a.Rule.Color);
                        // A restored conditions event shows its own colour when green, and
                        // otherwise is latched red as if it had happened now.
                        st.State = colour == LightState.Green ? colour : LightState.Red;
                        if (colour != LightState.Green)
                        {
                            st.Latched = LightState.Red;
                            st.Missed = true;
                        }
                    }
                    else
                    {
                        st.Missed = true;                       // a report = not done in time
                        st.State = LightState.Red;
                    }
                    st.Detail = "happened in this flight (restored after a restart)";
                }
        }
    }

    /// <summary>Full table (for the page); lights read the per-phase columns via Cell()/Cells().</summary>
    public IReadOnlyList<PreventiveAction> Actions => _actions;

    public PreventiveStatus? Cell(string item, string phase)
    {
        var list = Cells(item, phase);
        // With several rules in one cell, the highest LightState wins.
        return list.Count == 0 ? null : list.OrderByDescending(x => x.State).First();
    }

    public List<PreventiveStatus> Cells(string item, string phase)
    {
        var p = PhaseGroup(phase);
        var list = new List<PreventiveStatus>();
        foreach (var a in _actions)
            if (string.Equals(a.Item, item, StringComparison.OrdinalIgnoreCase) &&
                PhaseGroup(a.Phase) == p && _status.TryGetValue(a.Key, out var s)) list.Add(s);
        return list;
    }

    public PreventiveStatus? StatusOf(int ruleId, string phase) =>
        _status.TryGetValue($"{ruleId}|{NormalizePhase(phase)}", out var s) ? s : null;
    public IReadOnlyList<PreventiveStatus> Statuses => _actions.Where(a => _status.ContainsKey(a.Key)).Select(a => _status[a.Key]).ToList();

    // A conditions rule shows in EVERY one of its columns; any other rule only in its first.
    private static IEnumerable<PreventiveAction> Expand(AcarsRuleDto r)
    {
        var cols = PhasesOf(r.Phase);
        var showInAll = string.Equals(r.Kind, "conditions", StringComparison.OrdinalIgnoreCase);
        // A rule without a column becomes one entry with an empty phase, shown under "All phases".
        if (cols.Count == 0) { yield return new() { Rule = r, Phase = "" }; yield break; }
        foreach (var c in showInAll ? (IEnumerable<string>)cols : cols.Take(1))
            yield return new() { Rule = r, Phase = c };
    }

    private List<AcarsRuleDto> _rules = [];
    private string _rulesModel = "";     // the aircraft the rules were filtered for
    private ModelPhaseMap? _rulesScheme; // the scheme the rules were parsed against

    public void SetRules(IEnumerable<AcarsRuleDto> rules, string? activePack = null)
    {
        _rules = [.. rules];
        // Remember which scheme and aircraft the rules belong to, so a switch is detected on
        // the next Update and the rules are rebuilt instead of going stale.
        _rulesScheme = FlightPhaseState.Scheme;
        _rulesModel = CyvaNia.Shared.MyGlobalsConn.airlinername ?? "";
        if (activePack is not null) ActivePack = activePack.Trim();
        var acts = rules.Where(r => r.Active && PackApplies(r)).SelectMany(Expand).ToList();
        // The old statuses are copied before clearing, so flags carry over by key
        // ("ruleId|phase"). A rule moved to another column starts fresh.
        var prior = new Dictionary<string, PreventiveStatus>(_status);
        _status.Clear();
        foreach (var a in acts)
        {
            var st = new PreventiveStatus { Action = a };
            // Keep the report flags for rules that still exist, so a refresh with the same
            // rules never reports a past flight's misses again.
            if (prior.TryGetValue(a.Key, out var old))
            {
                st.Missed = old.Missed; st.DoneLate = old.DoneLate;
                st.Completed = old.Completed;
                st.Latched = old.Latched; st.Since = old.Since; st.Reported = old.Reported;
                st.State = old.State; st.Detail = old.Detail;
            }
            _status[a.Key] = st;
        }
        _actions = acts;
    }

    /// <summary>An empty rule pack applies to all; a named pack only while it is the active one. The rule's aircraft must match too.</summary>
    private bool PackApplies(AcarsRuleDto r) =>
        (string.IsNullOrWhiteSpace(r.Pack) || string.Equals(r.Pack.Trim(), ActivePack, StringComparison.OrdinalIgnoreCase)) &&
        AircraftMaker.Applies(r.Aircraft, _rulesModel);

    /// <param name="newFlight">Full reset (the default, used when a new flight begins) — pass
    /// false to clear only the lights and judgements while keeping the flight context, phase
    /// and warnings already given.</param>
    public void Reset(bool newFlight = true)
    {
        if (newFlight)
        {
            _flightOver = false;
            _wasAirborne = false;
            _airborneCount = 0;
            Context = FlightContext.BeforeTakeoff;
            ActivePhase = null;
            _firstPhase = null;
            _warnedRules.Clear();
        }
        _lastEvalRank = -2;
        foreach (var s in _status.Values)
        {
            s.State = LightState.NotReached; s.Detail = "";
            s.Missed = false; s.DoneLate = false; s.Completed = false;
            s.Latched = LightState.NotReached; s.Since = null; s.Reported = false;
        }
    }

    /// <summary>Worst rule-light in a phase column — for the phase chips; NoData only when every light agrees.</summary>
    public LightState PhaseState(string phase)
    {
        var phases = Statuses.Where(s => s.Action.Phase == phase).ToList();
        if (phases.Count == 0) return LightState.NotReached;
        // NotReached and lower states are left out, so NoData only shows when every light in the
        // column is NoData.
        var worst = phases.Where(s => s.State > LightState.NotReached).Select(s => s.State).DefaultIfEmpty(LightState.NotReached).Max();
        if (worst == LightState.NotReached && phases.All(s => s.State == LightState.NoData)) return LightState.NoData;
        return worst;
    }

    // ---------------- feeding ----------------

    public void Update(FlightUpdate u, IReadOnlyDictionary<string, double>? extra = null, string? checklistPhase = null, DateTime? at = null, bool followChecklist = false)
    {
        // The scheme or the aircraft changed since the rules were set: rebuild them.
        if (_rulesScheme is not null &&
            (!ReferenceEquals(_rulesScheme, FlightPhaseState.Scheme) ||
             !string.Equals(_rulesModel, CyvaNia.Shared.MyGlobalsConn.airlinername ?? "", StringComparison.OrdinalIgnoreCase)))
        {
            // Rebuild from the stored rules, keeping the active pack. The active phase is mapped
            // into the new scheme's columns, and the next evaluation is forced to count as a phase
            // change.
            SetRules(_rules);
            if (ActivePhase is not null) ActivePhase = NormalizePhase(ActivePhase);
            _lastEvalRank = -2;
        }

        var values = FlightUpdateValues.Build(u);
        if (extra is not null)
            foreach (var p in extra) values.TryAdd(p.Key, p.Value);

        var now = at ?? DateTime.UtcNow;
        var onGround = u.Onground != 0;
        if (!onGround)
        {
            // Three airborne samples in a row are needed before the flight counts as airborne, so
            // a single bounce or a glitched sample never moves the context out of BeforeTakeoff.
            // Any ground sample resets the count.
            if (++_airborneCount >= 3) _wasAirborne = true;
        }
        else _airborneCount = 0;

        if (!_wasAirborne) Context = FlightContext.BeforeTakeoff;
        else if (onGround) Context = FlightContext.AfterLanding;
        else Context = u.VerticalSpeed < -300 || (Context == FlightContext.Descending && u.VerticalSpeed < 0)
            ? FlightContext.Descending : FlightContext.Airborne;

        var takeoffThrust = Find(values, ["N1AVERAGE"], out var n1) && n1 >= TakeoffN1;
        var reading = new PreventiveReading
        {
            OnGround = onGround,
            EnginesOn = u.Combustion1 != 0 || u.Combustion2 != 0,
            TakeoffThrust = takeoffThrust,
        };
        // GroundSpeed is used when positive; otherwise GroundSpeedKt is used.
        var groundSpeed = u.GroundSpeed > 0 ? u.GroundSpeed : u.GroundSpeedKt;

        if (_flightOver)
        {
            // After the flight is over, nothing is judged while the plane stays parked with the
            // engines off; the first movement or engine start resets everything for a new flight.
            if (onGround && !reading.EnginesOn && groundSpeed < 1) return;
            Reset();
            _flightOver = false;
        }

        // Parked with the engines off for a minute after a flight: the flight is over.
        if (_wasAirborne && onGround && !reading.EnginesOn && groundSpeed < 1)
        {
            // The minute is measured from the first parked sample; any sample that is not parked
            // clears the clock, so the 60 seconds must be continuous.
            if (_shutdownSince == DateTime.MinValue) _shutdownSince = now;
            else if ((now - _shutdownSince).TotalSeconds >= 60)
            {
                _flightOver = true;
                _shutdownSince = DateTime.MinValue;
                return;
            }
        }
        else _shutdownSince = DateTime.MinValue;

        if (Context == FlightContext.AfterLanding)
        {
            if (_landedAt == DateTime.MinValue) _landedAt = now;
        }
        else _landedAt = DateTime.MinValue;

        // Phase detection: the phase-detector rule that holds with the highest sequence wins.
        var landed = Context == FlightContext.AfterLanding;
        var landingRank = PhaseRank("MANUALLANDING");
        var bestSequence = int.MinValue;
        string? detected = null;
        foreach (var a in _actions)
        {
            if (a.Rule.IsPhaseDetector() && a.Phase.Length != 0 && PhaseEnabled(a.Phase) &&
                _status.TryGetValue(a.Key, out var st) && UpdateConditionRule(a, st, values, null, now, true) &&
                (!landed || PhaseRank(a.Phase) > landingRank))
            {
                var sequence = a.Rule.Sequence ?? a.RuleId;
                // On a tie the later rule in the list wins, because of the >=; a rule without a
                // Sequence sorts by its RuleId.
                if (sequence >= bestSequence)
                {
                    bestSequence = sequence;
                    detected = a.Phase;
                }
            }
        }

        if (followChecklist && PhaseRank(checklistPhase) >= 0)
            ActivePhase = NormalizePhase(checklistPhase);
        else if (landed)
        {
            var fallback = FallbackPhase(u, values, reading, now);
            var candidate = PhaseRank(detected) >= PhaseRank(fallback) ? detected : fallback;
            // After landing the phase only moves forward, unless the current phase is still before
            // the landing, in which case it jumps straight to the candidate.
            if (candidate is not null && (PhaseRank(ActivePhase) < landingRank || PhaseRank(candidate) > PhaseRank(ActivePhase)))
                ActivePhase = candidate;
        }
        else if (detected is not null)
            ActivePhase = detected;
        else
        {
            var fallback = FallbackPhase(u, values, reading, now);
            // Without a detector rule the fallback may only advance the phase, never take it back.
            if (fallback is not null && PhaseRank(fallback) > PhaseRank(ActivePhase))
                ActivePhase = fallback;
        }

        // The checklist phase is used only while nothing has been detected yet.
        var phase = ActivePhase ?? checklistPhase;
        if (_firstPhase is null && FlightContextKnown && PhaseRank(phase) >= 0)
        {
            _firstPhase = NormalizePhase(phase);
            FirstPhaseDetermined?.Invoke(_firstPhase);
        }
        if (_firstPhase is not null)
            values["STARTEDONRUNWAY"] = _firstPhase == NormalizePhase("BEFORETAKEOFF") || _firstPhase == NormalizePhase("TAKEOFF") ? 1 : 0;

        var rank = PhaseRank(phase);
        // -2 never equals a real rank (-1 or higher), so the first evaluation after a reset or
        // rebuild always counts as a phase change.
        var phaseChanged = rank != _lastEvalRank;
        _lastEvalRank = rank;
        foreach (var a in _actions)
        {
            // Rules of phases already left are only judged again when the phase changes.
            if (!phaseChanged && rank > 0 && a.Phase.Length > 0)
            {
                var ruleRank = PhaseRank(a.Phase);
                // Rules of earlier phases keep their last light between phase changes instead of
                // being judged every sample. Rules without a phase, or with a phase outside the
                // order, are always judged.
                if (ruleRank >= 0 && ruleRank < rank) continue;
            }
            if (!_status.TryGetValue(a.Key, out var st)) continue;

            if (a.Phase.Length > 0 && !PhaseEnabled(a.Phase))
            {
                st.State = LightState.NotReached;
                st.Detail = "phase switched off in Setup";
            }
            else if (a.IsConditions)
            {
                // A phase-detector rule with a phase was already judged during phase detection, so
                // it is not judged twice or fired from here.
                if (!(a.Phase.Length > 0 && a.Rule.IsPhaseDetector()) && UpdateConditionRule(a, st, values, phase, now, false))
                    Fire(a, st);
            }
            else
            {
                var rule = a.Rule;
                var inContext = a.Context == Context;
                // Once completed, a step that is out of its context keeps its done light and its
                // value is no longer read.
                if (st.Completed && !inContext)
                {
                    st.State = st.DoneLate ? LightState.Red : LightState.Green;
                    st.Detail = st.DoneLate ? "done, but only after it was due" : "done";
                }
                else if (!Find(values, Candidates(rule.Variable), out var done))
                {
                    st.State = st.Missed ? LightState.Red : LightState.NoData;
                    st.Detail = rule.Variable + " is not available (read from MSFS only)";
                }
                else
                {
                    var isDone = Compare(rule.DoneOp, done, rule.DoneValue);
                    // A step done after it was marked missed stays red as done late, and this
                    // carries into the completed state.
                    if (st.Missed && isDone) st.DoneLate = true;
                    if (isDone)
                    {
                        // A step found done before its context began counts only if its light had
                        // already left NotReached. Otherwise it stays pending, so a switch that
                        // happens to be set early does not complete the step.
                        if (inContext || st.State != LightState.NotReached)
                        {
                            st.State = st.DoneLate ? LightState.Red : LightState.Green;
                            st.Completed = true;
                            st.Detail = st.DoneLate ? "done, but only after it was due" : "done";
                        }
                    }
                    else if (!inContext)
                    {
                        if (st.Missed)
                        {
                            st.State = LightState.Red;
                            st.Detail = "missed";
                        }
                        else if (st.State == LightState.Yellow)
                        {
                            st.State = LightState.NotReached;
                            st.Detail = "";
                        }
                    }
                    else
                    {
                        string? missing = null;
                        double warn = 0, due = 0;
                        var hasWarn = !string.IsNullOrWhiteSpace(rule.WarnVar);
                        var hasDue = !string.IsNullOrWhiteSpace(rule.DueVar);
                        if (hasWarn && !Find(values, Candidates(rule.WarnVar), out warn))
                            missing = rule.WarnVar;
                        // When both variables are missing, the warning variable is the one named.
                        if (hasDue && !Find(values, Candidates(rule.DueVar), out due) && missing is null)
                            missing = rule.DueVar;

                        if (missing is not null)
                        {
                            st.State = LightState.NoData;
                            st.Detail = missing + " is not available (read from MSFS only)";
                        }
                        else if (hasDue && NeedsOk(rule.DueNeeds, reading) && Compare(rule.DueOp, due, rule.DueValue))
                        {
                            st.State = LightState.Red;
                            st.Missed = true;
                            st.Detail = "due now and not done";
                            Fire(a, st);
                        }
                        else if (hasWarn && NeedsOk(rule.WarnNeeds, reading) && Compare(rule.WarnOp, warn, rule.WarnValue))
                        {
                            st.State = LightState.Yellow;
                            st.Detail = "coming up: do it now";
                            // Each rule warns once per flight, even across phases; only a full
                            // Reset clears this.
                            if (_warnedRules.Add(a.RuleId))
                                RuleWarned?.Invoke(a, st);
                        }
                        else
                        {
                            st.State = LightState.NotReached;
                            st.Detail = "pending: not done yet";
                        }
                    }
                }
            }
        }
    }

    private void Fire(PreventiveAction a, PreventiveStatus st)
    {
        // Reported is kept by SetRules and set by Restore, so a rule is reported at most once per
        // flight, even after a refresh or a restart.
        if (st.Reported) return;
        st.Reported = true;
        RuleFired?.Invoke(a, st);
    }

    private static int PhaseRank(string? phase)
    {
        if (string.IsNullOrEmpty(phase)) return -1;
        phase = NormalizePhase(phase);
        // A go-around ranks as the approach, so entering it neither advances nor rewinds the phase
        // order.
        if (phase == "GOAROUNDWITHFD") phase = NormalizePhase("APPROACHGENERAL");
        // -1 when the phase is blank or not one of the scheme's columns.
        return Array.IndexOf(PhaseOrder, phase);
    }

    /// <summary>The phase judged from the flight itself when no phase-detector rule holds.</summary>
    private string? FallbackPhase(FlightUpdate u, Dictionary<string, double> values, PreventiveReading reading, DateTime now)
    {
        if (!_wasAirborne) return null;
        if (Context == FlightContext.AfterLanding)
        {
            // Landed, stopped below 1 kt and engines off means parking. Within 90 s of touchdown
            // it is the landing, and after that the after-landing phase.
            if ((u.GroundSpeed > 0 ? u.GroundSpeed : u.GroundSpeedKt) < 1 && !reading.EnginesOn)
                return NormalizePhase("PARKING");
            if (_landedAt != DateTime.MinValue && (now - _landedAt).TotalSeconds <= 90)
                return NormalizePhase("MANUALLANDING");
            return NormalizePhase("AFTERLANDING");
        }
        double? agl = Find(values, AltAglVars, out var v) ? v : null;
        // If the AGL value is missing, agl is null and both comparisons are false, so only the
        // Descending context or Altitude below 10000 can decide.
        var descending = Context == FlightContext.Descending || (agl < 3000 && u.VerticalSpeed < 0);
        if (!descending) return null;
        if (agl < 1500 || u.Altitude < 10000) return NormalizePhase("APPROACHGENERAL");
        return null;
    }

    private static readonly string[] LandingLight = ["LIGHTLANDING", "LIGHTLANDINGON", "LIGHT LANDING", "LIGHT LANDING ON", "LANDINGLIGHT"];
    private static readonly string[] StrobeLight = ["LIGHTSTROBE", "LIGHTSTROBEON", "LIGHT STROBE", "LIGHT STROBE ON", "STROBELIGHT"];
    private static readonly string[] SeatBelts = ["SEATBELTS", "CABIN SEATBELTS ALERT SWITCH", "SEATBELTSALERT", "SEATBELT SIGN"];

    /// <summary>The variable names a rule's variable may appear under in the telemetry.</summary>
    private static string[] Candidates(string key) => key.ToUpperInvariant() switch
    {
        "LIGHTLANDING" => LandingLight,
        "LIGHTSTROBE" => StrobeLight,
        "SEATBELTS" => SeatBelts,
        "ALTAGL" => AltAglVars,
        _ => [key],
    };

    /// <summary>
    /// Looks a value up by any of the candidate names, first exactly, then ignoring case,
    /// spaces and punctuation.
    /// </summary>
    private static bool Find(Dictionary<string, double> values, string[] candidates, out double value)
    {
        // Squash makes "PLANE ALT ABOVE GROUND" and "PLANEALTABOVEGROUND" match the same key, as
        // well as any spelling that differs only in case or punctuation.
        static string Squash(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        foreach (var c in candidates)
            if (values.TryGetValue(c, out value)) return true;
        var keys = candidates.Select(Squash).ToHashSet();
        foreach (var kv in values)
            if (keys.Contains(Squash(kv.Key)))
            {
                value = kv.Value;
                return true;
            }
        value = 0;
        return false;
    }

    private static bool NeedsOk(string? needs, PreventiveReading r) => needs switch
    {
        "OnGround" => r.OnGround,
        "OnGroundEnginesOn" => r.OnGround && r.EnginesOn,
        "OnGroundEnginesOff" => r.OnGround && !r.EnginesOn,
        "OnGroundTakeoffThrust" => r.OnGround && r.TakeoffThrust,
        _ => true,
    };

    private static bool Compare(string? op, double a, double b) => op switch
    {
        ">" => a > b,
        ">=" => a >= b,
        "<" => a < b,
        "<=" => a <= b,
        "==" => Math.Abs(a - b) < 1e-9,
        "!=" => Math.Abs(a - b) >= 1e-9,
        _ => false,
    };

    // ---------------- Condition-rule evaluation ----------------

    // Conditions use the same operators as the checking steps, extended with
    // BETWEEN/NOT BETWEEN. A met condition shows the rule's Message (or "conditions met"),
    // once it has held for ConfirmSeconds.

    private static bool Cond(string op, double v, double min, double? max) => op switch
    {
        "BETWEEN" => max.HasValue && v >= min && v <= max.Value,
        "NOT BETWEEN" => max.HasValue && (v < min || v > max.Value),
        _ => Compare(op, v, min),
    };

    /// <summary>Up to three conditions, joined by the rule's logic; null if a variable is missing.</summary>
    private static bool? EvaluateConditions(AcarsRuleDto r, Dictionary<string, double> values)
    {
        bool? Check(string variable, string? op, double? min, double? max) =>
            Find(values, [variable], out var v) ? Cond(op ?? "==", v, min.GetValueOrDefault(), max) : null;

        var first = Check(r.Var1, r.Op1, r.Value1, r.Value1Max);
        if (first is null) return null;
        var result = first.Value;
        if (!string.IsNullOrWhiteSpace(r.Var2))
        {
            var second = Check(r.Var2, r.Op2, r.Value2, r.Value2Max);
            if (second is null) return null;
            // Conditions join left to right with no precedence: (first Logic second) Logic2 third.
            result = string.Equals(r.Logic, "OR", StringComparison.OrdinalIgnoreCase) ? result || second.Value : result && second.Value;
        }
        if (!string.IsNullOrWhiteSpace(r.Var3))
        {
            var third = Check(r.Var3, r.Op3, r.Value3, r.Value3Max);
            if (third is null) return null;
            result = string.Equals(r.Logic2, "OR", StringComparison.OrdinalIgnoreCase) ? result || third.Value : result && third.Value;
        }
        return result;
    }

    private static LightState ColourState(string? colour) => (colour ?? "").Trim().ToLowerInvariant() switch
    {
        "red" => LightState.Red,
        "orange" or "amber" or "yellow" => LightState.Yellow,
        _ => LightState.Green,
    };

    /// <summary>Judges a conditions rule; true when its conditions are met (and confirmed).</summary>
    private bool UpdateConditionRule(PreventiveAction a, PreventiveStatus st, Dictionary<string, double> values, string? currentPhase, DateTime now, bool always)
    {
        var rule = a.Rule;
        // always is true only for phase detection, where a rule is judged whatever the current
        // phase is.
        var inPhase = always || a.Phase.Length == 0 || PhaseGroup(currentPhase) == a.Phase;
        var colour = ColourState(rule.Color);
        var met = inPhase ? EvaluateConditions(rule, values) : false;
        if (met is null)
        {
            // A missing variable keeps a latched red light, so something that already happened is
            // not hidden by a data gap. The confirm timer restarts.
            st.State = st.Latched > LightState.NotReached ? st.Latched : LightState.NoData;
            st.Detail = "a variable of this rule is not available (read from MSFS only)";
            st.Since = null;
            return false;
        }
        if (met.Value)
        {
            st.Since ??= now;
            // The condition must hold without a break for ConfirmSeconds; any sample that is not
            // met clears Since. ConfirmSeconds of 0 or less confirms at once.
            var confirmed = rule.ConfirmSeconds > 0 ? (now - st.Since.Value).TotalSeconds >= rule.ConfirmSeconds : true;
            if (confirmed)
            {
                if (colour != LightState.Green)
                {
                    // A non-green rule latches red, so its light stays red for the rest of the
                    // flight even after the condition clears.
                    st.Latched = LightState.Red;
                    st.Missed = true;
                }
                st.State = colour == LightState.Green ? colour : LightState.Red;
                st.Detail = string.IsNullOrWhiteSpace(rule.Message) ? "conditions met" : rule.Message;
                return true;
            }
            st.Detail = $"conditions met, confirming ({rule.ConfirmSeconds} s)";
        }
        else
        {
            st.Since = null;
        }

        if (st.Latched > LightState.NotReached)
        {
            st.State = st.Latched;
            st.Detail = "happened in this flight";
        }
        else if (inPhase && colour != LightState.Green)
        {
            st.State = LightState.Green;
            st.Detail = "no problem";
        }
        else
        {
            st.State = LightState.NotReached;
            if (!met.Value) st.Detail = "";
        }
        return false;
    }

    public PreventiveLightsEngine()
    {
    }

    private static readonly string[] AltAglVars = ["ALTAGL", "PLANE ALT ABOVE GROUND", "PLANEALTABOVEGROUND", "ALT AGL", "AGL"];

    private static readonly Dictionary<string, string> PhaseTitles = new()
    {
        ["PRELIMINARYCOCKPITPREPARATION"] = "Preliminary cockpit prep",
        ["EXTERIORINSPECTION"] = "Exterior inspection",
        ["COCKPITPREPARATION"] = "Cockpit preparation",
        ["BEFOREPUSHBACKORSTART"] = "Before pushback / start",
        ["ENGINESTART"] = "Engine start",
        ["AFTERSTART"] = "After start",
        ["TAXI"] = "Taxi",
        ["BEFORETAKEOFF"] = "Before takeoff",
        ["TAKEOFF"] = "Takeoff",
        ["AFTERTAKEOFF"] = "After takeoff",
        ["CLIMB"] = "Climb",
        ["CRUISE"] = "Cruise",
        ["DESCENTPREPARATION"] = "Descent preparation",
        ["DESCENT"] = "Descent",
        ["APPROACHGENERAL"] = "Approach",
        ["MANUALLANDING"] = "Manual landing",
        ["AFTERLANDING"] = "After landing",
        ["PARKING"] = "Parking",
        ["SECURINGTHEAIRCRAFT"] = "Securing the aircraft",
        ["GOAROUNDWITHFD"] = "Go-around",
    };
}
