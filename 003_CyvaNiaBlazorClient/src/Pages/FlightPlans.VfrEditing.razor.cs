using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;			
using CyvaNia.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MudBlazor;
using CyvaNiaBlazorClient.Services;
using CyvaNiaBlazorClient.Components;

namespace CyvaNiaBlazorClient.Pages
{
	public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
		// Asks for the name right before a waypoint is added by hand. The default is
		// "WPxx" and Cancel simply keeps that default, so clicking on the map is always
		// at most one extra step. A name already used by another point, the departure
		// or the destination gets a numeric suffix.
		private async Task<string> AskVfrWaypointNameAsync(string defaultName)
		{
			var name = defaultName;
			try
			{
				var parameters = new DialogParameters<VfrWaypointNameDialog>
				{
					{ x => x.DefaultName, defaultName }
				};
				var options = new DialogOptions
				{
					CloseOnEscapeKey = false,
					MaxWidth = MaxWidth.ExtraSmall,
					BackdropClick = false
				};
				var dialog = await Dialogs.ShowAsync<VfrWaypointNameDialog>("Name this point", parameters, options);
				var result = await dialog.Result;
				// An empty or cancelled result keeps the default name; a failing dialog is only
				// logged and also falls back to the default.
				if (result != null && !result.Canceled && result.Data is string chosenName && chosenName.Length > 0)
				{
					name = chosenName;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"[VfrName] {ex.Message}");
			}

			// The names are compared ignoring case, so "wp03" counts as taken by "WP03". The
			// departure and destination are added because, while editing, they are not in
			// VfrPlaceMarks or are only drawn there.
			var usedNames = new HashSet<string>(VfrPlaceMarks.Select(pm => pm.Name ?? ""), StringComparer.OrdinalIgnoreCase);
			string _departureName = _departurePlaceMark?.Name;
			string _arrivalName = _arrivalPlaceMark?.Name;
			if (_departureName != null) usedNames.Add(_departureName);
			if (_arrivalName != null) usedNames.Add(_arrivalName);

			if (usedNames.Contains(name))
				{
					// The base is cut to 10 characters before the suffix, so "MOUNTAINVIEW"
					// becomes "MOUNTAINVI-2", then -3 and so on until a free name is found.
					string baseName = name.Length > 10 ? name.Substring(0, 10) : name;
						int suffix = 2;
						while (usedNames.Contains($"{baseName}-{suffix}")) suffix++;
						name = $"{baseName}-{suffix}";
				}
				
			return name;
		}

		// True for a waypoint the user gave a name of its own; the generated WPnn/HTnn
		// names and the terrain checkpoints (tipo "terrain") do not count.
		private static bool IsNamedVfrPoint(PlaceMark pm)
			=> pm.tipo == "wp" && !string.IsNullOrEmpty(pm.Name) && !Regex.IsMatch(pm.Name, @"^(WP|HT)\d+$");

		[JSInvokable]
		public async Task InsertVfrWaypointAtSegment(double latitude, double longitude)
		{
			await InsertVfrWaypointAsync(latitude, longitude);
		}

