using CyvaNia.Shared;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace CyvaNiaBlazorClient.Services
{
    /// <summary>
    /// One list shared between pages, so a page shows the airports loaded before it.
    /// </summary>
    public class AirportState
    {
        public List<LGravaNavRunw> Airports { get; private set; } = new();

        public async Task LoadAsync(HttpClient httpClient, Utils utils, string country, string depart, string destin, string region, bool smallerm, int metros)
        {
            // Replaces the whole list with what the call returns; nothing from the earlier list is
            // kept.
            Airports = await utils.leAllAirports(httpClient, country, depart, destin, region, smallerm, metros);
        }

        /* Replaces the whole working set with a list kept earlier; null gives an empty set. */
        public void SetAirports(List<LGravaNavRunw> airports)
        {
            Airports = airports ?? new();
        }
    }
}
