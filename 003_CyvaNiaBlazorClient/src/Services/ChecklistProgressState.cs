namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Keeps checklist traversal progress keyed by checklist description, independently of the Blazor page,
/// so a new page instance can resume the same checklist description.
/// </summary>
public sealed class ChecklistProgressState
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(90);
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The description of the checklist currently on screen.</summary>
    public string? ActiveDescription { get; set; }
    /// <summary>True while a checklist dialog is showing.</summary>
    public bool DialogShowing { get; set; }

    /// <summary>
    /// Reads saved progress when it is present and younger than <see cref="MaxAge"/>.
    /// Expired entries are discarded and treated as a fresh checklist.
    /// </summary>
    public bool TryGet(string? description, out Dictionary<string, bool> checkedItems, out int currentIndex)
    {
        checkedItems = new Dictionary<string, bool>();
        currentIndex = 0;
        // Keys are trimmed and compared case-insensitively, so " Before Start " and "before start"
        // share one entry.
        if (string.IsNullOrWhiteSpace(description) || !_entries.TryGetValue(description.Trim(), out var entry))
            return false;
        // Age is measured from the last Save, so each save keeps progress alive for another 90
        // minutes.
        if (DateTime.UtcNow - entry.At > MaxAge)
        {
            // An expired entry is removed only when it is read; entries that are never read again
            // stay in the dictionary.
            _entries.Remove(description.Trim());
            return false;
        }

        // A copy is returned, so changes made by the caller do not alter the stored snapshot until
        // Save is called again.
        checkedItems = new Dictionary<string, bool>(entry.Checked);
        currentIndex = entry.CurrentIndex;
        return true;
    }

    /// <summary>Stores a snapshot of checked ticks and the current item index for a checklist description.</summary>
    public void Save(string? description, Dictionary<string, bool> checkedItems, int currentIndex)
    {
        if (string.IsNullOrWhiteSpace(description))
            return;
        // A snapshot copy overwrites any earlier entry for the same description and resets its
        // age.
        _entries[description.Trim()] = new Entry
        {
            Checked = new Dictionary<string, bool>(checkedItems),
            CurrentIndex = currentIndex,
            At = DateTime.UtcNow
        };
    }

    /// <summary>Removes a checklist description when the operator explicitly resets that checklist.</summary>
    public void Clear(string? description)
    {
        if (!string.IsNullOrWhiteSpace(description))
            _entries.Remove(description.Trim());
    }

    private sealed class Entry
    {
        public Dictionary<string, bool> Checked { get; set; } = new();
        public int CurrentIndex { get; set; }
        public DateTime At { get; set; }
    }
}
