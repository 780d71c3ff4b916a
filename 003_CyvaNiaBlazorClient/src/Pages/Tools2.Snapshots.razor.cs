/*
 * Reads the simulator's watched variables twice, once as a reference and once after the user
 * operates a switch, and lists the variables whose values changed. Clicking one of those changes
 * adds it to the profile rows as a candidate for the selected CSV concept. TakeSnapshotAsync does
 * the reading for both TakeReference and CompareNow. It sends the watch list in batches and waits
 * on the shared _watchTcs and _watchKeys fields for each batch's answer. The _watching flag stops
 * a second snapshot from starting while one is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    /// <summary>
    /// Variable Editor (working name). Everything the Variable Profiles page has
    /// that builds the variable list: aircraft, simulator setup profile, variable
    /// profiles (CSV) and Fenix.
    ///
    /// The difference is only what happens when a variable is clicked. It reads
    /// every watched variable from the simulator, in batches of at most 19, once
    /// as a reference and once after a switch is operated, and shows which ones
    /// changed.
    /// </summary>
    public partial class Tools2 : ComponentBase, IDisposable
    {
        private async Task<Dictionary<string, double>?> TakeSnapshotAsync(string label)
        {
            var watch = BuildWatchList();
            if (watch.Count == 0)
            {
                _watchStatus = "Nothing to watch.";
                return null;
            }

            // Connects on demand, so a snapshot can be taken before any other page has started the
            // flight service.
            if (!FlightService.IsConnected)
                await FlightService.InitializeAsync();

            _readTarget = null;
            var snap = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Rounds up with integer division: with 45 watched variables and a MaxSelected of 19,
            // (45 + 18) / 19 = 3 batches of 19, 19 and 7.
            int batches = (watch.Count + MaxSelected - 1) / MaxSelected;

            for (int b = 0; b < batches; b++)
            {
                var slice = watch.Skip(b * MaxSelected).Take(MaxSelected).ToList();
                // Each variable gets the short key W{batch}_{index}, which is unique within a
                // snapshot and maps each answer back to its slice position.
                var defs = slice.Select((w, i) => new DynamicVarDefinition
                {
                    Variable = w.Item1,
                    Unit = w.Item2,
                    Abbreviation = $"W{b}_{i}",
                }).ToList();

                // The keys and a fresh completion source are set before the request is sent, so an
                // answer that arrives right away finds the current batch.
                _watchKeys = defs.Select(d => d.Abbreviation).ToHashSet();
                _watchTcs = new TaskCompletionSource<Dictionary<string, double>>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                await FlightService.SetMonitorVariablesAsync(defs);

                // The first batch gets a longer wait because it is also the test of whether the
                // simulator answers at all.
                var done = await Task.WhenAny(_watchTcs.Task, Task.Delay(b == 0 ? 3000 : 2000));
                if (done != _watchTcs.Task)
                {
                    _watchStatus = b == 0
                        ? "No data from the simulator: is it connected (Start in Moving Map)?"
                        : $"{label}: batch {b + 1} did not answer.";
                    _watchTcs = null;
                    _watchKeys = null;
                    // A silent first batch means no data, so the result is null. A later silent
                    // batch returns the partial snapshot gathered so far.
                    return b == 0 ? null : snap;
                }

                var values = _watchTcs.Task.Result;
                for (int i = 0; i < slice.Count; i++)
                {
                    // Keys missing from the answer are left out of the snapshot rather than stored
                    // as zero.
                    if (values.TryGetValue($"W{b}_{i}", out var v))
                        snap[slice[i].Item1] = v;
                }

                // Progress is capped at the total: the last batch of 45 shows 45 / 45, not 57.
                _watchStatus = $"{label}: {Math.Min((b + 1) * MaxSelected, watch.Count)} / {watch.Count}";
                await InvokeAsync(StateHasChanged);
            }

            _watchTcs = null;
            _watchKeys = null;
            return snap;
        }

        private async Task TakeReference()
        {
            // The flag is cleared in finally, so a failed read never leaves both buttons locked.
            if (_watching) return;
            _watching = true;
            _changes = new();
            try
            {
                var snap = await TakeSnapshotAsync("Reference");
                if (snap != null)
                {
                    _refSnap = snap;
                    _watchStatus = $"Reference taken ({snap.Count} variables). Operate the switch, then Compare.";
                }
            }
            finally { _watching = false; }
        }

        private async Task CompareNow()
        {
            // Comparing needs a non-empty reference, so CompareNow does nothing until
            // TakeReference has succeeded.
            if (_watching || _refSnap.Count == 0) return;
            _watching = true;
            try
            {
                var now = await TakeSnapshotAsync("Now");
                if (now == null) return;

                // What each variable was named after / in which unit
                var nameByXref = BuildWatchList()
                    .ToDictionary(w => w.Origem, w => (w.Unidade, w.Fonte), StringComparer.OrdinalIgnoreCase);

                var changes = new List<WatchChange>();
                foreach (var kv in now)
                {
                    // Variables read now but absent from the reference, for example those after a
                    // timed-out batch, are skipped instead of reported as changes.
                    if (!_refSnap.TryGetValue(kv.Key, out var before)) continue;
                    // The tolerance ignores float noise: 0.5 against 0.5000001 differs by 1e-7 and
                    // is not listed.
                    if (Math.Abs(kv.Value - before) < 1e-6) continue;

                    // Variables not found in the current watch list default to unit "Number" with
                    // an empty source.
                    var (unit, source) = nameByXref.TryGetValue(kv.Key, out var t)
                        ? t : ("Number", "");
                    changes.Add(new WatchChange(kv.Key, unit, before, kv.Value, source));
                }

                // false sorts before true, so descending puts every entry whose Kind is not
                // "Number" at the top.
                _changes = changes
                    .OrderByDescending(c => c.Kind != "Number")   // what was named first
                    .ThenBy(c => c.Kind).ThenBy(c => c.Variavel)
                    .ToList();

                _watchStatus = $"{_changes.Count} variables changed of {now.Count}" +
                    (_concept != null
                        ? ". Click one to add it as a candidate for " + _concept.Abrev + "."
                        : ". Select a CSV row, then click a change.");
            }
            finally { _watching = false; }
        }

        /// <summary>
        /// Clicking a changed variable adds it to the variable profile being built,
        /// as a candidate for the selected CSV concept.
        /// </summary>
        private void OnChangeClicked(TableRowClickEventArgs<WatchChange> args)
        {
            var c = args.Item;
            if (c == null) return;

            if (_concept == null)
            {
                Snackbar.Add("Select a row of the phase profiles first: it is the variable this change stands for.",
                    MudBlazor.Severity.Info);
                return;
            }

            // A variable already among the rows, compared case-insensitively, is not added a
            // second time.
            if (_rows.Any(v =>
                    string.Equals(v.Variavel, c.Variavel, StringComparison.OrdinalIgnoreCase)))
                return;

            var row = new DataRefsSelSql
            {
                Simulador = MapSimToDbCatalogue(SetupState.SelectedSimulator),
                Name = ProfileName,
                Abrev = _concept.Abrev,
                Variavel = c.Variavel,
                Unidade = c.Unit,
            };
            _rows.Add(row);
            // The candidate is stored with score 1.0 and a reason that keeps the observed before
            // and after values.
            _candidates[row] = new CandidateInfo("Changed", 1.0, _concept.Abrev,
                $"changed {c.Before:0.###} -> {c.After:0.###} when the switch was operated",
                _concept.Variavel, _concept.Unidade);
        }

        protected override async Task OnInitializedAsync()
        {
            FlightService.MonitorVariablesUpdateReceived += OnMonitorValues;
            // The rows are built through Clone from the setup state's selected variables.
            _rows = SetupState.SelectedVariables.Select(Clone).ToList();
            _profileNameLocal = SetupState.VariableProfileName ?? "";

            await EnsureProfileAircraftAsync();
            await LoadAircraftNamesAsync();
            await LoadMappingsAsync();
            // These four loads run concurrently, after the aircraft, name and mapping loads have
            // finished one after another.
            await Task.WhenAll(
                LoadVariablesAsync(),
                LoadProfileNamesAsync(),
                LoadPhaseProfilesAsync(),
                LoadFenixAsync());
            await LoadMobiLVarsAsync();
            // Auto-mapping runs last, after every list above has been loaded.
            await AutoMapOnceAsync();
        }
    }
}
