using System.Net.Http.Json;
using brilaRen.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Pilot 'phases with checklists' engine, which runs on the client (Blazor WASM): it connects the
/// engine <see cref="PreventiveLightsEngine"/> to the last data update, to the rules saved on the
/// server, and to the current flight phase, and records each alert or score as it fires
/// (<see cref="RuleEventDto"/>); the score is summed from those events, shown
/// on the lights and in the admin 'Rule Definition Editor'.
///
/// One instance for the session, so the score and the lights follow the tab changes.
/// </summary>
public sealed class PreventiveLightsState : IDisposable
{
    public PreventiveLightsEngine Engine { get; } = new();

    /// <summary>Packs whose score is hidden unless the training scores option is on.</summary>
    public static readonly HashSet<string> QuietPacks = new(StringComparer.OrdinalIgnoreCase) { "VATest" };

    /// <summary>The name of the free Career pack.</summary>
    public const string CareerPack = "CareerRules";

    private readonly SignalRFlightService _flight;
    private readonly HttpClient _http;

    public List<AcarsRuleDto> Rules { get; private set; } = new();
    /// <summary>The pack the pilot works with (see <c>Developer.md §13</c>); null or empty = the house rules only.</summary>
    public string ActivePack { get; private set; } = "";

    /// <summary>The last error of loading the rules, or null.</summary>
    public string? RulesError { get; private set; }

