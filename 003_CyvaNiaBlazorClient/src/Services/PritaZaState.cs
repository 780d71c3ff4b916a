using CyvaNia.Shared;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Services
{
    /// Client-side cache of MobiFlight variable hashes for the current simulated aircraft.
    /// Loaded from the server and reloaded whenever the selected aircraft changes.
    public class PritaZaState
    {
        private readonly HttpClient _http;

        public string CurrentAircraft { get; private set; } = "";
        public bool IsLoaded => _hashes.Count > 0;

        /// Function names that have a hash entry for the current aircraft, sorted case-insensitively.
        public IReadOnlyList<string> LoadedFunctions => _hashes.Keys.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        public event Action? OnStateChanged;

        private Dictionary<string, PritaZaDto> _hashes = new();
        private int _loadVersion;

        public PritaZaState(HttpClient http) => _http = http;

        /// Reload hashes for a new aircraft.
        public async Task LoadForAircraftAsync(string aircraft)
        {
            CurrentAircraft = aircraft;
            int version = ++_loadVersion;
            // Hashes are cleared before the fetch, so lookups return 0 while loading and after a
            // failed or blank-aircraft load.
            _hashes.Clear();
            // A blank aircraft returns without raising OnStateChanged, unlike a failed fetch.
            if (string.IsNullOrWhiteSpace(aircraft)) return;

            try
            {
                // Escaping keeps aircraft names with spaces or slashes as one path segment.
                string encoded = Uri.EscapeDataString(aircraft);
                var dtos = await _http.GetFromJsonAsync<List<PritaZaDto>>("api/FlightControls/PritaZa/ByAircraft/" + encoded);
                if (version != _loadVersion) return;
                if (dtos != null)
                    foreach (var d in dtos)
                        if (!string.IsNullOrEmpty(d.Function))
                            _hashes[d.Function] = d;
            }
            catch (Exception ex)
            {
                // Errors are swallowed and only logged; IsLoaded stays false.
                Console.WriteLine($"[PritaZaState] Load error: {ex.Message}");
            }

            OnStateChanged?.Invoke();
        }

        /// Fetch the full list of aircraft that have a MobiFlight hash mapping.
        public async Task<List<string>> GetAircraftListAsync()
        {
            // Any failure yields an empty list, indistinguishable from no aircraft.
            try { return await _http.GetFromJsonAsync<List<string>>("api/FlightControls/PritaZa/Aircraft") ?? new(); }
            catch { return new(); }
        }

        /// Returns the uint64 hash for a function, or 0 if not found.
        public ulong GetHash(string function)
            => _hashes.TryGetValue(function, out var h) ? h.HashValue : 0UL;

        /// Returns the parametric value or 0.
        public int GetValue(string function)
            => _hashes.TryGetValue(function, out var h) ? h.ValuePar : 0;

        public bool HasFunction(string function) => _hashes.ContainsKey(function);
    }
}
