/*
 * Holds the checklist selection (aircraft, and a panel that starts as "ALL") plus the loaded
 * groups and failures; setting a property raises nothing, so callers call NotifyStateChanged to
 * fire OnChange.
 */
using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Services;

public class ChecklistState
{
    public string SelectedAircraft { get; set; } = "";
    public string SelectedPanel { get; set; } = "ALL";
    public List<string> Aircrafts { get; set; } = [];
    public List<string> Panels { get; set; } = [];
    public Dictionary<string, List<ChecklistItem>> ChecklistGroups { get; set; } = [];
    public List<string> Failures { get; set; } = [];
    public event Action? OnChange;
    public void NotifyStateChanged() => OnChange?.Invoke();
}