    /// <summary>Every pack in sight right now, sorted, for the selector (without empty or weird entries).</summary>
    public List<string> Packs =>
        Rules.Select(r => (r.Pack ?? "").Trim()).Where(p => p.Length > 0)
             .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The pilot's pack: the house rules plus that pack's ones.</summary>
    public List<AcarsRuleDto> VisibleRules => FreeCareerOnly
        ? Rules.Where(InFreeCareer).ToList()
        : Rules.Where(r => string.IsNullOrWhiteSpace(r.Pack)
                        || string.Equals(r.Pack.Trim(), ActivePack, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// <b>The one free tier</b>: freemium is no longer its own pack. The free pack IS the Career
    /// rule set, and it is narrowed here, by feature entitlement, never by a pack picker: the
    /// starter has no picker, and the starter's Career is the sim's rules, no SFM machine
    /// suggestions.
    /// </summary>
    public bool FreeTier => !_gate.IsEnabled(Feature.Dashboard);

    /// <summary>The starter's pack, whatever it is called on this server.</summary>
    public bool FreeCareerOnly => FreeTier && string.Equals((ActivePack ?? "").Trim(), CareerPack, StringComparison.OrdinalIgnoreCase);

    /// <summary>What a starter sees and scores: the sim's rules, the no-pack phase detectors - everything one more click would earn once a friend switches.</summary>
    private static bool InFreeCareer(AcarsRuleDto r) =>
        (string.Equals((r.Pack ?? "").Trim(), CareerPack, StringComparison.OrdinalIgnoreCase) && !IsSfmSuggested(r))
        || (string.IsNullOrWhiteSpace(r.Pack) && r.IsPhaseDetector());

    /// <summary>What the engine is handed: the free Career subset for a starter, all rules otherwise.</summary>
    private List<AcarsRuleDto> EngineRules() => (_appliedFreeCareer = FreeCareerOnly) ? Rules.Where(InFreeCareer).ToList() : Rules;
    /// <summary>
    /// Records which subset EngineRules last handed over, so OnUpdate can notice an entitlement
    /// change and re-hand the rules.
    /// </summary>
    private bool _appliedFreeCareer;

    /// <summary>Whether the active pack is a quiet pack (see <see cref="QuietPacks"/>).</summary>
    public bool QuietPack => QuietPacks.Contains((ActivePack ?? "").Trim());

    /// <summary>The training option: on, the score is shown even on a quiet pack.</summary>
    public bool TrainingScores { get; private set; }

    /// <summary>The score is shown unless the pack is quiet and the training option is off.</summary>
    public bool ShowScores => !QuietPack || TrainingScores;

    /// <summary>Saves the training scores option and applies it.</summary>
    public async Task SetTrainingScoresAsync(bool on)
    {
        // A failed save is only logged; the option still applies locally for this session.
        try { await _http.PutAsJsonAsync("api/LightsVariables/training-scores", new { value = on }); }
        catch (Exception e) { Console.WriteLine($"[Lights] training scores not saved: {e.Message}"); }
        TrainingScores = on;
        Changed?.Invoke();
    }

    public async Task SetActivePackAsync(string? pack)
    {
        // As with training scores, the pack switches locally even when the server did not store
        // it.
        try { await _http.PutAsJsonAsync("api/LightsVariables/pack", new { value = pack }); }
        catch (Exception e) { Console.WriteLine($"[Lights] pack not saved: {e.Message}"); }
        ActivePack = pack ?? "";
        // Quiet packs cap the voice volume.
        if (QuietPack && _voiceVolume > QuietPackVolume) VoiceVolume = QuietPackVolume;
        // Reset(false) keeps alerts already played; the relocation path uses Reset(true) for a new
        // flight instead.
        Engine.Reset(false);               // an alert already played stays played for the same flight
        // Rules are re-handed after ActivePack changes because the free Career subset depends on
        // the pack name.
        Engine.SetRules(EngineRules(), ActivePack);
        Changed?.Invoke();
    }
    /// <summary>The quiet pack's cap for the voice volume.</summary>
    private const double QuietPackVolume = 0.5;

    /// <summary>
    /// Asks the host to redraw me. This object is shared among the tabs, but each tab subscribes to the state's own re-rendering;
    /// without this, the changes of pack or voice happen but this screen bides its time until the lights move.
    /// </summary>
    public event Action? Changed;

    /// <summary>The voice volume (0.1 to 1), default 1.</summary>
    public double VoiceVolume
    {
        get => _voiceVolume;
        set
        {
            // Clamped to 0.1..1.0, so 0 or a negative value still leaves the voice audible at 0.1.
            _voiceVolume = Math.Clamp(value, 0.1, 1.0);
            // Persisted only on an in-process runtime; elsewhere the value lives for this session
            // alone.
            try { if (_js is IJSInProcessRuntime sync) sync.InvokeVoid("localStorage.setItem", VoiceVolumeKey, _voiceVolume.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
            ApplyVolume();
            Changed?.Invoke();
        }
    }
    private double _voiceVolume = 1.0;
    private const string VoiceVolumeKey = "sfm.voiceVolume";

    /// <summary>Hands the volume to the page's `setSfmVolume`.</summary>
    private void ApplyVolume()
    {
        // Fire-and-forget: only a synchronous throw is caught; a failure inside the page's
        // function is not observed here.
        try { _js.InvokeVoidAsync("setSfmVolume", _voiceVolume); }
        catch (Exception e) { Console.WriteLine($"[Lights] volume not applied: {e.Message}"); }
    }

    /// <summary>
    /// Timestamp of the envelope that fed the lights, shown in the pilot's dashboard like the 2D chart's.
    /// </summary>
    public DateTime LastUpdateAt { get; private set; }

    /// <summary>
    /// Words of the restoration, as a notice for the dashboard: the score counting again is the rescue, and rescuing in silence leaves the
    /// pilot wondering where its own score went (when one restarted its tab or the sim mid-flight). Null when there is nothing to tell.
    /// </summary>
    public string? RestoredNotice { get; private set; }

    /// <summary>Closes the notice: the pilot has read it.</summary>
    public void DismissRestoredNotice() { RestoredNotice = null; Changed?.Invoke(); }

    /// <summary>The score of this flight: the sum over what has been reported, in the engine's order, each rule counted once.</summary>
    public int FlightScore => Engine.Statuses.Where(s => s.Reported)
        .GroupBy(s => s.Action.RuleId)
        .Sum(g => { var r = g.First().Action.Rule; return HouseScoreReplaced(r) ? 0 : r.Points; });

    /// <summary>
    /// House rules (no pack) score no points: the packs carry the scoring.
    /// </summary>
    public bool HouseScoreReplaced(AcarsRuleDto rule) =>
        string.IsNullOrWhiteSpace(rule.Pack);

    /// <summary>The user's slider: on, in-phase forced-off lines too (the simulator disagreed) are drawn among the badges; off (default), they are not invented.</summary>
    public bool ShowSwitchedOffPhases { get; set; }

    /// <summary>The user's slider, Current + Next only: of the badges shown, keep only the phase's... the engine fires nothing outside that window, so hiding is cosmetic and leaves the score in the summary.</summary>
    public bool CurrentAndNextOnly { get; set; }

    /// <summary>
    /// SFM-suggested rules: rules of a pack other than "SFM" whose name carries the "SFM: " mark.
    /// It is the Rule Definition Editor's group test and the user's two hide-or-show sliders of these.
    /// </summary>
    public static bool IsSfmSuggested(AcarsRuleDto r)
    {
        // Rules without a pack, or of the "SFM" pack itself, are never counted as suggested,
        // whatever their name says.
        if (!string.IsNullOrWhiteSpace(r.Pack) && !string.Equals(r.Pack.Trim(), "SFM", StringComparison.OrdinalIgnoreCase))
            return (r.Name ?? "").TrimStart().StartsWith("SFM:", StringComparison.OrdinalIgnoreCase);
        return false;
    }
    public bool ShowSuggestedRules { get; set; } = true;
    public bool ShowGeneralRules { get; set; } = true;

    /// <summary>Speaks each warning the engine announces, unless the pilot muted it in the workspace's Preferences tab.</summary>
    public bool SpeakWarnings
    {
        get => _speakWarnings;
        set
        {
            _speakWarnings = value;
            try { if (_js is IJSInProcessRuntime sync) sync.InvokeVoid("localStorage.setItem", SpeakWarningsKey, value ? "1" : "0"); } catch { }
        }
    }
    private const string SpeakWarningsKey = "sfm.lights.speakWarnings";
    private bool _speakWarnings = true;

    /// <summary>Latest lat/lon that were a real position, and when: only a slew makes coordinates jump, never the flight.</summary>
    private double _posLon;
    private DateTime _posAt;
    /// <summary>
    /// NaN marks "no position yet", so the first valid position is stored without a jump test.
    /// </summary>
    private double _posLat = double.NaN;

    /// <summary>The phases with checklists are stateful, which asks for a reset, and no simulator protocol announces a restart.</summary>
    public event Action? Relocated;

    private readonly FlightPhaseState _phase;
    private readonly CalculatedVariablesState _calc;
    private readonly IJSRuntime _js;
    private readonly ISnackbar _snackbar;
    private readonly MutedAlertsState _muted;
    private readonly FlightPlanState _flightPlan;
    private readonly NavigationManager _nav;
    private readonly IFeatureGate _gate;

    public PreventiveLightsState(SignalRFlightService flight, HttpClient http, FlightPhaseState phase, CalculatedVariablesState calc, IJSRuntime js, ISnackbar snackbar, MutedAlertsState muted, FlightPlanState flightPlan, NavigationManager nav, IFeatureGate gate)
    {
        _gate = gate;
        _flight = flight; _http = http; _phase = phase; _calc = calc;
        _flightPlan = flightPlan;
        _js = js; _snackbar = snackbar; _muted = muted; _nav = nav;
        // A missing key returns null, which is not "0", so speaking defaults to on.
        try { _speakWarnings = ((IJSInProcessRuntime)_js).Invoke<string?>("localStorage.getItem", SpeakWarningsKey) != "0"; } catch { }
        try
        {
            // Invariant culture keeps "0.5" readable on locales that use a comma decimal
            // separator.
            if (double.TryParse(((IJSInProcessRuntime)_js).Invoke<string?>("localStorage.getItem", VoiceVolumeKey), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                _voiceVolume = Math.Clamp(v, 0.1, 1.0);
        }
        catch { }
        Engine.RuleFired += OnRuleFired;
        Engine.RuleWarned += OnRuleWarned;
        Engine.FirstPhaseDetermined += OnFirstPhaseDetermined;
        // Phase enablement is asked on each call, so toggling a phase takes effect without
        // re-handing rules.
        Engine.PhaseEnabled = p => _phase.IsPhaseEnabled(p);
        _flight.FlightUpdateReceived += OnUpdate;
        // Not awaited: the constructor returns while rules load; the engine runs with no rules
        // until SetRules.
        LoadRulesAsync();                            // the lists, the active pack, the first restore
        // Replays the last envelope received before this instance subscribed, so the lights need
        // not wait for the next one.
        if (_flight.LastUpdate != null) OnUpdate(this, _flight.LastUpdate);
    }

    private void OnRuleFired(PreventiveAction a, PreventiveStatus st)
    {
        var r = a.Rule;
        var u = _flight.LastUpdate;
        // Pack rules score their points; house rules always score 0 here and in FlightScore.
        var points = HouseScoreReplaced(r) ? 0 : r.Points;                 // house rules score nothing
        var scored = points != 0;                                           // only scored events are non-zero: nothing to add up in zero-point ones
        // A house rule with negative points becomes a "warning" event; other zero-point events are
        // "alert".
        var warn = !scored && HouseScoreReplaced(r) && r.Points < 0;
        // The message and the hint are separate columns now (Developer.md §12.1): the one shown is the message alone;
        // the hint stands in only when there is no message.
        var ev = new RuleEventDto
        {
            RuleId = r.Id,
            RuleName = string.IsNullOrWhiteSpace(r.Name) ? $"{r.Variable} in {r.Phase}" : r.Name!,
            Message = string.IsNullOrWhiteSpace(r.Message) ? r.Hint : r.Message,
            Kind = scored ? "score" : (warn ? "warning" : "alert"),
            Phase = a.Phase, Pack = r.Pack, Points = points,
            AltFt = u?.Altitude, IasKt = u?.IndicatedAirspeed, Lat = u?.Latitude, Lon = u?.Longitude,
        };
        // Not awaited, so a failed post is neither retried nor reported.
        _http.PostAsJsonAsync("api/FlightReports/rule-event", ev);      // feed the analyst's Rule events and the flight's sum
        try
        {
            string ruleTag = string.IsNullOrWhiteSpace(r.Name) ? "Dashboard rule" : $"Rule: {r.Name}";
            // Colour matching ignores case; an unknown or null colour gives Info.
            Severity level = r.Color?.ToLowerInvariant() switch { "red" => Severity.Error, "orange" or "amber" or "yellow" => Severity.Warning, _ => Severity.Info };
            // Texts are recorded before the mute check so they show up in the mute list even the
            // first time.
            _muted.Record(r.Message, ruleTag);
            _muted.Record(r.Speak, ruleTag);
            if (!string.IsNullOrWhiteSpace(r.Message) && !_muted.IsMuted(r.Message)) _snackbar.Add(r.Message, level, null, null);
            // The voice plays the rule's own speech text, unless the pilot muted it.
            if (!string.IsNullOrWhiteSpace(r.Speak) && !_muted.IsMuted(r.Speak)) _ = _js.InvokeVoidAsync("speakFirstOfficer", r.Speak, $"rule '{r.Name}' ({PreventiveLightsEngine.PhasesTitle(r.Phase)})");
        }
        catch (Exception e) { Console.WriteLine($"[Lights] alert not shown: {e.Message}"); }
    }

    /// <summary>A warning badge turned amber: the deadline is gone and the flag went up. Sound plus one snackbar with 'Open the dashboard'; muted exactly like its violation line alert.</summary>
    private void OnRuleWarned(PreventiveAction a, PreventiveStatus st)
    {
        try
        {
            var r = a.Rule;
            string line = string.IsNullOrWhiteSpace(r.Name) ? $"{r.Variable} in {PreventiveLightsEngine.PhasesTitle(r.Phase)}" : r.Name!;
            string text = $"{line} - do it now";
            string key = $"Dashboard warning: {line}";
            _muted.Record(text, key);                                    // the choice of lines lives beside the violation ones
            // Muting the text suppresses both the snackbar and the voice for this warning.
            if (_muted.IsMuted(text)) return;
            _snackbar.Add(text, Severity.Warning, cfg =>
            {
                cfg.Action = "Open dashboard";
                cfg.ActionColor = Color.Warning;
                cfg.OnClick = _ => { _nav.NavigateTo("/workspace?tab=preventive-lights"); return Task.CompletedTask; };
            }, null);
            // Warnings speak only when SpeakWarnings is on, while rule alerts speak whenever their
            // text is not muted.
            if (_speakWarnings) _ = _js.InvokeVoidAsync("speakFirstOfficer", $"{line}. Do it now.", $"amber warning of rule '{line}': not done yet in this phase");
        }
        catch (Exception e) { Console.WriteLine($"[Lights] warning not shown: {e.Message}"); }
    }

    private void OnUpdate(object? sender, FlightUpdate u)
    {
        // The entitlement may change after the tier rules were given: recheck.
        if (FreeCareerOnly != _appliedFreeCareer) Engine.SetRules(EngineRules(), ActivePack);
        // A jump of the coordinates that no slew explains is not flight (in-sim restart or relocation): this is a new flight for the engine too.
        // (The first position is never one: the distance is not computed from NaN.)
        if (CyvaNia.Shared.FlightRelocation.IsPosition(u.Latitude, u.Longitude))
        {
            var now = DateTime.UtcNow;
            // A slew is allowed to move the aircraft, so no jump is tested while SlewActive is
            // non-zero.
            if (!double.IsNaN(_posLat) && u.SlewActive == 0
                && CyvaNia.Shared.FlightRelocation.IsJump(_posLat, _posLon, _posAt, u.Latitude, u.Longitude, now))
            {
                Console.WriteLine($"[Lights] the aircraft was moved {CyvaNia.Shared.FlightRelocation.Nm(_posLat, _posLon, u.Latitude, u.Longitude):0} NM in {(now - _posAt).TotalSeconds:0} s (a restart in the simulator): new flight, phase '{_phase.CurrentPhase}' cleared");
                Engine.Reset(true);                  // the phases with checklists are stateful: state from another flight is no good
                RestoredNotice = null;               // the notice is of THIS flight's rescue, not of the last flight's
                _phase.SetPhase(null);               // and the inference must discover the phase from cold
                Relocated?.Invoke();
            }
            // The stored position advances on every valid fix, so a jump is measured against the
            // previous update, not the flight start.
            _posLat = u.Latitude; _posLon = u.Longitude; _posAt = now;
        }
        // Runs after any relocation reset, so this update is the first of the new flight.
        Engine.Update(u, _calc.Engine.Values, FlightPhaseState.ToToken(_phase.CurrentPhase), followChecklist: _phase.AutoPhaseActive);
        LastUpdateAt = DateTime.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>Form of <c>GET api/LightsVariables/pack</c>.</summary>
    private sealed class PackResponse
    {
        public string? Pack { get; set; }
    }

    /// <summary>Form of <c>GET api/LightsVariables/training-scores</c>.</summary>
    private sealed class OnResponse
    {
        public bool On { get; set; }
    }

    private bool _restoreDone;

    public async Task LoadRulesAsync()
    {
        try
        {
            // A null body leaves an empty rule list rather than an error.
            Rules = await _http.GetFromJsonAsync<List<AcarsRuleDto>>("api/AcarsRules") ?? new();
            RulesError = null;
            try
            {
                // Pack and training option failures are swallowed, keeping the rules just loaded;
                // the previous pack stays if the call throws.
                ActivePack = (await _http.GetFromJsonAsync<PackResponse?>("api/LightsVariables/pack"))?.Pack ?? "";
                TrainingScores = (await _http.GetFromJsonAsync<OnResponse?>("api/LightsVariables/training-scores"))?.On ?? false;
            }
            catch { }
            ApplyVolume();                                   // the saved voice preference, once the round trip is over
            Engine.SetRules(EngineRules(), ActivePack);
            // Rules reload after every save or delete, but the restore runs only on the first
            // successful load.
            if (!_restoreDone) { _restoreDone = true; await RestoreFlightAsync(); } // exactly once
        }
        catch (Exception e) {
            // A failed load still opens the engine, so it follows from now on with whatever rules
            // it already had.
            Engine.FlightContextKnown = true; RulesError = e.Message; Console.WriteLine($"[Lights] rules not loaded: {e.Message}"); }
        Changed?.Invoke();
    }

    /// <summary>Restarting the plane does not restart the flight: the server remembers the 'flight under way', this puts its pile of rule events, its first phase and the phase back on the table.</summary>
    private static readonly TimeSpan RestoreWait = TimeSpan.FromMinutes(2);

    private async Task RestoreFlightAsync()
    {
        try
        {
            // The flight may not be known yet (the plane restarted this very instant): nap and retry for two minutes;
            // after that the flight is followed from now on.
            var r = await _http.GetAsync("api/FlightReports/current");
            // Polls every 5 s until OK or two minutes pass; the loop stops on the first 200.
            var waitedUntil = DateTime.UtcNow + RestoreWait;
            while (r.StatusCode != System.Net.HttpStatusCode.OK && DateTime.UtcNow < waitedUntil)
            {
                await Task.Delay(5000);
                r = await _http.GetAsync("api/FlightReports/current");
            }
            if (r.StatusCode != System.Net.HttpStatusCode.OK) Console.WriteLine("[Lights] no flight under way after 2 minutes - followed from now on");
            if (r.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var f = await r.Content.ReadFromJsonAsync<CurrentFlightDto>();
                if (f != null)
                {
                    // Restored events carry their own Reported flags, so FlightScore sums them in
                    // with new ones.
                    Engine.Restore(f.FirstPhase, f.Events);
                    // The server's phase fills in only when the client has none: the engine's phase badges draw from here.
                    if (string.IsNullOrWhiteSpace(_phase.CurrentPhase) && !string.IsNullOrWhiteSpace(f.LastPhase)) _phase.SetPhase(f.LastPhase);
                    // The notice only of a rescue visible to the pilot: a flight under way, its score back, its phase back - not the silent everyday case of an app that stayed up.
                    if (f.Resumed || f.Events.Count > 0 || f.FirstPhase != null)
                        RestoredNotice = f.Resumed
                            ? "Flight resumed after the app was restarted: score, lights and phase restored."
                            : "Flight under way picked up again: score, lights and phase restored.";
                    Console.WriteLine($"[Lights] flight #{f.FlightId} restored: {f.Events.Count} rule event(s), first phase {f.FirstPhase ?? "?"}, phase {f.LastPhase ?? "?"}");
                }
            }
        }
        catch (Exception e) { Console.WriteLine($"[Lights] flight not restored (followed from now on): {e.Message}"); }
        finally
        {
            // Open for business either way: if the call above failed, the engine keeps following from now on.
            Engine.FlightContextKnown = true;
        }
    }

    /// <summary>The first phase determined in this flight: sent to the server for the flight's report.</summary>
    private void OnFirstPhaseDetermined(string phase)
    {
        // Off the caller's thread so phase detection does not wait for the network.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 3; attempt++)              // best effort: up to three tries
            {
                try
                {
                    var resp = await _http.PostAsJsonAsync("api/FlightReports/current/first-phase", new { phase });
                    // A non-success reply also waits 5 s and retries; after three failures it
                    // gives up quietly.
                    if (resp.IsSuccessStatusCode) break;
                }
                catch (Exception e) { Console.WriteLine($"[Lights] first phase not sent: {e.Message}"); }
                await Task.Delay(5000);
            }
        });
    }

    /// <summary>The admin saves a rule through this; <c>null</c> if accepted, otherwise the server's objection.</summary>
    public async Task<string?> SaveRuleAsync(AcarsRuleDto rule)
    {
        try
        {
            // Id above zero updates an existing rule; zero or negative creates a new one.
            var resp = rule.Id > 0
                ? await _http.PutAsJsonAsync($"api/AcarsRules/{rule.Id}", rule)
                : await _http.PostAsJsonAsync("api/AcarsRules", rule);
            // The server's body is returned as the message, and the local rules are not reloaded.
            if (!resp.IsSuccessStatusCode) return await resp.Content.ReadAsStringAsync();       // error message from the server
            await LoadRulesAsync();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public async Task<string?> DeleteRuleAsync(int id)
    {
        try
        {
            var resp = await _http.DeleteAsync($"api/AcarsRules/{id}");
            if (!resp.IsSuccessStatusCode) return await resp.Content.ReadAsStringAsync();
            await LoadRulesAsync();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>'Restore defaults' from the Rule Definition Editor: back to the default catalog.</summary>
    public async Task<string?> RestoreDefaultsAsync()
    {
        try
        {
            var resp = await _http.PostAsync("api/AcarsRules/reset", null);
            if (!resp.IsSuccessStatusCode) return await resp.Content.ReadAsStringAsync();
            await LoadRulesAsync();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    public void Reset()
    {
        // A full reset, unlike SetActivePackAsync, also forgets alerts already played.
        Engine.Reset(true);
        Changed?.Invoke();
    }

    public void Dispose()
    {
        // Engine and other event subscriptions made in the constructor stay attached.
        _flight.FlightUpdateReceived -= OnUpdate;
    }
}
