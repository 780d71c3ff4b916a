namespace CyvaNia.Shared;

/// <summary>
/// One message in an ATC conversation. <see cref="Mine"/> says whose.
/// </summary>
public class AtcTranscript
{
	/// <summary>The pilot's own message.</summary>
	public bool Mine { get; set; }
	/// <summary>When it happened, as UTC.</summary>
	public DateTime TimestampUtc { get; set; }
	/// <summary>The text, as spoken.</summary>
	public string Text { get; set; } = "";
	/// <summary>
	/// Empty unless this message answers another one.
	/// </summary>
	public string ReplyTo { get; set; } = "";
	/// <summary>What SFM read back of the reply. Empty when it had none.</summary>
	public string SfmReadback { get; set; } = "";
	/// <summary>
	/// Empty when no comparison was made.
	/// </summary>
	public string Compare { get; set; } = "";
	public bool FromPilot { get; set; }
}

public class AtcReplyCheck
{
	public string Heard { get; set; } = "";
	/// <summary>True if the reply was to this aircraft.</summary>
	public bool CallsignOk { get; set; }
	/// <summary>
	/// Summarises the whole check, including the callsign and every item.
	/// </summary>
	public bool AllOk { get; set; }
	public string AtcText { get; set; } = "";
	/// <summary>
	/// One entry per instruction in the reply.
	/// </summary>
	public List<AtcReplyItem> Items { get; set; } = new();
	public string Expected { get; set; } = "";
	public string Comment { get; set; } = "";
	/// <summary>Why nothing could be checked. Empty when it was checked.</summary>
	public string Error { get; set; } = "";
}
public class AtcReplyItem
{
	/// <summary>One instruction in the ATC's reply.</summary>
	public string Instruction { get; set; } = "";
	/// <summary>True when this instruction matched.</summary>
	public bool Ok { get; set; }
	/// <summary>
	/// Why the instruction did or did not match; may be empty.
	/// </summary>
	public string Note { get; set; } = "";
}
