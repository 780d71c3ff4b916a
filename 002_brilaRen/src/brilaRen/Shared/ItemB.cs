/*
 * Carries an airport search row's id and name; the constructor widens an int id to the long
 * property.
 */
namespace brilaRen.Shared;

/// <summary>An airport search row.</summary>
public class ItemB
{
    public long Id { get; set; }
    public string? Name { get; set; }

    public override string ToString()
    {
        return string.Format("ICAO(Id = {0}, Name = {1})", Id, Name);
    }

    public ItemB(int id, string name)
    {
        Id = id;
        Name = name;
    }
}
