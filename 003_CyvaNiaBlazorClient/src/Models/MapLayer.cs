/*
 * A named map layer's visibility flag and DataProperty string; both strings start empty.
 */
namespace CyvaNiaBlazorClient.Models;

public class MapLayer
{
    public string Name { get; set; } = "";
    public bool IsVisible { get; set; }
    public string DataProperty { get; set; } = "";
}
