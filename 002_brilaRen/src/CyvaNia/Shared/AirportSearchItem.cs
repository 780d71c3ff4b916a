/*
 * Carries one airport search hit as four string fields, each defaulting to an empty string instead
 * of null.
 */
namespace CyvaNia.Shared;

/// <summary>One airport search result.</summary>
public class AirportSearchItem
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Country { get; set; } = "";

    public string Region { get; set; } = "";
}
