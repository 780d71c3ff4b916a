using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.JSInterop;
using CyvaNia.Shared;
using Tier = CyvaNia.Shared.Tier;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Keeps the license token, tier, expiry and device id in localStorage. The tier reaches the gate
/// only when it is the concrete FeatureGate; any other IFeatureGate is never changed here.
/// </summary>
public class LicenseService
{
    /// <summary>
    /// Deactivate removes all of these except HwidKey, so the device id survives a deactivation.
    /// </summary>
    private const string TokenKey     = "sfm.license.token";
    private const string TierKey      = "sfm.license.tier";
    private const string ExpiresAtKey = "sfm.license.expiresAt";
    private const string HwidKey      = "sfm.license.hwid";
    private const string LastVerifyKey = "sfm.license.lastVerifyUtc";

    /// <summary>
    /// Counted from LastVerifyKey, which is rewritten on every successful verify and on every
    /// PersistAndApply.
    /// </summary>
    private const int OfflineGraceDays = 7;

    private readonly HttpClient              _http;
    private readonly IJSInProcessRuntime?    _js;
    private readonly IFeatureGate            _gate;

    /// <summary>Server-issued id for THIS machine, cached after the
    /// first successful fetch. Null until then.</summary>
    private string? _machineHwid;

    public bool   MockMode { get; set; } = false;
    public string ApiBaseUrl { get; set; } = "";

    public LicenseService(HttpClient http, IJSRuntime js, IFeatureGate gate)
    {
        _http = http;
        // This is null when the runtime is not in-process. Every synchronous localStorage call
        // below is then skipped, and ReadCached reports no token.
        _js   = js as IJSInProcessRuntime;
        _gate = gate;
    }

    // ---------------------------------------------------------------------
    // Startup — read cache and apply tier.
    // ---------------------------------------------------------------------

    public async Task InitializeAsync()
    {
        // Switch to the stable device id early (best-effort) — it must be
        // in place before ANY license request, including the free-token
        // call we may make just below when no token is cached.
        await EnsureHwidAsync();

        await AutoStartTrialOnceAsync();

        // Unreadable or foreign-bound tokens come back as Free with no expiry, so they also take
        // the free-token path below.
        var (token, cachedTier, expiresAt) = ReadCached();

        // No token (first ever run) or a token with no expiry date → get a
        // fresh FREE token from the server.
        if (string.IsNullOrEmpty(token) || expiresAt is null)
        {
            // Not awaited, so startup never waits on the network. EnsureFreeTokenAsync catches its
            // own exceptions.
            _ = EnsureFreeTokenAsync();
            return;
        }

        // Verify the signature in the user's browser before applying anything.
        if (!MockMode && !await IsSignatureValidAsync(token))
            return;

        if (expiresAt > DateTime.UtcNow)
        {
            // Cached token is valid and not expired → apply immediately, then verify lazily.
            ApplyTier(cachedTier, expiresAt);
        }
        else if (WithinOfflineGrace())
        {
            // Token expired, but we verified the server recently — allow premium for up to 7 days
            // offline so travellers still have a working app, then force re-check when restored.
            ApplyTier(cachedTier, expiresAt);
        }
        // else: treat user as Free (gate is already Free by default).

        // Fire-and-forget verify in the background so cached tokens stay fresh.
        _ = TryVerifyAsync(token);
    }

    /// <summary>
    /// Each of these reads localStorage again and re-parses the token. Nothing is held in memory.
    /// </summary>
    public string    CurrentToken => ReadCached().Token ?? "";
    public DateTime? ExpiresAt    => ReadCached().ExpiresAt;
    public Tier      CurrentTier  => ReadCached().Tier;

    /// <summary>Always-on FREE level: request a Free token for this machine
    /// from the server and store whatever it returns.</summary>
    private async Task EnsureFreeTokenAsync()
    {
        if (MockMode) return;
        try
        {
            // By now EnsureHwidAsync may already have stored the machine id, so this sends that id
            // instead of a fresh per-browser one.
            var resp = await _http.PostAsJsonAsync(ApiBaseUrl + "/api/license/free-token",
                new { Hwid = GetOrCreateHwid() });
            // A failed request leaves the cache empty, so the next InitializeAsync asks again.
            if (!resp.IsSuccessStatusCode) return;

            var result = await resp.Content.ReadFromJsonAsync<LicenseResult>();
            // Unconditional: the server decides the tier, so a stale paid
            // tier is allowed to downgrade here.
            if (result is not null) PersistAndApply(result);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[License] EnsureFreeToken failed (will retry later): " + ex.Message);
        }
    }

