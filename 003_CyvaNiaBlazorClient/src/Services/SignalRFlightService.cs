/*
 * Wraps one SignalR connection to the app's "flightHub" endpoint, turning server messages into
 * .NET events and client requests into hub invocations that log failures instead of throwing them.
 * InitializeAsync serializes setup under a semaphore, disposes any stale connection and calls
 * BuildAndStartAsync, which builds the connection, registers every handler and only then starts
 * it. Each request method first checks that the connection exists and is Connected; four of them
 * (dynamic variables, monitor variables, ATC capture start, taxi mesh) call InitializeAsync on
 * demand, while the rest quietly return false, null or nothing. Incoming flight updates must pass
 * IsValidUpdate before they are stored in LastUpdate and raised to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components;
using CyvaNiaBlazorClient.Models;

namespace CyvaNiaBlazorClient.Services
{
    public class SignalRFlightService : IAsyncDisposable
    {
        /// <summary>
        /// Null until the first InitializeAsync; replaced only under _initLock, but read without
        /// the lock by IsConnected and every request method.
        /// </summary>
        private HubConnection _hubConnection;
        /// <summary>
        /// Count 1 with maximum 1 makes this an async mutex, so only one caller can build a
        /// connection at a time.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private readonly ILogger<SignalRFlightService> _logger;
        private readonly NavigationManager _navigation;

        public event EventHandler<FlightUpdate> FlightUpdateReceived;
        public event EventHandler<bool> ConnectionStatusChanged;
        public event EventHandler<string> ErrorReceived;
        public event EventHandler<string> FirstOfficerCalloutReceived;
        public event EventHandler<string> MissedApproachReceived;
        public event EventHandler<Dictionary<string, double>> MonitorVariablesUpdateReceived;
        public event EventHandler<CyvaNia.Shared.AtcTranscript> AtcTranscriptReceived;
        public event EventHandler<CyvaNia.Shared.AtcReadbackMessage> AtcReadbackReceived;
        public event EventHandler<(string Icao, List<string> Lines)> TaxiMeshReceived;

        /// <summary>
        /// A null connection makes the lifted comparison false, so this is safe to read before
        /// initialization.
        /// </summary>
        public bool IsConnected => _hubConnection?.State == HubConnectionState.Connected;
        /// <summary>
        /// Holds only updates that passed IsValidUpdate; stays null until the first valid one
        /// arrives.
        /// </summary>
        public FlightUpdate LastUpdate { get; private set; }

        public SignalRFlightService(ILogger<SignalRFlightService> logger, NavigationManager navigation)
        {
            _logger = logger;
            _navigation = navigation;
        }

        /// <summary>
        /// The lock-free fast path covers the common case; callers that race past it are sorted out
        /// by the re-check inside the lock.
        /// </summary>
        public async Task InitializeAsync()
        {
            // If we already have a connection and it's connected, return immediately.
            if (_hubConnection != null && _hubConnection.State == HubConnectionState.Connected)
                return;

            // Serialize concurrent initialization attempts.
            await _initLock.WaitAsync();
            // The re-check uses "not Disconnected", so Connecting and Reconnecting states also
            // return early, which keeps a second connection from being built while automatic
            // reconnect is still running.
            try
            {
                // Re-check after acquiring the lock (another thread may have connected).
                if (_hubConnection != null && _hubConnection.State != HubConnectionState.Disconnected)
                    return;

                // If there is a stale connection, dispose it first.
                if (_hubConnection != null)
                {
                    // Errors from disposing a broken connection are ignored so they cannot block
                    // building its replacement.
                    try { await _hubConnection.DisposeAsync(); } catch { }
                    _hubConnection = null;
                }

                await BuildAndStartAsync();
            }
            finally
            {
                // Released in finally because BuildAndStartAsync rethrows on failure; without
                // this, every later InitializeAsync would wait forever.
                _initLock.Release();
            }
        }

        /// <summary>
        /// Handlers are registered before StartAsync so messages the server sends right after the
        /// handshake are already dispatched.
        /// </summary>
        private async Task BuildAndStartAsync()
        {
            try
            {
                // Use NavigationManager to calculate correct SignalR URL
                var fullUri = _navigation.ToAbsoluteUri("flightHub").ToString();

                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(fullUri, options =>
                    {
                        // Outside the browser, Windows Auth credentials must be explicitly
                        // forwarded. In WASM the browser handles this.
                        if (!OperatingSystem.IsBrowser())
                            options.UseDefaultCredentials = true; // Enable NTLM/Windows Auth
                    })
                    .AddJsonProtocol(options =>
                    {
                        // Case-insensitive binding lets camelCase JSON payloads fill PascalCase
                        // model properties.
                        options.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
                    })
                    // Retry delays: 0 s, 2 s, 5 s, 10 s.
                    .WithAutomaticReconnect(new[] {
                        TimeSpan.Zero,
                        TimeSpan.FromSeconds(2),
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(10)
                    })
                    .Build();

                // Give the server more time before declaring a client unreachable.
                _hubConnection.ServerTimeout   = TimeSpan.FromSeconds(60);
                // The client pings every 15 s and closes the connection if it hears nothing from
                // the server for 60 s, which then fires the Closed handler below.
                _hubConnection.KeepAliveInterval = TimeSpan.FromSeconds(15);

                // Register event handlers
                _hubConnection.On<FlightUpdate>("ReceiveFlightUpdate", (update) =>
                {
                    // Drops null updates and out-of-range coordinates before they reach
                    // LastUpdate, so the stored update always holds a plausible position.
                    if (!IsValidUpdate(update))
                    {
                        _logger.LogWarning("Invalid flight update received");
                        return;
                    }
                    LastUpdate = update;
                    FlightUpdateReceived?.Invoke(this, update);
                });

                _hubConnection.On<Dictionary<string, double>>("ReceiveMonitorVariablesUpdate", (values) =>
                {
                    // The dictionary is forwarded as received, with no validation and no null
                    // check.
                    MonitorVariablesUpdateReceived?.Invoke(this, values);
                });

                _hubConnection.On<bool>("SimulatorConnected", (connected) =>
                {
                    _logger.LogInformation($"Simulator connection status: {connected}");
                    // ConnectionStatusChanged is shared by simulator status and hub loss (see
                    // SimulatorDisconnected and Closed), so a false value does not tell
                    // subscribers which of the two went away.
                    ConnectionStatusChanged?.Invoke(this, connected);
                });

                _hubConnection.On("SimulatorDisconnected", () =>
                {
                    _logger.LogInformation("Simulator disconnected");
                    ConnectionStatusChanged?.Invoke(this, false);
                });

                _hubConnection.On("FlightPlanSet", () =>
                {
                    // Only logged; no event is raised, so components learn nothing when a plan is
                    // accepted.
                    _logger.LogInformation("Flight plan set successfully");
                });

                _hubConnection.On<string>("FirstOfficerCallout", (text) =>
                {
                    _logger.LogInformation($"First Officer: {text}");
                    FirstOfficerCalloutReceived?.Invoke(this, text);
                });

                _hubConnection.On<string>("SpeakMissedApproach", (text) =>
                {
                    _logger.LogInformation($"Missed Approach: {text}");
                    MissedApproachReceived?.Invoke(this, text);
                });

                _hubConnection.On<CyvaNia.Shared.AtcTranscript>("AtcTranscript", (atc) =>
                {
                    // The Mine flag is logged as "MINE" or "----" to mark transcripts that the
                    // server flagged for this client.
                    _logger.LogInformation("ATC[{Hit}]: {Text}", atc.Mine ? "MINE" : "----", atc.Text);
                    AtcTranscriptReceived?.Invoke(this, atc);
                });

                _hubConnection.On<CyvaNia.Shared.AtcReadbackMessage>("AtcReadback", (msg) =>
                {
                    _logger.LogInformation($"ATC Readback: {msg.Text}");
                    AtcReadbackReceived?.Invoke(this, msg);
                });

                _hubConnection.On<string, List<string>>("TaxiMeshReceived", (icao, lines) =>
                {
                    // A null line list is counted as 0 and replaced by an empty list, so
                    // subscribers never receive null Lines, though Icao itself can still be null.
                    Console.WriteLine($"[SignalR] TaxiMeshReceived hub event: {icao}, {lines?.Count ?? 0} lines");
                    _logger.LogInformation("TaxiMesh received for {Icao}: {Count} lines", icao, lines?.Count ?? 0);
                    TaxiMeshReceived?.Invoke(this, (icao, lines ?? new List<string>()));
                });

                _hubConnection.On<string>("Error", (error) =>
                {
                    _logger.LogError($"Error from server: {error}");
                    ErrorReceived?.Invoke(this, error);
                });

                // Lifecycle event handlers
                _hubConnection.Reconnecting += (error) =>
                {
                    // Only logged; ConnectionStatusChanged is not raised while reconnecting, so
                    // the UI sees no change unless the connection finally closes.
                    _logger.LogWarning("Reconnecting to SignalR hub...");
                    return Task.CompletedTask;
                };

                _hubConnection.Reconnected += (connectionId) =>
                {
                    _logger.LogInformation($"Reconnected to SignalR hub: {connectionId}");
                    return Task.CompletedTask;
                };

                _hubConnection.Closed += (error) =>
                {
                    // The error is null on a graceful stop or dispose, so the logged message is
                    // then empty.
                    _logger.LogError($"Connection closed: {error?.Message}");
                    ConnectionStatusChanged?.Invoke(this, false);
                    return Task.CompletedTask;
                };

                // If StartAsync throws, _hubConnection keeps the unstarted, Disconnected instance;
                // the next InitializeAsync disposes it as stale and builds a fresh one.
                await _hubConnection.StartAsync();
                _logger.LogInformation("Connected to SignalR hub");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize SignalR connection");
                throw;
            }
        }

        /// <summary>
        /// Both coordinates must be finite and within the ranges, so NaN and infinity fail. For
        /// example, (48.1, 11.6) passes, while (95, 0) fails on latitude; no other fields are
        /// checked.
        /// </summary>
        private bool IsValidUpdate(FlightUpdate update)
        {
            if (update == null) return false;

            bool validLat = double.IsFinite(update.Latitude) && update.Latitude >= -90 && update.Latitude <= 90;
            bool validLon = double.IsFinite(update.Longitude) && update.Longitude >= -180 && update.Longitude <= 180;

            return validLat && validLon;
        }

        /// <summary>
        /// Returns the hub's bool, but also false when not connected or when the call throws, so
        /// callers cannot tell a refusal from a failure.
        /// </summary>
        public async Task<bool> ConnectToSimulatorAsync(string simType = "MSFS")
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub");
                return false;
            }

            try
            {
                return await _hubConnection.InvokeAsync<bool>("ConnectToSimulator", simType);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error connecting to simulator");
                return false;
            }
        }

        /// <summary>
        /// Returns silently when not connected, with no log entry.
        /// </summary>
        public async Task DisconnectFromSimulatorAsync(string simType = "MSFS")
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                return;

            try
            {
                await _hubConnection.InvokeAsync("DisconnectFromSimulator", simType);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disconnecting from simulator");
            }
        }

        /// <summary>
        /// Null means not connected, a failed call, or a hub that returned null; the error log is
        /// the only way to tell these apart.
        /// </summary>
        public async Task<Airport> GetAirportDataAsync(string icao)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub");
                return null;
            }

            try
            {
                return await _hubConnection.InvokeAsync<Airport>("GetAirportData", icao);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting airport data for {icao}");
                return null;
            }
        }

        /// <summary>
        /// Failures are only logged, so callers cannot detect that the plan was not sent; success
        /// is announced separately by the FlightPlanSet message.
        /// </summary>
        public async Task SetFlightPlanAsync(string departureIcao, string arrivalIcao)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub");
                return;
            }

            try
            {
                await _hubConnection.InvokeAsync("SetFlightPlan", departureIcao, arrivalIcao);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting flight plan");
            }
        }

        /// <summary>
        /// Like SetFlightPlanAsync, this reports failure only through the log.
        /// </summary>
        public async Task SetSimulationParameterAsync(string parameter, double value)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub");
                return;
            }

            try
            {
                await _hubConnection.InvokeAsync("SetSimulationParameter", parameter, value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting simulation parameter");
            }
        }

        /// <summary>
        /// Returns without logging when not connected, unlike most sibling methods.
        /// </summary>
        public async Task SetHeadingAsync(int heading)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected) return;
            try
            {
                await _hubConnection.InvokeAsync("SetHeading", heading);
            }
            catch (Exception ex) { _logger.LogError(ex, $"Error setting heading to {heading}"); }
        }

        /// <summary>
        /// InitializeAsync is awaited outside the try, so its exceptions reach the caller; the
        /// second check covers the early return taken while the connection is still Connecting or
        /// Reconnecting.
        /// </summary>
        public async Task SetDynamicVariablesAsync(List<CyvaNia.Shared.DynamicVarDefinition> variables, string simType = "MSFS")
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogInformation("Hub not connected – initializing before sending dynamic variables");
                await InitializeAsync();
            }
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub after initialization attempt");
                return;
            }
            try
            {
                await _hubConnection.InvokeAsync("SetDynamicVariables", variables, simType);
            }
            catch (Exception ex) { _logger.LogError(ex, "Error setting dynamic variables"); }
        }

        /// <summary>
        /// Silently skipped when not connected.
        /// </summary>
        public async Task SetFlightPhaseAsync(string phase)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected) return;
            try
            {
                await _hubConnection.InvokeAsync("SetFlightPhase", phase);
            }
            catch (Exception ex) { _logger.LogError(ex, $"Error setting flight phase to {phase}"); }
        }

        /// <summary>
        /// A null callsign is sent as an empty string, because the hub call needs a non-null
        /// argument.
        /// </summary>
        public async Task<bool> StartAtcCaptureAsync(string? callsign)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                await InitializeAsync();
            // Covers an InitializeAsync that returned early during Connecting or Reconnecting;
            // initialization exceptions still propagate.
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                return false;
            try
            {
                return await _hubConnection.InvokeAsync<bool>("StartAtcCapture", callsign ?? "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting ATC capture");
                return false;
            }
        }

        /// <summary>
        /// Does nothing when not connected; capture state on the server is then left unchanged.
        /// </summary>
        public async Task StopAtcCaptureAsync()
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected) return;
            try
            {
                await _hubConnection.InvokeAsync("StopAtcCapture");
            }
            catch (Exception ex) { _logger.LogError(ex, "Error stopping ATC capture"); }
        }

        /// <summary>
        /// Follows the same initialize-then-recheck pattern as SetDynamicVariablesAsync.
        /// </summary>
        public async Task SetMonitorVariablesAsync(List<CyvaNia.Shared.DynamicVarDefinition> variables)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogInformation("Hub not connected - initializing before sending monitor variables");
                await InitializeAsync();
            }
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
            {
                _logger.LogError("Not connected to SignalR hub after initialization attempt");
                return;
            }
            try
            {
                await _hubConnection.InvokeAsync("SetMonitorVariables", variables);
            }
            catch (Exception ex) { _logger.LogError(ex, "Error setting monitor variables"); }
        }

        /// <summary>
        /// The task carries no result; the hub's reply is not read here, and failures after
        /// initialization are only logged.
        /// </summary>
        public async Task RequestTaxiMeshAsync(string icao)
        {
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                await InitializeAsync();
            if (_hubConnection == null || _hubConnection.State != HubConnectionState.Connected)
                return;
            try
            {
                await _hubConnection.InvokeAsync("RequestTaxiMesh", icao);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error requesting taxi mesh for {Icao}", icao);
            }
        }

        /// <summary>
        /// The field is not cleared after disposal, so IsConnected reports the disposed
        /// connection's Disconnected state, which reads as false.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_hubConnection != null)
            {
                await _hubConnection.DisposeAsync();
            }
        }
    }
}
