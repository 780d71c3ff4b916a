using System;
using System.Collections.Generic;
using CyvaNia.Shared;

namespace CyvaNia.Shared
{
    /// <summary>
    /// Process-wide mutable state with no locking; concurrent readers and writers must coordinate
    /// on their own.
    /// </summary>
    public static class MyGlobalsConn
    {
        public static double GlobalHeadTarget = 0;   // Value specified in flight plan
        public static double GlobalSpeedTarget = 0;  // Value specified in flight plan
        public static bool ctlpause = false;   // Controller in pause
        public static double runwayDestTHead = 0;    // Runway heading 
        public static int HeadBefore = 0;    // Heading before change
        public static int SpeedBefore = 0;   // Speed before change
        public static int AltitudeBefore = 0;// Altitude before change
        public static double HeadAfter = 0;  // Heading after change 
        public static string AutoType;    // Flight plan defined directions and altitude
        public static string aipfrg;    // Full performance 
        public static string htmlAIS;
        public static string ICAOcalibrate;    // Flight plan has an airport
        public static string countries;    // All countries where airports have been found
        public static string starproc;    // Flight plan defined directions and altitude to arrive at the runway threshold
        public static string iapproc;    // Flight plan defined directions and altitude to arrive at the approach point
        public static string sidproc;
        public static string ipaddrSF;
        public static string nortesul;
        public static string cruisealtitude;
        public static DateTime lastmessageDT;
        /// <summary>
        /// Location is a struct, so changing a member of a copy taken from this field leaves the
        /// global unchanged.
        /// </summary>
        public static Location MyActualLocation = new();// Actual airplane position
        public static Location LocTargetGlob = new();  // Target position
        /// <summary>
        /// Keyed by name together with region, because the same fix name can occur in different
        /// regions.
        /// </summary>
        public static Dictionary<(string name, string region), (double lat, double lon, int alt)> FixCoords = new Dictionary<(string name, string region), (double lat, double lon, int alt)>();
        public static Dictionary<(string name, string region), (double lat, double lon, int alt)> FixCoordsRestr = new Dictionary<(string name, string region), (double lat, double lon, int alt)>();
        public static List<Location> Locarcheadings = new List<Location>();  // Points on the runway when airplane is at ground
        /// <summary>
        /// Reassigning these lists, rather than clearing them, leaves any holder of the old
        /// reference with stale data.
        /// </summary>
        public static List<xplane11fml.Waypoint> waypointsF = new List<xplane11fml.Waypoint>(); // Actual flight plan
        public static double distref = 0;  // Distance from an airplane to the flight plan lateral route
        public static string computername = "";
        public static bool itching = false;          // Cross Track distances are increasing
        public static bool turnLeft = false;         
        public static bool bank = false;             //before there is a change in direction
        public static int bankdeg = 0;               //before there is a change in direction
        public static string PaisReverse;        // Country where aircraft currently is located as needed by getreversed
        public static string RegiaoReverse;      // Region where aircraft currently is located as needed by getreversed
        public static string PaisNeutral;
        public static string PaisOrigem;         // Origin airport country ( -1 )
        public static string PaisDestino;        // Destination airport country( -1 )
        public static string Regiao;             // Airport Region
        public static string myassembly;         // RunwaysLibrary
        public static string IsoCountry;	     // Iso country runway
        public static string IsoCountryDep;	     // Iso country of departure airport
        public static string IsoCountryArr;	     // Iso country of arrival airport
        public static List<LGravaNavFP> retornaGPXM = new List<LGravaNavFP>();   // Flight plan stored in Nav database (FP)
        public static List<string> allcountries = new List<string>(); // All countries where airports have been found
        public static List<ComboDataAll> LChartImg = new List<ComboDataAll>(); // Airport chart images
        public static List<PlaceMark> placemarksG = new List<PlaceMark>();  // Airport chart image points
        public static int wpindex;               // Waypoint index
        public static bool Nav;                  // He decided to navigate on the World Map
        public static bool originFP = false;     // Whether there is an origin airport or not
        public static int distancontrole;        // Distance before controller is activated
        public static int distanapproach;        // Distance before approach controller is activated
        /// <summary>
        /// These object fields start null and carry no type; each reader must cast them and handle
        /// null.
        /// </summary>
        public static object myclient = null; 
        public static bool ipverified = false;
        public static object airwimg = null; 
        public static object mylocationsOCR = null; 
        public static object locationsValida = null; 
        public static object locationsCont = null; 
        public static int runwayindice = 0;
        public static object MyPoints = null; 
        public static bool vemdesimulaG = false;                 
        public static Location LocUltPonto = new Location();
        public static int movpoints = 0;         // Flight plan points used to generate the flight plan graphic
        public static string debug = "no";
        public static Location LocMaxPonto = new Location();
        public static int maxaltitudegraph = 0;
        public static Location LocPrimPonto = new Location();
        public static string primobstaculo = "";
        public static double metersbeforeinicgraph = 0;
        public static string airlinername = "";                   // Formerly empresaV
        public static string aircraftTitle = "";                  // Same as ActAircraft
        public static bool inside100 = false;                     // Verifies whether or not it has already entered the 100 km radius
        public static bool simconnected = false;                  // Simulator is connected
        public static bool simfirsttime = true;                  // Simulator has been opened for the first time
        public static string MyFPDfp = "";   // Flight plan as it was sent from publisher.py
        public static bool alterouhead = true;
        public static bool startAI = false;             // Intelligence changes in flight plan points.
        public static bool vemderunwayamarela = false;  // Is Loading from specific place
        public static bool vemderunwayamarelaMM = false;  // Is Loading from MM specific place
        public static bool vemderunwayamarelaFP = false;  // Is Loading from FP specific place
        public static string workfolder = "";
        public static string runwayupdated = "";
        public static string ficheiroloaded = "";
        public static string ficheiroloadedfullpath = "";
        public static string headset = "";
        public static string tipoaircraft = "";      // Type of aircraft / Light / Jet
        public static int altgenerated = 0;         // Cruising level in the flight plan
        public static int speedflightplan = 0;      // Initial commercial indicated airspeed defined in the flight plan
        public static int altituderef = 0;          // Altitude ref controller
        public static string runwayArr = "";        // Last runway used for landing
        public static int runwaylen = 0;            // Airport distance descend
        public static int numengines = 0;           // Number of plane engines
        public static int alturagen = 0;            // Inital Airplane Altitude
        public static string myvar11 = "";
        public static string myvar12 = "";
        public static string myvar13 = "";
        public static string myvar14 = "";
        public static string myvar15 = "";
        public static string myvar16 = "";
        public static string myvar17 = "";
        public static string myvar18 = "";
        public static string myvar19 = "";
        public static string myvar20 = "";
        public static string myvar21 = "";
        public static string myvar22 = "";
        public static string myvar23 = "";
        public static string myvar24 = "";
        public static string myvar25 = "";
        public static string myvar26 = "";
        public static string myvar27 = "";
        public static string myvar28 = "";
        public static string myvar29 = "";
        public static string myvar30 = "";
        public static string tvar7 = "";
        public static string tvar8 = "";
        public static string tvar9 = "";
        public static string tvar10 = "";
        public static string tvar11 = "";
        public static string tvar12 = "";
        public static string tvar13 = "";
        public static string tvar14 = "";
        public static string tvar15 = "";
        public static string tvar16 = "";
        public static string tvar17 = "";
        public static string tvar18 = "";
        public static string tvar19 = "";
        public static string tvar20 = "";
        public static string tvar21 = "";
        public static string tvar22 = "";
        public static string tvar23 = "";
        public static string tvar24 = "";
        public static string tvar25 = "";
        public static string tvar26 = "";
        public static string tvar27 = "";
        public static string tvar28 = "";
        public static string tvar29 = "";
        public static string tvar30 = "";
        public static string Fonte = "USA";
        public static bool todosaeroportos = false;
        public static bool descidafinal = false;     // Arrived 25kms before destination
        public static bool last10kms = false;            // Verifies when he drops from 10 kms
        public static bool mudouwp = false;          // Verifies when it has changed waypoint
        public static bool autogenBool = false;      // Useful when initializing vars , the phase auto has to be checked if exists
        public static double tempoporgraficoest = 0; // Time of flight expected by the graph -- data points being read
        public static string sessionkey = "";
        public static string sessionkeyMM = "";
        public static string cultur = "";               // Language
        public static string dispcom = "D";              // Display Dynamics for Desktop D or MiniDisplay M
        public static System.Data.DataTable dt = new System.Data.DataTable(); // Global
        public static System.Data.DataTable dtUSA = new System.Data.DataTable(); // Global
        public static List<LGravaNavRunw> sharedlista = new List<LGravaNavRunw>();
        public static List<LGravaNavRunw> sharedlistaUSA = new List<LGravaNavRunw>();
        public static System.Collections.Generic.IReadOnlyList<xplane11fml.Item> allairportsUSA = null;
        public static System.Collections.Generic.IReadOnlyList<xplane11fml.Item> allairports = null; // Runways Database   
        public static List<int> distancias = new List<int> { };
        public static List<int> speeds = new List<int> { };
        public static object myConn = null;
        /// <summary>
        /// Starts at 50000.
        /// </summary>
        public static int graphdist = 50000;
        public static string empresa = "";
        public static string airportorigin = ""; 
        public static string airportdestino = ""; 
        public static string airportdestinoName = ""; 
        public static string airportdestinoSemPlano = "";
        public static Location LOCairportdestinoSemPlano = new Location();
        public static Location LOCairportdestino = new Location();
        public static Location LOCairportorigem = new Location();
        public static Location LOCairportGroup = new Location();              // Location of the group object from simconnect      
        public static Location FPDLocation = new Location();
        public static string FileName = "";
        public static string mensagemrecebida = "";
        public static string ObbeBexName = "";
        public static bool nonextid = false;
        public static double widscr = 0;
        public static double heiscr = 0;
        public static double altabovesea = 0;
        public static string DepartureIcao = ""; 
        public static string ArrivalIcao = ""; 
        /// <summary>
        /// NaN means no arrival position has been set. Test with double.IsNaN, because NaN == NaN
        /// is false.
        /// </summary>
        public static double ArrivalLat = double.NaN;
        public static double ArrivalLon = double.NaN;
        public static bool acturunway = false;      // from login - windows - check/update runways capability
        public static string server = ""; 
        public static string EntConString = ""; 
        /// <summary>
        /// Starts as two spaces, not empty, so a check for empty or null will not treat it as
        /// unset.
        /// </summary>
        public static string gaccount = "  ";       // from login - google account
        /// <summary>
        /// Also starts as two spaces.
        /// </summary>
        public static string dtref = "  ";           // datetime now string
        public static string fileslocation = "";
        public static string user = ""; 
        public static bool jaleuamensagem = false;
        public static bool shit = false;                // flag para saber se a janela vai ser escondida
        public static bool paused = false;              // inputs snapshot when simulator is paused
        public static bool mudoudepais = false;
        public static bool segundavez = false;
        public static bool vemdeatualizforcada = false;
        public static string elevnome = "";         // Elevation data
        public static string georeversed = "";      // Georeversed data returned from API or updated elevation database
        public static bool paratudo = false;
        public static bool vemdeoutropais = false;
    }
}
