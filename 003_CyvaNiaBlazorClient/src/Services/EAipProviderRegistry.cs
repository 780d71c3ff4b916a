/*
 * Looks up who publishes the eAIP for an airport by the first two letters of its ICAO code, in a
 * fixed case-insensitive table, and returns that publisher's display name and URL. ResolveByIcao
 * is the only entry point and only reads the table, which is built once when the class is first
 * used and never written afterwards, so there is no call order to keep.
 */
namespace CyvaNiaBlazorClient.Services;

/// <summary>
/// Maps the leading two letters of an ICAO code to the eAIP provider that publishes it.
/// A hardcoded list.
/// </summary>
public static class EAipProviderRegistry
{
    /// <summary>
    /// Keys are two-letter ICAO prefixes compared ignoring case, and several keys share one URL (LE
    /// and GC, EB and EL). These are indexer initializers, so a key entered twice does not throw:
    /// the later entry silently replaces the earlier one.
    /// </summary>
    private static readonly Dictionary<string, EAipProvider> Providers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LF"] = new("DGAC France / SIA", "https://www.sia.aviation-civile.gouv.fr/"),
        ["LE"] = new("ENAIRE (Espanha)", "https://aip.enaire.es/"),
        ["ED"] = new("DFS (Alemanha)", "https://aip.dfs.de/basicAIP/"),
        ["LP"] = new("NAV Portugal", "https://www.nav.pt/nav/aip-portugal"),
        ["LI"] = new("ENAV (Itália)", "https://www.enav.it/sites/public/en/Servizi.html"),
        ["EG"] = new("NATS / NATS UK AIS", "https://nats-uk.ead-it.com/"),
        ["EI"] = new("IAA (Irlanda)", "https://iaip.iaa.ie/iaip/"),
        ["EH"] = new("LVNL (Países Baixos)", "https://www.lvnl.nl/eaip/"),
        ["EB"] = new("skeyes (Bélgica)", "https://ops.skeyes.be/html/belgocontrol_static/eaip/"),
        ["EL"] = new("ANA Luxembourg", "https://ops.skeyes.be/html/belgocontrol_static/eaip/"),
        ["LS"] = new("skyguide (Suíça)", "https://www.skybriefing.com/"),
        ["LK"] = new("ANS CR (Chéquia)", "https://aim.rlp.cz/ais/aip-online/"),
        ["EP"] = new("PANSA (Polónia)", "https://www.ais.pansa.pl/aip/"),
        ["ES"] = new("LFV (Suécia)", "https://aro.lfv.se/Editorial/View/IAIP/"),
        ["EN"] = new("Avinor (Noruega)", "https://ais.avinor.no/no/AIP/"),
        ["EF"] = new("ANS Finland", "https://ais.fi/ais/eaip/"),
        ["EK"] = new("Naviair (Dinamarca)", "https://aim.naviair.dk/"),
        ["BI"] = new("ISAVIA (Islândia)", "https://aip.isavia.is/"),
        ["LO"] = new("Austro Control", "https://eaip.austrocontrol.at/"),
        ["LH"] = new("HungaroControl", "https://ais.hungarocontrol.hu/eAIP/"),
        ["LJ"] = new("Slovenia Control", "https://www.sloveniacontrol.si/acc/static/eAIP/"),
        ["LD"] = new("Croatia Control", "https://www.crocontrol.hr/"),
        ["LZ"] = new("LPS SR (Eslováquia)", "https://aim.lps.sk/eAIP/"),
        ["LR"] = new("ROMATSA (Roménia)", "https://aisro.romatsa.ro/"),
        ["LG"] = new("HCAA (Grécia)", "http://www.ypa.gr/"),
        ["LM"] = new("Malta ATS", "https://www.maltats.com/services/aim/aip/"),
        ["LB"] = new("BULATSA (Bulgária)", "https://www.bulatsa.com/aips/"),
        ["EE"] = new("EANS (Estónia)", "https://aim.eans.ee/eaip/"),
        ["EV"] = new("LGS (Letónia)", "https://eaip.lgs.lv/eaip/"),
        ["EY"] = new("Oro Navigacija (Lituânia)", "https://www.ans.lt/en/aip-publications"),
        ["LC"] = new("DCA Cyprus", "https://www.aip.dcacy.gov.cy/"),
        ["LT"] = new("DHMI (Turquia)", "https://aim.dhmi.gov.tr/"),
        ["GO"] = new("ASECNA (Senegal)", "https://ais.asecna.aero/"),
        ["GA"] = new("ASECNA (Mali)", "https://ais.asecna.aero/"),
        ["GU"] = new("ASECNA (Guiné)", "https://ais.asecna.aero/"),
        ["GC"] = new("AENA (Canárias / Espanha)", "https://aip.enaire.es/"),
        ["DA"] = new("ENNA (Argélia)", "https://www.enna.dz/aim/"),
    };

    /// <summary>
    /// Resolves an ICAO code to its eAIP provider, or <c>null</c> when there is no entry
    /// for the code's two-letter country prefix.
    /// </summary>
    /// <param name="icao">A four-letter ICAO airport identifier.</param>
    public static EAipProvider? ResolveByIcao(string icao)
    {
        // Null, blank or one-character input returns null before slicing, because icao[..2] would
        // throw on a string shorter than two characters.
        if (string.IsNullOrWhiteSpace(icao) || icao.Length < 2)
            return null;

        // Only the first two characters count and the rest is never checked, so "lfpg", "LFPG" and
        // even "LFX" all give "LF" and resolve to the French entry.
        var prefix = icao[..2].ToUpperInvariant();
        // A prefix with no entry, such as "KJ" from "KJFK", yields null rather than throwing.
        return Providers.TryGetValue(prefix, out var provider) ? provider : null;
    }

    /// <summary>
    /// A positional record, so repeated lookups of one prefix return the same table instance, and
    /// two providers with the same name and URL compare equal.
    /// </summary>
    public record EAipProvider(string DisplayName, string SourceUrl);
}
