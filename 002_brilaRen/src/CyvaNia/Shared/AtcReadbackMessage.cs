namespace CyvaNia.Shared;

/// <summary>
/// One expected readback of an ATC message.
/// </summary>
public class AtcReadbackMessage
{
	/// <summary>What the ATC said.</summary>
	public string AtcText { get; set; } = "";
	/// <summary>
	/// The instruction kinds the readback covers, one entry per kind.
	/// </summary>
	public List<string> Kinds { get; set; } = new();
	/// <summary>The whole expected readback, e.g. "for DLH201, reduce speed to AT MOST 210kts, DOWN to FL340, ...".</summary>
	public string Text { get; set; } = "";
	/// <summary>The Text in a form to read aloud.</summary>
	public string Spoken { get; set; } = "";
	/// <summary>
	/// True when the readback was built from rules rather than another source.
	/// </summary>
	public bool FromRules { get; set; }
	/// <summary>When it was asked, as UTC.</summary>
	public DateTime TimestampUtc { get; set; }
}
