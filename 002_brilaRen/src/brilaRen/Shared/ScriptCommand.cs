namespace brilaRen.Shared
{
    /// <summary>
    /// One line of a generated script.
    /// </summary>
    public sealed record ScriptCommand(
        string Group,
        string Label,
        ScriptKind Kind,
        string Command,
        string Why);
}