		private async Task EndVfrPlanAsync()
		{
			await RecordFlightPlansDemoAsync("EndVfrPlan", "End VFR flight plan", "Click", null);

			if (_departurePlaceMark == null || _arrivalPlaceMark == null || _vfrPlanCompleted)
				return;

			// While editing, the arrival is only drawn; it joins the list when the plan ends.
			_arrivalPlaceMark.ordem = GetNextOrdem();
			// The arrival gets an ordem above every point, so it sorts last. It must be in the
			// list before the terrain scan so that the final leg into the destination is checked.
			VfrPlaceMarks.Add(_arrivalPlaceMark);
			PlaceMarkState.NotifyChanged();
			_vfrPlanCompleted = true;
			_lastRouteSource = "VFR";
			// The checkpoints are inserted before rendering, so the finished drawing and the save
			// include them.
			await InsertHighTerrainWaypointsAsync();
			await RenderVfrPlanAsync();
			StateHasChanged(); // ☀️ Atualiza o botão

			try
			{
				// SaveSimbriefFlightPlan(true) already saves the .pln and the .fms from the
				// same currentPlanObj, so there is no need to save the .pln a second time here.
				await SaveSimbriefFlightPlan(true);
				Snackbar.Add($"Plan ended: {_departurePlaceMark.Name} → {_arrivalPlaceMark.Name} with {VfrPlaceMarks.Count - 2} WPs.", MudBlazor.Severity.Success);
				Snackbar.Add("If later you need to edit the plan, use the Load button to open it.", MudBlazor.Severity.Info);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"[EndVfrPlanAsync] Error saving PLN/FMS: {ex.Message}");
				Snackbar.Add("End Plan error: " + ex.Message, MudBlazor.Severity.Error);
			}
		}

		// A leg is flagged when its highest sampled terrain stands more than this margin
		// above the higher of its two endpoints.
		private const int HighTerrainMarginFt = 150;

		// Clearance added above the terrain peak for a high-terrain checkpoint.
		private const int HighTerrainClearanceFt = 500;

		// Samples nine points along every leg of the plan; each flagged leg gets an HT
		// checkpoint at its terrain peak, at peak + clearance.
		private async Task InsertHighTerrainWaypointsAsync()
		{
			var ordered = GetOrderedVfrPlaceMarks();
			if (ordered.Count < 2)
				return;

			var legSamplePoints = new List<List<(double Latitude, double Longitude)>>();
			for (int i = 0; i < ordered.Count - 1; i++)
			{
				var from = ordered[i];
				var to = ordered[i + 1];
				var legPoints = new List<(double Latitude, double Longitude)>();
				// Steps 1 to 9 sample at tenths of the leg, skipping both endpoints; for a leg
				// from lat 10 to 11, the samples are 10.1 ... 10.9. The interpolation is linear in
				// latitude and longitude.
				for (int step = 1; step < 10; step++)
				{
					double fraction = step / 10d;
					legPoints.Add((from.Latitude + fraction * (to.Latitude - from.Latitude),
						from.Longitude + fraction * (to.Longitude - from.Longitude)));
				}
				legSamplePoints.Add(legPoints);
			}

			var samplePoints = legSamplePoints.SelectMany(p => p).ToList();

			var elevations = await GetTerrainElevationsFtAsync(samplePoints);

			var candidates = new List<(PlaceMark From, PlaceMark To, double Latitude, double Longitude, int Altitude)>();
			int offset = 0;
			for (int i = 0; i < ordered.Count - 1; i++)
			{
				var legPoints = legSamplePoints[i];
				var legElevations = elevations.Skip(offset).Take(legPoints.Count).ToList();
				offset += legPoints.Count;
				if (legElevations.Count == 0)
					continue;

				int peakIdx = 0;
				for (int k = 1; k < legElevations.Count; k++)
				{
					if (legElevations[k] > legElevations[peakIdx])
						peakIdx = k;
				}

				// The endpoints use the terrain measured at render time where one exists, because
				// the Altitude of a custom waypoint may already hold the server's cruise
				// suggestion.
				var wayEnd = Math.Max(TerrainOf(ordered[i]), TerrainOf(ordered[i + 1]));
				// With a margin of 150, a peak of 2,200 ft against endpoints of 1,900 and 2,000 is
				// flagged, and the checkpoint goes at 2,700 ft.
				bool flagged = legElevations[peakIdx] > wayEnd + HighTerrainMarginFt;
				Console.WriteLine($"[InsertHighTerrainWaypoints] leg {ordered[i].Name}->{ordered[i + 1].Name}: " +
					$"peak={legElevations[peakIdx]:0}ft endpointMax={wayEnd:0}ft flagMargin={HighTerrainMarginFt:0}ft -> {(flagged ? "FLAGGED" : "ok")}");
				if (flagged)
				{
					candidates.Add((ordered[i], ordered[i + 1], legPoints[peakIdx].Latitude, legPoints[peakIdx].Longitude,
						legElevations[peakIdx] + HighTerrainClearanceFt));
				}
			}

			if (candidates.Count > 0)
			{
				int terrainCount = 1;
				foreach (var candidate in candidates)
				{
					VfrPlaceMarks.Add(new PlaceMark
					{
						Name = $"HT{terrainCount:00}",
						Latitude = candidate.Latitude,
						Longitude = candidate.Longitude,
						Altitude = candidate.Altitude,
						tipo = "terrain",
						ordem = (candidate.From.ordem + candidate.To.ordem) / 2
					});

					terrainCount++;
				}

				PlaceMarkState.NotifyChanged();
				Snackbar.Add($"Inserted {candidates.Count} high-terrain checkpoint(s) along the route.", MudBlazor.Severity.Info);
			}

			// Inserted checkpoints split legs, so every distance is recomputed in the new order;
			// each point keeps the distance from the point before it, and the first point is left
			// alone.
			var reordered = GetOrderedVfrPlaceMarks();
			for (int i = 1; i < reordered.Count; i++)
				reordered[i].distance = UtilsSvc.Haversine(reordered[i - 1].Latitude, reordered[i - 1].Longitude, reordered[i].Latitude, reordered[i].Longitude);
		}

		// Recomputes all high-terrain checkpoints adjacent to the moved waypoint, measuring over
		// the new leg. Any checkpoint already in such a leg is removed first; a 'flagged' leg
		// (peak clearly above both endpoints) then receives a checkpoint at the terrain peak, at
		// peak+500. Legs elsewhere are untouched.
		private async Task RefreshHighTerrainNearAsync(PlaceMark movedWp)
		{
			var ordered = GetEditableOrderedVfrPlaceMarks();
			int movedIdx = ordered.IndexOf(movedWp);
			if (movedIdx < 0)
				return;

			var adjacentLegs = new List<(PlaceMark a, PlaceMark b)>();
			if (movedIdx > 0) adjacentLegs.Add((ordered[movedIdx - 1], movedWp));
			if (movedIdx < ordered.Count - 1) adjacentLegs.Add((movedWp, ordered[movedIdx + 1]));

			bool anyChange = false;

			foreach (var (a, b) in adjacentLegs)
			{
				// Drop any existing terrain checkpoints within this leg
				var inLeg = VfrPlaceMarks.Where(pm => pm.tipo == "terrain" && pm.ordem > a.ordem && pm.ordem < b.ordem).ToList();
				if (inLeg.Count > 0)
				{
					foreach (var pm in inLeg)
						VfrPlaceMarks.Remove(pm);

					anyChange = true;
				}

				var samples = new List<(double Latitude, double Longitude)>();
				for (int step = 1; step < 10; step++)
				{
					double fraction = step / 10d;
					samples.Add((a.Latitude + fraction * (b.Latitude - a.Latitude), a.Longitude + fraction * (b.Longitude - a.Longitude)));
				}

				var elevations = await GetTerrainElevationsFtAsync(samples);
				if (elevations.Count == 0)
					continue;

				int peakIdx = 0;
				for (int k = 1; k < elevations.Count; k++)
				{
					if (elevations[k] > elevations[peakIdx])
						peakIdx = k;
				}

				int endpointMax = Math.Max(TerrainOf(a), TerrainOf(b));
				bool flagged = elevations[peakIdx] > endpointMax + HighTerrainMarginFt;

				Console.WriteLine($"[RefreshHighTerrainNear] leg {a.Name}->{b.Name}: " +
					$"peak={elevations[peakIdx]:0}ft endpointMax={endpointMax:0}ft flagMargin={HighTerrainMarginFt:0}ft -> {(flagged ? "FLAGGED" : "ok")}");

				if (flagged)
				{
					var insertOrdem = (a.ordem + b.ordem) / 2;
					// When ordem values are adjacent, the integer midpoint equals one end (10 and
					// 11 give 10). The whole plan is renumbered in steps of 5, and the midpoint is
					// taken again from the renumbered a and b.
					if (insertOrdem == a.ordem || insertOrdem == b.ordem)
					{
						ReindexVfrOrders(GetOrderedVfrPlaceMarks());
						insertOrdem = (a.ordem + b.ordem) / 2;
					}

					// The new checkpoint takes one more than the highest HTnn number present, so
					// names stay unique after others were removed; with HT01 and HT03 left, the
					// next one is HT04.
					int nextHt = VfrPlaceMarks
						.Where(pm => pm.Name != null)
						.Select(pm => Regex.Match(pm.Name, @"^HT(\d+)$"))
						.Where(m => m.Success)
						.Select(m => int.Parse(m.Groups[1].Value))
						.DefaultIfEmpty(0)
						.Max() + 1;

					VfrPlaceMarks.Add(new PlaceMark
					{
						Name = $"HT{nextHt:00}",
						Latitude = samples[peakIdx].Latitude,
						Longitude = samples[peakIdx].Longitude,
						Altitude = elevations[peakIdx] + HighTerrainClearanceFt,
						tipo = "terrain",
						ordem = insertOrdem
					});

					anyChange = true;
				}
			}

			if (anyChange)
				PlaceMarkState.NotifyChanged();
		}

		// Reverses the last placed waypoint (while the plan is not finished): removes the most
		// recent point and redraws the path so one can "go back" without restarting.
		private async Task UndoWaypointAsync()
		{
			await RecordFlightPlansDemoAsync("UndoWaypoint", "Undo waypoint", "Click", null);

			if (_vfrPlanCompleted)
				return;

			// At least one entry always stays in the list; only the last added entry is removed,
			// whatever its ordem.
			if (VfrPlaceMarks.Count <= 1)
				return;

			VfrPlaceMarks.RemoveAt(VfrPlaceMarks.Count - 1);
			PlaceMarkState.NotifyChanged();
			await RenderVfrPlanAsync();
			StateHasChanged();
		}
		[JSInvokable]
        public async Task UpdateVfrWaypoint(int index, double latitude, double longitude)
        {
            var editableWaypoints = GetEditableOrderedVfrPlaceMarks();
            // The index counts positions in the editable list (terrain checkpoints excluded),
            // which is the list sent to setVfrEditPlan, so it lines up with what the map can drag.
            if (index < 0 || index >= editableWaypoints.Count)
                return;

            var waypoint = editableWaypoints[index];
            if (waypoint.tipo == "dep" || waypoint.tipo == "arr")
                return;

            waypoint.Latitude = latitude;
            waypoint.Longitude = longitude;
            PlaceMarkState.NotifyChanged();

            // A moved point loses any fixed altitude, so the next render measures the terrain
            // under it again.
            _vfrFixedAltitudePoints.Remove(waypoint);
            // Only user waypoints trigger a terrain refresh; departure and arrival were rejected
            // above.
            if (waypoint.tipo == "wp") await RefreshHighTerrainNearAsync(waypoint);
            await RenderVfrPlanAsync();
            StateHasChanged();
        }

        [JSInvokable]
        public Task SetVfrSelectedSegment(int index)
        {
            _vfrSelectedSegmentIndex = index;
            return Task.CompletedTask;
        }

        private PlaceMark CreatePlaceMarkFromAirport(LGravaNavRunw airport, string runway, string type)
        {
            return new PlaceMark
            {
                Name = airport._ident ?? string.Empty,
                Latitude = airport._latitude,
                Longitude = airport._longitude,
                Altitude = airport._altitude,
                Runway = runway ?? string.Empty,
                Country = airport._country_nome ?? string.Empty,
                Region = airport._region_nome ?? string.Empty,
                tipo = type
            };
        }

        private PlaceMark CreatePlaceMarkArrivalAirport(string airport, string runway, double lat, double lon, int alt, string type)
        {
            return new PlaceMark
            {
                Name = airport,
                Latitude = lat,
                Longitude = lon,
                Altitude = alt,
                Runway = runway ?? string.Empty,
                tipo = type
            };
        }

        // An altitude Advice never returned (its area is not ready yet) keeps the terrain
        // elevation of the same point measured at handshake time - see RenderVfrPlanAsync.
        private int TerrainOf(PlaceMark pm)
        {
            return _vfrTerrainFt.TryGetValue(pm, out var ft) ? ft : pm.Altitude;
        }

        // Replaces the altitude of the custom waypoints with the server suggestion, so every point
        // follows the terrain plus the terrain clearance depending on the airspace it sits in.
        // Departure and destination airports are left alone.
        private async Task ApplyVfrSuggestedAltitudesAsync(List<PlaceMark> drawList, List<int> customIndexes)
        {
            if (customIndexes.Count == 0)
                return;

            var points = customIndexes.Select(i =>
            {
                var pm = drawList[i];
                var next = i + 1 < drawList.Count ? drawList[i + 1] : null;
                var prev = i > 0 ? drawList[i - 1] : null;
                // The magnetic track goes from a point to the next one; the last point uses the
                // track from its predecessor instead. With a single point, the track is null.
                double? cor = next != null ? GetMagneticTrack(pm, next) : (prev != null ? GetMagneticTrack(prev, pm) : (double?)null);
                return new { latitude = pm.Latitude, longitude = pm.Longitude, terrainFt = TerrainOf(pm), corDeg = cor };
            }).ToList();

            HttpResponseMessage response;
            try
            {
                response = await Http.PostAsJsonAsync("api/Airspace/vfr-altitudes", points);
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[VfrAlt] {(int)response.StatusCode}");
                    return;
                }

                var json = await response.Content.ReadAsStringAsync();
                var vfrAdviceResponse = JsonConvert.DeserializeObject<VfrAdviceResponse>(json);
                // The suggestions are matched to points by position, so a reply of a different
                // length is ignored and the points keep the terrain elevation set by the render.
                if (vfrAdviceResponse == null || vfrAdviceResponse.Points.Count != customIndexes.Count)
                    return;

                for (int i = 0; i < customIndexes.Count; i++)
                {
                    var pm = drawList[customIndexes[i]];
                    var suggested = vfrAdviceResponse.Points[i];
                    pm.Altitude = suggested.AltitudeFt;
                    _vfrAltitudeNotes[pm] = (suggested.Reason, suggested.Warning, suggested.Airspace);
                }

                Console.WriteLine("[VfrAlt] " + string.Join(" | ", customIndexes.Select((idx, k) =>
                    $"{drawList[idx].Name} {vfrAdviceResponse.Points[k].AltitudeFt} ({vfrAdviceResponse.Points[k].Reason}){(vfrAdviceResponse.Points[k].Warning.Length > 0 ? " WARN " + vfrAdviceResponse.Points[k].Warning : "")}")) +
                    " - airspace " + (vfrAdviceResponse.AirspaceReady ? "cycle " + vfrAdviceResponse.Cycle : "not ready: " + vfrAdviceResponse.Status));

                // The notice is shown once per page, not on every render.
                if (!vfrAdviceResponse.AirspaceReady && !_vfrAirspaceNoticeShown)
                {
                    _vfrAirspaceNoticeShown = true;
                    Snackbar.Add("Airspace data not ready yet (" + vfrAdviceResponse.Status + ") - the altitudes follow the terrain and the cruising rule only for now.", MudBlazor.Severity.Info);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VfrAlt] {ex.Message}");
            }
        }

        private void AddVfrWaypoint(double latitude, double longitude, string name = null)
        {
            // Altitude here is only a fallback: RenderVfrPlanAsync replaces it with the
            // terrain elevation measured for the point.
            var vfrPlace = new PlaceMark
            {
                // Uses the name typed on the map, preserving the default "WPxx".
                Name = string.IsNullOrWhiteSpace(name) ? $"WP{_vfrWaypointCounter:00}" : name,
                Latitude = latitude,
                Longitude = longitude,
                Altitude = 0,
                Runway = string.Empty,
                tipo = "wp",
                ordem = GetNextOrdem()
            };

            _vfrWaypointCounter++;
            VfrPlaceMarks.Add(vfrPlace);
            PlaceMarkState.NotifyChanged();
        }

        private async Task InsertVfrWaypointAsync(double latitude, double longitude)
        {
            var editableWaypoints = GetEditableOrderedVfrPlaceMarks();
            if (_vfrSelectedSegmentIndex < 0 || _vfrSelectedSegmentIndex >= editableWaypoints.Count - 1)
                return;

            var from = editableWaypoints[_vfrSelectedSegmentIndex];
            var to = editableWaypoints[_vfrSelectedSegmentIndex + 1];

            int insertOrdem = (from.ordem + to.ordem) / 2;
            // The same collision rule as for terrain checkpoints applies. After renumbering, the
            // list is fetched again, because the selected segment index refers to the editable
            // order, which renumbering keeps.
            if (insertOrdem == from.ordem || insertOrdem == to.ordem)
            {
                ReindexVfrOrders(GetOrderedVfrPlaceMarks());
                editableWaypoints = GetEditableOrderedVfrPlaceMarks();
                insertOrdem = (editableWaypoints[_vfrSelectedSegmentIndex].ordem + editableWaypoints[_vfrSelectedSegmentIndex + 1].ordem) / 2;
            }

            var vfrPlace = new PlaceMark
            {
                // New WPs use next counter value to keep names unique after undo
                Name = $"WP{_vfrWaypointCounter:00}",
                Latitude = latitude,
                Longitude = longitude,
                // Modest fallback - see AddVfrWaypoint.
                Altitude = 0,
                Runway = string.Empty,
                tipo = "wp",
                ordem = insertOrdem
            };

            _vfrWaypointCounter++;
            VfrPlaceMarks.Add(vfrPlace);
            PlaceMarkState.NotifyChanged();
            // Clearing the selection means a later map click cannot insert into the same segment
            // again without a new selection from the map.
            _vfrSelectedSegmentIndex = -1;
            await RenderVfrPlanAsync();
            StateHasChanged();
        }

		private int GetNextOrdem()
		{
			// The first point starts at 0; later ones go 5 above the current maximum, whatever the
			// list order.
			if (VfrPlaceMarks.Count == 0)
				return 0;

			// Ordem interna em passos de 5 - assim ainda cabe espaço para inserir um WP
			// novo entre dois existentes sem precisar renumerar o plano inteiro toda vez,
			// o que atrapalha a seleção na tela.
			return VfrPlaceMarks.Max(pm => pm.ordem) + 5;
		}

		private List<PlaceMark> GetOrderedVfrPlaceMarks()
			=> VfrPlaceMarks.OrderBy(pm => pm.ordem).ToList();

		// Terrain checkpoints (tipo "terrain") never take part in drag/insert edits - they
		// are regenerated from the moved leg by RefreshHighTerrainNearAsync.
		private List<PlaceMark> GetEditableOrderedVfrPlaceMarks()
			=> GetOrderedVfrPlaceMarks().Where(pm => pm.tipo != "terrain").ToList();

		private async Task ResetVfrEditingStateAsync()
		{
			_departurePlaceMark = null;
			_arrivalPlaceMark = null;
			_vfrPlanCompleted = false;
			_vfrEditEnabled = false;
			_vfrFixedAltitudePoints.Clear();
			_loadedRideBaseName = null;
			_vfrWaypointCounter = 1;
			_vfrSelectedSegmentIndex = -1;

			// An empty list with editing off clears any draggable plan left on the map.
			await JS.InvokeVoidAsync("setVfrEditPlan", new List<VfrWaypointDto>(), false);
		}

		private void ReindexVfrOrders(List<PlaceMark> ordered)
		{
			for (int i = 0; i < ordered.Count; i++)
			{
				// The renumbering keeps the given order and restores gaps of 5 (0, 5, 10 ...), so
				// midpoint inserts fit again.
				ordered[i].ordem = i * 5;
			}
		}

		private async Task RenderVfrPlanAsync()
		{
			if (_departurePlaceMark == null || _arrivalPlaceMark == null)
				return;

			// Ao fim do plano, a própria chegada já faz parte da lista salva.
			// Durante a edição, ela precisa ser acrescentada só na tela.
			var drawList = GetOrderedVfrPlaceMarks();
			// While editing, the arrival is not yet in VfrPlaceMarks. Adding it only to this local
			// list draws the last leg without saving it.
			if (!_vfrPlanCompleted)
			{
				drawList.Add(_arrivalPlaceMark);
			}

			// Points are draggable only when a finished plan has editing switched on.
			bool editable = _vfrPlanCompleted && _vfrEditEnabled;

			// Altitude de cada waypoint customizado que não tem altitude fixa: o relevo
			// sob o ponto é medido agora e o Altitude anterior é descartado.
			var customIndexes = new List<int>();
            var terrainHandshakePoints = new List<(double Latitude, double Longitude)>();
            for (int i = 0; i < drawList.Count; i++)
            {
                if (drawList[i].tipo != "wp")
                    continue;
                // Points with a fixed altitude keep it; they are neither measured nor sent for a
                // suggestion.
                if (_vfrFixedAltitudePoints.Contains(drawList[i]))
                    continue;

				customIndexes.Add(i);
                terrainHandshakePoints.Add((drawList[i].Latitude, drawList[i].Longitude));
            }

            // terrainAltitudes is read by the same index as customIndexes, one elevation per
            // requested point in order.
            var terrainAltitudes = await GetTerrainElevationsFtAsync(terrainHandshakePoints);
            for (int i = 0; i < customIndexes.Count; i++)
            {
                drawList[customIndexes[i]].Altitude = terrainAltitudes[i];
                // Fallback for when the altitude Advice later returns nothing
                // for this point (its area is not ready yet).
                _vfrTerrainFt[drawList[customIndexes[i]]] = terrainAltitudes[i];
            }

			// This must run after the terrain pass, because it sends TerrainOf of each point and
			// overwrites Altitude with the suggestion.
			await ApplyVfrSuggestedAltitudesAsync(drawList, customIndexes);

			var waypoints = drawList.Select(pm => new VfrWaypointDto
			{
				latitude = pm.Latitude,
				longitude = pm.Longitude,
				name = VfrPointLabel(pm),
				tooltip = VfrPointTooltip(pm)
			}).ToList();

			await JS.InvokeVoidAsync("drawFlightPath", waypoints);

			// Old "vfr" labels are removed before drawing the new ones, so moved or deleted points
			// leave no stale label.
			await JS.InvokeVoidAsync("deletePinsbyTagPrefix", "vfr");

            // Terrain checkpoints are kept out of setVfrEditPlan's draggable list;
            // while editing they are only labelled on the chart.
            var editableWaypoints = drawList.Where(pm => pm.tipo != "terrain").Select(pm => new VfrWaypointDto
            {
                latitude = pm.Latitude,
                longitude = pm.Longitude,
                name = VfrPointLabel(pm),
                tooltip = VfrPointTooltip(pm),
                locked = pm.tipo == "dep" || pm.tipo == "arr"
            }).ToList();

            await JS.InvokeVoidAsync("setVfrEditPlan", editable ? editableWaypoints : waypoints, editable);

            // In edit mode, the editable points are labelled by the edit layer, so here only
            // terrain checkpoints get labels. Otherwise every point is labelled.
            var labelWaypoints = editable
                ? drawList.Where(pm => pm.tipo == "terrain").Select(pm => new VfrWaypointDto
                {
                    latitude = pm.Latitude,
                    longitude = pm.Longitude,
                    name = VfrPointLabel(pm),
                    tooltip = VfrPointTooltip(pm)
                }).ToList()
                : waypoints;

            foreach (var wp in labelWaypoints)
            {
				await JS.InvokeVoidAsync(
					"drawWaypointLabel",
					wp.name,
                    wp.latitude,
                    wp.longitude,
                    "#ffffff",
                    "vfr",
                    string.IsNullOrEmpty(wp.tooltip) ? wp.name : wp.tooltip,
                    "vfr",
                    "#0D2A5E",   // fundo bem escuro
                    3            // borda
                );
            }
        }

        private static double GetMagneticTrack(PlaceMark from, PlaceMark to) =>
            brilaRen.Shared.MagneticVariation.ToMagnetic(BearingDegrees(from, to), from.Latitude, from.Longitude);
	}
}
