namespace brilaRen.Shared;

/// <summary>The recommended entry, the entry it borders on when close to a sector boundary, the track relative to the inbound course and the first heading to fly.</summary>
public sealed record HoldEntryAdvice(HoldEntryKind Entry, HoldEntryKind? Alternative, double Relative, double FirstHeadingTrueDeg);