    /// <summary>Trial auto-start is disabled in the app.</summary>
    private async Task AutoStartTrialOnceAsync()
    {
    }

    // ---------------------------------------------------------------------
    // Trial + activation calls to the server
    // ---------------------------------------------------------------------

    public async Task<LicenseResult?> StartTrialAsync()
    {
        var hwid = GetOrCreateHwid();

        if (MockMode)
        {
            return await Task.FromResult(MockStartTrial(hwid));
        }

        try
        {
            var resp = await _http.PostAsJsonAsync(
                ApiBaseUrl + "/api/license/start-trial",
                new { Hwid = hwid });

            // Null means an HTTP failure or an exception. Callers cannot tell the two apart.
            if (!resp.IsSuccessStatusCode) return null;

            var result = await resp.Content.ReadFromJsonAsync<LicenseResult>();
            if (result is not null) PersistAndApply(result);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[License] StartTrial failed: " + ex.Message);
            return null;
        }
    }

    public async Task<LicenseResult?> ActivateAsync(string key)
    {
        // Read before the mock branch, so a per-browser id is created if none exists yet, even in
        // mock mode.
        string legacyHwid = GetOrCreateHwid();
        // Example: " abcd-1234 " becomes "ABCD-1234". A null key becomes empty, and the method
        // returns null.
        var cleanKey = (key ?? "").Trim().ToUpperInvariant();
        if (cleanKey.Length == 0) return null;

        if (MockMode)
            return await Task.FromResult(MockActivate(legacyHwid, cleanKey));

        try
        {
            // Seat anchor = the MACHINE's id from the server, NEVER the
            // per-browser one: every browser on a PC has its own
            // localStorage id, so keying activations to it would count one
            // seat per browser. The legacy id rides along (LegacyHwid) so
            // the server can rebind an old token to the machine.
            string? machine = await FetchMachineHwidAsync();
            // When the server gives no machine id, the existing per-browser id anchors the seat.
            string hwid = machine ?? legacyHwid;

            // LegacyHwid is sent only when the two ids differ, so a machine already on its server
            // id sends a plain body.
            object body = machine != null && machine != legacyHwid
                ? new { Hwid = hwid, Key = cleanKey, LegacyHwid = legacyHwid }
                : new { Hwid = hwid, Key = cleanKey };

            var resp = await _http.PostAsJsonAsync(ApiBaseUrl + "/api/license/activate", body);

            if (!resp.IsSuccessStatusCode) return null;

            var result = await resp.Content.ReadFromJsonAsync<LicenseResult>();
            if (result is not null)
            {
                if (result.Ok && hwid != legacyHwid)
                {
                    // Store the machine id NOW, not on the next restart: the new
                    // token is bound to it, so leaving the old per-browser id in
                    // place would make the freshly activated token look foreign.
                    _js?.InvokeVoid("localStorage.setItem", HwidKey, hwid);
                }
                PersistAndApply(result);
            }
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[License] Activate failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Per-use metering. Free/Trial tiers have a cap; the SERVER
    /// counts and enforces it. Fails OPEN (returns true) when the server is
    /// unreachable or there is no token: better to let a user work than to
    /// block them.</summary>
    public async Task<bool> ConsumeQuotaAsync(Feature feature)
    {
        // The community edition is never metered, whatever the cached tier.
        if (Edition.IsCommunity) return true; // open-source build: nothing capped
        var (token, cachedTier, _) = ReadCached();
        // ReadCached reports Premium only for a payload bound to this device's id. A foreign token
        // reads as Free and is metered.
        if (cachedTier == Tier.Premium) return true; // Premium is unlimited — no server round trip
        // FlyMove + ADS-B conversions are not metered on Free/Trial.
        if (feature is Feature.FlyMove or Feature.AdsbConvert)
            return true;
        if (string.IsNullOrEmpty(token)) return true; // no token — not our gate to enforce
        if (MockMode) return true;
        try
        {
            var resp = await _http.PostAsJsonAsync(
                ApiBaseUrl + "/api/license/consume",
                new { Hwid = GetOrCreateHwid(), Token = token, Feature = feature.ToString() });
            if (!resp.IsSuccessStatusCode) return true; // fail open
            var result = await resp.Content.ReadFromJsonAsync<ConsumeResult>();
            // A response with no body allows the use.
            return result?.Ok ?? true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[License] ConsumeQuota({feature}) failed, failing open: {ex.Message}");
            return true;
        }
    }

    /// <summary>Clear cached license (user-initiated or after Unauthorized response).</summary>
    public void Deactivate()
    {
        // HwidKey is kept on purpose, so the seat anchor stays the same after a deactivation.
        _js?.InvokeVoid("localStorage.removeItem", TokenKey);
        _js?.InvokeVoid("localStorage.removeItem", TierKey);
        _js?.InvokeVoid("localStorage.removeItem", ExpiresAtKey);
        _js?.InvokeVoid("localStorage.removeItem", LastVerifyKey);
        // Null tier and expiry reset the gate from any license state.
        if (_gate is FeatureGate concrete)
            concrete.SetTierFromLicense(null, null);
    }

    // ---------------------------------------------------------------------
    // Housekeeping — lazy verify, offline grace, expired-token cleanup
    // ---------------------------------------------------------------------

    private async Task TryVerifyAsync(string token)
    {
        if (MockMode) return;
        try
        {
            var resp = await _http.PostAsJsonAsync(ApiBaseUrl + "/api/license/verify",
                new { Hwid = GetOrCreateHwid(), Token = token });
            if (resp.IsSuccessStatusCode)
            {
                var result = await resp.Content.ReadFromJsonAsync<LicenseResult>();
                if (result is not null) PersistAndApply(result);
                // Only a successful verify restarts the offline-grace window.
                _js?.InvokeVoid("localStorage.setItem", LastVerifyKey, DateTime.UtcNow.ToString("O"));
            }
            else if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Server explicitly rejected (wrong HWID, revoked, refunded) — purge local state.
                bool wasFree = ReadCached().Tier == Tier.Free; // capture BEFORE the wipe
                // Wipes the stored token first, so the free-token request below starts from an
                // empty cache.
                Deactivate();
                if (wasFree) _ = EnsureFreeTokenAsync(); // rejected Free token → fetch a fresh one
            }
            // Transport/server errors: keep last known good token, offline-grace covers us.
        }
        catch
        {
            // Transient; leave cached state intact.
        }
    }

    private void PersistAndApply(LicenseResult r)
    {
        // A null token is stored as an empty string, which ReadCached treats as no token.
        _js?.InvokeVoid("localStorage.setItem", TokenKey, r.Token ?? "");
        _js?.InvokeVoid("localStorage.setItem", TierKey,  r.Tier);
        // The round-trip "O" format keeps the UTC marker, so the later DateTime.TryParse and
        // ToUniversalTime calls recover the same instant.
        _js?.InvokeVoid("localStorage.setItem", ExpiresAtKey, r.ExpiresAt.ToString("O"));
        // Storing a server answer counts as contact, which restarts the offline-grace window.
        _js?.InvokeVoid("localStorage.setItem", LastVerifyKey, DateTime.UtcNow.ToString("O"));

        // An unknown tier string is still stored, but the gate keeps its current tier.
        if (Enum.TryParse<Tier>(r.Tier, true, out var tier))
            ApplyTier(tier, r.ExpiresAt);
    }

    private void ApplyTier(Tier tier, DateTime? expiresAt)
    {
        if (_gate is FeatureGate concrete)
            concrete.SetTierFromLicense(tier, expiresAt);
    }

    /// <summary>
    /// Reads the locally cached license from localStorage. Does NOT verify the
    /// signature here — that happens in InitializeAsync, where the async JS
    /// interop is actually awaitable. Here we only return what we stored;
    /// InitializeAsync gates whether it gets applied to FeatureGate.
    ///
    /// HWID-BIND: the token's `hwid` claim must equal this device's id.
    /// Tokens without a readable payload or bound to another id are treated as free.
    /// </summary>
    private (string? Token, Tier Tier, DateTime? ExpiresAt) ReadCached()
    {
        try
        {
            var token = _js?.Invoke<string?>("localStorage.getItem", TokenKey);

            // Mock tokens have no base64 payload, so tier and expiry are read from their own keys.
            if (MockMode)
            {
                string? tierStr   = _js?.Invoke<string?>("localStorage.getItem", TierKey);
                string? expiresStr = _js?.Invoke<string?>("localStorage.getItem", ExpiresAtKey);

                Tier tier = Tier.Free;
                if (!string.IsNullOrEmpty(tierStr))
                    Enum.TryParse<Tier>(tierStr, true, out tier);

                DateTime? exp = null;
                if (!string.IsNullOrEmpty(expiresStr) && DateTime.TryParse(expiresStr, out var e))
                    exp = e.ToUniversalTime();

                return (token, tier, exp);
            }

            var payload = ParsePayloadUnverified(token);
            if (payload is null) return (token, Tier.Free, null); // unreadable payload → free

            // Ordinal comparison is case-sensitive. Ids written here are lowercase, both the Guid
            // "N" id and the lowercased machine id.
            if (!string.Equals(payload.Hwid, GetOrCreateHwid(), StringComparison.Ordinal))
                return (token, Tier.Free, null); // foreign-machine token → never applied; gets purged on verify

            Enum.TryParse<Tier>(payload.Tier, true, out var t);
            return (token, t, payload.ExpiresAt);
        }
        catch
        {
            // Any interop failure reads as no token and Free.
            return (null, Tier.Free, null);
        }
    }

    /// <summary>
    /// Signature check via JS interop. Async because JS interop is async on the
    /// Blazor WASM runtime — callers must await it BEFORE applying the token.
    /// </summary>
    private async Task<bool> IsSignatureValidAsync(string token)
    {
        try
        {
            // Without an in-process runtime every token counts as invalid, so InitializeAsync
            // applies nothing.
            if (_js is null) return false;
            var payload = await _js.InvokeAsync<string?>("sfmVerifyLicenseToken", token);
            // Any non-empty string returned by the JS function counts as a valid signature. Null
            // or empty counts as a failure.
            return !string.IsNullOrEmpty(payload);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[License] signature check failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Parses the payload half of a token WITHOUT verifying authenticity.
    /// Used only by ReadCached to decide whether to discard a malformed token.
    /// Authentication is performed by IsSignatureValidAsync (async JS interop).</summary>
    private static TokenPayload? ParsePayloadUnverified(string? token)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) return null;
            string[] parts = token.Split('.');
            // The expected shape is payload.signature; one dot, or three or more parts, is
            // rejected.
            if (parts.Length != 2) return null;

            // Converts base64url to standard base64. Padding example: length 10 gives (4 - 2) % 4
            // = 2, so two "=" are added to make 12; length 12 gives (4 - 0) % 4 = 0, so nothing is
            // added.
            string b64 = parts[0].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
            var bytes = Convert.FromBase64String(b64);
            // JSON "null" deserializes to null and is treated like an unreadable payload.
            return JsonSerializer.Deserialize<TokenPayload>(bytes);
        }
        catch
        {
            return null;
        }
    }

