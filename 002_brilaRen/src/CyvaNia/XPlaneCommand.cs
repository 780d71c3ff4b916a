/*
 * Pairs a command string with its description; both are set only in the constructor and exposed
 * through read-only properties.
 */
namespace CyvaNia;

public sealed class XPlaneCommand
{
    private readonly string command;

    private readonly string description;

    public string Command => command;

    public string Description => description;

    public XPlaneCommand(string command, string description)
    {
        this.command = command;
        this.description = description;
    }
}
