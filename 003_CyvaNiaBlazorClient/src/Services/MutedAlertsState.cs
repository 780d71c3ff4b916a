using Microsoft.JSInterop;
using Newtonsoft.Json;

namespace CyvaNiaBlazorClient.Services;

/// Alert muting: a persisted list of phrases — an alert whose message contains one of them is treated as muted.
/// Records what every producer reports so the current alerts can be listed and muted.
public class MutedAlertsState
{
    const string StorageKey = "sfm.alerts.muted";
    const int RecentMax = 15;
    readonly List<string> _muted = new();
    readonly IJSInProcessRuntime? _js;
    public event Action? Changed;
    readonly List<RecentAlert> _recent = new();

    /// What a producer reported, for the "Recent alerts" list.
    public record RecentAlert(string Text, string Source, DateTime AtUtc, bool WasMuted);

    public MutedAlertsState(IJSRuntime js)
    {
        // localStorage is only read when an in-process runtime is available.
        _js = js as IJSInProcessRuntime;
        try
        {
            var raw = _js?.Invoke<string>("localStorage.getItem", StorageKey);
            // Bad or missing stored JSON leaves the list empty instead of failing construction.
            if (!string.IsNullOrWhiteSpace(raw)) _muted.AddRange(JsonConvert.DeserializeObject<List<string>>(raw) ?? new());
        }
        catch { }
    }

    public IReadOnlyList<string> Muted => _muted;
    public IReadOnlyList<RecentAlert> Recent => _recent;
    /// <summary>
    /// Muted phrases are stored normalized, so IsMuted compares lowercase text against lowercase
    /// phrases.
    /// </summary>
    static string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();

    /// Case-insensitive substring match against any muted phrase.
    public bool IsMuted(string text)
    {
        var t = Norm(text);
        // Blank text is never muted, even though every string contains "".
        if (t.Length == 0) return false;
        foreach (var m in _muted) if (t.Contains(m)) return true;
        return false;
    }

    /// Remember what a producer is about to report (newest first, one entry per distinct text+source).
    public void Record(string text, string source)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return;
        // Text matches case-insensitively but source exactly, so "Gear" and "gear" from one source
        // share an entry.
        _recent.RemoveAll(r => string.Equals(r.Text, t, StringComparison.OrdinalIgnoreCase) && r.Source == source);
        _recent.Insert(0, new RecentAlert(t, source, DateTime.UtcNow, IsMuted(t)));
        // Keeps the newest 15 entries; older ones are cut from the end.
        if (_recent.Count > RecentMax) _recent.RemoveRange(RecentMax, _recent.Count - RecentMax);
        Changed?.Invoke();
    }

    /// Add a muting phrase (normalized). False if already muted.
    public bool Add(string phrase)
    {
        var p = Norm(phrase);
        // Phrases shorter than two characters are refused so a single letter cannot mute almost
        // everything.
        if (p.Length < 2 || _muted.Contains(p)) return false;
        _muted.Add(p); Save(); return true;
    }

    public void Remove(string phrase)
    {
        if (_muted.Remove(Norm(phrase))) Save();
    }

    void Save()
    {
        try { _js?.InvokeVoid("localStorage.setItem", StorageKey, JsonConvert.SerializeObject(_muted)); } catch { }
        // Muting state in the recent list is recomputed after each change so the list reflects the
        // new phrases.
        for (int i = 0; i < _recent.Count; i++)
            _recent[i] = _recent[i] with { WasMuted = IsMuted(_recent[i].Text) };
        Changed?.Invoke();
    }
}
