/*
 * Holds the last width and height passed to Set, for code that reads the window size.
 */
namespace CyvaNiaBlazorClient.Services
{
    /// Live browser window size.
    public class ScreenInfo
    {
        public double Width { get; private set; }
        public double Height { get; private set; }

        public void Set(double w, double h)
        {
            Width = w;
            Height = h;
        }
    }
}
