/*
 * Wraps another ISnackbar and drops most popups before they reach it. A message is shown only if
 * it is a warning or an error, mentions a licence or a trial, or defines an action button. The Add
 * overloads return null when a popup is dropped, so callers cannot count on getting a Snackbar
 * back. The shown list, configuration, update event, removal and disposal all pass straight
 * through to the wrapped instance.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace CyvaNiaBlazorClient.Services;

public sealed class QuietSnackbar : ISnackbar, IDisposable
{
    private readonly ISnackbar _inner;

    public QuietSnackbar(ISnackbar inner)
    {
        _inner = inner;
    }

    // Only these get a popup; everything the UI triggers routinely
    // (saves, position fixes, info messages) stays silent.
    private static bool Allow(Severity severity, string? text = null) =>
        severity == Severity.Warning ||
        severity == Severity.Error ||
        (text != null &&
         (text.Contains("licen", StringComparison.OrdinalIgnoreCase) ||
          text.Contains("trial", StringComparison.OrdinalIgnoreCase)));

    public IEnumerable<Snackbar> ShownSnackbars => _inner.ShownSnackbars;
    public SnackbarConfiguration Configuration => _inner.Configuration;
    public event Action OnSnackbarsUpdated
    {
        add => _inner.OnSnackbarsUpdated += value;
        remove => _inner.OnSnackbarsUpdated -= value;
    }

    // A snackbar only has a button when its options define an action.
    // Such popups go through no matter what the flags above say.
    private bool HasAction(Severity severity, Action<SnackbarOptions>? configure)
    {
        if (configure == null)
            return false;
        try
        {
            // Runs the caller's configure delegate on a scratch options object only to read
            // Action; if the popup is then shown, the inner Add runs the delegate again on its own
            // options.
            var options = new SnackbarOptions(severity, _inner.Configuration);
            configure(options);
            return !string.IsNullOrEmpty(options.Action);
        }
        catch
        {
            // A delegate that throws here counts as having no action, so the message falls back to
            // the severity and text checks.
            return false;
        }
    }

    /// <summary>
    /// For example, Add("Saved", Severity.Success) with no configure returns null, while Add("Trial
    /// ends soon") at Normal severity is shown because the text contains "trial".
    /// </summary>
    public Snackbar? Add(string message, Severity severity = Severity.Normal,
        Action<SnackbarOptions>? configure = null, string? key = null)
        => Allow(severity, message) || HasAction(severity, configure)
            ? _inner.Add(message, severity, configure, key) : null;

    public Snackbar? Add(MarkupString message, Severity severity = Severity.Normal,
        Action<SnackbarOptions>? configure = null, string? key = null)
        => Allow(severity, message.Value) || HasAction(severity, configure)
            ? _inner.Add(message, severity, configure, key) : null;

    /// <summary>
    /// A render fragment has no text to scan, so only its severity or an action can let it through.
    /// </summary>
    public Snackbar? Add(RenderFragment message, Severity severity = Severity.Normal,
        Action<SnackbarOptions>? configure = null, string? key = null)
        => Allow(severity) || HasAction(severity, configure)
            ? _inner.Add(message, severity, configure, key) : null;

    /// <summary>
    /// Component snackbars are filtered by severity alone; an action in configure does not let them
    /// through.
    /// </summary>
    public Snackbar? Add<T>(Dictionary<string, object>? componentParameters = null,
        Severity severity = Severity.Normal, Action<SnackbarOptions>? configure = null,
        string? key = null) where T : IComponent
        => Allow(severity) ? _inner.Add<T>(componentParameters, severity, configure, key) : null;

    public void Clear() => _inner.Clear();
    public void Remove(Snackbar snackbar) => _inner.Remove(snackbar);
    public void RemoveByKey(string key) => _inner.RemoveByKey(key);

    public void Dispose()
    {
        if (_inner is IDisposable disposable)
            disposable.Dispose();
    }
}
