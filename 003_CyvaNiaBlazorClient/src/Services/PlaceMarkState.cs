using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;

/// Holds the selected flight's place marks, plus the event's recorded "start at" position for in-flight resets. Shared across the app; change notifications let listeners redraw the markers.
public class PlaceMarkState
{
    /// <summary>
    /// SetPlaceMarks stores the caller's list itself, so later changes by the caller show here.
    /// </summary>
    public List<PlaceMark> PlaceMarks { get; private set; } = new();

    /// The event's recorded "start at" place, used to reset the user to their spot in flight.
    public string StartAtInFlight { get; set; } = "";

    /// Set the active place marks. Passing null clears the list.
    public void SetPlaceMarks(List<PlaceMark>? placeMarks)
    {
        PlaceMarks = placeMarks ?? new();
        NotifyStateChanged();
    }

    public void Clear()
    {
        // Clears the current list in place; a list passed to SetPlaceMarks is emptied too.
        PlaceMarks.Clear();
        NotifyStateChanged();
    }

    /// Adds one more place mark; null is ignored.
    public void Add(PlaceMark placeMark)
    {
        if (placeMark == null) return;
        PlaceMarks.Add(placeMark);
        NotifyStateChanged();
    }

    /// Raised when the place marks change.
    public event Action? OnChange;
    /// <summary>
    /// Public so callers that edited PlaceMarks directly can ask listeners to redraw.
    /// </summary>
    public void NotifyChanged() => NotifyStateChanged();
    private void NotifyStateChanged() => OnChange?.Invoke();
}
