/*
 * Holds what a double-click on the map produced: the clicked coordinates, an action that defaults
 * to "TARGET", and text fields that start empty rather than null.
 */
namespace CyvaNiaBlazorClient.Components;

/// <summary>Résultat d'un double-clic dans la carte.</summary>
public class MapDoubleClickResult
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string Action { get; set; } = "TARGET";
    public string Country { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Icao { get; set; } = "";
    public string InputText { get; set; } = "";
}
