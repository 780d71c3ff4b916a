using System.Net;
using System.Text.RegularExpressions;
using CyvaNia.Shared;

namespace brilaRen.Shared;

/// <summary>
/// As fases da rota — dep → SID → aerovias → STAR → IAP → arr — gravadas num comentário do route.xml e lidas de
/// volta, para que cada fixo saiba de que perna veio sem voltar a separar as fontes pelo texto.
/// </summary>
public static class RoutePhases
{
    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
        { "astar_dep", "sid", "astar", "enroute", "star", "iap", "astar_arr" };

    /// <summary>
    /// The marker holds one lowercase phase name per waypoint, separated by spaces.
    /// </summary>
    private static readonly Regex CommentRx = new(@"<!--\s*sfm-phases:\s*([a-z_ ]+?)\s*-->", RegexOptions.Compiled);

    /// <summary>O marcador salvo no route.xml; <c>null</c> se a rota não veio do gerador.</summary>
    public static string? ToComment(IReadOnlyList<PlaceMark> ordered)
    {
        // Any fix with a missing or unknown phase means no marker is written, so Apply never sees
        // a partial list.
        if (ordered.Count < 2 || ordered.Any(p => p.origem is null || !Known.Contains(p.origem))) return null;
        return "<!-- sfm-phases: " + string.Join(' ', ordered.Select(p => p.origem)) + " -->";
    }

    /// <summary>
    /// Carimba em cada PlaceMark a perna de que ele veio. Devolve <c>false</c> se o texto não traz o marcador ou se não
    /// bate com a lista — uma rota antiga ou salva a mão cai no que já era feito.
    /// </summary>
    public static bool Apply(string? xml, IList<PlaceMark> placemarks)
    {
        Match m = CommentRx.Match(xml ?? "");
        if (!m.Success) return false;

        // Uma fase por ATCWaypoint do route.xml, na mesma ordem.
        var phases = m.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The ids are HTML-decoded so that they compare equal to PlaceMark names that contain
        // escaped characters.
        var names = Regex.Matches(xml!, "<ATCWaypoint\\s+id=\"([^\"]*)\"").Select(x => WebUtility.HtmlDecode(x.Groups[1].Value)).ToList();
        if (names.Count != phases.Length || phases.Any(t => !Known.Contains(t))) return false;

        // g moves forward only, so a name that repeats in the route matches its next occurrence,
        // not its first. Placemarks with no match are left unchanged, and true is still returned.
        int g = 0;
        foreach (var pm in placemarks)
        {
            int i = names.FindIndex(g, id => string.Equals(id, pm.Name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                pm.origem = phases[i];
                g = i + 1;
            }
        }
        return true;
    }
}
