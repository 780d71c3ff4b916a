using System.Globalization;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Gives the checklist items that DO something — button presses, knobs, lifts, stowpins, trim — a coloured light: grey until the
/// command is sent, then green for five seconds. Reads the switch's own L-VAR through the usual
/// dynamic-variable poll (for PMDG 737 switches switch_NN_73X) and compares the value at send-time against the
/// value after — no 'should be' table, it proves the action worked. Owned by the page that dispatches commands, so a checklist
/// being rebuilt under it can never strand a green light that nothing will switch off.
/// </summary>
public sealed class ChecklistCommandLight : IDisposable
{
    /// <summary>
    /// Five seconds after the switch moves, the light drops back to grey unless a newer arm or a
    /// newer move has taken over in the meantime.
    /// </summary>
    private const int GreenMs = 5000;
    /// <summary>
    /// The longest ArmAsync waits for a first reading, polled in 100 ms steps, before it gives up
    /// and leaves the baseline unread.
    /// </summary>
    private const int BaselineWaitMs = 1500;

    private readonly SignalRFlightService _flight;
    private double? _value;
    private double? _baseline;
    private bool _awaiting;
    /// <summary>
    /// Goes up by one on every arm, so each arm watches its own abbreviation, CKL1, CKL2 and so on,
    /// and a late value for an earlier arm never matches.
    /// </summary>
    private int _watch;
    /// <summary>
    /// A generation counter. BackToGreyAsync clears Green only while its captured run still equals
    /// this, so a newer arm, APU wait or move cancels an older timer.
    /// </summary>
    private int _greenRun;

    /// <summary>The LVAR abbreviation of the L-VAR being watched now.</summary>
    private string Abbreviation => $"CKL{_watch}";

    public ChecklistCommandLight(SignalRFlightService flight)
    {
        _flight = flight;
        // Unsubscribed in Dispose. Without that, the flight service would keep this light alive
        // and keep calling it after the owning page is gone.
        _flight.MonitorVariablesUpdateReceived += OnValues;
    }

    /// <summary>Fires when the light's state changes — the owning page renders it next to the item.</summary>
    public event Action? Changed;

    /// <summary>True once the light has been armed for a command.</summary>
    public bool Active { get; private set; }

    /// <summary>True while the switch's reading has moved off its pre-command value.</summary>
    public bool Green { get; private set; }

    /// <summary>The item's name, shown when the reading moves.</summary>
    private string _label = "";

    /// <summary>The readable line shown under the item while the light is lit — what it reads, the value before sending, what it did.</summary>
    public string Text { get; private set; } = "";

    /// <summary>The L-VAR name of a PMDG 737 switch given by its RPN, or null when the RPN names no switch.</summary>
    public static string? Pmdg737SwitchLVar(string rpn)
    {
        if (ChecklistCameraViews.PmdgSwitchId(rpn) is not { } switchId)
            return null;
        // The switch id is padded to two digits with the invariant culture, so id 7 gives
        // "switch_07_73X".
        return "switch_" + switchId.ToString("00", CultureInfo.InvariantCulture) + "_73X";
    }

    /// <summary>Starts watching the item's L-VAR and takes its reading before the command is sent.</summary>
    public async Task ArmAsync(string label, string lvar)
    {
        Active = true;
        Green = false;
        Orange = false;
        // Cancels the pending grey-out from the previous command, so its timer cannot switch off a
        // light that belongs to this arm.
        _greenRun++;
        // Every arm gets its own L-VAR — the new registration drops the previous one, whose register request is still in flight.
        _watch++;
        _awaiting = false;
        _baseline = _value = null;
        _label = label;
        Text = $"{label}: reading {lvar}...";
        Changed?.Invoke();
        try
        {
            await _flight.SetMonitorVariablesAsync(new List<DynamicVarDefinition>
                { new() { Variable = "L:" + lvar, Unit = "Number", Abbreviation = Abbreviation } });
            // The reading arrives with the next poll batch — wait for it before sending, or the very command being measured
            // would reset the baseline to its own effect and light the button green.
            for (int waited = 0; _value is null && waited < BaselineWaitMs; waited += 100)
                await Task.Delay(100);
        }
        catch (Exception error)
        {
            Console.WriteLine($"[CmdLight] watching {lvar} failed: {error.Message}");
        }

        // A null baseline means no reading came in time. The light then never turns green, because
        // OnValues needs both _awaiting and a baseline.
        _baseline = _value;
        _awaiting = _baseline is not null;
        Text = _baseline is null ? $"{label}: {lvar} not read" : $"{label}: sent, no change yet";
        Console.WriteLine($"[CmdLight] {label}: {lvar} = {(_baseline is null ? "not read" : _baseline.ToString())} before the command");
        Changed?.Invoke();
    }

