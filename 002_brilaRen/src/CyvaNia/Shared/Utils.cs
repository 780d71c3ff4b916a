/*
 * Collects helpers for a flight-planning and track-replay program. They cover lookups against a
 * backend HTTP API and a local SQLite database, chart-PDF classification, XML flight-plan import,
 * flight-track turn analysis and spherical geometry. The HTTP methods build relative routes under
 * the caller's base address and turn most failures into null or empty results. Each SQLite method
 * opens its own connection to CIFP-2038.db in a work folder and stores it in the shared con field.
 * ProcessXmlFile turns a flight plan into PlaceMark waypoints;
 * BuildReplayWaypointsPreservingTurnArcEnds runs FindFlightTurnSegments, then FindDoglegRanges,
 * then adaptive sampling with Douglas-Peucker simplification, while AnalyzeFlightTurn fits a
 * RANSAC turn circle that FindArcEndPoint and InsertArcEndPointIntoMapList consume.
 */
namespace CyvaNia.Shared
{
    using global::Microsoft.Data.Sqlite;
    using NLog;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Data.Common;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;

    /// <summary>
    /// Instance methods read and overwrite the shared fields below, such as con, placemarks, zpoly,
    /// locations and listNameNav, so overlapping calls on one instance act on the same data; the
    /// static geometry helpers work only on their arguments.
    /// </summary>
    public class Utils
    {
        public string DepartureIcao { get; set; } = string.Empty;
        public string ArrivalIcao { get; set; } = string.Empty;
        public string DepartureRunway { get; set; } = string.Empty;
        public string ArrivalRunway { get; set; } = string.Empty;
        public static string GlobalDepartureCoords { get; set; } = string.Empty;

        public static string GlobalArrivalCoords { get; set; } = string.Empty;
        public const string quote = "\"";

        /// <summary>
        /// Set from MyGlobalsConn.workfolder when the instance is built. The SQLite helpers that
        /// take a filesPath parameter use that parameter instead, while legpsaeroportos and
        /// ledadosnavaidskml read MyGlobalsConn.workfolder directly.
        /// </summary>
        private string filesPath = MyGlobalsConn.workfolder;
        private string replairacArm = "xxxxxxxxxxxxxxx";
        private string aipfrg = "";
        private string uriform = "";
        private string html = "";
        private string linkInfo = "";
        private string icaoCode = "";
        private string[] acceptedFormats = { "dd_MMM_yyyy", "dd-MMM-yyyy", "dd MMM yyyy", "yyyy-MM-dd", "yyyy_MM_dd", "ddMMMyyyy", "yyMMdd", "ddMMMyy", "dd/MM/yy" };

        private string concatena = "";
        private List<ComboDataAll> LChartTemp = new List<ComboDataAll>();
        private static List<ComboDataAll> LChartImg = new List<ComboDataAll>();
        /// <summary>
        /// Shared NLog logger for the whole class; geralog writes both its error and its info
        /// messages through logger.Error.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read only by CalculateMapView, where true lowers the returned zoom index by one.
        /// </summary>
        private bool inside100 = false;
        /// <summary>
        /// Each SQLite helper replaces this field with the connection it has just opened, so it
        /// refers to whichever query ran last; LoadFixesDictionary instead uses the connection
        /// passed to it.
        /// </summary>
        private SqliteConnection con;
        /// <summary>
        /// Working list for ledadosnavaidskml: receives the reordered rectangle corners taken from
        /// OrderLocations when the search rectangle is first built.
        /// </summary>
        private List<Location> locations = new List<Location>();
        /// <summary>
        /// Search rectangle for ledadosnavaidskml. It is built on the first navaid row that needs
        /// it and reused by every later call on this instance, so it reflects the two locations
        /// given on that first call.
        /// </summary>
        private List<Location> zpoly = new List<Location>();
        /// <summary>
        /// Gates logging through geralog. In ledadosnavaidskml it also makes every navaid row a
        /// candidate, instead of only rows inside zpoly.
        /// </summary>
        private string debug = "yes";
        /// <summary>
        /// Used as the prefix of every geralog message and compared by LeEnumXplane to decide
        /// whether to query at all.
        /// </summary>
        private string ObbeBexName = "MSFS2020";
        /// <summary>
        /// Result list of ProcessXmlFile; it is cleared, not replaced, at the start of each load,
        /// so a list returned earlier by that method changes when the method runs again.
        /// </summary>
        private List<PlaceMark> placemarks;
        /// <summary>
        /// Collects each distinct navaid name seen by ledadosnavaidskml across all its calls; it is
        /// created on first use and is not cleared in this class.
        /// </summary>
        private List<string> listNameNav;
        /// <summary>
        /// Mean Earth radius in km used by GetDestinationLocation and HaversineDistance; being
        /// public, static and writable, a change here affects both methods on every instance.
        /// </summary>
        public static double EarthRadiusInKilometers = 6371d;
        /// <summary>
        /// Reads every row of the Fixes table into a dictionary keyed by (ident, icao_code),
        /// storing a NULL icao_code as an empty string and a NULL altitude as 0. The caller
        /// supplies the connection and must have it open; this method disposes only its command and
        /// reader. ident, lat and lon are read with typed getters and no NULL test, so those
        /// columns must hold values.
        /// </summary>
        public static Dictionary<(string ident, string icao_code), (double latitude, double longitude, int altitude)> LoadFixesDictionary(SqliteConnection con)
        {
            var fixes = new Dictionary<(string, string), (double, double, int)>();

            using var cmd = new SqliteCommand(
                "SELECT ident, icao_code, lat, lon, altitude FROM Fixes", con);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var ident = rdr.GetString(0);
                var icao  = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                var lat   = rdr.GetDouble(2);
                var lon   = rdr.GetDouble(3);
                int alt   = rdr.IsDBNull(4) ? 0 : rdr.GetInt32(4);
                var key   = (ident, icao);
                // When two rows share ident and icao_code, the first one read wins and later ones
                // are dropped; with no ORDER BY, which row comes first depends on SQLite's scan
                // order.
                if (!fixes.ContainsKey(key))
                    fixes[key] = (lat, lon, alt);
            }

