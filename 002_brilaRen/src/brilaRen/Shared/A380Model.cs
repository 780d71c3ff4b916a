namespace brilaRen.Shared;

/// <summary>
/// Which A380 model an aircraft title names. Like <see cref="HoldingPicture"/>: portable,
/// no filesystem.
/// </summary>
public static class A380Model
{
    /// <summary>The model names.</summary>
    public const string FlyByWire = "FlyByWire";
    public const string IniBuilds = "iniBuilds";

    /// <summary>The model an installed A380 needs, judged by its SimVar title — or null
    /// when the title is not an A380 this pack knows.</summary>
    public static string? Of(string? title)
    {
        string t = title ?? "";
        // Only titles containing "A380" are considered at all.
        if (!t.Contains("A380", StringComparison.OrdinalIgnoreCase)) return null;
        // FlyByWire is checked first, so a title that also matches the iniBuilds tests, such as
        // one containing "A380-800", still counts as FlyByWire.
        if (t.Contains(FlyByWire, StringComparison.OrdinalIgnoreCase)
            || t.Contains("FBW", StringComparison.OrdinalIgnoreCase)
            || t.Contains("A380X", StringComparison.OrdinalIgnoreCase)) return FlyByWire;
        // Any title containing "ini" anywhere, in any case, is taken as iniBuilds.
        if (t.Contains("ini", StringComparison.OrdinalIgnoreCase)
            || t.Contains("A380-800", StringComparison.OrdinalIgnoreCase)) return IniBuilds;
        return null;   // an A380 title this pack does not recognise
    }
}