    /// <summary>
    /// True when the item is an APU-generator availability check — the generator cannot be available while the APU is
    /// still starting.
    /// </summary>
    public static bool NeedsApu(string item) =>
        item != null && item.Contains("APU Gen", StringComparison.OrdinalIgnoreCase)
        && item.Contains("avail", StringComparison.OrdinalIgnoreCase);

    /// <summary>APU RPM in percent.</summary>
    private const string ApuAbbreviation = "CKLAPU";
    /// <summary>The level the APU generators can be checked at — 95 % is running, with headroom.</summary>
    private const double ApuAvailablePct = 95.0;
    /// <summary>Give up after this long — a check that cannot pass must not hang the checklist.</summary>
    private const int ApuWaitS = 120;
    /// <summary>With the APU switch never turned on the RPM stays at 0 — stop waiting fast.</summary>
    private const int ApuNotReadS = 10;

    private double? _apuPct;

    /// <summary>The light is orange, not green — the APU is not running yet so the generator check needs it to come up first.</summary>
    public bool Orange { get; private set; }

    /// <summary>Waits for the APU to run before an APU-generator check is sent, showing an orange light while it spools.</summary>
    /// <returns>True once the APU is available or its RPM never moves, false when it never reaches the level.</returns>
    public async Task<bool> WaitForApuAsync(string label)
    {
        Active = true;
        Green = false;
        Orange = true;
        _greenRun++;
        _awaiting = false;
        _apuPct = null;
        Text = $"{label}: waiting for the APU...";
        Changed?.Invoke();
        try
        {
            await _flight.SetMonitorVariablesAsync(new List<DynamicVarDefinition>
                { new() { Variable = "APU PCT RPM", Unit = "Percent", Abbreviation = ApuAbbreviation } });
        }
        catch (Exception error)
        {
            Console.WriteLine($"[CmdLight] watching the APU RPM failed: {error.Message}");
        }

        bool seenRunning = false;
        // Each pass waits 500 ms, so doubling the seconds gives 240 passes for 120 s; second / 2
        // turns the count back into seconds.
        for (int second = 0; second < ApuWaitS * 2; second++)
        {
            if (_apuPct is { } pct && pct >= ApuAvailablePct)
            {
                Console.WriteLine($"[CmdLight] {label}: APU available ({pct:0} %) after {second / 2} s");
                Orange = false;
                Changed?.Invoke();
                return true;
            }

            // Readings of 1 % or less count as not spinning, so a sensor resting just above zero
            // does not count as a start.
            if (_apuPct is { } now && now > 1)
                seenRunning = true;
            // Nothing has spun within a few seconds — it is never going to: the command was sent to make the GENERATORS available,
            // not to start the APU, so turning the APU switch on is the operator's step.
            if (!seenRunning && second >= ApuNotReadS * 2)
            {
                Console.WriteLine($"[CmdLight] {label}: APU RPM {(_apuPct is null ? "not read" : $"{_apuPct:0} %")} for {ApuNotReadS} s - sent without waiting");
                Orange = false;
                Changed?.Invoke();
                return true;
            }

            Text = $"{label}: waiting for the APU ({_apuPct ?? 0:0} %)";
            Changed?.Invoke();
            await Task.Delay(500);
        }

        Console.WriteLine($"[CmdLight] {label}: APU not available after {ApuWaitS} s ({_apuPct:0} %) - not sent");
        Orange = false;
        Text = $"{label}: APU not available - not sent";
        Changed?.Invoke();
        return false;
    }

    private void OnValues(object? sender, Dictionary<string, double> values)
    {
        // The APU reading is taken before the abbreviation check, so APU values still arrive in
        // batches that hold no command L-VAR.
        if (values.TryGetValue(ApuAbbreviation, out var apu))
            _apuPct = apu;
        if (!values.TryGetValue(Abbreviation, out var value))
            return;
        _value = value;
        // A change smaller than 1e-9 counts as equal, so floating-point noise in the poll does not
        // light the button green.
        if (!_awaiting || _baseline is not { } before || Math.Abs(value - before) < 1e-9)
            return;
        // Cleared before anything else, so only the first change after the baseline counts; later
        // values only update _value.
        _awaiting = false;
        Green = true;
        Text = $"{_label}: moved ({before:0.##} -> {value:0.##})";
        Console.WriteLine($"[CmdLight] {Text}");
        Changed?.Invoke();
        // Pre-incremented, so this move's timer holds the newest run number and outdates every
        // older timer.
        var run = ++_greenRun;
        // Not awaited, so the poll handler returns at once; the delay runs on its own.
        _ = BackToGreyAsync(run);
    }

    private async Task BackToGreyAsync(int run)
    {
        await Task.Delay(GreenMs);
        if (run != _greenRun)
            return;
        Green = false;
        Changed?.Invoke();
    }

    public void Dispose() => _flight.MonitorVariablesUpdateReceived -= OnValues;
}
