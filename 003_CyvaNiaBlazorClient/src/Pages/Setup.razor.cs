using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;

namespace CyvaNiaBlazorClient.Pages;

/// <summary>
/// The Setup tab: simulator, aircraft, and the departure and destination airports with their
/// runways, all kept in SetupState.
/// </summary>
public partial class Setup
{
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private Utils UtilsSvc { get; set; } = null!;
    [Inject] private SetupState SetupState { get; set; } = null!;
    [Inject] private AirportState AirportState { get; set; } = null!;
    [Inject] private SetupAirports SetupAirports { get; set; } = null!;

    private List<string> _countries = new();
    private List<LGravaNavRunw> _depAirports = new();
    private List<LGravaNavRunw> _arrAirports = new();

    protected override async Task OnInitializedAsync()
    {
        _countries = await UtilsSvc.lecountries(Http);
        // The choices live in SetupState, so a return to the tab lists the airports again.
        await LoadShownAirportsAsync();
    }

    private async Task LoadShownAirportsAsync()
    {
        if (SetupState.SelectedCountryDep.Length > 0) await LoadAirportsAsync(true);
        if (SetupState.SelectedCountryArr.Length > 0) await LoadAirportsAsync(false);
    }

    /// <summary>
    /// The runway length filter narrows the airport lists already shown, so they are loaded again.
    /// </summary>
    private async Task OnRunwayFilterAsync(Action set)
    {
        set();
        await LoadShownAirportsAsync();
        SetupState.NotifyStateChanged();
    }

    private void Set(Action set)
    {
        set();
        SetupState.NotifyStateChanged();
    }

    private async Task OnCountryAsync(bool departure, string country)
    {
        var regions = await UtilsSvc.leRegions(Http, country);
        if (departure) { SetupState.SelectedCountryDep = country; SetupState.RegionsDep = regions; SetupState.SelectedRegionDep = ""; }
        else { SetupState.SelectedCountryArr = country; SetupState.RegionsArr = regions; SetupState.SelectedRegionArr = ""; }
        await LoadAirportsAsync(departure);
        SetupState.NotifyStateChanged();
    }

    private async Task OnRegionAsync(bool departure, string region)
    {
        if (departure) SetupState.SelectedRegionDep = region;
        else SetupState.SelectedRegionArr = region;
        await LoadAirportsAsync(departure);
        SetupState.NotifyStateChanged();
    }

    /// <summary>
    /// The airports of the side's country and region; AirportState keeps the last list loaded.
    /// </summary>
    private async Task LoadAirportsAsync(bool departure)
    {
        await AirportState.LoadAsync(Http, UtilsSvc,
            departure ? SetupState.SelectedCountryDep : SetupState.SelectedCountryArr,
            SetupState.DepartureIcao, SetupState.DestinationIcao,
            departure ? SetupState.SelectedRegionDep : SetupState.SelectedRegionArr,
            SetupState.RunwayFilter == "Smaller", SetupState.MinRunwayMeters);
        var airports = AirportState.Airports.DistinctBy(a => a._ident).ToList();
        if (departure) _depAirports = airports;
        else _arrAirports = airports;
    }

    /// <summary>
    /// An airport of another country (a typed ICAO) sets that side's country and region, so its region and
    /// airport lists are loaded again.
    /// </summary>
    private async Task OnAirportAsync(bool departure, string icao)
    {
        string country = departure ? SetupState.SelectedCountryDep : SetupState.SelectedCountryArr;
        await SetupAirports.SetAsync(departure ? icao : SetupState.DepartureIcao, departure ? SetupState.DestinationIcao : icao,
            SetupState.SelectedArrivalRunway, SetupState.SelectedDepartureRunway);
        string now = departure ? SetupState.SelectedCountryDep : SetupState.SelectedCountryArr;
        if (now == country) return;
        var regions = await UtilsSvc.leRegions(Http, now);
        if (departure) SetupState.RegionsDep = regions;
        else SetupState.RegionsArr = regions;
        await LoadAirportsAsync(departure);
        SetupState.NotifyStateChanged();
    }

    private Task OnRunwayAsync(bool departure, string runway) =>
        SetupAirports.SetAsync(SetupState.DepartureIcao, SetupState.DestinationIcao,
            departure ? SetupState.SelectedArrivalRunway : runway, departure ? runway : SetupState.SelectedDepartureRunway);
}
