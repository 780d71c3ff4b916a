/*
 * Defines the request bodies for demo recording. One starts a session with a name, media file
 * names and comments, one records a single step for a DemoId, and one stops a session with media
 * file names and comments.
 */
namespace brilaRen.Shared
{
    public class StartDemoRequest
    {
        public string Name { get; set; }
        public string VideoFile { get; set; }
        public string AudioFile { get; set; }
        public string Comments { get; set; }
    }

    /// <summary>
    /// Carries the same fields as DemoStep except Id and CreatedAtUtc.
    /// </summary>
    public class RecordDemoStepRequest
    {
        public int DemoId { get; set; }
        public int Sequence { get; set; }
        public int TimestampMs { get; set; }
        public string PageName { get; set; }
        public string ControlName { get; set; }
        public string ControlText { get; set; }
        public string Action { get; set; }
        public string Narration { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Holds no session id, only the media file names and comments.
    /// </summary>
    public class StopDemoRequest
    {
        public string VideoFile { get; set; }
        public string AudioFile { get; set; }
        public string Comments { get; set; }
    }
}
