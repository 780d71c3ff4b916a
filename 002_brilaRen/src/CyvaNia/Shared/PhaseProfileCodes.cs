/*
 * Turns a phase name into a short profile code: CodeFor strips whitespace, upper-cases, drops a
 * leading PHASE_ prefix and applies PhaseAliases before a linear search of Items, while
 * ProfileNameFor falls back to the trimmed phase text. Order exposes the codes in table order.
 */
namespace CyvaNia.Shared;

/// <summary>Maps flight phases to short codes.</summary>
public static class PhaseProfileCodes
{
    /// <summary>
    /// Keys are already in normalized form (no spaces, upper case), and their order here is the
    /// order that Order publishes.
    /// </summary>
    private static readonly (string Normalized, string Code)[] Items =
    {
        ("PRELIMINARYCOCKPITPREPARATION", "PRELIM"),
        ("EXTERIORINSPECTION", "EXTINSP"),
        ("COCKPITPREPARATION", "CKPTPREP"),
        ("BEFOREPUSHBACKORSTART", "BEFPUSH"),
        ("ENGINESTART", "ENGSTART"),
        ("AFTERSTART", "AFTSTART"),
        ("TAXI", "TAXI"),
        ("BEFORETAKEOFF", "BEFTO"),
        ("TAKEOFF", "TAKEOFF"),
        ("AFTERTAKEOFF", "AFTTO"),
        ("CLIMB", "CLIMB"),
        ("CRUISE", "CRUISE"),
        ("DESCENTPREPARATION", "DESCPREP"),
        ("DESCENT", "DESCENT"),
        ("APPROACHGENERAL", "APPR"),
        ("MANUALLANDING", "MANLDG"),
        ("AFTERLANDING", "AFTLDG"),
        ("PARKING", "PARKING"),
        ("SECURINGTHEAIRCRAFT", "SECURE"),
        ("GOAROUNDWITHFD", "GOAROUND"),
    };

    /// <summary>All known phase codes in flight order.</summary>
    public static IReadOnlyList<string> Order { get; } = Items.Select(i => i.Code).ToArray();

    /// <summary>The short code for a phase, or the phase itself with '/' as '-' when it has none.</summary>
    public static string? ProfileNameFor(string? phase) =>
        CodeFor(phase) switch
        {
            { } code => code,
            null when !string.IsNullOrWhiteSpace(phase) => phase.Trim().Replace('/', '-'),
            _ => null,
        };

    public static string? CodeFor(string? phase)
    {
        var key = Normalize(phase ?? "");
        // Example: " phase_Approach FPA " normalizes to "PHASE_APPROACHFPA", loses the prefix to
        // become "APPROACHFPA", is mapped to "APPROACHGENERAL" and returns "APPR".
        if (key.StartsWith("PHASE_")) { key = key.Substring(6); }
        key = PhaseAliases.Canonical(key); // same profiles as the report → same codes
        foreach (var (normalized, code) in Items)
        {
            if (normalized == key) { return code; }
        }
        // Null, blank or unknown input ends here with null.
        return null;
    }

    private static string Normalize(string value) => new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
