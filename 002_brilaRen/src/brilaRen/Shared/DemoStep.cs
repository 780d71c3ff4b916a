/*
 * Holds one recorded step of a demo: its session's DemoId, its sequence number, a millisecond
 * timestamp, the page and control acted on, the action, narration, notes and creation time.
 */
namespace brilaRen.Shared
{
    public class DemoStep
    {
        public int Id { get; set; }
        public int DemoId { get; set; }
        public int Sequence { get; set; }
        public int TimestampMs { get; set; }
        public string PageName { get; set; }
        public string ControlName { get; set; }
        public string ControlText { get; set; }
        public string Action { get; set; }
        public string Narration { get; set; }
        public string Notes { get; set; }
        public string CreatedAtUtc { get; set; } = "";
    }
}
