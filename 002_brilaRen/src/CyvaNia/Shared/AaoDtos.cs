using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

/// <summary>One local variable with its current value.</summary>
/// <param name="Name">Full variable name.</param>
/// <param name="Raw">The raw value as a string.</param>
/// <param name="Value">Parsed numeric value when the raw string is numeric, otherwise <see langword="null"/>.</param>
public record AaoLVarValueResponse(string Name, string Raw, double? Value);

/// <summary>Connection configuration.</summary>
/// <param name="BaseUrl">The REST root to use.</param>
public record AaoConfigResponse(string BaseUrl);

/// <summary>One row of the script bank.</summary>
/// <param name="Index">Position in the bank.</param>
/// <param name="Group">Group name, or "" for an ungrouped script.</param>
/// <param name="Label">Display label.</param>
/// <param name="Script">Source of the script.</param>
/// <param name="Variables">Variables used by the script.</param>
public record AaoScriptDto(int Index, string Group, string Label, string Script, List<string> Variables);
