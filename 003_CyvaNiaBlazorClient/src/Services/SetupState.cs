/*
 * Holds the client's setup choices as plain settable properties shared between components:
 * aircraft profile, simulator, airports, runways, regions and selected data variables. Setting a
 * property raises nothing on its own. Code that changes values calls NotifyStateChanged so that
 * OnChange subscribers update. Clear resets the airport, runway, region and variable data, then
 * notifies once.
 */
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Services
{
    public class SetupState
    {
        /// Storage key for the VATSIM login.
        public const string VatsimLoginStorageKey = "sfm.vatsim.login";

        /// Current simulator profile model.
        public string ProfileModel => SelectedAircraft;

        public bool ProfileAircraftFromSim { get; set; }
        /// <summary>
        /// SetupAirports sets this whenever it applies airports, and Clear does not reset it.
        /// </summary>
        public bool AirportsSetElsewhere { get; set; }
        public int MinRunwayMeters { get; set; }

        public event Action? OnChange;


        public string SelectedAircraft { get; set; } = string.Empty;
        public string ProfileAircraft { get; set; } = string.Empty;
        public bool FollowPhaseProfile { get; set; } = true;

        public string DepartureIcao { get; set; } = string.Empty;
        public string DestinationIcao { get; set; } = string.Empty;

        public string SelectedCountryDep { get; set; } = string.Empty;
        public string SelectedCountryArr { get; set; } = string.Empty;
        public string SelectedRegionDep { get; set; } = string.Empty;
        public string SelectedRegionArr { get; set; } = string.Empty;

        public List<string> DepartureRunways { get; set; } = new();
        public List<string> ArrivalRunways { get; set; } = new();
        public string SelectedDepartureRunway { get; set; } = string.Empty;
        public string SelectedArrivalRunway { get; set; } = string.Empty;

        public List<string> RegionsDep { get; set; } = new();
        public List<string> SimBriefFP { get; set; } = new();
        public List<string> RegionsArr { get; set; } = new();

        public string ComputerLocation { get; set; } = "Local";
        public string SelectedSimulator { get; set; } = "MSFS";
        public string RunwayFilter { get; set; } = "Greater";

        public List<DataRefsSql> DataRefs { get; set; } = [];
        public List<DataRefsSelSql> SelectedVariables { get; set; } = [];

        public string VariableProfileName { get; set; } = "";

        /// <summary>
        /// Invokes subscribers synchronously on the caller's thread and does nothing when there are
        /// none.
        /// </summary>
        public void NotifyStateChanged() => OnChange?.Invoke();

        /// <summary>
        /// Aircraft and profile fields, simulator, computer location, runway filter, SimBriefFP,
        /// MinRunwayMeters and both flags keep their values.
        /// </summary>
        public void Clear()
        {
            DepartureIcao = string.Empty;
            DestinationIcao = string.Empty;
            SelectedCountryDep = string.Empty;
            SelectedCountryArr = string.Empty;
            SelectedRegionDep = string.Empty;
            SelectedRegionArr = string.Empty;
            // The lists are emptied in place, so any code still holding these list objects sees
            // them empty too.
            DepartureRunways.Clear();
            ArrivalRunways.Clear();
            SelectedDepartureRunway = string.Empty;
            SelectedArrivalRunway = string.Empty;
            RegionsDep.Clear();
            RegionsArr.Clear();
            DataRefs.Clear();
            SelectedVariables.Clear();
            VariableProfileName = "";
            NotifyStateChanged();
        }
    }
}
