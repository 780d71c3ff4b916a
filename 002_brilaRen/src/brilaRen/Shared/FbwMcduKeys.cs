namespace brilaRen.Shared;

/// <summary>
/// Key-press scripts for the FlyByWire A32NX MCDU: each key is an H: event for the first CDU's button, and the keys are separated by SPLIT pauses
/// (a short one between keys, a longer one after a page change or before a confirmation).
/// </summary>
public static class FbwMcduKeys {
	/// <summary>
	/// Pause lengths in ms. The MCDU needs more time to redraw after a page key, and more still
	/// before a confirming press.
	/// </summary>
	public const int KeyGapMs = 250, PageGapMs = 800, ConfirmGapMs = 2000;

	public static string Key(string name) => $"(>H:A320_Neo_CDU_1_BTN_{name})";

	/// <summary>The FBW event name for a character, or null. Letters and digits are their own keys.</summary>
	public static string? KeyOf(char c) {
		char u = char.ToUpperInvariant(c);
		return (u >= 'A' && u <= 'Z') || (u >= '0' && u <= '9') ? u.ToString() : u switch {
			'/' => "DIV",
			'.' => "DOT",
			' ' => "SP",
			'-' or '+' => "PLUSMINUS",
			_ => null
		};
	}

	/// <summary>One line's worth of keys for <paramref name="text"/>, SPLIT-separated; null when it has a character we don't have a key for.</summary>
	public static string? Type(string text) {
		var keys = new List<string>();
		foreach (var c in text.Trim()) {
			// One untypeable character voids the whole line, so nothing is ever typed partly.
			if (KeyOf(c) is not { } k) {
				return null;
			}
			keys.Add(Key(k));
		}
		// Empty or whitespace-only text gives null, the same as untypeable text.
		return keys.Count > 0 ? string.Join($" (SPLIT:{KeyGapMs}) ", keys) : null;
	}

	/// <summary>Opens the INIT page, then presses R2.</summary>
	public static string InitRequest() => $"{Key("INIT")} (SPLIT:{PageGapMs}) {Key("R2")}";

	/// <summary>DIR, the ident, then L1 twice with a confirmation pause between; null when the ident can't be typed.</summary>
	public static string? DirTo(string ident) {
		// Checked first so that no DIR press is emitted for an ident that can't be typed.
		var typed = Type(ident);
		return typed is null ? null : new System.Text.StringBuilder()
			.Append(Key("DIR")).Append($" (SPLIT:{PageGapMs}) ")
			.Append(typed).Append($" (SPLIT:{KeyGapMs}) ")
			.Append(Key("L1")).Append($" (SPLIT:{ConfirmGapMs}) ")
			.Append(Key("L1")).ToString();
	}

	/// <summary>Whether the aircraft title names the FBW A32NX (and not the A380).</summary>
	public static bool IsFbwA320(string? title) {
		string t = (title ?? "").ToLowerInvariant();
		// Excludes titles containing "380" even when they mention flybywire.
		return (t.Contains("flybywire") || t.Contains("a32nx")) && !t.Contains("380");
	}
}