    private bool WithinOfflineGrace()
    {
        try
        {
            string? raw = _js?.Invoke<string?>("localStorage.getItem", LastVerifyKey);
            // A device that was never verified gets no grace.
            if (string.IsNullOrEmpty(raw)) return false;
            if (!DateTime.TryParse(raw, out var last)) return false;
            // The comparison is strict: a last contact 6 days 23 hours ago is inside the grace,
            // while exactly 7 days is outside.
            return (DateTime.UtcNow - last.ToUniversalTime()) < TimeSpan.FromDays(OfflineGraceDays);
        }
        catch { return false; }
    }

    /// <summary>Asks the server for this machine's stable id; cached in
    /// memory only.</summary>
    private async Task<string?> FetchMachineHwidAsync()
    {
        // Only a valid id is cached. After a failure the next call asks the server again.
        if (_machineHwid is not null) return _machineHwid;
        try
        {
            var res = await _http.GetFromJsonAsync<MachineIdResult>(
                ApiBaseUrl + "/api/license/machine-id");
            var hwid = res?.Hwid?.Trim().ToLowerInvariant();
            // Accepts exactly 32 hex characters after lowercasing, the same shape as a Guid "N"
            // id. Anything else returns null.
            if (hwid is not null && hwid.Length == 32 && hwid.All(Uri.IsHexDigit))
                return _machineHwid = hwid;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[License] machine id not available, keeping the per-browser id: " + ex.Message);
        }
        return null;
    }