            return fixes;
        }
        /// <summary>
        /// Fetches api/AirportInfo/{ident} from baseUrl and deserializes the JSON into
        /// AirportLocationInfo. Returns null for a blank ident, a non-success status or any
        /// exception; only SystemException types are logged, and only while debug is "yes". A new
        /// HttpClient is created and disposed for every call.
        /// </summary>
        public async Task<AirportLocationInfo?> GetAirportLocationInfo(string ident, string baseUrl)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ident))
                {
                    return null;
                }

                // Normalizes the code before it goes into the path: " ab.cd " trims to "ab.cd",
                // loses the dot to "abcd" and becomes "ABCD".
                ident = ident.Trim().Replace(".", "").ToUpperInvariant();
                // The route is relative, so it is resolved against BaseAddress by standard URI
                // rules: a base whose path does not end in a slash loses its last segment. A
                // baseUrl that is not an absolute URI makes the Uri constructor throw, and the
                // SystemException handler catches it.
                using var httpClient = new HttpClient { BaseAddress = new Uri(baseUrl) };
                var response = await httpClient.GetAsync($"api/AirportInfo/{ident}");
                if (response.IsSuccessStatusCode)
                {
                    // A body holding the JSON literal null deserializes to null, which is returned
                    // as is.
                    return await response.Content.ReadFromJsonAsync<AirportLocationInfo>();
                }
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", nameof(GetAirportLocationInfo));
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
        /// <summary>
        /// Same request pattern as GetAirportLocationInfo, against api/Runways/{ident}, with
        /// myfilesPath used as the base URL. Every failure path gives a new empty list, so callers
        /// can iterate the result without a null check: blank input, a non-success status, a null
        /// JSON body or any exception.
        /// </summary>
        public async Task<List<string>> lerunways(string ident, string myfilesPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ident))
                {
                    return new List<string>();
                }

                ident = ident.Trim().Replace(".", "").ToUpperInvariant();
                using var httpClient = new HttpClient { BaseAddress = new Uri(myfilesPath) };
                HttpResponseMessage response = await httpClient.GetAsync($"api/Runways/{ident}");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<List<string>>() ?? new List<string>();
                }
                return new List<string>();
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", "lerunways");
                }
                return new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// Returns the JSON string from api/Runways/GetRunwayDetails/{ident}/{runway}. Only ident
        /// is normalized; runway goes into the path as given, without trimming or escaping. Blank
        /// ident, a non-success status and exceptions give string.Empty, but a JSON null body
        /// deserializes to null and is passed through.
        /// </summary>
        public async Task<string> leonerunway(string ident, string runway, string myfilesPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ident))
                {
                    return string.Empty;
                }

                ident = ident.Trim().Replace(".", "").ToUpperInvariant();
                using var httpClient = new HttpClient { BaseAddress = new Uri(myfilesPath) };
                HttpResponseMessage response = await httpClient.GetAsync($"api/Runways/GetRunwayDetails/{ident}/{runway}");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<string>();
                }
                return string.Empty;
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", "lerunways");
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Requests a fixed route on the caller's HttpClient, so the caller's BaseAddress decides
        /// the host. The last two path segments are the literal words DepartureIcao and
        /// ArrivalIcao, not the values of the properties with those names. Returns an empty list on
        /// any failure.
        /// </summary>
        public async Task<List<string>> leSimbriefFP(HttpClient httpClient)
        {
            try
            {
                // Fetch the latest flight plan from the API
                HttpResponseMessage response = await httpClient.GetAsync("api/SimBrief/latest/DepartureIcao/ArrivalIcao");

                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<List<string>>() ?? new List<string>();
                }
                return new List<string>();
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", "lerunways");
                }
                return new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// Looks up a text value in the EnumsDataRefs table for a variable and a code, keeping only
        /// the part of varsel before the first colon. The connection is opened before the try
        /// block, so an error while opening reaches the caller instead of returning codigo. When no
        /// row matches, ExecuteScalar returns null and ToString throws NullReferenceException, a
        /// SystemException, so the handler returns codigo unchanged; a code with no stored text
        /// comes back as itself.
        /// </summary>
        public string LeEnumXplane(string varsel, string codigo, string filesPath)
        {
            string sSql;
            string mypath = string.Empty;
            // The lookup runs only when ObbeBexName is not "xplane". Otherwise the result is "".
            if (ObbeBexName != "xplane")
            {
                // The file name is fixed and joined with a backslash, so filesPath must name a
                // folder and the path follows Windows separators.
                mypath = "" + filesPath + "\\CIFP-2038.db";
                sSql = "URI=file:" + mypath;
                con = new SqliteConnection(sSql);
                con.Open();
                // Split keeps the text before the first colon: "A:B:C" yields parts A, B and C,
                // and varsel becomes "A"; a value with no colon stays as it is.
                var parts = varsel.Split(':');
                if (parts.Length > 1)
                {
                    varsel = parts[0]; // "LEGACY_AP_RUNWAY_CMD"
                }
                try
                {
                    // Define the SQL query
                    string ssql = "SELECT texto FROM EnumsDataRefs where simulador = 'xplane' and  variavel = $varsel and codigo = $codigo;";
                    var command = new SqliteCommand(ssql, con);
                    // Values are bound to $varsel and $codigo; a null is sent as an empty string,
                    // which matches only rows whose column holds an empty string.
                    command.Parameters.AddWithValue("$varsel", varsel ?? string.Empty);
                    command.Parameters.AddWithValue("$codigo", codigo ?? string.Empty);
                    return command.ExecuteScalar().ToString();
                }
                catch (SystemException)
                {
                    return codigo;
                }
            }

            return "";
        }
        /// <summary>
        /// Returns "ident,name" strings for airports whose country_name equals the trimmed country
        /// exactly. Opening the connection is outside the try block, so a failure there throws to
        /// the caller. Query errors are swallowed and give whatever was read so far, and a null
        /// country fails at Trim inside the try, which gives an empty list.
        /// </summary>
        public List<string> SelAirports(string country, string filesPath)
        {
            List<string> listName = new List<string>();
            var mypath = "" + filesPath + "\\CIFP-2038.db";
            var sSql = "URI=file:" + mypath;
            con = new SqliteConnection(sSql);
            con.Open();
            try
            {
                SqliteDataReader rdr;
                SqliteCommand cmd;

                // In SQLite a NULL anywhere in a || chain makes the whole result NULL, so an
                // airport with a NULL name yields DBNull, which ToString turns into an empty
                // entry; DISTINCT keeps at most one such entry.
                cmd = new SqliteCommand("select distinct (ident || ',' || name ) as texto from airports where country_name = $country;", con);
                cmd.Parameters.AddWithValue("$country", country.Trim());
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        listName.Add(rdr[0].ToString());
                    }
                    rdr.Close();
                }
            }
            catch (SystemException)
            {
            }

            return listName;

        }
        /// <summary>
        /// Returns "name,latitude,longitude,ident,elevation" for one airport ident, or an empty
        /// string when there is no row or a SystemException occurs. When a row exists the scalar
        /// query runs twice, once to test for null and once to read the value. A NULL column makes
        /// the whole concatenation NULL, and its DBNull.ToString is also empty.
        /// </summary>
        public string ledairports(string ident, string filesPath)
        {
            string myicao = "";
            try
            {
                string sSql = "SELECT (name || ',' || latitude_deg || ',' || longitude_deg || ',' ||  ident || ',' || elevation_ft) as texto FROM airports where ident = $ident;";
                string mypath = "" + filesPath + "\\CIFP-2038.db";
                var sServer = "URI=file:" + mypath;

                con = new SqliteConnection(sServer);
                con.Open();
                SqliteCommand cmd = new SqliteCommand(sSql, con);
                cmd.Parameters.AddWithValue("$ident", ident ?? string.Empty);
                if (cmd.ExecuteScalar() != null)
                {
                    myicao = cmd.ExecuteScalar().ToString();
                }
                return myicao;
            }
            catch (SystemException)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the strings in the data array of api/Countries, or an empty list on a
        /// non-success status, a missing data field or a SystemException. JsonException from
        /// malformed JSON is not a SystemException, so it is not caught here and faults the
        /// returned task.
        /// </summary>
        public async Task<List<string>> lecountries(HttpClient httpClient)
        {
            List<string> listName = new List<string>();
            try
            {


                var response = await httpClient.GetAsync("api/Countries");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadFromJsonAsync<CountriesDataResponse>();

                    // Handle potential null values safely
                    if (json != null && json.data != null)
                    {
                        listName = json.data.ToList();
                    }
                }
            }
            catch (SystemException)
             {
            }

            return listName;
            }
        /// <summary>
        /// Fetches data refs for one simulator; a blank simulator value falls back to the
        /// parameter's default, and the second path segment is fixed to D. The body is read as text
        /// first so its start can be inspected and logged before parsing. It is then deserialized
        /// with case-insensitive property names, so a JSON key written Data also fills data. A
        /// non-success status, an HTML-looking body or a SystemException gives the empty list; a
        /// JsonException escapes to the caller.
        /// </summary>
        public async Task<List<DataRefsSql>> ledatarefs(HttpClient httpClient, string simulator = "MSFS")
        {
            List<DataRefsSql> listName = new List<DataRefsSql>();
            try
            {
                if (string.IsNullOrWhiteSpace(simulator))
                {
                    simulator = "MSFS";
                }
                string variasel = "D";
                System.Console.WriteLine($"[Utils.ledatarefs] Calling API with BaseAddress: {httpClient.BaseAddress}");
                var response = await httpClient.GetAsync($"api/DataRefs/{Uri.EscapeDataString(simulator)}/{Uri.EscapeDataString(variasel)}");
                System.Console.WriteLine($"[Utils.ledatarefs] Response StatusCode: {response.StatusCode}");

                var raw = await response.Content.ReadAsStringAsync();
                System.Console.WriteLine($"[Utils.ledatarefs] Response length: {raw.Length}, First 200 chars: {new string(raw.Take(200).ToArray())}");
                // A body whose first non-blank character is '<' is treated as an HTML page rather
                // than JSON, even with a 2xx status, and returns the empty list before the parser
                // can throw on it.
                var looksLikeHtml = raw.TrimStart().StartsWith("<", StringComparison.Ordinal);

                if (!response.IsSuccessStatusCode || looksLikeHtml)
                {
                    System.Console.WriteLine($"[Utils.ledatarefs] DataRefs request did not return JSON. Status: {response.StatusCode}. BaseAddress: {httpClient.BaseAddress}. Body (first 100): {new string(raw.Take(100).ToArray())}");
                    return listName;
                }

                var json = JsonSerializer.Deserialize<DataRefsDataResponse>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                System.Console.WriteLine($"[Utils.ledatarefs] Deserialized data: {json?.data?.Count ?? 0} items");
                if (json != null && json.data != null)
                {
                    listName = json.data.ToList();
                }
            }
            catch (SystemException ex)
            {
                System.Console.WriteLine($"[Utils.ledatarefs] ERROR: {ex.Message}");
                System.Console.WriteLine($"[Utils.ledatarefs] Stack trace: {ex.StackTrace}");
            }


            return listName;
        }
        /// <summary>
        /// Gets SID transitions for an airport and a runway, both escaped into the path, and parses
        /// the SIDDataResponse wrapper with case-insensitive names. Although the return type is
        /// nullable, every path that completes returns a list, empty on failure. A JsonException
        /// from a malformed body is not caught and faults the task.
        /// </summary>
        public async Task<List<Transition>?> leSIDProcedures(HttpClient httpClient, string icao, string runway)
        {
            List<Transition> listTransitions = new List<Transition>();
            try
            {
                System.Console.WriteLine($"[Utils.leSIDProcedures] Calling API for ICAO={icao}, Runway={runway}");
                var response = await httpClient.GetAsync($"api/PROC/GetSIDProcedures/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(runway)}");
                System.Console.WriteLine($"[Utils.leSIDProcedures] Response StatusCode: {response.StatusCode}");
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    System.Console.WriteLine($"[Utils.leSIDProcedures] Response length: {content.Length}");
                    var json = System.Text.Json.JsonSerializer.Deserialize<SIDDataResponse>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    System.Console.WriteLine($"[Utils.leSIDProcedures] Deserialized data: {json?.data?.Count ?? 0} items");
                    if (json != null && json.data != null)
                    {
                        listTransitions = json.data.ToList();
                    }
                }
            }
            catch (SystemException ex)
            {
                System.Console.WriteLine($"[Utils.leSIDProcedures] ERROR: {ex.Message}");
            }


            return listTransitions;

        }
        /// <summary>
        /// Same request and parsing as leSIDProcedures against the IAP route. When
        /// ConventionalFilter.ConventionalOnly is set, it then drops every transition whose Proc
        /// ConventionalFilter.IsRnavApproach accepts. The filter runs only after a successful
        /// response; the failure paths return the empty list unfiltered.
        /// </summary>
        public async Task<List<Transition>?> leIAPProcedures(HttpClient httpClient, string icao, string runway)
        {
            List<Transition> listTransitions = new List<Transition>();
            try
            {
                System.Console.WriteLine($"[Utils.leIAPProcedures] Calling API for ICAO={icao}, Runway={runway}");
                var response = await httpClient.GetAsync($"api/PROC/GetIAPProcedures/{Uri.EscapeDataString(icao)}/{Uri.EscapeDataString(runway)}");
                if (response.IsSuccessStatusCode)
                {
                    var json = System.Text.Json.JsonSerializer.Deserialize<SIDDataResponse>(await response.Content.ReadAsStringAsync(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (json != null && json.data != null)
                    {
                        listTransitions = json.data.ToList();
                    }
                    // Filter by mode: conventional or RNAV.
                    if (brilaRen.Shared.ConventionalFilter.ConventionalOnly)
                    {
                        // remove RNAV/RNP procedures by name
                        listTransitions = listTransitions
                            .Where(t => !brilaRen.Shared.ConventionalFilter.IsRnavApproach(t.Proc))
                            .ToList();
                    }
                    System.Console.WriteLine($"[Utils.leIAPProcedures] Got {listTransitions.Count} waypoints");
                }
            }
            catch (SystemException ex)
            {
                System.Console.WriteLine($"[Utils.leIAPProcedures] ERROR: {ex.Message}");
            }

            return listTransitions;
        }
        /// <summary>
        /// Posts a StarRequest as JSON to api/PROC/GetSTARProcedures and returns the transitions
        /// from the response, without RNAV STARs in conventional mode. Every exception is caught
        /// and logged, so each path returns a list. The list is empty when the request fails, times
        /// out or gets a non-success status.
        /// </summary>
        public async Task<List<Transition>> leSTARProcedures(
            HttpClient httpClient,
            string destIcao,
            string runway,
            Location origin,
            Location destination)
        {
            List<Transition> listTransitions = new List<Transition>();
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();

                var payload = new StarRequest
                {
                    DestIcao = destIcao,
                    Runway = runway,
                    Origin = origin,
                    Destination = destination
                };

                // The 25-second token is passed only to PostAsJsonAsync; reading the body and
                // GetRnavStarsAsync run without it. A TaskCanceledException raised by the
                // HttpClient's own Timeout reaches the same handler and is logged with the same
                // 25s text.
                using var _cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                var response = await httpClient.PostAsJsonAsync("api/PROC/GetSTARProcedures", payload, _cts.Token);
                if (response.IsSuccessStatusCode)
                {
                    var list = await response.Content.ReadFromJsonAsync<List<Transition>>();
                    listTransitions = list ?? new List<Transition>();
                    if (brilaRen.Shared.ConventionalFilter.ConventionalOnly)
                    {
                        // remove RNAV STARs using the separate RNAV STAR list
                        var rnav = await brilaRen.Shared.ConventionalFilter.GetRnavStarsAsync(httpClient, destIcao);
                        // A null Proc is looked up as an empty string, so such a transition is
                        // removed only when the RNAV set contains an empty name.
                        listTransitions = listTransitions
                            .Where(t => !rnav.Contains(t.Proc ?? ""))
                            .ToList();
                    }
                    System.Console.WriteLine($"[Utils.leSTARProcedures] OK ({sw.ElapsedMilliseconds} ms) -> {listTransitions.Count} transitions");
                }
                else
                {
                    var err = await response.Content.ReadAsStringAsync();
                    System.Console.WriteLine($"[Utils.leSTARProcedures] HTTP {(int)response.StatusCode} after {sw.ElapsedMilliseconds} ms. Body={err}");
                }
            }
            catch (TaskCanceledException)
            {
                System.Console.WriteLine("[Utils.leSTARProcedures] Timeout waiting for api/PROC/GetSTARProcedures (25s)");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[Utils.leSTARProcedures] Exception: " + ex.Message);
            }

            return listTransitions;
        }
        /// <summary>
        /// Loads the ordered waypoints of a SPECIFIC STAR + transition via
        ///   GET api/PROC/{icao}/{proc}/{transition}
        /// and maps this API's row format to the Transition model:
        ///   "WP#1,43.726527,-93.684600,18000,ICELN2,10"
        ///   => Waypoint, Latitude, Longitude, Altitude, MyTransition ("ICELN2"), SequenceNumber (10)
        /// SequenceNumber is what gives correct flow order.
        /// </summary>
        public async Task<List<Transition>> GetSTARSequence(
            HttpClient httpClient, string icao, string proc, string transition)
        {
            var result = new List<Transition>();
            try
            {
                // All three identifiers are required; a blank one returns the empty list without
                // sending a request.
                if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(proc) ||
                    string.IsNullOrWhiteSpace(transition))
                {
                    return result;
                }

                // icao is trimmed and upper-cased, while proc and transition are only trimmed, and
                // none of them is escaped. GetFromJsonAsync throws HttpRequestException on a
                // non-success status, and the catch below turns that into a log line and an empty
                // result.
                var resp = await httpClient.GetFromJsonAsync<StarSequenceResponse>(
                    $"api/PROC/{icao.Trim().ToUpperInvariant()}/{proc.Trim()}/{transition.Trim()}");

                if (resp?.data == null) return result;

                foreach (var row in resp.data)
                {
                    var c = row.Split(',');
                    // Rows with fewer than six comma-separated fields are skipped; fields after
                    // the sixth are ignored.
                    if (c.Length < 6) continue;

                    // A field that fails to parse leaves its value at 0 instead of dropping the
                    // row, so "WP,x,-93.6,18000,T,10" still adds a waypoint at latitude 0.
                    double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat);
                    double.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon);
                    int.TryParse(c[3], out int alt);
                    int.TryParse(c[5], out int seq);

                    result.Add(new Transition
                    {
                        Proc = proc,
                        Icao = icao,
                        Waypoint = c[0],
                        Latitude = lat,
                        Longitude = lon,
                        Altitude = alt,
                        MyTransition = c[4],
                        SequenceNumber = seq,
                        MyLocation = new Location { Latitude = lat, Longitude = lon, Altitude = alt },
                    });
                }

                // OrderBy is a stable sort, so rows with equal SequenceNumber, including several
                // that parsed as 0, keep the order the API sent.
                result = result.OrderBy(t => t.SequenceNumber).ToList();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[Utils.GetSTARSequence] {icao}/{proc}/{transition}: {ex.Message}");
            }
            return result;
        }
        /// <summary>
        /// Returns (procedure, transition) pairs for the STARs of an airport that reference a fix,
        /// read from the first two fields of each row of api/PROC/StarsByFix. In conventional mode
        /// the RNAV STAR set is fetched once per call, and rows whose trimmed first field is in it
        /// are dropped. Errors are logged and give the pairs gathered so far, including a
        /// non-success status thrown by GetFromJsonAsync.
        /// </summary>
        public async Task<List<(string proc, string transitionCode)>> GetSTARProcNamesByFix(
        HttpClient httpClient, string icao, string fix)
        {
            var result = new List<(string proc, string transitionCode)>();
            try
            {
                if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(fix))
                    return result;
                var resp = await httpClient.GetFromJsonAsync<StarSequenceResponse>(
                    $"api/PROC/StarsByFix/{icao.Trim().ToUpperInvariant()}/{fix.Trim().ToUpperInvariant()}");

                if (resp?.data == null) return result;
                // in conventional mode hide RNAV STARs.
                HashSet<string>? rnav = brilaRen.Shared.ConventionalFilter.ConventionalOnly
                    ? await brilaRen.Shared.ConventionalFilter.GetRnavStarsAsync(httpClient, icao)
                    : null;

                foreach (var row in resp.data)
                {
                    var c = row.Split(',');
                    if (c.Length >= 2 && !string.IsNullOrWhiteSpace(c[0]))
                    {
                        // The filter compares the trimmed name, but the pair keeps both fields
                        // untrimmed, so " ABC1 " is stored with its spaces.
                        if (rnav == null || !rnav.Contains(c[0].Trim()))
                            result.Add((c[0], c[1]));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[Utils.GetSTARProcNamesByFix] {icao}/{fix}: {ex.Message}");
            }

            return result;
        }
        /// <summary>
        /// Keeps the chart PDFs of one procedure type, gives each a cleaned display name and drops
        /// repeats. typeproc is mapped by NormalizePdfType, so an unknown or blank value becomes
        /// empty and turns the type filter off. Returned items are new ComboDataAll objects
        /// carrying only myname, mychartC and mygroup; the input objects are not changed.
        /// </summary>
        public static List<ComboDataAll> FilterPDFs(IEnumerable<ComboDataAll>? pdfs, string typeproc)
        {
            var canonicalType = NormalizePdfType(typeproc);
            var list = new List<ComboDataAll>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pdf in pdfs ?? Enumerable.Empty<ComboDataAll>())
            {
                if (pdf == null)
                {
                    continue;
                }

                var detectedType = DetectPdfType(pdf);
                // Example: typeproc "IAPS" maps to "IAC", so a PDF detected as STAR is skipped.
                // Typeproc "charts" maps to "", so every non-null PDF goes on to naming.
                if (!string.IsNullOrWhiteSpace(canonicalType) &&
                    !string.Equals(detectedType, canonicalType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var url = pdf.mychartC ?? string.Empty;
                var cleanName = NormalizePdfName(pdf.myname, detectedType, url);
                // Duplicates are judged on URL plus cleaned name, ignoring case, and the first
                // occurrence is kept; two entries with the same link but different cleaned names
                // both survive.
                var key = url + "|" + cleanName;
                if (!seen.Add(key))
                {
                    continue;
                }

                list.Add(new ComboDataAll
                {
                    myname = cleanName,
                    mychartC = url,
                    mygroup = string.IsNullOrWhiteSpace(detectedType) ? pdf.mygroup : detectedType
                });
            }

            return list;
        }

        /// <summary>
        /// Decides SID, STAR or IAC for one PDF by checking, in order, its group, its name and then
        /// its URL. A group alias wins outright; in the name SID is tried before STAR, and STAR
        /// before IAC. Because NormalizePdfType yields only the three types or an empty string, the
        /// final return of group always gives an empty string.
        /// </summary>
        private static string DetectPdfType(ComboDataAll pdf)
        {
            var searchable = NormalizePdfText(pdf.myname);
            var url = NormalizePdfText(pdf.mychartC);
            var group = NormalizePdfType(pdf.mygroup);
            if (group == "SID" || group == "STAR" || group == "IAC")
            {
                return group;
            }

            // A token counts only when bounded by the text edge or by a character other than A-Z
            // and 0-9. With the text upper-cased, "rwy 09 sid" matches and "SIDNEY" does not;
            // underscores act as separators, so "AD_2_SID_X" matches.
            if (searchable.Contains("STANDARD DEPARTURE CHART", StringComparison.Ordinal) ||
                Regex.IsMatch(searchable, @"(^|[^A-Z0-9])SID($|[^A-Z0-9])", RegexOptions.CultureInvariant))
            {
                return "SID";
            }

            if (searchable.Contains("STANDARD ARRIVAL CHART", StringComparison.Ordinal) ||
                Regex.IsMatch(searchable, @"(^|[^A-Z0-9])STAR($|[^A-Z0-9])", RegexOptions.CultureInvariant))
            {
                return "STAR";
            }

            // Name-based IAC detection comes after SID and STAR, so a name holding both SID and
            // ILS is a SID. The URL is consulted only when the name gives no answer.
            if (LooksLikeIacPdf(searchable))
            {
                return "IAC";
            }

            // In the URL an explicit IAC token wins over SID and STAR, but an approach keyword
            // such as ILS counts only when the URL holds no SID or STAR token.
            if (Regex.IsMatch(url, @"(^|[^A-Z0-9])IAC($|[^A-Z0-9])", RegexOptions.CultureInvariant) ||
                LooksLikeIacPdf(url))
            {
                return "IAC";
            }

            if (Regex.IsMatch(url, @"(^|[^A-Z0-9])SID($|[^A-Z0-9])", RegexOptions.CultureInvariant))
            {
                return "SID";
            }

            if (Regex.IsMatch(url, @"(^|[^A-Z0-9])STAR($|[^A-Z0-9])", RegexOptions.CultureInvariant))
            {
                return "STAR";
            }

            return group;
        }

        /// <summary>
        /// Treats text as an approach chart in two cases: it says INSTRUMENT APPROACH CHART, or it
        /// has no SID or STAR token and does carry IAC or one of the listed approach-type tokens.
        /// Example: "ILS RWY 27" is true, and "RNAV SID 1" is false because SID vetoes RNAV. The
        /// patterns are upper-case only, so callers pass text from NormalizePdfText.
        /// </summary>
        private static bool LooksLikeIacPdf(string searchable)
        {
            if (searchable.Contains("INSTRUMENT APPROACH CHART", StringComparison.Ordinal))
            {
                return true;
            }

            if (Regex.IsMatch(searchable, @"(^|[^A-Z0-9])(SID|STAR)($|[^A-Z0-9])", RegexOptions.CultureInvariant))
            {
                return false;
            }

            return Regex.IsMatch(searchable, @"(^|[^A-Z0-9])IAC($|[^A-Z0-9])", RegexOptions.CultureInvariant) ||
                   Regex.IsMatch(searchable, @"(^|[^A-Z0-9])(?:ILS|LOC|RNP|RPN|VOR|GLS|RNAV|NDB)($|[^A-Z0-9])", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Maps group or type words to the three canonical names; anything else, including null and
        /// empty, becomes an empty string. The text is normalized first, so case and surrounding
        /// spaces do not matter and " sids " maps to SID.
        /// </summary>
        private static string NormalizePdfType(string? type)
        {
            var normalized = NormalizePdfText(type);

            return normalized switch
            {
                "SID" or "SIDS" or "DP" => "SID",
                "STR" or "STAR" or "STARS" => "STAR",
                "IAC" or "IAP" or "IAPS" => "IAC",
                _ => string.Empty
            };
        }
        /// <summary>
        /// Builds a display name in steps: collapse whitespace, and possibly replace the name with
        /// one derived from the URL. It then strips numbering and ICAO tags, shortens the long
        /// chart titles to SID, STAR or IAC and turns dots and hyphens into spaces, prefixing the
        /// detected type when the name lacks it. Example: "(3) Standard Departure Chart Instrument
        /// - ICAO. RWY 09" with type SID becomes "SID RWY 09"; "RNAV 27" with type IAC becomes "IAC
        /// RNAV 27".
        /// </summary>
        private static string NormalizePdfName(string? name, string? detectedType, string url = null)
        {
            var clean = Regex.Replace(name ?? string.Empty, @"\s+", " ").Trim();

            // The || short-circuits. When the URL file name follows the AD 2 pattern, its
            // procedure name wins and the notice check is skipped. When only the notice check
            // matches, procedureNameFromFile is empty, so the URL's base file name is used
            // instead.
            if (TryGetProcedureNameFromAd2File(url, out var procedureNameFromFile) ||
                IsFrenchPdfChartNotice(clean))
            {
                clean = string.IsNullOrWhiteSpace(procedureNameFromFile)
                    ? GetPdfNameFromUrl(url)
                    : procedureNameFromFile;
            }

            // An empty name with no usable URL is returned empty, without a type prefix.
            if (string.IsNullOrWhiteSpace(clean))
            {
                return clean;
            }

            clean = Regex.Replace(clean, @"^\(\d+\)\s*", string.Empty, RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\s*-\s*ICAO\.?\s*", " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\bSTANDARD\s+DEPARTURE\s+CHART(?:\s+INSTRUMENT)?\b", "SID", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\bSTANDARD\s+ARRIVAL\s+CHART(?:\s+INSTRUMENT)?\b", "STAR", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\bINSTRUMENT\s+APPROACH\s+CHART\b", "IAC", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Unwraps "(SID)" to "SID"; the next line then folds a repeated "SID SID", which the
            // title replacements above can produce, into one.
            clean = Regex.Replace(clean, @"\((SID|STAR|IAC)\)", "$1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\b(SID|STAR|IAC)\s+\1\b", "$1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Dots and hyphens, with any spaces around them, become one space, so "ALPHA-1A" reads
            // "ALPHA 1A" and a decimal such as "1.5" reads "1 5".
            clean = Regex.Replace(clean, @"\s*[\.-]\s*", " ", RegexOptions.CultureInvariant);
            clean = Regex.Replace(clean, @"\s+", " ").Trim();

            // The type is escaped before going into the pattern and matched without regard to
            // case, so "sid rwy 09" is not prefixed a second time.
            if (!string.IsNullOrWhiteSpace(detectedType) &&
                !Regex.IsMatch(clean, $@"(^|[^A-Z0-9]){Regex.Escape(detectedType)}($|[^A-Z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                clean = $"{detectedType} {clean}";
            }

            return clean;
        }

        /// <summary>
        /// Recognizes a notice-style title rather than a chart name. After whitespace is collapsed
        /// and the text upper-cased, it must contain VERSION PDF plus one of three further phrases
        /// or an AD 2.25 reference; the pattern accepts that reference as "AD 2.25", "AD2 25" or
        /// similar forms.
        /// </summary>
        private static bool IsFrenchPdfChartNotice(string value)
        {
            var normalized = Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim().ToUpperInvariant();

            return normalized.Contains("VERSION PDF", StringComparison.Ordinal) &&
                   (normalized.Contains("POUR LA", StringComparison.Ordinal) ||
                    normalized.Contains("CARTES FIGURENT", StringComparison.Ordinal) ||
                    normalized.Contains("RUBRIQUE AD", StringComparison.Ordinal) ||
                    Regex.IsMatch(normalized, @"AD\s*2[.\s]*25", RegexOptions.CultureInvariant));
        }

        /// <summary>
        /// Returns the file name without extension from a URL or plain path, with percent-escapes
        /// decoded; absolute URIs are first reduced to their LocalPath, which drops any query
        /// string. Example: "charts/AD_2_ABCD_SID_X.pdf" gives "AD_2_ABCD_SID_X", while ".pdf" has
        /// an empty base name and is returned whole. Any exception gives an empty string.
        /// </summary>
        private static string GetPdfNameFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            try
            {
                var uriPath = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.LocalPath : url;
                var fileName = Path.GetFileName(Uri.UnescapeDataString(uriPath));
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    return string.Empty;
                }

                var baseName = Path.GetFileNameWithoutExtension(fileName);
                return string.IsNullOrWhiteSpace(baseName) ? fileName : baseName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Recognizes file names of the form AD, 2, four letters, type, then a name, in any letter
        /// case. Underscores, hyphens, dots or spaces separate the parts. Example:
        /// "ad_2_abcd_star_alpha_1a" gives "STAR alpha 1a": the type is upper-cased, the name keeps
        /// its case and its separators become spaces. Returns false with an empty name when the URL
        /// has no base name or does not match.
        /// </summary>
        private static bool TryGetProcedureNameFromAd2File(string url, out string procedureName)
        {
            procedureName = string.Empty;
            var baseName = GetPdfNameFromUrl(url);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return false;
            }

            var match = Regex.Match(
                baseName,
                @"^AD[_\-. ]2[_\-. ][A-Z]{4}[_\-. ](?<type>SID|STAR|IAC)[_\-. ](?<name>.+)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return false;
            }

            var type = match.Groups["type"].Value.ToUpperInvariant();
            var name = Regex.Replace(match.Groups["name"].Value, @"[_\-.]+", " ").Trim();
            procedureName = Regex.Replace($"{type} {name}", @"\s+", " ").Trim();
            return !string.IsNullOrWhiteSpace(procedureName);
        }
        /// <summary>
        /// Collapses whitespace runs to single spaces, trims and upper-cases with invariant rules;
        /// null becomes empty. All token regexes in the PDF helpers rely on this upper-case form.
        /// </summary>
        private static string NormalizePdfText(string? value)
        {
            return Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Lists airports of a country from api/AirportsByCountry, replacing each blank filter with
        /// the word "none" so the route keeps all six segments. smallerm is sent as "true" or
        /// "false" and metros as a plain integer. Failures give an empty list; a null countryCode
        /// fails at Trim inside the try and is handled like other SystemExceptions.
        /// </summary>
        public async Task<List<LGravaNavRunw>> leAllAirports(HttpClient httpClient, string countryCode, string mydepart, string mydestin,
            string myregion, bool smallerm, int metros)
        {
            List<LGravaNavRunw> listName = new List<LGravaNavRunw>();
            try
            {
                var departParam = string.IsNullOrWhiteSpace(mydepart) ? "none" : mydepart.Trim();
                var destinParam = string.IsNullOrWhiteSpace(mydestin) ? "none" : mydestin.Trim();
                var regionParam = string.IsNullOrWhiteSpace(myregion) ? "none" : myregion.Trim();
                var smallerMParam = smallerm.ToString().ToLowerInvariant(); // bool to lowercase string for URI

                string url = $"api/AirportsByCountry/{Uri.EscapeDataString(countryCode.Trim())}/{Uri.EscapeDataString(departParam)}/{Uri.EscapeDataString(destinParam)}/{Uri.EscapeDataString(regionParam)}/{smallerMParam}/{metros}";
                var response = await httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadFromJsonAsync<AirportsByCountryDataResponse>();

                    // Handle potential null values safely
                    if (json != null && json.data != null)
                    {
                        listName = json.data.ToList();
                    }
                }
            }
            catch (SystemException ex)
             {
                if (debug == "yes")
                        {
                               geralog(ex, "Error", "");
                        }
            }

            return listName;
        }
        /// <summary>
        /// Returns the region strings of a country from api/AirportsRegions. A non-success status,
        /// a missing data field or a SystemException gives an empty list, and the exception is
        /// logged while debug is "yes".
        /// </summary>
        public async Task<List<string>> leRegions(HttpClient httpClient, string countryCode)
        {
            List<string> listName = new List<string>();
            try
            {
                var url = $"api/AirportsRegions/{Uri.EscapeDataString(countryCode.Trim())}";
                var response = await httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadFromJsonAsync<AirportsRegionsDataResponse>();

                    // Handle potential null values safely
                    if (json != null && json.data != null)
                    {
                        listName = json.data.ToList();
                    }
                }
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                    {

                               geralog(ex, "Error", "");

                    }
            }

            return listName;
        }
        /// <summary>
        /// Finds where a departing track first leaves the runway heading and fits a circle to the
        /// following points. A point triggers when the bearing from the runway end to it differs
        /// from the runway heading by more than 15 degrees. Up to 20 further points then feed a
        /// seeded RANSAC circle search. Tracks with fewer than 5 points, or with no triggering
        /// point, return a result whose TurnDetected is false.
        /// </summary>
        public TurnAnalysisResult AnalyzeFlightTurn(Location runwayStart, Location runwayEnd, List<PlaceMark> flightWaypoints, double distanceThresholdMeters = 75.0)
        {
            var result = new TurnAnalysisResult();
            if (flightWaypoints == null || flightWaypoints.Count < 5) return result;

            // 1. Calcular o Heading da Pista (Azimute verdadeiro do eixo da pista)
            double trackHeading = CalculateBearing(runwayStart,runwayEnd);

            // 2. Iterar pelos waypoints da Flight para detetar o ponto de início da viragem
            int turnTriggerIndex = -1;
            for (int i = 0; i < flightWaypoints.Count; i++)
            {
                // Heading do segmento: último ponto da pista -> Waypoint atual
                double segmentHeading = CalculateBearing(runwayEnd, flightWaypoints[i].location);
                // Each point is measured from the runway end, not from the previous point, so this
                // is its angle off the runway heading as seen from the runway end. Example: runway
                // heading 350 and bearing 10 give |350 - 10| = 340, which the next line folds to
                // 20; that exceeds 15 and triggers.
                double headingDelta = Math.Abs(trackHeading - segmentHeading);

                // Normalizar o ângulo no círculo (0-180)
                if (headingDelta > 180) headingDelta = 360.0 - headingDelta;

                // Se o desvio for superior a 15 graus, consideramos que saiu da reta de decolagem
                if (headingDelta > 15.0)
                {
                    turnTriggerIndex = i;
                    break;
                }
            }

            if (turnTriggerIndex == -1) return result; // A aeronave não efetuou nenhuma viragem prematura

            result.TurnDetected = true;
            result.TurnTriggerWaypoint = flightWaypoints[turnTriggerIndex].location;

            // 3. Selecionar a janela de pontos na curva (até 20 waypoints após a deteção)
            int windowStart = turnTriggerIndex;
            // The window holds the trigger point plus up to 20 more, limited by the end of the
            // track. Example: 30 points with the trigger at index 25 give windowSize min(20, 4) =
            // 4, so indexes 25 to 29, five points, are used. A trigger on the last point leaves a
            // one-point window and skips the fit.
            int windowSize = Math.Min(20, flightWaypoints.Count - turnTriggerIndex - 1);
            int windowEnd = turnTriggerIndex + windowSize;

            var turnWindowPoints = new List<PlaceMark>();
            for (int i = windowStart; i <= windowEnd; i++)
            {
                turnWindowPoints.Add(flightWaypoints[i]);
            }

            // 4. Algoritmo RANSAC para Descartar Outliers e Encontrar o Centro Virtual no Ponto Final do Arco
            if (turnWindowPoints.Count >= 3)
            {
                Location refOrigin = turnWindowPoints[0].location;
                // Projects the window into flat meters around its first point, X east and Y north,
                // so the circle fit, the radius limits and the inlier threshold all work in
                // meters.
                List<Point2D> projectedPoints = ConvertToLocalMeters(turnWindowPoints.Select(p => p.location).ToList(), refOrigin);

                // RANSAC Loop: 200 iterações
                Random rnd = new Random(42); // Seed fixa para consistência
                // The fixed seed on the line above makes the same track always yield the same
                // circle.
                int ransacIterations = 200;
                int maxInlierCount = 0;
                Point2D bestCenter = new Point2D(0, 0);
                double bestRadius = 0;

                for (int iter = 0; iter < ransacIterations; iter++)
                {
                    int idx1 = rnd.Next(projectedPoints.Count);
                    int idx2 = rnd.Next(projectedPoints.Count);
                    int idx3 = rnd.Next(projectedPoints.Count);

                    // Draws with a repeated index are skipped but still use up one of the 200
                    // iterations. Example: with exactly 3 points only 6 of the 27 ordered draws
                    // are distinct, so about 44 iterations out of 200 get evaluated.
                    if (idx1 == idx2 || idx2 == idx3 || idx1 == idx3) continue;

                    if (TryCalculateCircleFrom3Points(projectedPoints[idx1], projectedPoints[idx2], projectedPoints[idx3], out Point2D candidateCenter, out double candidateRadius))
                    {
                        // Limitar o raio virtual a um intervalo físico de curva (600m a 6000m)
                        if (candidateRadius < 600.0 || candidateRadius > 6000.0) continue;

                        int inliers = 0;
                        foreach (var p in projectedPoints)
                        {
                            // A point is an inlier when its distance from the candidate center is
                            // within distanceThresholdMeters of the radius, that is, when it lies
                            // in a ring of that half-width around the circle.
                            double dist = Math.Sqrt(Math.Pow(p.X - candidateCenter.X, 2) + Math.Pow(p.Y - candidateCenter.Y, 2));
                            if (Math.Abs(dist - candidateRadius) <= distanceThresholdMeters)
                            {
                                inliers++;
                            }
                        }

                        // The strict greater-than keeps the earliest candidate among those with
                        // equal inlier counts.
                        if (inliers > maxInlierCount)
                        {
                            maxInlierCount = inliers;
                            bestCenter = candidateCenter;
                            bestRadius = candidateRadius;
                        }
                    }
                }

                // Atribuir os parâmetros do Arco Virtual de Curva encontrado validados pelo consenso RANSAC
                if (maxInlierCount >= 3)
                {
                    result.VirtualArcRadiusMeters = bestRadius;
                    result.PointsUtilizedInArc = maxInlierCount;

                    // Recalcular as coordenadas do centro virtual no teatro global
                    result.VirtualArcCenter = ConvertToGeo(bestCenter, refOrigin);
                }
                else
                {
                    // Fallback no caso de o consenso estrito falhar
                    if (bestRadius > 0)
                    {
                        result.VirtualArcRadiusMeters = bestRadius;
                        result.PointsUtilizedInArc = maxInlierCount;
                        result.VirtualArcCenter = ConvertToGeo(bestCenter, refOrigin);
                    }
                }
            }
            // Prints the window against the fitted circle using a fixed 50 m tolerance, which can
            // label points differently from the distanceThresholdMeters used by RANSAC.
            DebugRansacPoints(turnWindowPoints, result, 50.0);
            return result;
        }

        /// <summary>
        /// Scans a track for runs of heading change in one direction and returns them as index
        /// ranges. At each i the signed turn at point i-1 is the change from leg (i-2 to i-1) to
        /// leg (i-1 to i), positive to the right. Steps of at least minStepTurnDegrees in the
        /// current direction extend a run, up to maxGapPoints weaker steps are tolerated inside it,
        /// and a reversal or a longer gap closes it. CloseTurnSegment keeps only runs with enough
        /// points and enough total turn, and MergeCloseTurnSegments then joins neighbours turning
        /// the same way.
        /// </summary>
        public List<FlightTurnSegment> FindFlightTurnSegments(
            List<PlaceMark> points,
            double minCumulativeTurnDegrees = 28.0,
            double minStepTurnDegrees = 2.0,
            int minPointsInTurn = 4,
            int maxGapPoints = 2)
        {
            var segments = new List<FlightTurnSegment>();
            // At least minPointsInTurn + 2 points are needed, six with the defaults, because each
            // step looks back two points.
            if (points == null || points.Count < minPointsInTurn + 2)
            {
                return segments;
            }

            int start = -1;
            int direction = 0;
            int gap = 0;
            double cumulative = 0;

            for (int i = 2; i < points.Count; i++)
            {
                double inboundHeading = CalculateBearing(points[i - 2].location, points[i - 1].location);
                double outboundHeading = CalculateBearing(points[i - 1].location, points[i].location);
                // Normalized into -180 to 180, so crossing north counts as a small turn: legs 350
                // then 10 give +20, not -340.
                double delta = NormalizeSignedDegrees(outboundHeading - inboundHeading);
                int stepDirection = delta > 0 ? 1 : delta < 0 ? -1 : 0;
                bool activeStep = Math.Abs(delta) >= minStepTurnDegrees;

                // Example with the defaults and deltas 0, 10, 10, 10, 10, 0, 0, 0 at i = 2 to 9.
                // The run starts at i = 3 with start 1, reaches a cumulative 40 at i = 6 and
                // absorbs two gap steps at i = 7 and 8. At i = 9 it closes as indexes 1 to 6, six
                // points and 40 degrees, which is kept.
                if (activeStep && (direction == 0 || stepDirection == direction))
                {
                    if (start < 0)
                    {
                        // The run begins at the first point of the inbound leg, two indexes back,
                        // so the range includes the straight point before the bend.
                        start = Math.Max(0, i - 2);
                        cumulative = 0;
                    }

                    direction = stepDirection;
                    cumulative += delta;
                    gap = 0;
                    continue;
                }

                // Weak steps inside an open run are counted in gap but add nothing to cumulative;
                // they only delay closing.
                if (start >= 0 && !activeStep && gap < maxGapPoints)
                {
                    gap++;
                    continue;
                }

                // The closing end excludes the trailing gap points: with gap 2 at i = 9 the range
                // ends at 6. With gap 0, as on a direction reversal, it ends at i - 1.
                CloseTurnSegment(segments, start, Math.Max(start, i - gap - 1), cumulative, direction, minCumulativeTurnDegrees, minPointsInTurn);
                // A reversal opens the next run at i - 2, so on a reversal the two runs share the
                // points i - 2 and i - 1.
                start = activeStep ? Math.Max(0, i - 2) : -1;
                direction = activeStep ? stepDirection : 0;
                cumulative = activeStep ? delta : 0;
                gap = 0;
            }

            // A run still open at the end of the track closes at the last point, including any
            // trailing gap points.
            if (start >= 0)
            {
                CloseTurnSegment(segments, start, points.Count - 1, cumulative, direction, minCumulativeTurnDegrees, minPointsInTurn);
            }

            return MergeCloseTurnSegments(segments, maxGapPoints);
        }

        /// <summary>
        /// Reduces a raw track to map and replay waypoints while keeping the ends of back-to-back
        /// opposite turns. With no turn segment it falls back to distance resampling plus
        /// Douglas-Peucker. Otherwise it walks the dogleg ranges in order: it samples the straight
        /// part before each range and adds an ARC_END point at the end of every turn segment wholly
        /// inside it. After the last range it samples the rest of the track. Turn segments outside
        /// any dogleg range get no arc point and go through the straight sampling.
        /// </summary>
        public List<PlaceMark> BuildReplayWaypointsPreservingTurnArcEnds(
            List<PlaceMark> rawPoints,
            double desiredDistanceMeters,
            double straightToleranceMeters = 150.0,
            double doglegGapMeters = 4000.0)
        {
            // Fewer than three points come back as the same list object, and null as a new empty
            // list.
            if (rawPoints == null || rawPoints.Count < 3)
            {
                return rawPoints ?? new List<PlaceMark>();
            }

            var segments = FindFlightTurnSegments(rawPoints);
            System.Console.WriteLine($"[FR24Replay] turn segments detected: {segments.Count}");
            if (segments.Count == 0)
            {
                return SimplifyForMapDrawing(
                    ResampleFlightPathByDistance(rawPoints, desiredDistanceMeters),
                    straightToleranceMeters);
            }

            var doglegRanges = FindDoglegRanges(rawPoints, segments, doglegGapMeters);

            var result = new List<PlaceMark>();
            // Departure and arrival are the first and last raw points; the straight sampler keeps
            // points dense within 30 NM of either.
            var departure = rawPoints[0].location;
            var arrival = rawPoints[^1].location;
            int cursor = 0;

            // Each dogleg range (e.g. ICE SID curva->curva) keeps the turn indexes
            // inside it; its points are not treated as regular straights.
            foreach (var range in doglegRanges)
            {
                // Clamping keeps the range inside the track and makes e at least s.
                int s = Math.Clamp(range.rangeStart, 0, rawPoints.Count - 1);
                int e = Math.Clamp(range.rangeEnd, s, rawPoints.Count - 1);

                // Samples from the cursor up to and including the dogleg start; when the cursor
                // has already passed s, nothing is added.
                AddAdaptiveStraightRange(
                    rawPoints,
                    cursor,
                    s,
                    desiredDistanceMeters,
                    straightToleranceMeters,
                    departure,
                    arrival,
                    result);

                foreach (var segment in segments)
                {
                    // Only segments lying wholly inside this dogleg range contribute; segments
                    // that straddle its edges are skipped.
                    if (segment.StartIndex < s || segment.EndIndex > e)
                    {
                        continue;
                    }

                    int turnEnd = Math.Clamp(segment.EndIndex, s, rawPoints.Count - 1);
                    // The arc point copies the raw point at the segment end and is named after its
                    // position in result at this moment, e.g. ARC_END_7 when seven points come
                    // before it.
                    AddPointIfDifferent(result, CreateArcWaypoint(rawPoints[turnEnd], result.Count, segment));
                }

                cursor = e + 1;

                // Keep the point that follows the dogleg when it is close to the
                // dogleg end; the straight resumes from it.
                if (cursor < rawPoints.Count &&
                    CtlDistMeters(rawPoints[e].location, rawPoints[cursor].location) < 1200.0)
                {
                    // Advancing the cursor leaves the point within 1200 m of the dogleg end out of
                    // the next straight range.
                    cursor++;
                }
            }

            AddAdaptiveStraightRange(
                rawPoints,
                cursor,
                rawPoints.Count - 1,
                desiredDistanceMeters,
                straightToleranceMeters,
                departure,
                arrival,
                result);

            // Renumbers ordem and renames blank or WP-prefixed names to WP plus the index; ARC_END
            // names stay. Straight points are the same PlaceMark objects as in rawPoints, so this
            // also changes ordem and Name on those raw entries.
            for (int i = 0; i < result.Count; i++)
            {
                result[i].ordem = i;
                if (string.IsNullOrWhiteSpace(result[i].Name) ||
                    result[i].Name.StartsWith("WP", StringComparison.OrdinalIgnoreCase))
                {
                    result[i].Name = $"WP{i}";
                }
            }

            return result;
        }

        /// <summary>
        /// Finds "dogleg" ranges: consecutive turn segments with OPPOSITE direction
        /// and a short gap between them (ICE SID-01's curva->curva). Their turn
        /// arcs must not be flattened; they are preserved verbatim and drawn
        /// like normal turns by the Flight Mode loop.
        /// </summary>
        public List<(int rangeStart, int rangeEnd)> FindDoglegRanges(
            List<PlaceMark> rawPoints,
            List<FlightTurnSegment> turnSegments,
            double doglegGapMeters = 4000.0)
        {
            var ranges = new List<(int, int)>();

            for (int i = 0; i < turnSegments.Count - 1; i++)
            {
                var current = turnSegments[i];
                var next = turnSegments[i + 1];
                // Pairs where either direction is zero, or both turn the same way, are not
                // doglegs; only a left turn followed by a right turn, or the reverse, qualifies.
                if (current.Direction == 0 || next.Direction == 0 ||
                    current.Direction == next.Direction)
                {
                    continue;
                }

                // The gap is the distance from the last point of the first turn to the first point
                // of the next. Runs can share points at a reversal, so it can be 0.
                double gapMeters = CtlDistMeters(
                    rawPoints[current.EndIndex].location,
                    rawPoints[next.StartIndex].location);

                if (gapMeters > doglegGapMeters)
                {
                    continue;
                }

                System.Console.WriteLine(
                    $"[FR24Replay] dogleg: raw {current.StartIndex}-{next.EndIndex}, gap={gapMeters:F0}m, dirs={current.Direction}/{next.Direction} - preserving shape");
                // The range covers both turns, from the first segment's start to the second
                // segment's end.
                ranges.Add((current.StartIndex, next.EndIndex));
            }

            // Three alternating turns give two overlapping ranges, which are merged into one.
            return MergeOverlappingIndexRanges(ranges);
        }

        /// <summary>
        /// Sorts ranges by start and merges each into the previous one when it starts at or before
        /// that one's end. Example: (5,10) and (10,15) merge to (5,15), but (5,10) and (11,15) stay
        /// apart. An empty list is returned as the same object.
        /// </summary>
        private static List<(int rangeStart, int rangeEnd)> MergeOverlappingIndexRanges(
            List<(int rangeStart, int rangeEnd)> ranges)
        {
            if (ranges.Count == 0)
            {
                return ranges;
            }

            var sorted = ranges.OrderBy(r => r.rangeStart).ToList();
            var merged = new List<(int rangeStart, int rangeEnd)> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                var last = merged[^1];
                if (sorted[i].rangeStart <= last.rangeEnd)
                {
                    merged[^1] = (last.rangeStart, Math.Max(last.rangeEnd, sorted[i].rangeEnd));
                }
                else
                {
                    merged.Add(sorted[i]);
                }
            }

            return merged;
        }

        /// <summary>
        /// Douglas-Peucker simplification. The first and last points are always kept, and an
        /// intermediate point survives only when it lies more than toleranceMeters from the chord
        /// of its sub-range. Null and lists of fewer than three points are returned unchanged. The
        /// kept items are the same PlaceMark objects, in their original order.
        /// </summary>
        public List<PlaceMark> SimplifyForMapDrawing(
            List<PlaceMark> points,
            double toleranceMeters = 150.0)
        {
            if (points == null || points.Count < 3)
            {
                return points;
            }

            var keepPoints = new List<bool>(new bool[points.Count]);
            keepPoints[0] = true;
            keepPoints[points.Count - 1] = true;

            DouglasPeuckerInternal(points, 0, points.Count - 1, toleranceMeters, keepPoints);

            var result = new List<PlaceMark>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keepPoints[i])
                {
                    result.Add(points[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Walks forward from the turn trigger along the fitted circle and returns the index of the
        /// last point found on it. A point within toleranceMeters of the radius extends the arc; up
        /// to two following off-circle points are tolerated, and the third ends the walk. Example:
        /// trigger 10 with 11 and 12 on the circle and 13, 14 and 15 off gives 12. Returns 0 when
        /// no turn was detected, and the last index when the trigger cannot be found.
        /// </summary>
        public int FindArcEndPoint(List<PlaceMark> flightWaypoints, TurnAnalysisResult result, double toleranceMeters = 50.0)
        {
            if (!result.TurnDetected || flightWaypoints == null || flightWaypoints.Count == 0)
            {
                return 0;
            }

            // Localizar o índice do ponto de deteção inicial da viragem na trajetória original
            int triggerIndex = flightWaypoints.FindIndex(w =>
                w.Latitude == result.TurnTriggerWaypoint.Latitude &&
                w.Longitude == result.TurnTriggerWaypoint.Longitude);

            if (triggerIndex == -1)
            {
                return flightWaypoints.Count - 1;
            }

            int currentEndIndex = triggerIndex;

            // A partir da deteção, a aeronave navega ao longo do arco circular.
            // Avançamos para os pontos subsequentes enquanto estes permanecem a uma distância de R do centro
            for (int i = triggerIndex; i < flightWaypoints.Count; i++)
            {
                var point = flightWaypoints[i].location;
                double distToCenter = CtlDistMeters(result.VirtualArcCenter , point);

                if (Math.Abs(distToCenter - result.VirtualArcRadiusMeters) <= toleranceMeters)
                {
                    // O ponto é consistente com a rota de curvatura do arco
                    currentEndIndex = i;
                }
                else if (i > currentEndIndex + 2)
                {
                    // Quando os waypoints deixam de seguir a circunferência do arco,
                    // a curva acabou e começou a reta com rumo fixo. Encerramos a deteção.
                    break;
                }
            }

            return currentEndIndex;
        }

        /// <summary>
        /// Time to fly turnAngleDegrees of a circle at constant ground speed, the arc length
        /// divided by the speed in m/s. Example: radius 2000 m, 180 kt and 90 degrees give 92.6 m/s
        /// and an arc of 3141.6 m, about 33.9 s. Any zero or negative input returns 0.
        /// </summary>
        public static double CalculateArcDurationSeconds(
            double radiusMeters,
            double averageGroundSpeedKnots,
            double turnAngleDegrees)
        {
            if (radiusMeters <= 0 || averageGroundSpeedKnots <= 0 || turnAngleDegrees <= 0)
            {
                return 0;
            }

            double groundSpeedMps = averageGroundSpeedKnots * 0.514444;
            double fullTurnCircumference = 2.0 * Math.PI * radiusMeters;
            return fullTurnCircumference * (turnAngleDegrees / 360.0) / groundSpeedMps;
        }

        // Auxiliares Geodésicos/Projeções
        private static bool TryCalculateCircleFrom3Points(Point2D p1, Point2D p2, Point2D p3, out Point2D center, out double radius)
        {
            // Computes the circumcenter of three points in the plane. temp2 and temp3 are
            // half-differences of squared distances from the origin, and the center comes from
            // solving the two perpendicular-bisector equations; the radius is measured to p1.
            center = new Point2D(0, 0);
            radius = 0;

            double temp1 = Math.Pow(p2.X, 2) + Math.Pow(p2.Y, 2);
            double temp2 = (Math.Pow(p1.X, 2) + Math.Pow(p1.Y, 2) - temp1) / 2.0;
            double temp3 = (temp1 - Math.Pow(p3.X, 2) - Math.Pow(p3.Y, 2)) / 2.0;

            // denom is twice the signed area of the triangle in square meters, so a value below
            // 1e-6 marks nearly collinear points for which no circle is returned.
            double denom = (p1.X - p2.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p2.Y);
            if (Math.Abs(denom) < 1e-6) return false; // Pontos colineares

            double inv_denom = 1.0 / denom;
            double cx = (temp2 * (p2.Y - p3.Y) - temp3 * (p1.Y - p2.Y)) * inv_denom;
            double cy = ((p1.X - p2.X) * temp3 - (p2.X - p3.X) * temp2) * inv_denom;

            center = new Point2D(cx, cy);
            radius = Math.Sqrt(Math.Pow(p1.X - cx, 2) + Math.Pow(p1.Y - cy, 2));
            return true;
        }

        /// <summary>
        /// Equirectangular projection around origin: X is the east offset and Y the north offset in
        /// meters, with longitude scaled by the cosine of the origin latitude. Example: at latitude
        /// 60 one degree of longitude is 111412.8 x 0.5 = 55706 m.
        /// </summary>
        private static List<Point2D> ConvertToLocalMeters(List<Location> geoPoints, Location origin)
        {
            var localPoints = new List<Point2D>();
            double originLatRad = origin.Latitude * Math.PI / 180.0;
            double mPerDegLat = 111132.9;
            double mPerDegLon = 111412.8 * Math.Cos(originLatRad);

            foreach (var geo in geoPoints)
            {
                double x = (geo.Longitude - origin.Longitude) * mPerDegLon;
                double y = (geo.Latitude - origin.Latitude) * mPerDegLat;
                localPoints.Add(new Point2D(x, y));
            }
            return localPoints;
        }

        /// <summary>
        /// Inverse of ConvertToLocalMeters for the same origin, so a point converted there and back
        /// returns to its coordinates; altitude is set to 0.
        /// </summary>
        private static Location ConvertToGeo(Point2D pt, Location origin)
        {
            double originLatRad = origin.Latitude * Math.PI / 180.0;
            double mPerDegLat = 111132.9;
            double mPerDegLon = 111412.8 * Math.Cos(originLatRad);

            double lon = origin.Longitude + pt.X / mPerDegLon;
            double lat = origin.Latitude + pt.Y / mPerDegLat;
            return new Location(lat, lon, 0);
        }

        /// <summary>
        /// Parses an altitude field such as "+000433.00" into 433, dropping plus signs and using
        /// invariant culture. Math.Round rounds halves to even, so 1500.5 gives 1500; text that
        /// does not parse gives 0.
        /// </summary>
        private static int PlnAltitudeFeet(string text)
        {
            if (!double.TryParse(
                    text.Trim().Replace("+", ""),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value))
            {
                return 0;
            }

            return (int)Math.Round(value);
        }

        /// <summary>
        /// Loads an XML flight plan into the shared placemarks list and returns that list. A
        /// filePath containing "ride" selects a branch that reads only ATCWaypoint entries and
        /// resolves those without WorldPosition through ledadosnavaidskml. Any other path adds the
        /// departure airport from api/Airport and each ATCWaypoint from its WorldPosition or from
        /// api/Navaid. It then adds the arrival airport, unless the last point already carries its
        /// ident. A SystemException ends the load early and returns the points gathered so far.
        /// </summary>
        public async Task<List<PlaceMark>> ProcessXmlFile(string filePath, string xmlContent, HttpClient httpClient)
        {
            string nome = "";
            int myaltitude = 0;
            double converlat = 0;
            double converlong = 0;
            string myregion = "";
            Location locdep = new Location();
            Location locarrival = new Location();
            try
            {
                // ---- CONDIÇÃO CRÍTICA: RESETAR A LISTA NO INÍCIO DE CADA CARREGAMENTO ----
                if (placemarks == null)
                    placemarks = new List<PlaceMark>();
                else
                    placemarks.Clear();

                System.Console.WriteLine("File loaded, : " + xmlContent);
                XDocument doc = XDocument.Parse(xmlContent);


                // Extrair departureid e arrivalsid das propriedades
                List<(string dep, string arr)> airports = doc.Descendants("FlightPlan.FlightPlan")
                    .Select(wp => (dep: wp.Element("DepartureID")?.Value, arr: wp.Element("DestinationID")?.Value)).ToList();

                // Matching is on the lower-cased path, so "Ride" or "RIDE" anywhere in the path,
                // folder names included, selects this branch.
                if (filePath.ToLower().Contains("ride"))// formato pilot2atc
                {
                    doc = XDocument.Parse(xmlContent);
                    int i = 0;

                    IEnumerable<(string nobj, string tipo, string wp, string speedmax, string icaoregion, string icao, string airway)> waypoints = doc.Descendants("ATCWaypoint")
                    .Select(wp => (
                        nobj: wp.Attribute("id")?.Value,
                        tipo: wp.Element("ATCWaypointType")?.Value,
                        wp: wp.Element("WorldPosition")?.Value,
                        speedmax: wp.Element("SpeedMaxFP")?.Value,
                        icaoregion: wp.Element("ICAO")?.Element("ICAORegion")?.Value,
                        icao: wp.Element("ICAO")?.Element("ICAOIdent")?.Value,
                        airway: wp.Element("ATCAirway")?.Value
                    ));

                    foreach (var waypoint in waypoints)
                    {
                        /*Fixes retornam ( S4533.2 W09433.7 ) Airports e NavAids retornam ( N42 59.318 W093 29.066 ) */

                        string[] lativalue;
                        double converlati = 0;
                        double converlong1 = 0;

                        // WorldPosition holds "lat,lon,alt". Spaces are removed before
                        // ConvertDmsToDecimal, so N47° 27' 54.00" becomes N47°27'54.00" and parses
                        // as 47 + 27/60 + 54/3600 = 47.465.
                        if (waypoint.wp != null) //Airports
                        {
                            lativalue = waypoint.wp.Split(',');
                            myaltitude = PlnAltitudeFeet(lativalue[2]);

                            converlati = ConvertDmsToDecimal(lativalue[0].Replace(" ", ""), "xml");
                            converlong1 = ConvertDmsToDecimal(lativalue[1].Replace(" ", ""), "xml");
                        }
                        else // Fixes
                        {
                            // In this branch locdep and locarrival keep the values set at the top
                            // of the method, so the reference point and rectangle passed to
                            // ledadosnavaidskml start from those. myaltitude carries the previous
                            // waypoint's altitude into the reference string.
                            string myvalue = waypoint.nobj.ToUpper() + ";" + locdep.Latitude.ToString() +
                                ";" + locdep.Longitude.ToString() + ";" + myaltitude.ToString();

                            // ledadosnavaidskml returns "ident,lat,lon,alt", with a fifth field
                            // for a single match. An empty string has no index 1, so a fix that
                            // cannot be found throws here and the outer catch ends the whole load.
                            string[] myvalues = ledadosnavaidskml(waypoint.nobj.ToUpper(), locdep, locarrival, myvalue).Split(',');
                            converlati = System.Convert.ToDouble(myvalues[1], CultureInfo.InvariantCulture);
                            converlong1 = System.Convert.ToDouble(myvalues[2], CultureInfo.InvariantCulture);
                            myaltitude = PlnAltitudeFeet(myvalues[3]);
                        }

                        converlat = converlati;
                        converlong = converlong1;
                        nome = waypoint.nobj;
                        if (waypoint.icaoregion == null)
                        {
                            myregion = "";
                        }
                        else
                        {
                            myregion = waypoint.icaoregion;
                        }

                        // ordem and polyname follow the counter i, which starts at 0 in this
                        // branch and rises by one for every waypoint.
                        placemarks.Add(new PlaceMark
                        {
                            Name = nome,
                            Longitude = converlong,
                            Latitude = converlati,
                            Altitude = myaltitude,
                            polyname = "pl" + i.ToString(),
                            ordem = i,
                            Region = myregion,
                            distance = 0,
                            Country = "",
                            origem = "",
                            Runway = "",
                            timestamp = 20250101
                        });
                        i = i + 1;

                    }

                    return placemarks;
                }
                else
                {
                    var httpClient1 = httpClient;

                    //Fixing depleft and arrleft
                    try
                    {
                        // GetFromJsonAsync throws on a non-success status, so an unknown departure
                        // falls into the catch below; no departure point is added and locdep keeps
                        // its initial value.
                        var myairport = await httpClient1.GetFromJsonAsync<AirportDataResponse>($"api/Airport/{airports[0].dep}");

                        if (myairport is not null && myairport.data is not null)
                        {
                            System.Console.WriteLine("Depresponse loaded: " + myairport.data);

                            // The API string is split on commas and fields 1, 2 and 3 are read as
                            // latitude, longitude and elevation; field 0 is not used. The
                            // departure point is not given an ordem here.
                            var values = myairport.data.Split(',');

                            placemarks.Add(new PlaceMark
                            {
                                Name = airports[0].dep,
                                Longitude = double.Parse(values[2], CultureInfo.InvariantCulture),
                                Latitude = double.Parse(values[1], CultureInfo.InvariantCulture),
                                Altitude = (int)double.Parse(values[3], CultureInfo.InvariantCulture)
                            });
                            locdep = new Location(
                                double.Parse(values[1], CultureInfo.InvariantCulture),
                                double.Parse(values[2], CultureInfo.InvariantCulture),
                                (int)double.Parse(values[3], CultureInfo.InvariantCulture)
                            );
                            System.Console.WriteLine($"Departure airport loaded: {airports[0].dep} at {values[1]}, {values[2]}");

                        }
                    }
                    catch
                    {
                        System.Console.WriteLine($"[ProcessXmlFile] Departure '{airports[0].dep}' not in database — coordinates will come from WorldPosition in PLN.");
                    }
                    System.Console.WriteLine("PlaceMarks count: " + placemarks.Count());
                    // Extrair waypoints das propriedades
                    IEnumerable<(string nobj, string tipo, string wp, string speedmax, string icaoregion, string icao, string airway)> varwaypoints2 = doc.Descendants("ATCWaypoint")
                    .Select(wp => (
                        nobj: wp.Attribute("id")?.Value,
                        tipo: wp.Element("ATCWaypointType")?.Value,
                        wp: wp.Element("WorldPosition")?.Value,
                        speedmax: wp.Element("SpeedMaxFP")?.Value,
                        icaoregion: wp.Element("ICAO")?.Element("ICAORegion")?.Value,
                        icao: wp.Element("ICAO")?.Element("ICAOIdent")?.Value,
                        airway: wp.Element("ATCAirway")?.Value
                    ));

                    var httpClient2 = httpClient;
                    // i counts from 1 and advances only when a point is added, so skipped navaids
                    // leave no gap in ordem.
                    int i = 1;
                    foreach (var waypoint in varwaypoints2)
                    {
                        try
                        {
                            // The ICAOIdent element wins over the id attribute as the display
                            // name.
                            if (waypoint.icao == null)
                            {
                                nome = waypoint.nobj;
                            }
                            else
                            {
                                nome = waypoint.icao;
                            }

                            if (waypoint.wp != null)
                            {
                                string[] lativalue = waypoint.wp.Split(',');
                                myaltitude = PlnAltitudeFeet(lativalue[2]);
                                var lati = ConvertDmsToDecimal(lativalue[0].Replace(" ", ""), "xml");
                                var longi = ConvertDmsToDecimal(lativalue[1].Replace(" ", ""), "xml");
                                converlat = lati;
                                converlong = longi;
                                placemarks.Add(new PlaceMark
                                {
                                    Name = nome,
                                    Longitude = converlong,
                                    Latitude = converlat,
                                    Altitude = myaltitude,
                                    polyname = "pl" + i.ToString(),
                                    ordem = i,
                                    Region = waypoint.icaoregion,
                                    tipo = waypoint.tipo == "Airport" ? "airport" : "navaid",
                                    Country = "",
                                    distance = 0,
                                    origem = "",
                                    Runway = "",
                                    timestamp = 20250101
                                });
                                i = i + 1;
                            }
                            else
                            {
                                try
                                {
                                    if (waypoint.icaoregion == null)
                                        myregion = "";
                                    else
                                        myregion = waypoint.icaoregion;

                                    // Usa a última coordenada deste PLN como ref. (preferido), ou cai no aeroporto de departure
                                    var refPoint = placemarks.LastOrDefault(p => p.Latitude != 0 || p.Longitude != 0);

                                    var refPlace = refPoint != null
                                        ? (refPoint.Latitude, refPoint.Longitude)
                                        : (locdep.Latitude, locdep.Longitude);

                                    NavaidDataResponse? myresponse;

                                    // With a region the route is api/Navaid/{name}/{region} plus
                                    // the query built by NavaidPicker.Query; without one,
                                    // NavaidPicker.Url builds the whole route.
                                    if (!string.IsNullOrEmpty(myregion))
                                    {
                                        var regionQuery = brilaRen.Shared.NavaidPicker.Query(null, null, refPlace.Latitude, refPlace.Longitude);
                                        myresponse = await httpClient2.GetFromJsonAsync<NavaidDataResponse>(
                                            $"api/Navaid/{Uri.EscapeDataString(waypoint.nobj)}/{Uri.EscapeDataString(myregion)}{regionQuery}");
                                    }
                                    else
                                    {
                                        myresponse = await httpClient2.GetFromJsonAsync<NavaidDataResponse>(
                                            brilaRen.Shared.NavaidPicker.Url(waypoint.nobj, null, null, refPlace.Latitude, refPlace.Longitude));
                                    }

                                    // data is a string, so this checks its length in characters: a
                                    // response shorter than three characters counts as not found,
                                    // and the waypoint is skipped.
                                    if (myresponse == null || myresponse.data == null || myresponse.data.Length < 3)
                                    {
                                        System.Console.WriteLine($"Navaid not found or invalid data: {waypoint.nobj} (Region: {myregion})");
                                        continue;
                                    }

                                    System.Console.WriteLine("NavData : " + myresponse.data);

                                    // Fields 1 and 2 are latitude and longitude; the altitude
                                    // comes from field 4 only when the reply has more than four
                                    // fields, and is 0 otherwise.
                                    string[] mydadosrecebidos = myresponse.data.Split(',');

                                    converlat = System.Convert.ToDouble(mydadosrecebidos[1], CultureInfo.InvariantCulture);
                                    converlong = System.Convert.ToDouble(mydadosrecebidos[2], CultureInfo.InvariantCulture);

                                    // ChartFox navaids API doesn't return altitude
                                    if (mydadosrecebidos.Length > 4)
                                        myaltitude = PlnAltitudeFeet(mydadosrecebidos[4]);
                                    else
                                        myaltitude = 0; // Default altitude or fetch from different source

                                    placemarks.Add(new PlaceMark
                                    {
                                        Name = nome,
                                        Longitude = converlong,
                                        Latitude = converlat,
                                        Altitude = myaltitude,
                                        polyname = "pl" + i.ToString(),
                                        ordem = i,
                                        Region = myregion,
                                        tipo = "navaid",
                                        Country = "",
                                        distance = 0,
                                        origem = "",
                                        Runway = "",
                                        timestamp = 20250101
                                    });
                                    i = i + 1;
                                }
                                catch (HttpRequestException ex)
                                {
                                    // A failed navaid request is logged and skipped, and the loop
                                    // goes on with the next waypoint.
                                    System.Console.WriteLine($"Navaid not found in database: {waypoint.nobj} (Region: {myregion}) - {ex.Message}");
                                    continue;
                                }
                            }

                        }

                        catch (SystemException)
                        {
                            // Any other SystemException for one waypoint, such as a WorldPosition
                            // the DMS pattern rejects, only prints the waypoint id; the loop then
                            // moves on.
                            System.Console.WriteLine(waypoint.nobj);

                        }
                    }
                    // 3. Final Arrival Airport
                    var myarriv = await httpClient1.GetFromJsonAsync<AirportDataResponse>($"api/Airport/{airports[0].arr}");

                    var existingArrival = placemarks.LastOrDefault();
                    // The arrival is added only when the last point is not already named after it,
                    // compared without regard to case, so a plan ending with the destination
                    // airport as an ATCWaypoint does not list it twice.
                    if (!(existingArrival != null && string.Equals(existingArrival.Name, airports[0].arr, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (myarriv is not null && myarriv.data is not null)
                        {
                            var values = myarriv.data.Split(',');
                            placemarks.Add(new PlaceMark
                            {
                                Name = airports[0].arr,
                                Longitude = double.Parse(values[2], CultureInfo.InvariantCulture),
                                Latitude = double.Parse(values[1], CultureInfo.InvariantCulture),
                                Altitude = (int)double.Parse(values[3], CultureInfo.InvariantCulture),
                                ordem = i,
                            });
                            locarrival = new Location(
                            double.Parse(values[1], CultureInfo.InvariantCulture),
                            double.Parse(values[2], CultureInfo.InvariantCulture),
                            (int)double.Parse(values[3], CultureInfo.InvariantCulture)
                            );
                            System.Console.WriteLine($"Arrival airport loaded: {airports[0].arr} at {values[1]}, {values[2]}");
                        }
                    }
                }
            }
            catch (SystemException ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            return placemarks;
        }
        /// <summary>
        /// Looks up an airport by the part of destinoocr before the first slash and returns
        /// "ident,latitude,longitude,elevation,local_region", or an empty string. A slash at
        /// position 0 is not treated as a separator, so "/ABCD" is queried whole. The ident is
        /// upper-cased, and the database is read from MyGlobalsConn.workfolder.
        /// </summary>
        public string legpsaeroportos(string destinoocr)
        {
            try
            {
                string mysaero = "";
                string selected_2_itens = "";
                if (destinoocr.IndexOf("/") > 0)
                {
                    mysaero = destinoocr.Split('/')[0];
                }
                else { mysaero = destinoocr; }
                string sSql = "SELECT (ident || ',' || latitude_deg || ',' || longitude_deg || ',' || elevation_ft || ',' || local_region) as texto FROM airports where ident = $ident;";
                string mypath = "" + MyGlobalsConn.workfolder + "\\CIFP-2038.db";
                var sServer = "URI=file:" + mypath;

                con = new SqliteConnection(sServer);
                con.Open();
                SqliteCommand cmd = new SqliteCommand(sSql, con);
                cmd.Parameters.AddWithValue("$ident", mysaero.ToUpper());
                if (cmd.ExecuteScalar() != null)
                {
                    selected_2_itens = cmd.ExecuteScalar().ToString();
                }
                return selected_2_itens;
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", "");
                }
                return "";
            }
        }
        /// <summary>
        /// Finds a navaid by exact ident in the local database and returns the candidate nearest a
        /// reference point, as "ident,lat,lon,alt"; when there was only one candidate, its region
        /// is added as a fifth field. The reference point is parsed from airportorigin, split on
        /// ';' when present and on ',' otherwise, with fields 1 to 3 as latitude, longitude and
        /// altitude. While debug is "yes" every matching row is a candidate; otherwise only rows
        /// inside the zpoly rectangle around loc01 and loc2 count. An empty ident or a
        /// SystemException inside the try returns an empty string.
        /// </summary>
        public string ledadosnavaidskml(string ident, Location loc01, Location loc2, string airportorigin)
        {
            string linha = "";
            List<veocr> listaveocrfin = new List<veocr>();

            if (ident != "")
            {
                string myvalues;
                string mypath;
                string[] doarpt = airportorigin.Split(airportorigin.Contains(';') ? ';' : ',');
                Location loc1 = new Location(System.Convert.ToDouble(doarpt[1]), System.Convert.ToDouble(doarpt[2]), System.Convert.ToInt32(doarpt[3]));
                double tfCatDis = 0;
                try
                {
                    myvalues = "SELECT (navaid || ',' || latitude || ',' || longitude || ',' || altitude || ',' || Region) as texto FROM navaids where navaid = $ident;";
                    mypath = "" + MyGlobalsConn.workfolder + "\\CIFP-2038.db";
                    var sServer = "URI=file:" + mypath;
                    con = new SqliteConnection(sServer);
                    con.Open();
                    SqliteCommand cmdca = new SqliteCommand(myvalues, con);
                    cmdca.Parameters.AddWithValue("$ident", ident ?? string.Empty);
                    SqliteDataReader rdr = cmdca.ExecuteReader();

                    if (listNameNav == null)
                    {
                        listNameNav = new List<string>();
                    }
                    while (rdr.Read())
                    {
                        if (rdr.IsDBNull(0))
                        { }
                        else
                        {
                            if (rdr.GetString(0).IndexOf(",") > -1)
                            {
                                // A row counts only with exactly five comma fields. A NULL column
                                // makes the concatenation NULL, and such rows are skipped by the
                                // IsDBNull test above; a region containing a comma gives more than
                                // five fields.
                                var navvalues = rdr.GetString(0).Split(',');

                                //"navaid","latitude","longitude","altitude","region",
                                if (navvalues.Length == 5)
                                {
                                    //add unique names
                                    if (listNameNav.Contains(navvalues[0]) == false)
                                    {
                                        listNameNav.Add(navvalues[0]);
                                    }

                                    // The rectangle is built once. DrawRectangleAroundLine gives
                                    // four corners, and OrderLocations returns them followed by
                                    // four reordered copies. Skip(4) keeps the reordered ones, and
                                    // zpoly is refilled with them in that order.
                                    if (zpoly.Count() == 0)
                                    {
                                        zpoly = DrawRectangleAroundLine(loc01, loc2);
                                        locations = OrderLocations(zpoly).Skip(4).ToList();
                                        zpoly.Clear();
                                        zpoly.Add(locations[0]);
                                        zpoly.Add(locations[1]);
                                        zpoly.Add(locations[2]);
                                        zpoly.Add(locations[3]);
                                    }
                                    // Coordinates are rounded to three decimals, about 110 m of
                                    // latitude, before the distance and duplicate checks, so rows
                                    // differing only beyond that collapse into one candidate.
                                    double wlat = Math.Round(Convert.ToDouble(navvalues[1], CultureInfo.InvariantCulture), 3);
                                    double wlong = Math.Round(Convert.ToDouble(navvalues[2], CultureInfo.InvariantCulture), 3);

                                    Location navloc = new Location(wlat, wlong, int.Parse(navvalues[3]));
                                    // Distance in km from the reference point, used only to choose
                                    // among several candidates.
                                    tfCatDis = HaversineDistance(loc1, navloc);
                                    if (debug == "yes")
                                    {
                                        veocr nclass = new veocr()
                                        {
                                            _ident = navvalues[0],
                                            _latitude = wlat,
                                            _longitude = wlong,
                                            _distance = tfCatDis,
                                            _altura = System.Convert.ToDouble(navvalues[3]),
                                            _icaocode = navvalues[4]
                                        };


                                        listaveocrfin.Add(nclass);
                                    }
                                    else
                                        if (PointInPolygon2(navloc, zpoly) == true)
                                    {
                                        veocr nclass = new veocr()
                                        {
                                            _ident = navvalues[0],
                                            _latitude = wlat,
                                            _longitude = wlong,
                                            _distance = tfCatDis,
                                            _altura = System.Convert.ToDouble(navvalues[3]),
                                            _icaocode = navvalues[4]
                                        };


                                        listaveocrfin.Add(nclass);
                                    }
                                }
                            }
                        }
                    }

                    // Removes exact duplicates over all six fields, keeping the first row of each
                    // group.
                    listaveocrfin = listaveocrfin.GroupBy(
                        v => new
                        {
                            v._altura,
                            v._distance,
                            v._icaocode,
                            v._ident,
                            v._latitude,
                            v._longitude

                        }).Select(g => g.First()).ToList();

                    // With several candidates, those with altitude 0 are dropped and the nearest
                    // of the rest wins. For distances 120, 40 and 300 km, descending order is 300,
                    // 120, 40, and Last() gives the 40 km one. If every candidate had altitude 0,
                    // the result is empty.
                    if (listaveocrfin.Count() > 1)
                    {
                        listaveocrfin.RemoveAll(v => v._altura == 0);
                        if (listaveocrfin.Count() > 1)
                        {
                            var usefulnavs = listaveocrfin.OrderByDescending(x => x._distance).Last();
                            linha = ident + "," + usefulnavs._latitude.ToString(CultureInfo.InvariantCulture) + "," +
                            usefulnavs._longitude.ToString(CultureInfo.InvariantCulture) + "," + usefulnavs._altura.ToString();
                        }
                        else if (listaveocrfin.Count() == 1)
                        {
                            linha = listaveocrfin[0]._ident + "," + listaveocrfin[0]._latitude.ToString(CultureInfo.InvariantCulture) + "," + listaveocrfin[0]._longitude.ToString(CultureInfo.InvariantCulture) + "," +
                            listaveocrfin[0]._altura.ToString();
                        }
                        else
                        {
                            linha = "";
                        }
                    }
                    else
                    if (listaveocrfin.Count() == 1)
                    {
                        // A single candidate from the start also gets its region as a fifth field,
                        // unlike the paths above.
                        linha = listaveocrfin[0]._ident + "," + listaveocrfin[0]._latitude.ToString(CultureInfo.InvariantCulture) + "," + listaveocrfin[0]._longitude.ToString(CultureInfo.InvariantCulture) + "," +
                        listaveocrfin[0]._altura.ToString() + "," + listaveocrfin[0]._icaocode;
                    }
                    else
                    {
                        linha = "";
                    }
                    rdr.Close();
                }
                catch (SystemException ex)
                {
                    if (debug == "yes")
                    {
                        geralog(ex, "Error", "");
                    }
                }
            }
            return linha;
        }
        /// <summary>
        /// Expects exactly four corners and throws ArgumentException otherwise. The input list
        /// itself is extended and returned, now holding eight items, which is why the caller skips
        /// four. After the original four it appends the northernmost, the second northernmost, the
        /// southernmost and the third northernmost corner, with ties broken by larger longitude.
        /// The angle sort around the centroid is replaced by the latitude sort that follows it.
        /// </summary>
        public List<Location> OrderLocations(List<Location> locations)
        {
            // Ensure the list contains exactly 4 locations
            if (locations == null || locations.Count != 4)
            {
                throw new ArgumentException("List<Location> must contain exactly 4 locations.");
            }

            // Calculate the centroid (average latitude and longitude)
            var centroid = new Location(
                locations.Average(loc => loc.Latitude),
                locations.Average(loc => loc.Longitude),
                (int)locations.Average(loc => loc.Altitude)
            );

            // Sort by angle relative to the centroid
            var sortedByAngle = locations
                .OrderBy(loc => Math.Atan2(loc.Latitude - centroid.Latitude, loc.Longitude - centroid.Longitude))
                .ToList<Location>();


            // Sort by latitude descending (northwest to southeast)
            sortedByAngle = sortedByAngle.OrderByDescending(loc => loc.Latitude).ThenByDescending(loc => loc.Longitude).ToList<Location>();
            locations.Add(sortedByAngle[0]);
            locations.Add(sortedByAngle[1]);
            locations.Add(sortedByAngle[3]);
            locations.Add(sortedByAngle[2]);

            return locations;
        }



        /// <summary>
        /// Builds a 43-character random string and returns its UTF-8 bytes as Base64url without
        /// padding; the string itself is encoded, with no hash applied. 43 bytes give 56 characters
        /// for the first 42 bytes plus 2 for the last, so the result has 58 characters. The method
        /// contains no await and completes synchronously.
        /// </summary>
        public async Task<string> RequesteCodeChallenge()
        {
            return Base64UrlEncode(RandomString(43));

        }

        private static System.Random random = new System.Random();

        /// <summary>
        /// Each character is drawn independently from the fixed 43-symbol alphabet using
        /// RandomNumberGenerator.GetInt32, which gives a uniform index; the static random field is
        /// not used here.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_.~-<>:", length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }


        /// <summary>
        /// Standard Base64 with '+' and '/' replaced by '-' and '_' and the '=' padding removed,
        /// which is the URL-safe Base64url form.
        /// </summary>
        private static string Base64UrlEncode(string input)
        {
            string note = Convert.ToBase64String(Encoding.UTF8.GetBytes(input))
                                            .Replace('+', '-')
                                            .Replace('/', '_')
                                            .Replace("=", "");
            return note;
        }

        /// <summary>
        /// Formats a decimal coordinate as degrees, two-digit minutes and two-digit seconds, with a
        /// hemisphere letter chosen from the sign. Example: -122.5083 as Longitude gives 0.5083 x
        /// 60 = 30.498, so 30 minutes, then 0.498 x 60 = 29.88, rounded to 30 seconds: 122°30'30"W.
        /// A type other than Longitude or Latitude leaves the letter off.
        /// </summary>
        public string DDtoDMS(double coordinate, string type)
        {
            var isNegative = coordinate < 0;
            coordinate = Math.Abs(coordinate);

            var degrees = Math.Floor(coordinate);
            coordinate -= degrees;
            coordinate *= 60;
            var minutes = Math.Floor(coordinate);
            coordinate -= minutes;
            coordinate *= 60;
            var seconds = Math.Round(coordinate);


            char zero;
            // char.TryParse yields the '0' character used for left padding.
            char.TryParse("0", out zero);
            string val;
            var dmsCoordinateString = string.Format("{0}°{1}'{2}\"", degrees, minutes.ToString().PadLeft(2, zero), seconds.ToString().PadLeft(2, zero));
            switch (type)
            {

                case "Longitude":
                    val = isNegative ? "W" : "E";
                    dmsCoordinateString += val;
                    break;
                case "Latitude":
                    val = isNegative ? "S" : "N";
                    dmsCoordinateString += val;
                    break;
            }
            return dmsCoordinateString;
        }

        /// <summary>
        /// Winding-number point-in-polygon test with longitude as x and latitude as y. Each edge
        /// that crosses the point's latitude upward with the point on its left adds one, and each
        /// downward crossing with the point on its right subtracts one; a non-zero total means
        /// inside. A copy of the first vertex is appended to the caller's list to close the ring,
        /// so the list passed in is one item longer afterwards.
        /// </summary>
        public bool PointInPolygon2(Location p, List<Location> poly)
        {
            int P = poly.Count();
            poly.Add(new Location { Latitude = poly[0].Latitude, Longitude = poly[0].Longitude });
            var polyArr = poly.ToArray();
            int wn = 0;
            for (int i = 0; i < P; i++)
            {
                if (polyArr[i].Latitude <= p.Latitude)
                {
                    if (polyArr[i + 1].Latitude > p.Latitude
                     && isLeft(polyArr[i], polyArr[i + 1], p) > 0)
                        ++wn;
                }
                else
                {
                    if (polyArr[i + 1].Latitude <= p.Latitude
                     && isLeft(polyArr[i], polyArr[i + 1], p) < 0)
                        --wn;
                }

            }
            if (wn != 0) { return true; }
            return false;
        }
        /// <summary>
        /// Sign of the 2D cross product of P0-&gt;P1 and P0-&gt;P2, with longitude as x and
        /// latitude as y.
        /// </summary>
        private static int isLeft(Location P0, Location P1, Location P2)
        {
            double value = (P1.Longitude - P0.Longitude) * (P2.Latitude - P0.Latitude)
                  - (P2.Longitude - P0.Longitude) * (P1.Latitude - P0.Latitude);

            if (value > 0)
            {
                return 1;  // P2 is on the left of the line P0P1  
            }
            else if (value < 0)
            {
                return -1;  // P2 is on the right of the line P0P1 
            }
            else
            {
                return 0;

            }
        }
        /// <summary>
        /// Signed shortest turn from one heading to another, in -180 to 180: from 350 to 10 gives
        /// (10 - 350 + 540) % 360 - 180 = 20. C# % keeps the sign of the dividend, so the range
        /// holds while to - from stays above -540.
        /// </summary>
        public double HeadingDelta(double from, double to)
        {
            return ((to - from + 540.0) % 360.0) - 180.0;
        }
        /// <summary>
        /// Haversine great-circle distance in meters on a sphere of radius 6378137 m.
        /// HaversineDistance and HaversineMeters use 6371 km, so their results differ from this one
        /// by about 0.1 percent.
        /// </summary>
        public double CtlDistMeters(Location a, Location b)
        {
            double dLat = (b.Latitude - a.Latitude) * Math.PI / 180.0;
            double dLon = (b.Longitude - a.Longitude) * Math.PI / 180.0;
            double latA = a.Latitude * Math.PI / 180.0;
            double latB = b.Latitude * Math.PI / 180.0;

            double h = (Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                        Math.Cos(latA) * Math.Cos(latB) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
            double cVal = 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
            return 6378137 * cVal; // metros
        }
        /// <summary>
        /// Finds the last raw-track point that belongs to the detected arc and
        /// returns the first map waypoint followed by that real FR24/SQLite point.
        /// Keeping the real raw coordinates avoids teleporting Follow The
        /// Leader to even-distance resample points that do not exist anywhere
        /// else in the replay.
        /// </summary>
        public List<PlaceMark> InsertArcEndPointIntoMapList(
            List<PlaceMark> rawFlightPoints,
            List<PlaceMark> modifiedMapWaypoints,
            TurnAnalysisResult result,
            double toleranceMeters = 50.0)
        {
            if (!result.TurnDetected || rawFlightPoints == null || modifiedMapWaypoints == null || modifiedMapWaypoints.Count == 0)
            {
                return modifiedMapWaypoints;
            }

            // Scans the whole raw track, not only the points after the trigger, and keeps the last
            // index whose distance from the fitted center is within toleranceMeters of the radius;
            // with no such point, the last raw point is used.
            int endOfArcIndex = -1;
            for (int i = 0; i < rawFlightPoints.Count; i++)
            {
                double distToCenter = CtlDistMeters(result.VirtualArcCenter, rawFlightPoints[i].location);
                if (Math.Abs(distToCenter - result.VirtualArcRadiusMeters) <= toleranceMeters)
                {
                    endOfArcIndex = i;
                }
            }

            if (endOfArcIndex == -1)
            {
                endOfArcIndex = rawFlightPoints.Count - 1;
            }

            var arcEndPoint = rawFlightPoints[endOfArcIndex];
            Location endPoint = arcEndPoint.location;

            var newlistWaypoints = new PlaceMark
            {
                Name = "ARC_END",
                Latitude = endPoint.Latitude,
                Longitude = endPoint.Longitude,
                Altitude = arcEndPoint.Altitude,
                SpeedKt = arcEndPoint.SpeedKt,
                location = endPoint,
                tipo = "ARC_TRANSITION",
                origem = "ALGORITHM"
            };

            // The returned list holds just two entries, the first modified waypoint and the
            // ARC_END point; every other entry of modifiedMapWaypoints is left out.
            List<PlaceMark> finalMapList = new List<PlaceMark>();

            // Manter o aeroporto de partida
            finalMapList.Add(modifiedMapWaypoints[0]);

            // O destino ignora waypoints antigos da fase inicial de arco
            finalMapList.Add(newlistWaypoints);

            return finalMapList;
        }

        /// <summary>
        /// Distance from p to the infinite line through start and end, after scaling degrees to
        /// meters at their mean latitude, computed as the absolute cross product divided by the
        /// chord length. Points beyond the ends are measured to the extended line, and coincident
        /// start and end give 0.
        /// </summary>
        private static double PerpendicularDistanceInMeters(Location p, Location start, Location end)
        {
            double avgLatRad = ((start.Latitude + end.Latitude) / 2.0) * Math.PI / 180.0;
            double mPerDegLat = 111132.9;
            double mPerDegLon = 111412.8 * Math.Cos(avgLatRad);

            double x1 = start.Longitude * mPerDegLon;
            double y1 = start.Latitude * mPerDegLat;
            double x2 = end.Longitude * mPerDegLon;
            double y2 = end.Latitude * mPerDegLat;
            double px = p.Longitude * mPerDegLon;
            double py = p.Latitude * mPerDegLat;

            double A = Math.Abs((y2 - y1) * px - (x2 - x1) * py + x2 * y1 - y2 * x1);
            double B = Math.Sqrt(Math.Pow(y2 - y1, 2) + Math.Pow(x2 - x1, 2));
            if (B != 0)
                return A / B;

            return 0;
        }


        /// <summary>
        /// Recursive Douglas-Peucker step over start..end. It finds the interior point farthest
        /// from the chord and, if that distance exceeds tolerance, marks the point and recurses on
        /// both halves. keepPoints must already mark the outer ends, as both callers do. A range
        /// with no interior point leaves maxDist at 0 and stops.
        /// </summary>
        public static void DouglasPeuckerInternal(List<PlaceMark> points, int start, int end, double tolerance, List<bool> keepPoints)
        {
            double maxDist = 0;
            int index = 0;

            for (int i = start + 1; i < end; i++)
            {
                double dist = PerpendicularDistanceInMeters(points[i].location, points[start].location, points[end].location);
                if (dist > maxDist)
                {
                    maxDist = dist;
                    index = i;
                }
            }

            if (maxDist > tolerance)
            {
                keepPoints[index] = true;
                DouglasPeuckerInternal(points, start, index, tolerance, keepPoints);
                DouglasPeuckerInternal(points, index, end, tolerance, keepPoints);
            }
        }

        /// <summary>
        /// Adds a run as a segment only when it spans at least minPointsInTurn indexes and its
        /// absolute total turn reaches minCumulativeTurnDegrees. Example with the defaults: indexes
        /// 3 to 5 are three points and fail, 3 to 6 with 30 degrees pass, and 3 to 8 with -20
        /// degrees fail. A start below 0, as when no run is open, or an end not after start adds
        /// nothing.
        /// </summary>
        private static void CloseTurnSegment(
            List<FlightTurnSegment> segments,
            int start,
            int end,
            double cumulative,
            int direction,
            double minCumulativeTurnDegrees,
            int minPointsInTurn)
        {
            if (start < 0 || end <= start)
            {
                return;
            }

            int indexCount = end - start + 1;
            if (indexCount < minPointsInTurn)
            {
                return;
            }

            if (Math.Abs(cumulative) < minCumulativeTurnDegrees)
            {
                return;
            }

            segments.Add(new FlightTurnSegment
            {
                StartIndex = start,
                EndIndex = end,
                TurnAngleDegrees = cumulative,
                Direction = direction
            });
        }

        /// <summary>
        /// Joins a segment into the previous one when both turn the same way and the start is at
        /// most maxGapPoints + 1 indexes after the previous end, and their angles add up. With the
        /// default 2, an end at 10 and a start at 13 merge, while a start at 14 does not.
        /// FlightTurnSegment is a struct, so the modified copy is written back into the list.
        /// </summary>
        private static List<FlightTurnSegment> MergeCloseTurnSegments(
            List<FlightTurnSegment> segments,
            int maxGapPoints)
        {
            if (segments.Count < 2)
            {
                return segments;
            }

            var result = new List<FlightTurnSegment> { segments[0] };
            for (int i = 1; i < segments.Count; i++)
            {
                var last = result[^1];
                var current = segments[i];
                if (current.Direction == last.Direction &&
                    current.StartIndex - last.EndIndex <= maxGapPoints + 1)
                {
                    last.EndIndex = current.EndIndex;
                    last.TurnAngleDegrees += current.TurnAngleDegrees;
                    result[^1] = last;
                    continue;
                }

                result.Add(current);
            }

            return result;
        }

        /// <summary>
        /// Maps an angle in degrees into -180 to 180 by the same formula as HeadingDelta, e.g. 200
        /// to -160 and -200 to 160, for inputs above -540.
        /// </summary>
        public static double NormalizeSignedDegrees(double value)
        {
            return ((value + 540.0) % 360.0) - 180.0;
        }

        /// <summary>
        /// Adds a straight stretch start..end of source to destination. Both ends are always
        /// sampled. In between, a point is kept once it is at least the spacing away from the last
        /// kept point: the caller's spacing within 30 NM (55,560 m) of departure or arrival, and 40
        /// NM (74,080 m) elsewhere. Three or more samples are then thinned by Douglas-Peucker.
        /// Points within 1200 m after an arc end, or equal to the previous point, are not added.
        /// </summary>
        private void AddAdaptiveStraightRange(
            List<PlaceMark> source,
            int start,
            int end,
            double nearAirportSpacingMeters,
            double toleranceMeters,
            Location departure,
            Location arrival,
            List<PlaceMark> destination)
        {
            // An empty range, as when the cursor has already passed the requested end, adds
            // nothing.
            if (source == null || source.Count == 0 || start > end || start >= source.Count)
            {
                return;
            }

            start = Math.Clamp(start, 0, source.Count - 1);
            end = Math.Clamp(end, start, source.Count - 1);

            var sampled = new List<PlaceMark>();
            PlaceMark lastSample = null;

            for (int i = start; i <= end; i++)
            {
                var point = source[i];
                bool keep = i == start || i == end;

                double departureDistance = CtlDistMeters(point.location, departure);
                double arrivalDistance = CtlDistMeters(point.location, arrival);
                bool nearAirport = departureDistance < 30.0 * 1852.0 ||
                                   arrivalDistance < 30.0 * 1852.0;
                double minSpacingMeters = nearAirport ? nearAirportSpacingMeters : 40.0 * 1852.0;

                if (keep || lastSample == null || CtlDistMeters(lastSample.location, point.location) >= minSpacingMeters)
                {
                    sampled.Add(point);
                    lastSample = point;
                }
            }

            var straight = sampled.Count >= 3
                ? SimplifyForMapDrawingStatic(sampled, toleranceMeters)
                : sampled;

            foreach (var point in straight)
            {
                // Until a straight point is added, each candidate is compared with the arc end at
                // the tail of destination. After that the tail is no longer an arc end, and the
                // check passes.
                if (!IsTooCloseAfterArcEnd(destination, point, 1200.0))
                {
                    AddPointIfDifferent(destination, point);
                }
            }
        }

        /// <summary>
        /// Same Douglas-Peucker selection as SimplifyForMapDrawing, but static, and it returns a
        /// new empty list for null.
        /// </summary>
        private static List<PlaceMark> SimplifyForMapDrawingStatic(
            List<PlaceMark> points,
            double toleranceMeters)
        {
            if (points == null || points.Count < 3)
            {
                return points ?? new List<PlaceMark>();
            }

            var keepPoints = new List<bool>(new bool[points.Count]);
            keepPoints[0] = true;
            keepPoints[^1] = true;

            DouglasPeuckerInternal(points, 0, points.Count - 1, toleranceMeters, keepPoints);

            var result = new List<PlaceMark>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keepPoints[i])
                {
                    result.Add(points[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Skips a point whose latitude and longitude both lie within 1e-7 degrees of the last
        /// point in the list, about 1 cm, so shared range boundaries are not added twice.
        /// </summary>
        private static void AddPointIfDifferent(List<PlaceMark> points, PlaceMark point)
        {
            if (points.Count > 0)
            {
                var last = points[^1];
                if (Math.Abs(last.Latitude - point.Latitude) < 1e-7 &&
                    Math.Abs(last.Longitude - point.Longitude) < 1e-7)
                {
                    return;
                }
            }

            points.Add(point);
        }

        /// <summary>
        /// True only when the list's last point is an arc end, known by tipo ARC_TRANSITION or a
        /// name starting with ARC_END, and the new point lies closer than minDistanceMeters to it.
        /// </summary>
        private bool IsTooCloseAfterArcEnd(List<PlaceMark> points, PlaceMark point, double minDistanceMeters)
        {
            if (points.Count == 0)
            {
                return false;
            }

            var last = points[^1];
            if (!string.Equals(last.tipo, "ARC_TRANSITION", StringComparison.OrdinalIgnoreCase) &&
                !last.Name.StartsWith("ARC_END", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return CtlDistMeters(last.location, point.location) < minDistanceMeters;
        }

        /// <summary>
        /// Copies a raw point into a new ARC_TRANSITION waypoint named ARC_END_{index} with origem
        /// ALGORITHM; the source PlaceMark itself is not modified.
        /// </summary>
        private static PlaceMark CreateArcWaypoint(PlaceMark source, int index, FlightTurnSegment segment)
        {
            return new PlaceMark
            {
                Name = $"ARC_END_{index}",
                Latitude = source.Latitude,
                Longitude = source.Longitude,
                Altitude = source.Altitude,
                Country = source.Country,
                Region = source.Region,
                polyname = source.polyname,
                Runway = source.Runway,
                ordem = index,
                distance = source.distance,
                origem = "ALGORITHM",
                timestamp = source.timestamp,
                tipo = "ARC_TRANSITION",
                sid = source.sid,
                star = source.star,
                iap = source.iap,
                SpeedKt = source.SpeedKt,
                location = source.location
            };
        }

        /// <summary>
        /// Debugging method to verify the RANSAC consensus at runtime.
        /// Prints each evaluated coordinate against the calculated virtual center.
        /// </summary>
        public void DebugRansacPoints(List<PlaceMark> turnWindowPoints, TurnAnalysisResult result, double toleranceMeters = 50.0)
        {
            System.Console.WriteLine("====== DEBUG RANSAC FLIGHT TURN ======");
            System.Console.WriteLine($"Centro Calculado: Lat {result.VirtualArcCenter.Latitude}, Lon {result.VirtualArcCenter.Longitude}");
            System.Console.WriteLine($"Raio Calculado: {result.VirtualArcRadiusMeters:F0} metros. Turn Detetado: {result.TurnDetected}");
            System.Console.WriteLine("--------------------------------------------------");
            System.Console.WriteLine("Ordem | Nome | Latitude | Longitude | DistToCenter | Status");

            foreach (var point in turnWindowPoints)
            {
                double distToCenter = CtlDistMeters(result.VirtualArcCenter, point.location);
                string status = Math.Abs(distToCenter - result.VirtualArcRadiusMeters) <= toleranceMeters ? "[INLIER - OK]" : "[OUTLIER - IGNORED]";
                System.Console.WriteLine($"{point.ordem} | {point.Name} | {point.location.Latitude:F5} | {point.location.Longitude:F5} | {distToCenter:F0}m | {status}");
            }
            System.Console.WriteLine("======================================");
        }



        /// <summary>
        /// Builds a search rectangle around the route between two locations. Each end is pushed 50
        /// km outward along the line, then corners are placed 100 km plus mor to either side,
        /// giving a box about 200 km wide and 100 km longer than the route. Corners are returned in
        /// the order point1, point3, point4, point2. The bearings come from DegreeBearing, a
        /// rhumb-line bearing, while the corners are placed with great-circle steps.
        /// </summary>
        public List<Location> DrawRectangleAroundLine(Location locCat1, Location locCat2)
        {
            double mor = 0.0;
            if (HaversineDistance(locCat1, locCat2) > 900000.0)
            {
                mor = 200000.0;
            }

            var locations = new List<Location>();

            // Calculate the bearing from the given locations
            double bearing = DegreeBearing(locCat1.Latitude, locCat1.Longitude, locCat2.Latitude, locCat2.Longitude);
            double bearing1 = DegreeBearing(locCat2.Latitude, locCat2.Longitude, locCat1.Latitude, locCat1.Longitude);
            // Calculate the lateral points 50 km beyond each end
            Location lateral1 = GetDestinationLocation(locCat2, bearing, 50000);
            Location lateral2 = GetDestinationLocation(locCat1, bearing1, 50000);

            Location point1 = GetDestinationLocation(lateral1, bearing + 90, 100000 + mor);
            Location point2 = GetDestinationLocation(lateral1, bearing1 + 90, 100000 + mor);

            Location point3 = GetDestinationLocation(lateral2, bearing + 90, 100000 + mor);
            Location point4 = GetDestinationLocation(lateral2, bearing1 + 90, 100000 + mor);

            locations.Add(point1);
            locations.Add(point3);
            locations.Add(point4);
            locations.Add(point2);


            return locations;
        }
        /// <summary>
        /// Great-circle destination from a start point, with the bearing in degrees and the
        /// distance in meters, on a sphere of EarthRadiusInKilometers. The altitude is copied from
        /// start, and longitude is not wrapped into -180 to 180.
        /// </summary>
        public Location GetDestinationLocation(Location start, double bearing, double distance)
        {
            // Convert latitude and longitude to radians
            double lat1 = DegreesToRadians(start.Latitude);
            double lon1 = DegreesToRadians(start.Longitude);

            // Convert bearing to radians
            double bearingRad = DegreesToRadians(bearing);

            // Convert distance to kilometers
            double dist = distance / 1000;

            // Calculate the new latitude and longitude
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(dist / EarthRadiusInKilometers) +
                                    Math.Cos(lat1) * Math.Sin(dist / EarthRadiusInKilometers) *
                                    Math.Cos(bearingRad));
            double lon2 = lon1 + Math.Atan2(Math.Sin(bearingRad) * Math.Sin(dist / EarthRadiusInKilometers) *
                                            Math.Cos(lat1),
                                            Math.Cos(dist / EarthRadiusInKilometers) - Math.Sin(lat1) *
                                            Math.Sin(lat2));

            // Convert back to degrees
            lat2 = RadiansToDegrees(lat2);
            lon2 = RadiansToDegrees(lon2);

            // Return the new location
            return new Location(lat2, lon2, start.Altitude);
        }
        /// <summary>
        /// Samples the arc of a circle around center from startPoint's bearing to endPoint's
        /// bearing, forcing the sweep negative for a left turn and positive for a right turn.
        /// Example: bearings 10 and 100 give +90 for a right turn, 18 steps and 19 points, and -270
        /// for a left turn, 54 steps and 55 points. At least 12 steps are used, and all points sit
        /// at radiusMeters, whatever the distances of the given start and end.
        /// </summary>
        public List<Location> CtlDrawTurnArcWithHelperValues(Location center, double radiusMeters, Location startPoint, Location endPoint, bool turnLeft)
        {
            double a1 = CalculateBearing(center, startPoint);
            double a2 = CalculateBearing(center, endPoint);
            double arcLength = a2 - a1;
            if (turnLeft)
            {
                if (arcLength > 0.0) arcLength -= 360.0;
            }
            else
            {
                if (arcLength < 0.0) arcLength += 360.0;
            }

            int steps = Math.Max(12, (int)(Math.Abs(arcLength) / 5.0));
            var result = new List<Location>();
            for (int s = 0; s <= steps; s++)
            {
                var t = (double)s / (double)steps;
                var theta = a1 + t * arcLength;
                theta = (theta + 360) % 360;
                result.Add(CtlDestinationPoint(center, theta, radiusMeters));
            }

            return result;
        }

        /// <summary>
        /// Draws a smooth arc for one turn segment. The segment's raw points are clamped to the
        /// list, a circle is fitted through the first, middle and last of them, and the arc is
        /// sampled between the segment ends. With fewer than three points, a failed fit, or a
        /// radius outside 300 m to 25 km, the raw locations are returned unchanged. A negative
        /// Direction means a left turn.
        /// </summary>
        public List<Location> DrawFlightTurnSegmentArc(List<PlaceMark> rawPoints, FlightTurnSegment segment)
        {
            if (rawPoints == null || rawPoints.Count == 0)
            {
                return new List<Location>();
            }

            int start = Math.Clamp(segment.StartIndex, 0, rawPoints.Count - 1);
            int end = Math.Clamp(segment.EndIndex, start, rawPoints.Count - 1);
            var locs = rawPoints
                .Skip(start)
                .Take(end - start + 1)
                .Select(p => p.location)
                .ToList();

            if (locs.Count < 3)
            {
                return locs;
            }

            if (!TryFitCircle(locs, out var center, out var radius) ||
                radius < 300.0 ||
                radius > 25000.0)
            {
                return locs;
            }

            bool turnLeft = segment.Direction < 0;
            return CtlDrawTurnArcWithHelperValues(center, radius, locs[0], locs[^1], turnLeft);
        }

        /// <summary>
        /// Fits the circle through exactly three points, the first, the middle at index Count / 2
        /// and the last, rather than a least-squares fit, so other points do not affect it.
        /// Example: seven points use indexes 0, 3 and 6.
        /// </summary>
        private static bool TryFitCircle(List<Location> points, out Location center, out double radiusMeters)
        {
            center = default;
            radiusMeters = 0;
            if (points == null || points.Count < 3)
            {
                return false;
            }

            // Fit in meters relative to the first point, through the first,
            // middle and last points of the segment.
            Location refOrigin = points[0];
            var local = ConvertToLocalMeters(points, refOrigin);
            int mid = local.Count / 2;
            if (!TryCalculateCircleFrom3Points(local[0], local[mid], local[^1], out var localCenter, out var localRadius))
            {
                return false;
            }

            center = ConvertToGeo(localCenter, refOrigin);
            radiusMeters = localRadius;
            return true;
        }

        /// <summary>
        /// Great-circle destination on a 6378137 m sphere, with the bearing in degrees and the
        /// distance in meters; longitude is wrapped to -180 to 180, and altitude is set to 0.
        /// </summary>
        public Location CtlDestinationPoint(Location start, double bearingDeg, double distanceMeters)
        {
            double brng = bearingDeg * Math.PI / 180.0;
            double d = distanceMeters / 6378137.0;
            double lat1 = start.Latitude * Math.PI / 180.0;
            double lon1 = start.Longitude * Math.PI / 180.0;
            double sinLat1 = Math.Sin(lat1), cosLat1 = Math.Cos(lat1);
            double sinD = Math.Sin(d), cosD = Math.Cos(d);

            double lat2 = Math.Asin(sinLat1 * cosD + cosLat1 * sinD * Math.Cos(brng));
            double lon2 = lon1 + Math.Atan2(Math.Sin(brng) * sinD * cosLat1, cosD - sinLat1 * Math.Sin(lat2));
            lon2 = ((lon2 + 3 * Math.PI) % (2 * Math.PI)) - Math.PI; // normalize to -PI..PI
            return new Location(lat2 * 180 / Math.PI, lon2 * 180 / Math.PI, 0);
        }
        /// <summary>
        /// Great-circle destination with the bearing in radians and the distance in kilometres;
        /// longitude is not wrapped, and altitude is left at its default.
        /// </summary>
        public Location CtlFindPointAtDistance(Location startPoint, double initialBearingRadians, double distanceKilometres)
        {
            double radiusEarth = 6371.01; // Use -> Authalic radius based on area of 
            // equivalent sphere
            // Use 6378.14 for -> Equatorial
            double distRatio = distanceKilometres / radiusEarth;
            double distRatioSine = Math.Sin(distRatio);
            double distRatioCosine = Math.Cos(distRatio);

            double startLatRad = DegreesToRadians(startPoint.Latitude);
            double startLonRad = DegreesToRadians(startPoint.Longitude);

            double startLatCos = Math.Cos(startLatRad);
            double startLatSin = Math.Sin(startLatRad);

            double endLatRads = Math.Asin((startLatSin * distRatioCosine) + (startLatCos * distRatioSine * Math.Cos(initialBearingRadians)));

            double endLonRads = startLonRad + Math.Atan2(
                Math.Sin(initialBearingRadians) * distRatioSine * startLatCos,
                distRatioCosine - startLatSin * Math.Sin(endLatRads));

            return new Location { Latitude = RadiansToDegrees(endLatRads), Longitude = RadiansToDegrees(endLonRads) };
        }
        /// <summary>
        /// Computes where a constant-bank turn ends and the new heading. The center lies R to the
        /// left or right of the start, the start sits at the opposite bearing from the center, and
        /// the end is reached by adding the signed sweep. Example: heading 0, a right turn of 90
        /// degrees at 150 kt and 25 degrees bank gives R = 77.17^2 / (9.80665 x 0.4663) ≈ 1302 m.
        /// The center is then 1302 m east of the start, the end 1302 m north of the center, and the
        /// new heading 90.
        /// </summary>
        public (Location arcEndPoint, double endHeadingDeg) CtlComputeArcEnd(
            Location start, double startHeadingDeg, bool turnLeft, double turnAngleDeg, double groundspeedKt, double bankDeg)
        {
            double R = CtlTurnRadiusMeters(groundspeedKt, bankDeg);
            double centerBrg = startHeadingDeg + (turnLeft ? -90.0 : 90.0);
            var center = CtlDestinationPoint(start, centerBrg, R);
            double startBrgFromCenter = startHeadingDeg + (turnLeft ? 90.0 : -90.0);
            double signedSweep = turnLeft ? -turnAngleDeg : turnAngleDeg;
            double endBrgFromCenter = startBrgFromCenter + signedSweep;
            var end = CtlDestinationPoint(center, endBrgFromCenter, R);
            double endHeading = NormalizeDeg(startHeadingDeg + signedSweep);
            return (end, endHeading);
        }
        /// <summary>
        /// Level-turn radius v^2 / (g tan bank), with v in m/s; a bank of 0 divides by zero and
        /// gives infinity.
        /// </summary>
        public static double CtlTurnRadiusMeters(double groundspeedKt, double bankDeg)
        {
            double Vms = groundspeedKt * 0.514444;
            double g = 9.80665;
            return (Vms * Vms) / (g * Math.Tan(bankDeg * Math.PI / 180.0));
        }
        /// <summary>
        /// True when the arc start lies left of the runway heading as seen from the runway end. The
        /// bearing difference is wrapped into -180 to 180, and a negative value means left.
        /// Example: heading 090 and bearing 060 give -30, a left turn.
        /// </summary>
        public bool CalcularSeCurvaEsquerda(Location runwayStart, Location runwayEnd, Location arcStart)
        {
            // 1. Calcular o Heading da Pista
            double headingPW = CalculateBearing(runwayStart, runwayEnd);

            // 2. Calcular o Bearing do fim da pista até ao início do arco
            double worldBearing = CalculateBearing(runwayEnd, arcStart);

            // Delta de rumo relativo à pista (normalizado)
            double delta = worldBearing - headingPW;
            while (delta < -180) delta += 360;
            while (delta > 180) delta -= 360;

            return delta < 0;
        }
        /// <summary>
        /// Reduz a densidade de pontos para áreas de reta usando Distância Real em Metros.
        /// Permanece denso apenas dentro de 30NM do ponto de partida ou chegada.
        /// </summary>
        public List<PlaceMark> ResampleFlightPathByDistance(List<PlaceMark> rawPoints, double desiredDistanceMeters)
        {
            if (rawPoints == null || rawPoints.Count < 2) return rawPoints;

            var reducedPath = new List<PlaceMark>();
            Location departure = rawPoints[0].location;
            Location arrival = rawPoints[rawPoints.Count - 1].location;

            reducedPath.Add(rawPoints[0]);

            PlaceMark lastAddedPoint = rawPoints[0];

            for (int i = 1; i < rawPoints.Count; i++)
            {
                double distFromDep = CtlDistMeters(rawPoints[i].location, departure);
                double distToArr = CtlDistMeters(rawPoints[i].location, arrival);

                // 30 Nautical Miles = ~55,560 metros
                bool isNearAirport = distFromDep < 30000.0 * 1.852 || distToArr < 30000.0 * 1.852;
                double minSpacingMeters = isNearAirport ? desiredDistanceMeters : 40000.0 * 1.852;

                if (CtlDistMeters(lastAddedPoint.location, rawPoints[i].location) >= minSpacingMeters)
                {
                    reducedPath.Add(rawPoints[i]);
                    lastAddedPoint = rawPoints[i];
                }

            }

            for (int i = 0; i < reducedPath.Count; i++)
            {
                reducedPath[i].ordem = i;
            }

            return reducedPath;
        }
        /// <summary>
        /// Samples a constant-bank turn from its start point, using the same center construction as
        /// CtlComputeArcEnd. It uses at least 12 steps and one per 5 degrees: 90 degrees gives 18
        /// steps and 19 points, and 30 degrees gives 12 steps and 13 points.
        /// </summary>
        public List<Location> CtlDrawTurnArc(
            Location start, double startHeadingDeg, bool turnLeft, double turnAngleDeg,
            double groundspeedKt, double bankDeg)
        {
            double R = CtlTurnRadiusMeters(groundspeedKt, bankDeg);
            double centerBrg = startHeadingDeg + (turnLeft ? -90.0 : 90.0);
            var center = CtlDestinationPoint(start, centerBrg, R);

            double startBrgFromCenter = startHeadingDeg + (turnLeft ? 90.0 : -90.0);
            double signedSweep = turnLeft ? -turnAngleDeg : turnAngleDeg;

            int steps = Math.Max(12, (int)(turnAngleDeg / 5.0));
            var pts = new List<Location>();
            for (int i = 0; i <= steps; i++)
            {
                double u = (double)i / steps;
                double brg = startBrgFromCenter + u * signedSweep;
                pts.Add(CtlDestinationPoint(center, brg, R));
            }
            return pts;
        }
        /// <summary>
        /// Haversine distance in kilometres, on a sphere of EarthRadiusInKilometers.
        /// </summary>
        public double HaversineDistance(Location location1, Location location2)
        {
            // Convert latitude and longitude to radians
            double latRad1 = location1.Latitude * Math.PI / 180;
            double latRad2 = location2.Latitude * Math.PI / 180;
            double lonRad1 = location1.Longitude * Math.PI / 180;
            double lonRad2 = location2.Longitude * Math.PI / 180;

            // Calculate the differences between the latitudes and longitudes
            double latDiff = latRad2 - latRad1;
            double lonDiff = lonRad2 - lonRad1;

            // Calculate the Haversine formula components
            double a = Math.Sin(latDiff / 2) * Math.Sin(latDiff / 2) +
                       Math.Cos(latRad1) * Math.Cos(latRad2) * Math.Sin(lonDiff / 2) * Math.Sin(lonDiff / 2);

            // Calculate the distance using the Haversine formula
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return EarthRadiusInKilometers * c;
        }
        /// <summary>
        /// Picks a map center and zoom for a set of points. It takes their bounding box, converts
        /// the box width and twice its height to km, divides them by 2200 and 1900 and keeps the
        /// larger value. The zoom is the first index from 1 to 18 whose table value is at or below
        /// that figure, or 1 if there is none. Example: a figure of 1.5 is below 2.44598 at index 5
        /// and reaches 1.22299 at index 6, giving 6. inside100 lowers the result by one.
        /// </summary>
        public BestView CalculateMapView(Location[] points)
        {
            double north = -90.0;
            double south = 90.0;
            double east = -180.0;
            double west = 180.0;
            var zoomLevel = new double[] { 78.27152, 39.13576, 19.56788, 9.78394, 4.89197, 2.44598, 1.22299, 0.6115, 0.30575, 0.15287, 0.07644, 0.03822, 0.01911, 0.00955, 0.00478, 0.00239, 0.00119, 0.0006, 0.0003 };
            double distant = 0.0;
            for (int i = 0; i < (int)points.Length; i++)
            {
                if (north != -90.0 && north != 90.0 && east != -180.0 && east != 180.0)
                {
                    var centr = (north + south) / 2;
                    var cent = (east + west) / 2;
                    Location centre = new Location(centr, cent, 0);
                    Location p = new Location(points[i].Latitude, points[i].Longitude, points[i].Altitude);
                    distant = Haversine(p.Latitude, p.Longitude, centre.Latitude, centre.Longitude);
                }
                if (distant <= 2500000000)
                {
                    if (points[i].Latitude > north)
                    { north = points[i].Latitude; }
                    if (points[i].Latitude < south)
                    { south = points[i].Latitude; }
                    if (points[i].Longitude > east)
                    {
                        east = points[i].Longitude;
                    }

                    if (points[i].Longitude < west)
                    {
                        west = points[i].Longitude;
                    }
                }
            }
            var centreLati = (north + south) / 2;
            var centreLong = (east + west) / 2;
            var centralpoint = new Location();
            centralpoint.Latitude = centreLati;
            centralpoint.Longitude = centreLong;

            var myinfolatDistanceEastWest = HaversineDistance4(centreLati, east, centreLati, west);
            var myinfolatDistanceNorthSouth = HaversineDistance4(north, centreLong, south, centreLong) * 2;


            var widthdistCalc = (myinfolatDistanceEastWest / 2200);
            var hightdistCalc = (myinfolatDistanceNorthSouth / 1900);

            double final = 0;

            if (widthdistCalc > hightdistCalc)
            {
                final = widthdistCalc;
            }
            else
            {
                final = hightdistCalc;
            }


            int x = 1;

            for (int m = 1; m < 19; m++)
            {
                if (final >= zoomLevel[m])
                {
                    x = m;
                    break;
                }
            }

            if (inside100)
            { return new BestView { center = centralpoint, zoom = x - 1 }; }
            else
            { return new BestView { center = centralpoint, zoom = x }; }

        }

        /// <summary>
        /// Returns the smaller of the per-pixel distances along the two screen axes, meanDistanceX
        /// / screenW and meanDistanceY / screenH.
        /// </summary>
        public double ComputeMeanScale(
        double meanDistanceX,
        double meanDistanceY,
        double screenW,
        double screenH)
        {
            // distância média por pixel horizontal e vertical:
            double scaleX = meanDistanceX / screenW;
            double scaleY = meanDistanceY / screenH;

            // Retornamos o menor valor (corresponde ao bestZoom a escolher)
            return Math.Min(scaleX, scaleY);
        }

        /// <summary>
        /// Haversine distance in meters on a 6371 km sphere; it returns 0 whenever either latitude
        /// is exactly 0, whatever the longitudes.
        /// </summary>
        public double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            if (lat1 == 0.0 || lat2 == 0.0)
                return 0.0; // Se alguma coordenada for inválida, retorna 0

            var stratLatRadian = DegreesToRadians(lat1);
            var destLatRadian = DegreesToRadians(lat2);
            var degLatDiff = DegreesToRadians(lat2 - lat1);
            var degLonDiff = DegreesToRadians(lon2 - lon1);

            var a = Math.Sin((degLatDiff) / 2.0) *
                    Math.Sin((degLatDiff) / 2.0) +
                    Math.Cos(stratLatRadian) *
                    Math.Cos(destLatRadian) *
                    Math.Sin(degLonDiff / 2.0) *
                    Math.Sin(degLonDiff / 2.0);

            var c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            double radius = 6371d; // Radius of earth in Kilometers
            var d = radius * c;

            return d * 1000;
        }
        /// <summary>
        /// Haversine distance in kilometres on a 6371 km sphere; CalculateMapView uses it for the
        /// box width and height.
        /// </summary>
        public double HaversineDistance4(double lat1, double lon1, double lat2, double lon2)
        {
            try
            {
                double R = 6371; // Raio da Terra em km
                double toRadians = Math.PI / 180.0;

                double dLat = (lat2 - lat1) * toRadians;
                double dLon = (lon2 - lon1) * toRadians;

                double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                           Math.Cos(lat1 * toRadians) * Math.Cos(lat2 * toRadians) *
                           Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

                double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));

                return R * c;
            }
            catch (SystemException ex)
            {
                if (debug == "yes")
                {
                    geralog(ex, "Error", "");
                }
                return 0;
            }
        }
        /// <summary>
        /// Rhumb-line bearing in degrees from 0 to 360. dPhi is the difference in Mercator
        /// latitude, and a longitude difference over 180 degrees is wrapped the short way across
        /// the antimeridian.
        /// </summary>
        public double DegreeBearing(double lat1, double lon1, double lat2, double lon2)
        {
            var dLon = DegreesToRadians(lon2 - lon1);
            var dPhi = Math.Log(
                Math.Tan(DegreesToRadians(lat2) / 2 + Math.PI / 4) /
                Math.Tan(DegreesToRadians(lat1) / 2 + Math.PI / 4));
            if (Math.Abs(dLon) > Math.PI)
            {
                dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);
            }

            return ToBearing(Math.Atan2(dLon, dPhi));
        }
        public double DegreesToRadians(double degrees)
        {
            const double degToRadFactor = Math.PI / 180;
            return degrees * degToRadFactor;
        }
        /// <summary>
        /// Example: -pi/2 converts to -90, and adding 360 gives 270.
        /// </summary>
        public double ToBearing(double radians)
        {
            // convert radians to degrees (as bearing: 0...360)
            return (RadiansToDegrees(radians) + 360) % 360;
        }
        /// <summary>
        /// Example: 190 becomes (190 + 540) % 360 - 180 = -170.
        /// </summary>
        public double NormalizeLon(double lon)
        {
            return ((lon + 540.0) % 360.0) - 180.0; // 180..+180
        }
        public double RadiansToDegrees(double radians)
        {
            const double radToDegFactor = 180 / Math.PI;
            return radians * radToDegFactor;
        }
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;

        /// <summary>
        /// Wraps into 0 to 360: -30 becomes 330 and 725 becomes 5.
        /// </summary>
        public static double NormalizeDegrees(double degrees)
        {
            degrees %= 360.0;
            if (degrees < 0.0)
            {
                degrees += 360.0;
            }
            return degrees;
        }

        public static int NormalizeDegrees(int degrees)
        {
            degrees %= 360;
            if (degrees < 0)
            {
                degrees += 360;
            }
            return degrees;
        }

        public static double NmToMeters(double nm) => nm * 1852.0;

        /// <summary>
        /// Haversine distance in meters on a 6371 km sphere, with no special case for zero
        /// latitude.
        /// </summary>
        public static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
            double r1 = ToRadians(lat1);
            double r2 = ToRadians(lat2);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(r1) * Math.Cos(r2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        public static double BearingDegrees(Location from, Location to) =>
            BearingDegrees(from.Latitude, from.Longitude, to.Latitude, to.Longitude);

        /// <summary>
        /// Initial great-circle bearing from the first point to the second, in degrees from 0 to
        /// 360.
        /// </summary>
        public static double BearingDegrees(double lat1, double lon1, double lat2, double lon2)
        {
            double lat1Rad = ToRadians(lat1);
            double lat2Rad = ToRadians(lat2);
            double dLon = ToRadians(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(lat2Rad);
            double x = Math.Cos(lat1Rad) * Math.Sin(lat2Rad) -
                       Math.Sin(lat1Rad) * Math.Cos(lat2Rad) * Math.Cos(dLon);
            return NormalizeDegrees(ToDegrees(Math.Atan2(y, x)));
        }

        /// <summary>
        /// Signed cross-track distance from a point to the great-circle track
        /// through a start and an end point.
        /// </summary>
        public static double CrossTrackMeters(double pointLat, double pointLon, double lineStartLat, double lineStartLon, double lineEndLat, double lineEndLon)
        {
            double d13 = HaversineMeters(lineStartLat, lineStartLon, pointLat, pointLon) / 6371000.0;
            double theta13 = ToRadians(BearingDegrees(lineStartLat, lineStartLon, pointLat, pointLon));
            double theta12 = ToRadians(BearingDegrees(lineStartLat, lineStartLon, lineEndLat, lineEndLon));
            // Positive when the point lies right of the track direction and negative when it lies
            // left; the angular distance d13 is converted back with the same 6371 km radius.
            return Math.Asin(Math.Sin(d13) * Math.Sin(theta13 - theta12)) * 6371000.0;
        }

        public static double CrossTrackMeters(Location point, Location lineStart, Location lineEnd) =>
            CrossTrackMeters(point.Latitude, point.Longitude, lineStart.Latitude, lineStart.Longitude, lineEnd.Latitude, lineEnd.Longitude);

        /// <summary>
        /// Absolute cross-track distance from a line given by one point and a heading instead of
        /// two points; the sign is discarded.
        /// </summary>
        public static double CrossTrackMeters(Location point, Location linePoint, double lineHeadingDeg)
        {
            double distance = HaversineMeters(linePoint.Latitude, linePoint.Longitude, point.Latitude, point.Longitude);
            double lineHeading = ToRadians(lineHeadingDeg);
            double bearingToPoint = ToRadians(BearingDegrees(linePoint, point));
            double delta = Math.Asin(Math.Sin(distance / 6378137.0) * Math.Sin(bearingToPoint - lineHeading)) * 6378137.0;
            return Math.Abs(delta);
        }

        /// <summary>
        /// Limits the per-cycle change of a heading so it never overshoots the
        /// target (corrections converge instead of oscillating).
        /// </summary>
        public static double SlewLimit(double target, double current, double maxStep) =>
            current + Clamp(target - current, -maxStep, maxStep);

        /// <summary>
        /// Limits value to min..max; when min is greater than max, the result is min.
        /// </summary>
        public static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Builds and logs a message. For "Error" the text holds ObbeBexName, the calling method
        /// found by GetExecutingMethodName, the line number parsed from the exception's stack trace
        /// text and the exception message. "Info" prefixes the given message. Both are written with
        /// logger.Error, and any other tipo returns mensagem unchanged without logging.
        /// </summary>
        public string geralog(SystemException ex, string tipo, string mensagem)
        {
            switch (tipo)
            {
                case "Error":
                    StackTrace stackTrace = new StackTrace(ex, true);
                    var linenumber = GetLineNumber(ex.StackTrace);


                    StackFrame frame = stackTrace.GetFrame(0);
                    int lineNumber = frame.GetFileLineNumber();
                    String exeMethod = GetExecutingMethodName(ex);
                    logger.Error(ObbeBexName + " " + exeMethod + " " + linenumber.ToString() + " " + ex.Message);
                    mensagem = ObbeBexName + " " + exeMethod + " " + linenumber.ToString() + " " + ex.Message;
                    break;
                case "Info":
                    mensagem = ObbeBexName + " Info " + mensagem;
                    logger.Error(mensagem);
                    break;

            }
            return mensagem;
        }
        /// <summary>
        /// Walks the current call stack, not the exception's, and returns the first method whose
        /// declaring type is neither this class nor a class derived from it, formatted as
        /// Type.Method. With no such frame the result is Unknown.
        /// </summary>
        private string GetExecutingMethodName(SystemException ex)
        {
            string methodName = "Unknown";

            // StackTrace with no exception object - uses current call stack
            StackTrace stackTrace = new StackTrace(false);
            Type currentType = this.GetType();

            // Iterate frames from top of stack
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                MethodBase method = frame.GetMethod();

                // Check if the method belongs to a different type
                if (method.DeclaringType != currentType &&
                    !currentType.IsAssignableFrom(method.DeclaringType))
                {
                    methodName = method.DeclaringType.FullName + "." + method.Name;
                    break;
                }
            }

            return methodName;

        }
        public int GetLineNumber(String sttrace)
        {
            Int32 linenumber = 0;

            const string lineSearch = ":line ";
            var index = sttrace.LastIndexOf(lineSearch);

            if (index != -1)
            {
                String lineNumberText = sttrace.Substring(index + lineSearch.Length);
                Int32.TryParse(lineNumberText, out linenumber);
            }

            return linenumber;
        }
        /// <summary>
        /// Parses degrees, minutes and seconds written with a degree sign and an apostrophe, such
        /// as N47°27'54.00", into signed decimal degrees. In "drawline" mode numbers use the
        /// current culture, and the hemisphere letter may come before or after the value. Any other
        /// origin uses invariant culture, and only a leading letter sets the sign. Text the pattern
        /// cannot find throws FormatException.
        /// </summary>
        public static double ConvertDmsToDecimal(string dms, string origin) // Degminsec to Decimal
        {
            double coordinate = 0;
            double degrees = 0;
            double minutes = 0;
            double seconds = 0;
            string directions = "";
            if (origin == "drawline")
            {
                Match match = Regex.Match(dms, @"([NSWE])?\s*(\d+)\s*°\s*(\d+)\s*'\s*(\d+(\.\d+)?|(\d+))\s*""?\s*([NSWE])?");
                if (!match.Success)
                { throw new FormatException("Invalid DMS format"); }


                directions = match.Groups[1].Value;
                degrees = double.Parse(match.Groups[2].Value);
                minutes = double.Parse(match.Groups[3].Value);
                seconds = double.Parse(match.Groups[4].Value);

                if (directions == "")
                { directions = match.Groups[7].Value; }

                coordinate = degrees + minutes / 60 + seconds / 3600;
                if (directions == "S" || directions == "W")
                {
                    coordinate = -1 * coordinate;
                }
            }
            else
            {
                Match match = Regex.Match(dms, @"([NSWE])?\s*(\d+)\s*°\s*(\d+)\s*'\s*(\d+(\.\d+)?|(\d+))\s*""?\s*([NSWE])?");
                if (!match.Success)
                { throw new FormatException("Invalid DMS format"); }

                directions = match.Groups[1].Value;
                degrees = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                minutes = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                seconds = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);

                coordinate = degrees + minutes / 60 + seconds / 3600;
                if (directions == "S" || directions == "W")
                {
                    coordinate = -1 * coordinate;
                }
            }

            return coordinate;
        }
        /// <summary>
        /// Returns a color from a fixed 32-entry palette, cycling with the count: 1 and 33 give the
        /// first entry, 0 gives the last and -1 the second to last. The double modulo keeps the
        /// index non-negative for negative counts.
        /// </summary>
        public string mycor(int numairws)
        {
            string[] svgcolor = new string[]{
            "#FF0000", "#6495ED",
            "#FFFF00", "#FFA500",
            "#FFE4E1", "#7CFC00",
            "#ADD8E6", "#E9967A",
            "#E0FFFF", "#8B008B",
            "#87CEFA", "#87CEEB",
            "#CD5C5C", "#0000FF",
            "#FF1493", "#00CED1",
            "#32CD32", "#FFD700",
            "#DC143C", "#9370DB",
            "#20B2AA", "#FF6347",
            "#4682B4", "#DAA520",
            "#8FBC8F", "#FF00FF",
            "#00FA9A", "#BA55D3",
            "#1E90FF", "#B22222",
            "#2E8B57", "#FF8C00"
        };

            // usa módulo (fica cíclico) e evita índices negativos
            int myreplairacArm = ((numairws - 1) % svgcolor.Length + svgcolor.Length) % svgcolor.Length;
            return svgcolor[myreplairacArm];
        }
        public sealed record ImagePromptRequest(string Prompt);

        public sealed record ImageResponse
        {
            public string dataUrl { get; set; }
        }
        /// <summary>
        /// Initial great-circle bearing in degrees from 0 to 360, the same result as
        /// BearingDegrees; the turn-analysis methods use this private version.
        /// </summary>
        private static double CalculateBearing(Location start, Location end)
        {
            double lat1 = start.Latitude * Math.PI / 180.0;
            double lon1 = start.Longitude * Math.PI / 180.0;
            double lat2 = end.Latitude * Math.PI / 180.0;
            double lon2 = end.Longitude * Math.PI / 180.0;

            double y = Math.Sin(lon2 - lon1) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(lon2 - lon1);
            double bearing = Math.Atan2(y, x) * 180.0 / Math.PI;
            return (bearing + 360.0) % 360.0;
        }
        /// <summary>
        /// Returns the absolute distance of the aircraft from the line through the threshold along
        /// runwayHeading, computed on raw degree differences and scaled by a fixed
        /// meters-per-degree factor.
        /// </summary>
        public double CalculateDistanceToCenterline(Location runwayThreshold, double runwayHeading, Location aircraftLocation)
        {
            double headingRad = this.DegreesToRadians(runwayHeading);

            // Mapear coordenadas em um eixo pseudo-cartesiano local
            double cosH = Math.Cos(headingRad);
            double sinH = Math.Sin(headingRad);

            double dx = aircraftLocation.Longitude - runwayThreshold.Longitude;
            double dy = aircraftLocation.Latitude - runwayThreshold.Latitude;

            // Distância perpendicular (Cross-Track)
            double distDegrees = Math.Abs(cosH * dy - sinH * dx);

            // Converte o resultado angular para metros (1 grau de latitude é aprox. 111194.92 metros)
            double meterConversionFactor = 111194.92664455873;
            return distDegrees * meterConversionFactor;
        }
        /// <summary>
        /// Lengthens a runway line at both ends by the same distance, given in statute miles and
        /// converted at 1.60934 km per mile. Example: 2 miles moves the threshold 3.219 km back
        /// along the reverse bearing and the end 3.219 km forward.
        /// </summary>
        public (Location newThreshold, Location newEnd) ExtendRunwayCenterline(Location runwayThreshold, Location runwayEnd, double extensionDistanceMiles)
        {
            // Converter milhas terrestres para quilómetros
            double extensionDistanceKm = extensionDistanceMiles * 1.60934;

            // Calcula o rumo da pista em graus
            double bearingDeg = CalculateBearing(runwayThreshold, runwayEnd);
            double additionalDistanceKm = extensionDistanceKm;
            // Retropola a cabeceira a distância pedida na direção oposta (bearing + 180)
            Location newThreshold = CalculateDestination(runwayThreshold, (bearingDeg + 180.0) % 360.0, additionalDistanceKm);

            // Prolonga a cabeceira final a distância pedida na direção do rumo de decolagem
            Location newEnd = CalculateDestination(runwayEnd, bearingDeg, additionalDistanceKm);

            return (newThreshold, newEnd);
        }

        /// <summary>
        /// Great-circle destination for a bearing in degrees and a distance in km on a 6371 km
        /// sphere; longitude is not wrapped, and altitude is 0.
        /// </summary>
        private static Location CalculateDestination(Location start, double bearing, double distanceKm)
        {
            double radBearing = bearing * Math.PI / 180.0;
            double earthRadiusKm = 6371.0;

            double lat1 = start.Latitude * Math.PI / 180.0;
            double lon1 = start.Longitude * Math.PI / 180.0;

            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(distanceKm / earthRadiusKm) +
                                    Math.Cos(lat1) * Math.Sin(distanceKm / earthRadiusKm) * Math.Cos(radBearing));

            double lon2 = lon1 + Math.Atan2(Math.Sin(radBearing) * Math.Sin(distanceKm / earthRadiusKm) * Math.Cos(lat1),
                                            Math.Cos(distanceKm / earthRadiusKm) - Math.Sin(lat1) * Math.Sin(lat2));

            return new Location(lat2 * 180.0 / Math.PI, lon2 * 180.0 / Math.PI, 0);
        }
        /// <summary>
        /// Same great-circle step as CtlDestinationPoint: a 6378137 m sphere, longitude wrapped to
        /// -180 to 180 and altitude 0.
        /// </summary>
        public Location DestinationPoint(Location start, double bearingDeg, double distanceMeters)
        {
            double brng = DegreesToRadians(bearingDeg);
            double d = distanceMeters / 6378137.0;
            double lat1 = DegreesToRadians(start.Latitude);
            double lon1 = DegreesToRadians(start.Longitude);

            double sinLat1 = Math.Sin(lat1);
            double cosLat1 = Math.Cos(lat1);
            double sinD = Math.Sin(d);
            double cosD = Math.Cos(d);

            double lat2 = Math.Asin(sinLat1 * cosD + cosLat1 * sinD * Math.Cos(brng));
            double y = Math.Sin(brng) * sinD * cosLat1;
            double x = cosD - sinLat1 * Math.Sin(lat2);
            double lon2 = lon1 + Math.Atan2(y, x);
            lon2 = ((lon2 + 3 * Math.PI) % (2 * Math.PI)) - Math.PI;
            return new Location(RadiansToDegrees(lat2), RadiansToDegrees(lon2), 0);
        }
        /// <summary>
        /// Intersects two lines, each given by a point and a heading, on a flat projection centered
        /// on point1, with headings turned into east and north unit vectors. t is solved by
        /// Cramer's rule and may be negative, which puts the crossing behind point1. Parallel
        /// headings, where the denominator is below 1e-10, return the location (0, 0, 0).
        /// </summary>
        public Location FindLineIntersection(Location point1, double heading1, Location point2, double heading2)
        {
            // Converter lat/lon para metros (projeção plana aproximada)
            double lat1 = point1.Latitude * Math.PI / 180.0;
            double lon1 = point1.Longitude * Math.PI / 180.0;
            double lat2 = point2.Latitude * Math.PI / 180.0;
            double lon2 = point2.Longitude * Math.PI / 180.0;
            double R = 6371000; // Raio da Terra em metros

            double x1 = 0;
            double y1 = 0;
            double x2 = R * (lon2 - lon1) * Math.Cos(lat1);
            double y2 = R * (lat2 - lat1);

            double h1Rad = heading1 * Math.PI / 180.0;
            double h2Rad = heading2 * Math.PI / 180.0;

            // Equação paramétrica das linhas: P = P1 + t * D1, P = P2 + u * D2
            // t = ((x2 - x1) * D2y - (y2 - y1) * D2x) / (D1x * D2y - D1y * D2x)
            double dx1 = Math.Sin(h1Rad);
            double dy1 = Math.Cos(h1Rad);
            double dx2 = Math.Sin(h2Rad);
            double dy2 = Math.Cos(h2Rad);

            double denominator = (dx1 * dy2 - dy1 * dx2);
            if (Math.Abs(denominator) < 1e-10)
            {
                return new Location(0, 0, 0);
            }

            double t = ((x2 - x1) * dy2 - (y2 - y1) * dx2) / denominator;

            // Coordenadas cartesianas resultantes
            double intersectX = x1 + t * dx1;
            double intersectY = y1 + t * dy1;

            // Reverter para Latitude/Longitude (WGS84)
            double resultLat = point1.Latitude + (intersectY / R) * (180.0 / Math.PI);
            double resultLon = point1.Longitude + (intersectX / (R * Math.Cos(lat1))) * (180.0 / Math.PI);

            return new Location(resultLat, resultLon, 0);
        }
        /// <summary>
        /// Finds the center of the circle through three points by intersecting the perpendicular
        /// bisectors of p1-p2 and p2-p3 in meters around p2, then converting the result back to
        /// degrees.
        /// </summary>
        public Location FindArcCenter(Location p1, Location p2, Location p3)
        {
            double latRef = p2.Latitude * Math.PI / 180.0;
            double R = 6371000;

            double ax = R * (p1.Longitude - p2.Longitude) * Math.PI / 180.0 * Math.Cos(latRef);
            double ay = R * (p1.Latitude - p2.Latitude) * Math.PI / 180.0;
            double bx = 0;
            double by = 0;
            double cx = R * (p3.Longitude - p2.Longitude) * Math.PI / 180.0 * Math.Cos(latRef);
            double cy = R * (p3.Latitude - p2.Latitude) * Math.PI / 180.0;

            double midABx = (ax + bx) / 2.0;
            double midABy = (ay + by) / 2.0;
            double midBCx = (bx + cx) / 2.0;
            double midBCy = (by + cy) / 2.0;

            double slopeAB = (by - ay) / (bx - ax);
            double slopeBC = (cy - by) / (cx - bx);

            double perpSlopeAB = -1.0 / slopeAB;
            double perpSlopeBC = -1.0 / slopeBC;

            double dx = (perpSlopeAB * midABx - perpSlopeBC * midBCx + midBCy - midABy) / (perpSlopeAB - perpSlopeBC);
            double dy = perpSlopeAB * (dx - midABx) + midABy;

            double resLat = p2.Latitude + (dy / R) * (180.0 / Math.PI);
            double resLon = p2.Longitude + (dx / (R * Math.Cos(latRef))) * (180.0 / Math.PI);

            return new Location(resLat, resLon, 0);
        }
        /// <summary>
        /// Same turn-end construction as CtlComputeArcEnd, built on TurnRadiusMeters and
        /// DestinationPointArc, which give the same radius and the same points.
        /// </summary>
        public (Location arcEndPoint, double endHeading) ComputeArcEnd(Location start, double startHeadingTrueDeg, bool turnLeft, double turnAngleDeg, double groundspeedKt, double bankDeg)
        {
            double turnRadius = TurnRadiusMeters(groundspeedKt, bankDeg);
            double centerBrg = startHeadingTrueDeg + (turnLeft ? -90.0 : 90.0);
            var center = DestinationPointArc(start, centerBrg, turnRadius);
            double startBrgFromCenter = startHeadingTrueDeg + (turnLeft ? 90.0 : -90.0);
            double signedSweep = turnLeft ? -turnAngleDeg : turnAngleDeg;
            double endBrgFromCenter = startBrgFromCenter + signedSweep;
            var end = DestinationPointArc(center, endBrgFromCenter, turnRadius);
            double endHeading = NormalizeDeg(startHeadingTrueDeg + signedSweep);
            return (end, endHeading);
        }

        public Location DestinationPointArc(Location start, double bearingDeg, double distanceMeters)
        {
            double brng = DegreesToRadians(bearingDeg);
            double d = distanceMeters / 6378137.0;
            double lat1 = DegreesToRadians(start.Latitude);
            double lon1 = DegreesToRadians(start.Longitude);

            double sinLat1 = Math.Sin(lat1);
            double cosLat1 = Math.Cos(lat1);
            double sinD = Math.Sin(d);
            double cosD = Math.Cos(d);

            double lat2 = Math.Asin(sinLat1 * cosD + cosLat1 * sinD * Math.Cos(brng));
            double y = Math.Sin(brng) * sinD * cosLat1;
            double x = cosD - sinLat1 * Math.Sin(lat2);
            double lon2 = lon1 + Math.Atan2(y, x);
            lon2 = ((lon2 + 3 * Math.PI) % (2 * Math.PI)) - Math.PI;
            return new Location(RadiansToDegrees(lat2), RadiansToDegrees(lon2), 0);
        }

        /// <summary>
        /// Same level-turn radius as CtlTurnRadiusMeters, as an instance method: 150 kt at 25
        /// degrees bank gives about 1302 m.
        /// </summary>
        public double TurnRadiusMeters(double groundspeedKt, double bankDeg)
        {
            double Vms = groundspeedKt * 0.514444;
            double g = 9.80665;
            double bankRad = DegreesToRadians(bankDeg);
            return (Vms * Vms) / (g * Math.Tan(bankRad));
        }

        /// <summary>
        /// Wraps to 0 to 360 and handles negatives: -30 becomes 330.
        /// </summary>
        public double NormalizeDeg(double deg)
        {
            return (deg % 360 + 360) % 360;
        }

        /// <summary>
        /// Body that leSTARProcedures sends, serialized with the default System.Net.Http.Json
        /// options.
        /// </summary>
        public class StarRequest
        {
            public string DestIcao { get; set; }
            public string Runway { get; set; }
            public Location Origin { get; set; }
            public Location Destination { get; set; }
        }

        /// <summary>
        /// The private response classes mirror JSON objects of the form {"data": ...}. Those read
        /// with ReadFromJsonAsync or GetFromJsonAsync use the web defaults, which match property
        /// names without regard to case.
        /// </summary>
        private class AirportDataResponse
        {
            public string data { get; set; }
        }
        private class NavaidDataResponse
        {
            public string data { get; set; }
        }
        private class CountriesDataResponse
        {
            public IList<string> data { get; set; }
        }
        private class DataRefsDataResponse
        {
            public IList<DataRefsSql> data { get; set; }
        }
        private class SIDDataResponse
        {
            public IList<Transition> data { get; set; }
        }

        private class AiracDataResponse
        {
            public string data { get; set; }
        }
        private class ChartsDataResponse
        {
            public IList<ComboDataAll> data { get; set; }
        }
        private class AirportsRegionsDataResponse
        {
            public IList<string> data { get; set; }
        }
        private class AirportsByCountryDataResponse
        {
            public IList<LGravaNavRunw> data { get; set; }
        }
        private class SimBriefResponse
        {
            public IList<Transition> data { get; set; }
        }
        /// <summary>
        /// Target of GetAirportLocationInfo; properties missing from the JSON keep their initial
        /// values.
        /// </summary>
        public class AirportLocationInfo
        {
            public string CountryName { get; set; } = string.Empty;
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public string RegionName { get; set; } = string.Empty;
            public string IsoRegion { get; set; } = string.Empty;
        }
        /// <summary>
        /// Rows of comma-separated text, read by GetSTARSequence as six fields per waypoint and by
        /// GetSTARProcNamesByFix as procedure then transition.
        /// </summary>
        public class StarSequenceResponse
        {
            public List<string> data { get; set; } = new();
        }
        public class chartjustone
        {
            public string title { get; set; }
            public string link { get; set; }
        }
        /// <summary>
        /// A point in the local metric plane of ConvertToLocalMeters, given as X east and Y north
        /// of the origin in meters.
        /// </summary>
        public struct Point2D
        {
            public double X { get; set; }
            public double Y { get; set; }

            public Point2D(double x, double y)
            {
                X = x;
                Y = y;
            }
        }
        /// <summary>
        /// Filled by AnalyzeFlightTurn and read by FindArcEndPoint, InsertArcEndPointIntoMapList
        /// and DebugRansacPoints; as a struct, it is copied whenever it is passed.
        /// </summary>
        public struct TurnAnalysisResult
        {
            public bool TurnDetected { get; set; }
            public Location TurnTriggerWaypoint { get; set; }
            public Location VirtualArcCenter { get; set; }
            public double VirtualArcRadiusMeters { get; set; }
            public int PointsUtilizedInArc { get; set; }
            public double TurnAngleDegrees { get; set; }
            public double ArcDurationSeconds { get; set; }
        }
        /// <summary>
        /// One detected turn. StartIndex and EndIndex are inclusive indexes into the raw track,
        /// TurnAngleDegrees is the signed sum of the step turns, and Direction is 1 for right and
        /// -1 for left. As a struct, a changed copy must be written back, as MergeCloseTurnSegments
        /// does.
        /// </summary>
        public struct FlightTurnSegment
        {
            public int StartIndex { get; set; }
            public int EndIndex { get; set; }
            public double TurnAngleDegrees { get; set; }
            public int Direction { get; set; }
        }
        /// <summary>
        /// Result of CalculateMapView: the center of the points' bounding box and the chosen zoom
        /// index.
        /// </summary>
        public struct BestView
        {
            public Location center;
            public int zoom;

            public BestView(Location _center, int _zoom)
            {
                center = _center;
                zoom = _zoom;
            }
        }
    }
}
