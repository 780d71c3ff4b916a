namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Tracks whether a checklist is on screen and its joystick Accept/Reject path is connected.
/// This state bridges the checklist page and the hardware input without duplicating checklist traversal logic.
/// </summary>
public class ChecklistHardwareInputState
{
    private Func<Task<bool>>? _handler;

    /// <summary>
    /// True while a checklist page is on screen and its Accept/Reject path is connected.
    /// </summary>
    public bool HasActiveChecklist => _handler is not null;

    /// <summary>Raised on the transition to active, and when the registered path is unregistered.</summary>
    public event Action<bool>? ActiveChanged;

    /// <summary>The active checklist page registers its Accept/Reject path.</summary>
    public void Register(Func<Task<bool>> handler)
    {
        var wasActive = HasActiveChecklist;
        _handler = handler;
        // Raised only on the change from none to active. Registering again while already active
        // swaps the handler without raising the event.
        if (!wasActive)
            ActiveChanged?.Invoke(true);
    }

    /// <summary>Unregisters only when the passed callback is the one currently registered.</summary>
    public void Unregister(Func<Task<bool>> handler)
    {
        // Compares delegates by reference, so a page leaving after a newer page has registered
        // cannot unregister the newer page.
        if (_handler == handler)
        {
            _handler = null;
            ActiveChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Runs the registered Accept/Reject path.
    /// </summary>
    /// <returns>True when a checklist consumed hardware input; false when no checklist is connected.</returns>
    public async Task<bool> TryHandlePressAsync()
    {
        // Copied to a local first, so an Unregister that runs before the call cannot set the
        // handler to null between the check and the call.
        var handler = _handler;
        if (handler is null)
            return false;
        try
        {
            return await handler();
        }
        catch (Exception error)
        {
            Console.WriteLine($"[ChecklistHardware] press handler failed: {error.Message}");
            // A failing handler reports the press as not handled rather than passing the exception
            // to the hardware input loop.
            return false;
        }
    }
}