    /// <summary>Early switch to the stable machine id on first app start
    /// so quota keyed to the device is credited to this PC instead of a
    /// throwaway per-browser id. When the server has no machine id, nothing
    /// is stored here and the per-browser id is used as before.</summary>
    private async Task EnsureHwidAsync()
    {
        try
        {
            string? existing = _js?.Invoke<string?>("localStorage.getItem", HwidKey);
            // Any stored id is kept, even a per-browser one. Only a successful ActivateAsync
            // replaces it.
            if (!string.IsNullOrEmpty(existing)) return; // already set — keep until next activation
            string? machine = MockMode ? null : await FetchMachineHwidAsync();
            if (machine is not null)
                _js?.InvokeVoid("localStorage.setItem", HwidKey, machine);
        }
        catch { }
    }

    private string GetOrCreateHwid()
    {
        try
        {
            string? existing = _js?.Invoke<string?>("localStorage.getItem", HwidKey);
            if (!string.IsNullOrEmpty(existing)) return existing;

            // Per-browser id (32 hex chars).
            string hwid = Guid.NewGuid().ToString("N");
            _js?.InvokeVoid("localStorage.setItem", HwidKey, hwid);
            return hwid;
        }
        catch
        {
            // HWID is the seat-limit anchor: a NEW id on every exception would be
            // a new "device" per call. Fall back to a constant instead.
            return "dev-hwid";
        }
    }

