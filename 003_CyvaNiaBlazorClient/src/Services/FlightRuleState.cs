using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Holds the list of active flight rule bundles (rule + minimum criteria).
/// JS reads this via window.Blazor.getRuleMinimumMBA() and evaluates rules;
/// callbacks come back via window.flightRuleApplied / [JSInvokable] CheckLiveRules.
/// </summary>
public class FlightRuleState
{
    public List<FlightRule> Rules { get; set; } = new();
    /// <summary>Re-draw FlightRuleCard and autoFlyPhase panels after any rule/phase mutation.</summary>
    public event Action? OnChange;
    /// <summary>
    /// Callers must invoke this after changing Rules; replacing or editing the list raises nothing
    /// by itself.
    /// </summary>
    public void NotifyChanged() => OnChange?.Invoke();
    // Per-rule re-fire suppression window (T)
    public TimeSpan SuppressionWindow { get; set; } = TimeSpan.FromSeconds(30);

    // --- in-memory state ---

    /// <summary>Last fire time per rule, for the within-window suppression.</summary>
    private readonly Dictionary<int, DateTime> _lastFired = new();

    /// <summary>Time the CONFIRM debounce first saw a condition match, per rule.
    /// Cleared the moment the condition stops matching.</summary>
    private readonly Dictionary<int, DateTime> _conditionStart = new();
    /// <summary>Whether the rule may fire now: not snoozed and not within the suppression window.</summary>
    public bool ShouldFire(int ruleId)
    {
        // An active snooze blocks firing even after the suppression window has passed.
        if (_snoozedUntil.TryGetValue(ruleId, out var until) && DateTime.UtcNow < until) return false;
        // With the default 30-second window, a rule fired at 12:00:00 cannot fire again before
        // 12:00:30.
        if (_lastFired.TryGetValue(ruleId, out var last)
            && DateTime.UtcNow - last < SuppressionWindow) return false;
        return true;
    }

    /// <summary>
    /// Callers should mark a rule only after it fires; ShouldFire does not record anything.
    /// </summary>
    public void MarkFired(int ruleId) => _lastFired[ruleId] = DateTime.UtcNow;

    /// <summary>
    /// CONFIRM debounce: returns true once `conditionMatch` has been continuously true for
    /// `confirmSeconds`. First tick of a not-yet-seen match records the start and returns false
    /// (never fire on the first match event); subsequent ticks return true once the window elapses.
    /// Resets the moment `conditionMatch` is false.
    /// </summary>
    public bool IsDebounceSatisfied(int ruleId, bool conditionMatch, int confirmSeconds)
    {
        // Any non-matching tick drops the start time, so the confirm count restarts from the next
        // match.
        if (!conditionMatch) { _conditionStart.Remove(ruleId); return false; }
        // A negative value also bypasses the debounce.
        if (confirmSeconds <= 0) return true;            // 0 = bypass (fire-on-first-match)
        if (!_conditionStart.TryGetValue(ruleId, out var start))
        {
            _conditionStart[ruleId] = DateTime.UtcNow;
            return false;
        }
        // With confirmSeconds 5, a match first seen at 10:00:00 is satisfied from 10:00:05 on
        // while it keeps matching.
        return (DateTime.UtcNow - start).TotalSeconds >= confirmSeconds;
    }

    /// <summary>
    /// User dismissed the active alert for this rule via the dialog's Dismiss button.
    /// Adds an absolute-time cutoff; the rule cannot fire again until now ≥ until.
    /// Persisted in-session only (NOT serialized).
    /// </summary>
    public void SnoozeRule(int ruleId, TimeSpan duration) =>
        _snoozedUntil[ruleId] = DateTime.UtcNow + duration;

    // Snooze map mirrors _lastFired handling: in-memory, reads go through ShouldFire.
    private readonly Dictionary<int, DateTime> _snoozedUntil = new();
}
