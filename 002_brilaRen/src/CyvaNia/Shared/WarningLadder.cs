namespace CyvaNia.Shared;

/// <summary>
/// Maps a warning count to penalty points: the first step whose maximum is not
/// exceeded applies; beyond the last step, Above applies.
/// </summary>
public static class WarningLadder
{
    public const int Above = -20;

    public static readonly (int MaxWarnings, int Points)[] Steps =
    {
        (0, 0),
        (3, -5),
        (7, -10),
    };

    /// <summary>
    /// Keep in step with Steps and Above when either changes.
    /// </summary>
    public const string Text = "1-3 warnings -5, 4-7 -10, more than 7 -20";

    /// <summary>
    /// Zero or negative counts give 0; 1-3 give -5, 4-7 give -10, above 7 give Above.
    /// </summary>
    public static int Points(int warnings)
    {
        // Steps must stay in ascending MaxWarnings order, since the first match wins.
        foreach (var (max, points) in Steps)
            if (warnings <= max) return points;
        return Above;
    }
}
