using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services;


/// <summary>
/// Holds the FR24 inbound track the map is currently showing. The EFIS waypoint
/// dropdown reads it to offer track points instead of a hard-coded latlon dictionary.
/// </summary>
public class Fr24TrackState
{
    /// <summary>
    /// Set stores the given list without copying it, so later changes by the caller also change
    /// Track.
    /// </summary>
    public List<PlaceMark> Track { get; private set; } = new();
    public string Route { get; private set; } = "";
    public string Flight { get; private set; } = "";
    /// <summary>
    /// Needs at least two points, so a single point is not treated as a track.
    /// </summary>
    public bool HasTrack => Track.Count >= 2;

    public event Action? OnChanged;

    /// <summary>
    /// Always raises OnChanged, even when the values are the same.
    /// </summary>
    public void Set(List<PlaceMark> track, string route, string flight)
    {
        Track = track;
        Route = route;
        Flight = flight;
        OnChanged?.Invoke();
    }

    public void Clear()
    {
        Track = new List<PlaceMark>();
        Route = "";
        Flight = "";
        OnChanged?.Invoke();
    }
}
