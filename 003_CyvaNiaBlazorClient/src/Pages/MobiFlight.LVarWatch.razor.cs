using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class MobiFlight : ComponentBase, IDisposable
    {
        /// <summary>
        /// Loads the saved MobiFlight hashes for the admin table - from the staging source when
        /// that's selected, otherwise from the public one.
        /// </summary>
        private async Task LoadSavedHashes()
        {
            try
            {
                var url = _hashSource == "staging"
                    ? "api/FlightControls/PritaZa?source=staging"
                    : "api/FlightControls/PritaZa";
                // A null response body becomes an empty list, so the filter and options below
                // always have a list to work with.
                _allSavedHashes = await Http.GetFromJsonAsync<List<PritaZaDto>>(url) ?? new List<PritaZaDto>();
                // Drop a stale aircraft selection the new source doesn't contain.
                if (!string.IsNullOrWhiteSpace(_savedAircraftFilter) &&
                    !SavedAircraftOptions.Contains(_savedAircraftFilter, StringComparer.OrdinalIgnoreCase))
                {
                    _savedAircraftFilter = "";
                }
                ApplySavedHashFilter();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the previous list and filter stay in place.
                Console.WriteLine($"[MobiFlight] LoadSavedHashes error: {ex.Message}");
            }
        }

        /// <summary>Disposes the response timer and stops listening for monitored variable values.</summary>
        public void Dispose()
        {
            _mobiFlightResponseTimer?.Dispose();
            // Removing the handler is harmless even when it was never added.
            FlightService.MonitorVariablesUpdateReceived -= OnLVarValues;
        }

        /// <summary>The L variable light: red until a Send actually changes it, then green.</summary>
        private string LightColor => _lvarChanged ? "#2e7d32" : "#d32f2f";

        private string LightText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_watchLVar)) return "no L variable to watch";
                if (!_lvarValue.HasValue) return $"{_watchLVar}: waiting for the simulator...";
                var changed = _lvarChanged
                    ? $"{_watchLVar}: changed {_lvarBaseline?.ToString("0.###", CultureInfo.InvariantCulture)} -> {_lvarValue.Value.ToString("0.###", CultureInfo.InvariantCulture)}"
                    : $"{_watchLVar} = {_lvarValue.Value.ToString("0.###", CultureInfo.InvariantCulture)}" + (_awaitingChange ? " (sent, no change yet)" : "");
                return changed;
            }
        }

        private string LightTooltip =>
            "Green: the watched L variable changed after the last Send. Red: it did not (yet).";

        private async Task OnWatchLVarChanged(string value)
        {
            _watchLVar = (value ?? "").Trim();
            await StartWatchingAsync();
        }

        /// <summary>Resets the watch light and asks the simulator to monitor the watched L variable, prefixed "L:".</summary>
        private async Task StartWatchingAsync()
        {
            // Every new watch starts red with no value or baseline, so a change seen on a previous
            // variable can't carry over.
            _lvarValue = null;
            _lvarBaseline = null;
            _awaitingChange = false;
            _lvarChanged = false;
            if (string.IsNullOrWhiteSpace(_watchLVar)) return;
            try
            {
                // The flag makes repeated watches subscribe only once, so each update is handled
                // once and Dispose's single unsubscribe is enough.
                if (!_monitorHooked)
                {
                    FlightService.MonitorVariablesUpdateReceived += OnLVarValues;
                    _monitorHooked = true;
                }
                if (!FlightService.IsConnected) await FlightService.InitializeAsync();
                // The prefix check ignores case, so "l:x" and "L:x" are both passed unchanged, and
                // a bare name gets "L:" added.
                var lvar = _watchLVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? _watchLVar : "L:" + _watchLVar;
                await FlightService.SetMonitorVariablesAsync(new List<DynamicVarDefinition>
                    { new() { Variable = lvar, Unit = "Number", Abbreviation = LVarAbbreviation } });
            }
            catch (Exception ex)
            {
                Snackbar.Add("Could not watch " + _watchLVar + ": " + ex.Message, Severity.Warning);
            }
        }

        /// <summary>Live values arrive from the simulator: remember the watched L variable's latest one.</summary>
        private void OnLVarValues(object? sender, Dictionary<string, double> values)
        {
            // Only the entry under LVarAbbreviation is read. Updates without it leave the shown
            // value unchanged.
            if (!values.TryGetValue(LVarAbbreviation, out var value)) return;
            _lvarValue = value;
            // The change counts only while a Send is awaited and a baseline exists, and the
            // difference must exceed 1e-9, so float noise doesn't turn the light green and later
            // updates don't reset it.
            if (_awaitingChange && _lvarBaseline.HasValue && Math.Abs(value - _lvarBaseline.Value) > 0.000000001)
            {
                _lvarChanged = true;   // the Send really moved it
                _awaitingChange = false;
            }
            // The event may be raised off the render context, so the re-render is marshalled
            // through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Clicking a row selects its script and label as the command to send and puts its first
        /// L variable into the watch light.
        /// </summary>
        private async Task OnScriptRowClicked(TableRowClickEventArgs<ScriptItem> args)
        {
            var row = args.Item;
            if (row == null) return;

            // Names ending in "_Anim" are passed over when the row has another. If every name ends
            // that way, the first is used, and with none the result is null.
            var lvar = row.LVars
                .FirstOrDefault(v => !v.EndsWith("_Anim", StringComparison.OrdinalIgnoreCase))
                ?? row.LVars.FirstOrDefault();
            // Rows without an L variable that set the PMDG switch by number ("<switch> (>K:ROTOR_BRAKE)")
            // get the switch's L variable reconstructed from that number.
            bool derived = false;
            if (string.IsNullOrWhiteSpace(lvar))
            {
                // Only a script that starts with a number of three or more digits followed by
                // "(>K:ROTOR_BRAKE)" matches. TryParse skips digit runs too long for a long.
                var m = Regex.Match(row.Script ?? "", @"^\s*(\d{3,})\s*\(>K:ROTOR_BRAKE\)", RegexOptions.IgnoreCase);
                if (m.Success && long.TryParse(m.Groups[1].Value, out var num))
                {
                    // Integer division drops the last two digits, and "00" pads to at least two
                    // digits, e.g. 4012 gives 40 and "switch_40_73X", while 512 gives 5 and
                    // "switch_05_73X".
                    lvar = $"switch_{(num / 100).ToString("00", CultureInfo.InvariantCulture)}_73X";
                    derived = true;
                }
            }

            // A row with a script becomes the command to send, with its label.
            if (!string.IsNullOrWhiteSpace(row.Script))
            {
                _rpnCommand = row.Script;
                _rpnLabel = row.Label;
                _rpnLabelFor = row.Script;
            }

            // Collapse the script list once a row is picked.
            _showScripts = false;

            // Put the row's L variable in the watch box and start watching it.
            if (!string.IsNullOrWhiteSpace(lvar))
            {
                // Row names carry no prefix here, so "L:" is always added.
                _watchLVar = "L:" + lvar;
                await StartWatchingAsync();
                if (derived)
                    Snackbar.Add($"{_watchLVar}: the PMDG switch of \"{row.Label}\" by its number - operate the switch and see if it changes.", Severity.Info);
            }
            StateHasChanged();
        }
    }
}
