/*
 * Holds one settable string, FilesLocation, which starts empty rather than null.
 */
using CyvaNia.Shared;


namespace CyvaNiaBlazorClient.Services
{
    public class AppState
    {
        public string FilesLocation { get; set; } = string.Empty;
    }
}
