/*
 * Page code for the upcoming-events list: it fetches the events, filters them by network and
 * search text, and, when one is chosen, stores it in the shared EventTrafficState and starts
 * several independent lookups for it. These lookups cover ATC bookings in the event window,
 * runways and ATIS runways in use per route, approaches for the arrival runway, and SIDs and STARs
 * matching the first and last fixes of each filed route. Their results go into per-route
 * dictionaries keyed by the route object and are re-rendered as each reply arrives. Replies that
 * land after the chosen event changed are dropped by comparing the event reference with
 * Traffic.Selected or _checkedFor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNiaBlazorClient.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages
{
	/// <summary>
	/// Events - the list of upcoming network events, read through GET api/Events/upcoming. Clicking an
	/// event saves it as the chosen one into the shared EventTrafficState and starts the ATC booking
	/// and route checks for it.
	/// </summary>
	[Route("/events")]
	public partial class Events : ComponentBase, IDisposable
	{
		[Inject] private HttpClient Http { get; set; } = null!;
		[Inject] private IJSRuntime JS { get; set; } = null!;
		[Inject] private ISnackbar Snackbar { get; set; } = null!;
		[Inject] private IDialogService DialogService { get; set; } = null!;
		[Inject] private NavigationManager Navigation { get; set; } = null!;
		[Inject] private SetupState SetupState { get; set; } = null!;
		[Inject] private global::CyvaNia.Shared.Utils UtilsSvc { get; set; } = null!;
		[Inject] private EventTrafficState Traffic { get; set; } = null!;
		[Inject] private FlightPlanState FlightPlanState { get; set; } = null!;
		[Inject] private MapState MapState { get; set; } = null!;

		private bool _xpBusy;
		private bool _xpError;

		private const bool CanRecord = false;

		private bool _comparing;
		private const double DesktopSilentHours = 12;
		private DesktopAliveDto? _desktopAlive;
		private bool _healthOpen;
		private bool _healthBusy;
		private RecordingHealthDto? _health;

		private bool _autoRecord;

		private bool _atcLoading;
		/// <summary>
		/// The event whose route checks were last started, compared by reference, so a different
		/// instance of the same event counts as new.
		/// </summary>
		private NetworkEvent? _checkedFor;
		/// <summary>
		/// Starts at MinValue so the first RefreshRunwaysIfDue call is due until a runway read sets
		/// it.
		/// </summary>
		private DateTime _runwaysCheckedAt = DateTime.MinValue;

		protected override async Task OnInitializedAsync()
		{
			// Subscribed before anything is loaded so changes to the chosen event made during the
			// fetch are not missed.
			Traffic.Changed += OnTrafficChanged;
			try
			{
				// These loads are started without awaiting, so they run alongside the event list
				// fetch below.
				LoadXpFolderAsync();
				LoadDesktopAliveAsync();
				if (Traffic.Selected is { } selected)
					_xpAirports = string.Join(" ", EventAirports(selected));

				if (Edition.IsCommunity)
					LoadSiteReportsAsync();

				var upcoming = await Http.GetFromJsonAsync<List<NetworkEvent>>("api/Events/upcoming");
				// A null reply becomes an empty list; any exception from the fetch or from
				// LoadRecordingsAsync ends up in _loadError instead, and _loading is cleared
				// either way.
				_events = upcoming ?? new List<NetworkEvent>();
				Console.WriteLine($"[Events] {_events.Count} upcoming events");
				await LoadRecordingsAsync();
			}
			catch (Exception ex)
			{
				_loadError = "The event lists could not be read: " + ex.Message;
			}
			finally
			{
				_loading = false;
			}
		}

		/// <summary>
		/// Keeps events ending after midnight UTC two days ago: one that ended yesterday at noon
		/// stays, one that ended three days ago at 23:00 is dropped. An empty _network means all
		/// networks; the search matches title and airports as substrings but route ends only as
		/// whole codes, all ignoring case.
		/// </summary>
		private IEnumerable<NetworkEvent> Filtered => _events.Where(e =>
			e.EndUtc > DateTime.UtcNow.Date.AddDays(-2)
			&& (_network == "" || e.Network == _network)
			&& (string.IsNullOrWhiteSpace(_search)
				|| e.Title.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase)
				|| e.Airports.Any(a => a.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase))
				|| e.Routes.Any(r => r.Departure.Equals(_search.Trim(), StringComparison.OrdinalIgnoreCase)
					|| r.Arrival.Equals(_search.Trim(), StringComparison.OrdinalIgnoreCase))));

		private void Select(NetworkEvent ev)
		{
			// Must come first: LoadAtcBookingsAsync compares its reply against Traffic.Selected to
			// drop stale results.
			Traffic.Select(ev);
			_xpAirports = string.Join(" ", EventAirports(ev));
			_xpResult = "";
			Console.WriteLine($"[Events] chosen: {ev.Network} {ev.Title}");
			LoadAtcBookingsAsync(ev);
			// CheckRoutesAsync sets _checkedFor before its first await, so the OnParametersSet
			// that follows does not start these checks a second time.
			CheckRoutesAsync(ev);
			// The recordings reload is not awaited; the continuation re-renders on the renderer's
			// context once it completes.
			_ = LoadRecordingsAsync().ContinueWith(_ => InvokeAsync(StateHasChanged));
		}

		/// <summary>Starts the checks for the chosen event when it is not the one last checked.</summary>
		protected override void OnParametersSet()
		{
			if (Traffic.Selected is { } ev && !ReferenceEquals(_checkedFor, ev))
			{
				LoadAtcBookingsAsync(ev);
				CheckRoutesAsync(ev);
			}
		}

		/// <summary>
		/// ATC likelihood for procedure study: which arrival positions are booked for each destination
		/// of the chosen event. APP or DEP booked means vectors are likely; only area control booked
		/// means the procedures may be vectored or cleared; nothing booked means the STAR and the
		/// approach are flown.
		/// </summary>
		private IEnumerable<(string Icao, string Text, string Color)> RestrictionStudyHints(NetworkEvent ev)
		{
			// Destinations come from the routes, uppercased and deduplicated; an event without
			// route arrivals falls back to all its airports.
			var arrivals = ev.Routes.Select(r => r.Arrival).Where(a => !string.IsNullOrWhiteSpace(a))
				.Select(a => a.ToUpperInvariant()).Distinct().ToList();
			if (arrivals.Count == 0) arrivals = EventAirports(ev).ToList();

			foreach (var icao in arrivals)
			{
				var approach = _atc.Where(b => b.Position.StartsWith(icao + "_")
					&& FacilityOf(b) is "APP" or "DEP").Select(b => b.Position).Distinct().ToList();
				// Area control is matched by the ICAO's first two letters, so for EDDF any CTR or
				// FSS position beginning with "ED" counts.
				var area = _atc.Where(b => b.Position.StartsWith(icao.Substring(0, 2))
					&& FacilityOf(b) is "CTR" or "FSS").Select(b => b.Position).Distinct().ToList();

				if (approach.Count > 0)
					yield return (icao, string.Join(", ", approach) + " booked: vectors are likely - few STARs and approaches flown to the end", "#b26a00");
				else if (area.Count > 0)
					yield return (icao, "no APP booked, " + string.Join(", ", area) + " above it: the area control may vector or clear the procedures", "#455a64");
				else
					yield return (icao, "no APP or area control booked: the STAR and the approach are flown - good for the restriction study", "#2e7d32");
			}
		}

		/// <summary>
		/// The ATC bookings for the event's airports within the event's time window.
		/// </summary>
		private async Task LoadAtcBookingsAsync(NetworkEvent ev)
		{
			// Cleared and rendered before the request so bookings of the previously chosen event
			// are not shown while loading.
			_atc = new();
			_atcMessage = "";
			_atcLoading = true;
			StateHasChanged();
			try
			{
				var airports = string.Join(',', EventAirports(ev));
				// Times are sent in round-trip ("o") format and every value is URL-escaped.
				var url = $"api/Events/atc-bookings?startUtc={Uri.EscapeDataString(ev.StartUtc.ToString("o"))}&endUtc={Uri.EscapeDataString(ev.EndUtc.ToString("o"))}&airports={Uri.EscapeDataString(airports)}&network={Uri.EscapeDataString(ev.Network)}";
				var resp = await Http.GetAsync(url);
				if (resp.IsSuccessStatusCode)
				{
					var list = await resp.Content.ReadFromJsonAsync<List<AtcBookingDto>>();
					// A reply that lands after the user chose another event stops before _atc is
					// written; the flag and re-render in finally still run.
					if (!ReferenceEquals(Traffic.Selected, ev)) return;
					_atc = list ?? new();
				}
				else
				{
					// On a non-success status the reply body itself is shown as the message.
					var message = await resp.Content.ReadAsStringAsync();
					if (!ReferenceEquals(Traffic.Selected, ev)) return;
					_atcMessage = message;
				}

				Console.WriteLine($"[Events] {_atc.Count} ATC booking(s) for {ev.Title}");
			}
			catch (Exception ex)
			{
				_atcMessage = "ATC bookings unavailable: " + ex.Message;
			}
			finally
			{
				_atcLoading = false;
				await InvokeAsync(StateHasChanged);
			}
		}


		/// <summary>
		/// The aircraft type code out of an event's title and description, blank when none is found.
		/// </summary>
		private static string AircraftOf(NetworkEvent ev)
		{
			// Searches title plus description uppercased and returns the first whole-word type
			// code, so "A320 day" gives "A320" and "B738" matches the B7 pattern.
			var match = Regex.Match((ev.Title + " " + ev.Description).ToUpperInvariant(),
				@"\b(A3[0-9]{2}[A-Z0-9]?|A2[0-9]N|B7[0-9]{2}|B3[0-9]M|B[0-9]{2}M|E1[0-9]{2}|E[0-9]{3}|CRJ[0-9]{1,2}|AT[0-9]{2}|DH8[A-D]|C[0-9]{3}|PC12|TBM[0-9]|KODI)\b");
			return match.Success ? match.Value : "";
		}

		private async Task LoadRoutePlanAsync(NetworkEvent ev, NetworkEventRoute r)
		{
			var plan = new RoutePlan { Aircraft = AircraftOf(ev), RouteText = r.Route ?? "" };
			try
			{
				// Airport-only routes may have a blank departure, in which case only arrival
				// runways are read.
				if (r.Departure.Length > 0)
					plan.DepRunways = await Http.GetFromJsonAsync<List<string>>($"api/Runways/{Uri.EscapeDataString(r.Departure)}") ?? new();
				plan.ArrRunways = await Http.GetFromJsonAsync<List<string>>($"api/Runways/{Uri.EscapeDataString(r.Arrival)}") ?? new();
			}
			catch (Exception ex)
			{
				plan.AtisNote = "Runways could not be read: " + ex.Message;
			}
			// The plan is stored even when the runway read failed, carrying the failure in
			// AtisNote.
			_plans[r] = plan;
			await RunwaysInUseAsync(ev, r, plan);
		}

		/// <summary>
		/// The runways in use at the route's two airports, read from the ATIS reports of the event's
		/// network. Runways the user picked are kept; a new arrival runway reloads the approaches.
		/// </summary>
		private async Task RunwaysInUseAsync(NetworkEvent ev, NetworkEventRoute r, RoutePlan plan)
		{
			var dep = r.Departure.ToUpperInvariant();
			var arr = r.Arrival.ToUpperInvariant();
			var query = "network=" + Uri.EscapeDataString(ev.Network)
				+ "&airports=" + Uri.EscapeDataString(string.Join(",", new[] { dep, arr }.Where(a => a.Length > 0)));

			var atis = new List<RunwayInUseDto>();
			try
			{
				atis = await Http.GetFromJsonAsync<List<RunwayInUseDto>>("api/Events/runways-in-use?" + query) ?? new List<RunwayInUseDto>();
			}
			catch (Exception ex)
			{
				// A failed ATIS read is only logged; the runways below are then worked out from an
				// empty list.
				Console.WriteLine("[Events] ATIS runways: " + ex.Message);
			}

			(string, string, string) depInUse = dep.Length > 0 ? RunwayFor(dep, false, atis) : ("", "", "");
			(string, string, string) arrInUse = RunwayFor(arr, true, atis);
			// Kept to tell afterwards whether the arrival runway really changed.
			var previousArrRunway = plan.ArrRunway;

			// A runway the user picked is never overwritten by the ATIS one; the notes still get
			// the ATIS text plus MismatchNote for both.
			if (!plan.DepPicked)
				plan.DepRunway = depInUse.Item1;
			if (!plan.ArrPicked)
				plan.ArrRunway = arrInUse.Item1;
			plan.DepFrom = depInUse.Item2;
			plan.DepNote = depInUse.Item3 + MismatchNote(plan.DepRunway, depInUse.Item1);
			plan.ArrFrom = arrInUse.Item2;
			plan.ArrNote = arrInUse.Item3 + MismatchNote(plan.ArrRunway, arrInUse.Item1);
			_runwaysCheckedAt = DateTime.UtcNow;

			// Approaches are reloaded only on a real, non-blank arrival runway change; otherwise
			// only a re-render is needed.
			if (plan.ArrRunway != previousArrRunway && plan.ArrRunway.Length > 0)
				await LoadApproachesAsync(r, plan);
			else
				await InvokeAsync(StateHasChanged);
		}

		private void RefreshRunwaysIfDue()
		{
			// Throttled to once per two minutes per page.
			if (Traffic.Selected is not { } ev || DateTime.UtcNow - _runwaysCheckedAt < TimeSpan.FromMinutes(2))
				return;

			// The timestamp is set before the reads start, so calls made while they are in flight
			// do not start another round.
			_runwaysCheckedAt = DateTime.UtcNow;
			foreach (var (route, plan) in _plans.ToList())
				RunwaysInUseAsync(ev, route, plan);
		}

		private async Task LoadApproachesAsync(NetworkEventRoute r, RoutePlan plan)
		{
			// Cleared first, so a runway with no approaches ends with an empty list and a blank
			// choice.
			plan.Approaches = new List<string>();
			plan.Approach = "";
			if (plan.ArrRunway.Length > 0)
			{
				try
				{
					plan.Approaches = await Http.GetFromJsonAsync<List<string>>(
						"api/Transition/approach/by-runway/" + Uri.EscapeDataString(r.Arrival) + "/" + Uri.EscapeDataString(plan.ArrRunway)) ?? new List<string>();
				}
				catch (Exception ex)
				{
					Console.WriteLine($"[Events] approaches {r.Arrival} {plan.ArrRunway}: {ex.Message}");
				}

				// When nothing is listed for the runway, all instrument approaches of the airport
				// are offered, deduplicated and sorted.
				if (plan.Approaches.Count == 0)
				{
					try
					{
						var rows = await Http.GetFromJsonAsync<SidRowsDto>("api/PROC/GetIAPProcedures/" + Uri.EscapeDataString(r.Arrival) + "/ALL");
						plan.Approaches = (rows?.Data ?? new List<SidRowDto>())
							.Select(x => x.Proc).Where(p => p.Length > 0).Distinct().OrderBy(p => p).ToList();
					}
					catch (Exception ex)
					{
						Console.WriteLine("[Events] approaches " + r.Arrival + ": " + ex.Message);
					}
				}

				// Prefers the first approach starting with "I": ["R25R", "I25R"] gives "I25R";
				// otherwise the first entry or blank.
				plan.Approach = plan.Approaches.FirstOrDefault(p => p.StartsWith("I")) ?? plan.Approaches.FirstOrDefault() ?? "";
			}
			await InvokeAsync(StateHasChanged);
		}

		private async Task OnFromChanged(NetworkEventRoute r, string icao)
		{
			// Input is trimmed and uppercased, so " eddm" becomes "EDDM"; an unchanged value or no
			// chosen event does nothing.
			icao = (icao ?? "").Trim().ToUpperInvariant();
			if (icao == r.Departure || Traffic.Selected is not { } ev)
				return;

			// The route object itself is changed: only a four-letter code different from the
			// arrival is accepted, anything else such as "EDD" blanks the departure.
			r.Departure = icao.Length == 4 && icao != r.Arrival ? icao : "";
			var arrPicked = _plans.TryGetValue(r, out var old) && old.ArrPicked;
			await LoadRoutePlanAsync(ev, r);
			// The rebuilt plan keeps the previous route text and aircraft, and the arrival runway
			// and approach only if the user had picked them.
			if (old != null && _plans.TryGetValue(r, out var plan))
			{
				plan.RouteText = old.RouteText;
				plan.Aircraft = old.Aircraft;
				if (arrPicked)
				{
					plan.ArrRunway = old.ArrRunway;
					plan.ArrPicked = true;
					plan.Approaches = old.Approaches;
					plan.Approach = old.Approach;
				}
			}
		}

		private async Task OnArrRunwayPicked(NetworkEventRoute r, string runway)
		{
			if (!_plans.TryGetValue(r, out var plan))
				return;

			plan.ArrRunway = runway;
			// Marked as picked so later ATIS refreshes leave this runway in place.
			plan.ArrPicked = true;
			await LoadApproachesAsync(r, plan);
		}

		private async Task CheckRoutesAsync(NetworkEvent ev)
		{
			// Set before any await so stale route-check replies can be recognised and
			// OnParametersSet does not repeat this call.
			_checkedFor = ev;
			_routeChecks.Clear();
			_plans.Clear();

			foreach (var route in ev.Routes.Where(r => !string.IsNullOrWhiteSpace(r.Departure) && !string.IsNullOrWhiteSpace(r.Arrival)))
				LoadRoutePlanAsync(ev, route);

			var evAirports = EventAirports(ev).ToList();
			// Only events without routes get airport routes: one airport gives a route from it to
			// itself, two give each airport as the departure of the other ([EGLL, LFPG] gives LFPG
			// to EGLL and EGLL to LFPG), three or more give blank departures.
			_airportRoutes = ev.Routes.Count > 0
				? new List<NetworkEventRoute>()
				: evAirports.Select(a => new NetworkEventRoute
				{
					Departure = evAirports.Count switch
					{
						1 => a,
						2 => evAirports.First(x => x != a),
						_ => ""
					},
					Arrival = a
				}).ToList();

			foreach (var route in _airportRoutes)
			{
				LoadRoutePlanAsync(ev, route);
				LoadChartPackInputsAsync(ev, route);
			}

			// Filed route strings are checked one after another, each awaited.
			foreach (var route in ev.Routes.Where(r => !string.IsNullOrWhiteSpace(r.Route)))
				await CheckRouteAsync(ev, route, route.Route);
		}

		private async Task OnBriefingRouteChanged(NetworkEventRoute r, RoutePlan plan, string text)
		{
			plan.RouteText = text ?? "";
			if (Traffic.Selected is not { } ev)
				return;

			// The old check is dropped first; a new one runs only for non-blank text and a
			// four-letter departure.
			_routeChecks.Remove(r);
			if (plan.RouteText.Trim().Length > 0 && r.Departure.Length == 4)
				await CheckRouteAsync(ev, r, plan.RouteText);
			else
				await InvokeAsync(StateHasChanged);
		}

		private async Task CheckRouteAsync(NetworkEvent ev, NetworkEventRoute r, string route)
		{
			// Only 2–5 letter tokens count, so airways with digits drop out: "DCT KONAN UL607
			// NUDNA" gives first fix KONAN and last fix NUDNA.
			var fixes = Regex.Matches(route.ToUpperInvariant(), @"\b[A-Z]{2,5}\b")
				.Select(m => m.Value)
				.Where(t => t != r.Departure && t != r.Arrival && t != "DCT" && t != "SID" && t != "STAR")
				.ToList();
			if (fixes.Count == 0)
				return;

			var first = fixes[0];
			var last = fixes[fixes.Count - 1];
			var sids = new List<string>();
			var stars = new List<string>();
			var error = "";
			try
			{
				var sidRows = await Http.GetFromJsonAsync<SidRowsDto>("api/PROC/GetSIDProcedures/" + Uri.EscapeDataString(r.Departure) + "/ALL");
				// Only SIDs whose waypoint equals the first fix are kept, shown as "procedure
				// (transition)".
				sids = (sidRows?.Data ?? new List<SidRowDto>())
					.Where(x => string.Equals(x.Waypoint, first, StringComparison.OrdinalIgnoreCase))
					.Select(x => x.Proc + " (" + x.MyTransition + ")")
					.Distinct().OrderBy(x => x).ToList();

				var starRows = await Http.GetFromJsonAsync<StarsByFixDto>("api/PROC/StarsByFix/" + Uri.EscapeDataString(r.Arrival) + "/" + Uri.EscapeDataString(last));
				stars = (starRows?.Data ?? new List<string>())
					.Select(x =>
					{
						var parts = x.Split(',');
						// A "name,transition" entry becomes "name (transition)"; entries without a
						// comma stay as they are.
						return parts.Length <= 1 ? x : parts[0] + " (" + parts[1] + ")";
					})
					.Distinct().OrderBy(x => x).ToList();
			}
			catch (Exception ex)
			{
				error = ex.Message;
			}

			// A reply for an event no longer being checked is discarded; an error is still
			// recorded for the current event.
			if (!ReferenceEquals(_checkedFor, ev))
				return;

			_routeChecks[r] = new RouteCheck(first, last, sids, stars, error);
			Console.WriteLine($"[Events] route {r.Departure}-{r.Arrival}: SID to {first}: {sids.Count}, STAR from {last}: {stars.Count}");
			await InvokeAsync(StateHasChanged);
			// Chart pack inputs are loaded only when both procedure lookups succeeded.
			if (error.Length == 0)
				LoadChartPackInputsAsync(ev, r);
		}
	}
}
