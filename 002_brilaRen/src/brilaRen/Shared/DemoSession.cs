/*
 * Holds one demo session record: its name, its start and end times as UTC text, the file names of
 * its video and audio, and its comments.
 */
namespace brilaRen.Shared
{
    public class DemoSession
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string StartedAtUtc { get; set; } = "";
        public string EndedAtUtc { get; set; }
        public string VideoFile { get; set; }
        public string AudioFile { get; set; }
        public string Comments { get; set; }
    }
}
