/*
 * Folds three approach-phase spellings into APPROACHGENERAL, turns null into "", and passes every
 * other token through unchanged.
 */
namespace CyvaNia.Shared;

public static class PhaseAliases
{
    public static string Canonical(string normalizedToken)
    {
        return normalizedToken switch
        {
            null => "",
            "APPROACHLOCGS" or "APPROACHFINALAPP" or "APPROACHFPA" => "APPROACHGENERAL",
            _ => normalizedToken,
        };
    }
}
