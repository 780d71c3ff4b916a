// A stand-in for the CyvaNia server: keeps each aircraft's checklist rows in memory. Tools imports
// them; the Checklists tab reads and edits the same rows.
using brilaRen.Shared;

namespace CyvaNiaServer;

public class ChecklistStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, List<ChecklistItem>> _rows = new(StringComparer.OrdinalIgnoreCase);
    private int _nextId = 1;

    /// <summary>A copy of the aircraft's rows, in checklist order.</summary>
    public List<ChecklistItem> Rows(string aircraft)
    {
        lock (_lock) return _rows.TryGetValue(aircraft.Trim(), out var rows) ? rows.ToList() : new();
    }

    /// <summary>Adds the rows after the aircraft's rows, or in their place when replace is set;
    /// gives back how many rows were deleted.</summary>
    public int Import(string aircraft, IEnumerable<ChecklistItem> rows, bool replace)
    {
        lock (_lock)
        {
            var held = _rows.TryGetValue(aircraft.Trim(), out var list) ? list : _rows[aircraft.Trim()] = new();
            int deleted = replace ? held.Count : 0;
            if (replace) held.Clear();
            foreach (var row in rows)
            {
                row.Id = _nextId++;
                held.Add(row);
            }
            return deleted;
        }
    }

    /// <summary>Runs a change on the held rows, by aircraft, under the store's lock; a new row takes
    /// the id that the second argument gives.</summary>
    public T Change<T>(Func<Dictionary<string, List<ChecklistItem>>, Func<int>, T> change)
    {
        lock (_lock) return change(_rows, () => _nextId++);
    }

    /// <summary>The sections (groups) of the aircraft's checklist, in the order they first come.</summary>
    public List<ChecklistSectionDto> Sections(string aircraft) =>
        Rows(aircraft).GroupBy(r => r.Group ?? "")
            .Select((g, i) => new ChecklistSectionDto { Order = i + 1, Section = g.Key, Items = g.Count() })
            .ToList();
}