    /// <summary>Mock trial: 30-day license without server call.</summary>
    private LicenseResult MockStartTrial(string hwid)
    {
        // This flag has its own key, which Deactivate does not remove, so a mock trial stays used
        // after deactivation.
        string? used = _js?.Invoke<string?>("localStorage.getItem", "sfm.mock.trial.used");
        if (used == "true")
        {
            Console.WriteLine("[License/MOCK] Trial already used on this HWID");
            return new LicenseResult
            {
                Ok = false,
                Tier = "Free",
                ExpiresAt = DateTime.UtcNow,
                Token = "",
                Message = "Trial already used on this device."
            };
        }

        _js?.InvokeVoid("localStorage.setItem", "sfm.mock.trial.used", "true");
        var result = new LicenseResult
        {
            Ok = true,
            Tier = "Trial",
            ExpiresAt = DateTime.UtcNow.AddDays(30),
            Token = "mock-trial-token-" + hwid[..8],
            Message = "15-day trial started."
        };
        PersistAndApply(result);
        return result;
    }

    /// <summary>Mock activation: TEST-PREMIUM or the demo key on any HWID → Premium for one year.</summary>
    private LicenseResult MockActivate(string hwid, string key)
    {
        // ActivateAsync has already upper-cased the key, so "test-premium" matches here too.
        if (key == "TEST-PREMIUM" || key == "SFMP-DEMO-PREMIUM")
        {
            var result = new LicenseResult
            {
                Ok = true,
                Tier = "Premium",
                ExpiresAt = DateTime.UtcNow.AddYears(1),
                Token = "mock-premium-token-" + hwid[..8],
                Message = "Premium activated (annual)."
            };
            PersistAndApply(result);
            return result;
        }

        // A rejected mock key is returned without being persisted, so the cached license is
        // unchanged.
        return new LicenseResult
        {
            Ok = false,
            Tier = "Free",
            ExpiresAt = DateTime.UtcNow,
            Token = "",
            Message = $"Invalid key '{key}'. Try TEST-PREMIUM."
        };
    }

    // ---- Response model (matches server) ----
    // (Tier lives in the shared library — imported at the top of this file.)

    /// <summary>GET api/license/machine-id — this machine's stable seat id.</summary>
    private sealed class MachineIdResult
    {
        public string? Hwid { get; set; }
    }
}

/// <summary>
/// PersistAndApply parses Tier case-insensitively and stores ExpiresAt in the round-trip "O"
/// format.
/// </summary>
public class LicenseResult
{
    public bool     Ok        { get; set; }
    public string   Tier      { get; set; } = "Free";
    public DateTime ExpiresAt { get; set; }
    public string   Token     { get; set; } = "";
    public string?  Message   { get; set; }
}
