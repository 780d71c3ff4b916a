/*
 * Loads, formats and acts on server data for the event schedule page. For a route it waits for the
 * route's plan, then fills two caches that ChartPackOf reads: winds from each end's METAR and
 * approach plates for each arrival runway. It also turns event times into countdown phrases and
 * imports simulator navdata from a chosen folder. It compares the user's flight with a debrief,
 * either one listed on the website or one uploaded, and opens the result in a new tab. Finally it
 * schedules, cancels and stops event recordings and turns the recorder's health into one verdict.
 * The methods share the component's fields and re-render through StateHasChanged, via InvokeAsync
 * after awaits.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Services;
using brilaRen.Shared;
using MudBlazor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyvaNia.Shared;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Pages
{
    // The virtual networks' event schedule.
    public partial class Events : IDisposable
    {
        // The chart pack's inputs - the winds at both ends and the arrival
        // runways' plates.
        async Task LoadChartPackInputsAsync(NetworkEvent ev, NetworkEventRoute r)
        {
            // The plan is needed: wait for it.
            for (int tries = 0; tries < 40 && !_plans.ContainsKey(r); tries++) await Task.Delay(250);
            // After 40 tries of 250 ms (about 10 s) the plan may still be missing. The method also
            // quits if another event is now being checked, so results for an event no longer shown
            // are never fetched.
            if (_checkedFor != ev || !_plans.TryGetValue(r, out var plan)) return;
            // Each end's wind from its METAR.
            try
            {
                // Only four-letter codes are sent, so an arrival written "KJF" is left out; if
                // neither end qualifies the query is empty.
                var icaos = string.Join(",", new[] { r.Departure, r.Arrival }.Where(a => a.Length == 4));
                // A failed request is caught below and only logged, so the plates below still load
                // and the winds already stored stay.
                var resp = await Http.GetFromJsonAsync<MetarResponse>("api/Weather/metar?icaos=" + Uri.EscapeDataString(icaos));
                // A report without both direction and speed stores null for its airport, replacing
                // an older wind; airports with no report keep their previous entry.
                foreach (var m in resp?.Reports ?? new())
                    _windNow[m.Icao] = m.WindDirectionDegT is int d && m.WindSpeedKt is int s ? (d, s) : null;
            }
            catch (Exception ex) { Console.WriteLine($"[Events] METAR for the charts to prepare: {ex.Message}"); }
            // Each runway's plates THEN.
            foreach (var rw in plan.ArrRunways)
            {
                // The same "arrival|runway" string, e.g. "EDDF|25C", is rebuilt in ChartPackOf to
                // read this cache.
                var key = $"{r.Arrival}|{rw}";
                // A key already present, from an earlier call or a duplicate in ArrRunways, is
                // skipped, so each runway is fetched at most once.
                if (_approachesByRunway.ContainsKey(key)) continue;
                // A null body and a failed request both store an empty list, which also marks the
                // key as done, so it is not retried.
                try { _approachesByRunway[key] = await Http.GetFromJsonAsync<List<string>>("api/Transition/approach/by-runway/" + Uri.EscapeDataString(r.Arrival) + "/" + Uri.EscapeDataString(rw)) ?? new(); }
                catch { _approachesByRunway[key] = new(); }
            }
            // The re-render happens only while the same event is still the one checked.
            if (_checkedFor == ev) await InvokeAsync(StateHasChanged);
        }
        // The route's charts: its SIDs and STARs and the arrival runways' plates.
        List<EventChartPack.Item> ChartPackOf(NetworkEventRoute r, RouteCheck chk, RoutePlan plan)
        {
            // Distinct keeps ToDictionary from throwing on a runway listed twice. A runway whose
            // plates have not loaded yet maps to an empty list.
            var byRunway = plan.ArrRunways.Distinct()
                .ToDictionary(rw => rw, rw => _approachesByRunway.TryGetValue(r.Arrival + "|" + rw, out var l) ? l : new List<string>());
            // A preferred runway is passed for an end only when it came from the ATIS or was
            // picked; otherwise "" goes in. An airport with no stored wind gives the default,
            // null.
            var items = EventChartPack.Build(chk.Sids, chk.Stars, plan.DepRunways, plan.ArrRunways,
                byRunway, plan.DepFrom == "atis" || plan.DepPicked ? plan.DepRunway : "",
                plan.ArrFrom == "atis" || plan.ArrPicked ? plan.ArrRunway : "",
                _windNow.GetValueOrDefault(r.Departure), _windNow.GetValueOrDefault(r.Arrival));
            // A runway you CHOSE (SID or STAR - the plan decides per end) is
            // named so, not the ATIS's.
            return items.Select(i => i.Why == "in use (ATIS)" && ((i.Kind == "SID" && plan.DepPicked && plan.DepFrom != "atis")
                || (i.Kind != "SID" && plan.ArrPicked && plan.ArrFrom != "atis")) ? i with { Why = "the runway you chose" } : i).ToList();
        }
        // Does this SID/STAR serve the runway - the name carries the runway's
        // code, the (ALL) wildcard the rest, and a parallel runway is served
        // through its "B" code.
        static bool ServesRunway(string proc, string runway)
        {
            // With no runway to check, every procedure passes.
            if (string.IsNullOrEmpty(runway)) return true;
            if (proc.Contains("(" + runway + ")") || proc.Contains("(ALL)")) return true;
            // For "25L" the suffix is 'L', so a name containing "(25B)" also serves it. A runway
            // such as "25" only matches its own code or "(ALL)".
            var suffix = runway[^1];
            return suffix is 'L' or 'R' or 'C'
                && (proc.Contains("(" + runway[..^1] + "B)"));
        }
        // The airports of this event: its own list and the departure/arrival
        // of its routes.
        static IEnumerable<string> EventAirports(NetworkEvent ev) => ev.Airports
            .Concat(ev.Routes.SelectMany(r => new[] { r.Departure, r.Arrival }))
            .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.ToUpperInvariant()).Distinct();
        /// <summary>
        /// The row is highlighted when the traffic selection has this event's network and id. A
        /// null selection fails the pattern. The int parameter is unused.
        /// </summary>
        string RowClass(NetworkEvent ev, int _) => Traffic.Selected is { Network: var n, Id: var i } && n == ev.Network && i == ev.Id
            ? "events-row-selected" : "";

        /// <summary>
        /// Every network value other than the one tested gets the second class.
        /// </summary>
        static string NetClass(NetworkEvent ev) => ev.Network == "IVAO" ? "events-net-ivao" : "events-net-vatsim";

        /// <summary>
        /// The start is inclusive and the end exclusive, so at exactly EndUtc an event is ended,
        /// not live.
        /// </summary>
        static bool IsLive(NetworkEvent ev) => ev.StartUtc <= DateTime.UtcNow && DateTime.UtcNow < ev.EndUtc;
        static bool IsEnded(NetworkEvent ev) => ev.EndUtc <= DateTime.UtcNow;

        // "starts in 2 h 15 min", "ends in 40 min", "ended 3 d ago"
        static string Countdown(NetworkEvent ev)
        {
            // Ended is tested first, then live, so exactly one of the three phrases is returned.
            if (IsEnded(ev)) return $"ended {Span(DateTime.UtcNow - ev.EndUtc)} ago";
            if (IsLive(ev)) return $"ends in {Span(ev.EndUtc - DateTime.UtcNow)}";
            return $"starts in {Span(ev.StartUtc - DateTime.UtcNow)}";
        }

        static string Span(TimeSpan t)
        {
            // Parts are truncated, not rounded. A span of 1.6 days gives "1 d 14 h", and 90
            // minutes gives "1 h 30 min".
            if (t.TotalDays >= 1) return $"{(int)t.TotalDays} d {t.Hours} h";
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
            // A negative span under an hour shows "0 min" instead of a negative count.
            return $"{Math.Max(0, t.Minutes)} min";
        }

        /// <summary>
        /// Text of 750 characters comes back as its first 600 followed by " …".
        /// </summary>
        static string Shorten(string text) => text.Length <= 600 ? text : text[..600] + " …";

        // ---- X-Plane --------------------------------------------
        // The X-Plane folder, and the two imports from it.
        async Task LoadXpFolderAsync()
        {
            try
            {
                var resp = await Http.GetAsync("api/Cache/xplaneFolder");
                // A non-success status leaves _xpFolder unchanged and skips the re-render.
                if (!resp.IsSuccessStatusCode) return;
                // The stored value is split at its last comma. "C:\Sims\XP,fix" yields
                // "C:\Sims\XP", and a value with no comma is taken whole.
                var data = (await resp.Content.ReadFromJsonAsync<CacheDto>())?.Data ?? "";  // "folder, file"
                var comma = data.LastIndexOf(',');
                _xpFolder = comma >= 0 ? data[..comma] : data;
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex) { Console.WriteLine($"[Events] X-Plane folder not read: {ex.Message}"); }
        }

        async Task SaveXpFolderAsync()
        {
            // The folder is saved with an empty second part. A failure is only logged.
            try { await Http.PostAsJsonAsync("api/Cache/xplaneFolder", new { folder = _xpFolder.Trim(), fix = "" }); }
            catch (Exception ex) { Console.WriteLine($"[Events] X-Plane folder not saved: {ex.Message}"); }
        }

        // X-Plane's folder, picked in a dialog starting at the current one.
        async Task PickXpFolderAsync()
        {
            var opts = new DialogOptions { MaxWidth = MaxWidth.Medium, CloseOnEscapeKey = true };
            var p = new DialogParameters<XPlaneFolderDialog> { { d => d.StartFolder, _xpFolder.Trim() } };
            var res = await (await DialogService.ShowAsync<XPlaneFolderDialog>("X-Plane folder", p, opts)).Result;
            // Only a dialog that was not cancelled and returned a string replaces the folder and
            // saves it.
            if (res is { Canceled: false } && res.Data is string picked) { _xpFolder = picked; await SaveXpFolderAsync(); }
        }

        Task ImportXpAirportsAsync() => ImportXpAsync("airports");
        Task ImportXpUserFixesAsync() => ImportXpAsync("user-fixes");

        // The server reads the folder.
        async Task ImportXpAsync(string what)
        {
            _xpBusy = true;
            _xpResult = "";
            _xpError = false;
            // The busy state is rendered at once, before the awaits below.
            this.StateHasChanged();
            // The folder is saved before the import request is sent.
            await SaveXpFolderAsync();
            // The airports text is split on spaces, commas and semicolons with empties dropped, so
            // "EDDF, EGLL;;KJFK" gives three codes.
            var req = new XPlaneImportRequest
            {
                Folder = _xpFolder.Trim(),
                Airports = _xpAirports.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                Airways = _xpAirways
            };
            try
            {
                // Its own client: HttpClient has no timeout to change once used,
                // and an import can take long.
                using var http = new HttpClient { BaseAddress = Http.BaseAddress, Timeout = TimeSpan.FromMinutes(10) };
                // The status code is not checked: the body is read as a result either way. A body
                // that cannot be read throws into the catch, and a null body becomes an empty
                // result.
                var resp = await http.PostAsJsonAsync($"api/XPlaneNavdata/{what}", req);
                var r = await resp.Content.ReadFromJsonAsync<XPlaneImportResult>() ?? new XPlaneImportResult();
                // A non-empty Error marks the import as failed and is shown instead of the
                // summary.
                _xpError = r.Error.Length > 0;
                _xpResult = _xpError ? r.Error : XpSummary(r, what);
                Console.WriteLine($"[Events] X-Plane {what}: {(_xpError ? r.Error : $"{r.Inserted} new, {r.AlreadyKnown} known")} | {string.Join(" ; ", r.Sources)}");
            }
            catch (Exception ex) { _xpError = true; _xpResult = "X-Plane import failed: " + ex.Message; }
            finally { _xpBusy = false; await InvokeAsync(StateHasChanged); }
        }

        static string XpSummary(XPlaneImportResult r, string what)
        {
            var lines = new List<string>();
            // An airports import reports added, known and not-found airports plus point counts.
            // Any other kind reports only the user-fix count.
            if (what == "airports")
            {
                if (r.AirportsAdded.Count > 0) lines.Add("Airports added: " + string.Join(", ", r.AirportsAdded));
                if (r.AirportsKnown.Count > 0) lines.Add("Airports already in SFM: " + string.Join(", ", r.AirportsKnown));
                if (r.AirportsNotFound.Count > 0) lines.Add("Not found in X-Plane either: " + string.Join(", ", r.AirportsNotFound));
                lines.Add($"Procedure points: {r.ProcFixes} · airway points: {r.AirwayFixes}");
            }
            else lines.Add($"user_fix.dat: {r.UserFixes} points");
            // At most 40 new idents are listed, with " …" once Inserted exceeds 40.
            lines.Add($"New in navaids: {r.Inserted}" + (r.InsertedIdents.Count > 0 ? " (" + string.Join(" ", r.InsertedIdents.Take(40)) + (r.Inserted > 40 ? " …" : "") + ")" : "") + $" · already there: {r.AlreadyKnown}");
            // At most 30 unresolved idents are listed.
            if (r.Unresolved.Count > 0) lines.Add("No position in X-Plane's files: " + string.Join(" ", r.Unresolved.Take(30)));
            return string.Join("\n", lines);
        }

        // ---- debrief reports compared with this flight ------------
        // The debriefs on the website, written for their event. The name is
        // how the site wrote it: network, date, airport.

        // The website's list of debriefs.
        async Task LoadSiteReportsAsync()
        {
            try
            {
                var r = await Http.GetFromJsonAsync<List<SiteReportDto>>("api/Events/site-reports");
                // A null response becomes an empty list. A failed request keeps the previous list.
                _siteReports = r ?? new();
                Console.WriteLine($"[Events] {_siteReports.Count} debriefs on the website");
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex) { Console.WriteLine($"[Events] the website's debriefs not read: {ex.Message}"); }
        }

        // The site's reports of this event: the name is how the site wrote it -
        // the day, and the airport when the ticket named one.
        IEnumerable<SiteReportDto> SiteReportsFor(NetworkEvent ev)
        {
            // With no site reports loaded, nothing is yielded.
            if (_siteReports.Count == 0) yield break;
            // One name is built without an airport, and one more per event airport. Reports match
            // when their File equals any of these, ignoring case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                EventReportFile.SiteName(ev.Network, ev.Title, ev.StartUtc, "", false)
            };
            foreach (var a in ev.Airports) names.Add(EventReportFile.SiteName(ev.Network, ev.Title, ev.StartUtc, a, true));
            foreach (var r in _siteReports) if (names.Contains(r.File)) yield return r;
        }

        /// <summary>
        /// Opens the URL in a new browser tab through the page's window.open.
        /// </summary>
        async Task OpenUrl(string url) => await JS.InvokeVoidAsync("open", url, "_blank");

        async Task CompareSiteAsync(SiteReportDto r)
        {
            _comparing = true; StateHasChanged();
            try
            {
                // Only the report's file name is sent; the server locates the debrief.
                var resp = await Http.PostAsJsonAsync("api/Events/debrief/compare-site", new { file = r.File });
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Events] debrief {r.File}: {(int)resp.StatusCode} {body}");
                    // An error body is shown with its surrounding quotes trimmed, as a
                    // JSON-encoded string would carry them.
                    Snackbar.Add(body.Trim('"'), Severity.Warning); return;
                }
                // A success body that is not JSON throws into the catch. A missing "url" opens
                // nothing.
                var url = JObject.Parse(body)["url"]?.ToString();
                Console.WriteLine($"[Events] debrief {r.File}: your flight compared, {url}");
                if (!string.IsNullOrEmpty(url)) await JS.InvokeVoidAsync("open", url, "_blank");
            }
            catch (Exception ex) { Console.WriteLine($"[Events] debrief {r.File} failed: {ex.Message}"); Snackbar.Add($"The debrief could not be compared: {ex.Message}", Severity.Error); }
            finally { _comparing = false; StateHasChanged(); }
        }

        // Uploads a debrief and compares it with your flight.
        async Task CompareWithDebriefAsync(IBrowserFile file)
        {
            // A null file returns before the busy flag is set.
            if (file == null) return;
            _comparing = true; StateHasChanged();
            try
            {
                using var form = new MultipartFormDataContent();
                // The stream allows at most 20,000,000 bytes. A larger file throws, and the catch
                // below shows the error.
                var content = new StreamContent(file.OpenReadStream(20_000_000));
                // The upload goes as text/html under the form field "file", with the browser's
                // file name.
                content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                form.Add(content, "file", file.Name);
                var resp = await Http.PostAsync("api/Events/debrief/compare", form);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[Events] debrief {file.Name}: {(int)resp.StatusCode} {body}");
                    Snackbar.Add(body.Trim('"'), Severity.Warning); return;
                }
                var url = JObject.Parse(body)["url"]?.ToString();
                Console.WriteLine($"[Events] debrief {file.Name}: your flight compared, {url}");
                if (!string.IsNullOrEmpty(url)) await JS.InvokeVoidAsync("open", url, "_blank");
            }
            catch (Exception ex) { Console.WriteLine($"[Events] debrief {file.Name} failed: {ex.Message}"); Snackbar.Add($"The debrief could not be compared: {ex.Message}", Severity.Error); }
            finally { _comparing = false; StateHasChanged(); }
        }
        /// <summary>
        /// Matches on network, title and exact start time rather than on id, and returns the first
        /// match or null.
        /// </summary>
        EventRecordingDto? RecordingOf(NetworkEvent ev) =>
            _recordings.FirstOrDefault(r => r.Network == ev.Network && r.Title == ev.Title && r.StartUtc == ev.StartUtc);

        async Task LoadRecordingsAsync()
        {
            // A failed read keeps the previous list. Nothing is re-rendered here; callers handle
            // that.
            try { _recordings = await Http.GetFromJsonAsync<List<EventRecordingDto>>("api/Events/recordings") ?? new(); }
            catch (Exception ex) { Console.WriteLine($"[Events] recordings not read: {ex.Message}"); }
        }

        // The desktop's account of its recorder comes with the recording status.
        async Task LoadDesktopAliveAsync()
        {
            // Reads the same health endpoint as LoadHealthAsync, but into the desktop-status
            // shape.
            try { _desktopAlive = await Http.GetFromJsonAsync<DesktopAliveDto>("api/Events/recordings/health"); await InvokeAsync(StateHasChanged); }
            catch (Exception ex) { Console.WriteLine($"[Events] desktop status not read: {ex.Message}"); }
        }

        // The warning, when the desktop cannot be writing to the Drive folder.
        string? DesktopAliveWarning()
        {
            var d = _desktopAlive;
            if (d?.driveFolder == null) return null;                        // nothing to sync
            // The recorder's own report is preferred, and the newest CSV's time is the fallback.
            var last = d.aliveUtc ?? d.newestCsvUtc;
            // Age is measured against the server's nowUtc, not the browser clock. Within
            // DesktopSilentHours there is no warning.
            if (last is DateTime l && (d.nowUtc - l).TotalHours <= DesktopSilentHours) return null;
            // An age of 30.4 h prints "30 h". With neither timestamp the age reads "a long time".
            var age = last is DateTime x ? $"{(d.nowUtc - x).TotalHours:0} h" : "a long time";
            var what = d.aliveUtc is DateTime a
                ? $"its recorder last reported {a:dd MMM HH:mm}Z{(string.IsNullOrEmpty(d.aliveMachine) ? "" : " (" + d.aliveMachine + ")")}"
                : d.newestCsvUtc is DateTime n
                    ? $"the newest recording in Google Drive was written {n:dd MMM HH:mm}Z"
                    : "no recording in Google Drive";
            return $"The desktop has not recorded for {age}: {what}. Start SFM's Debug build on the desktop (VS, Ctrl+F5) with Record every event ON.";
        }

        // The recording status.
        async Task ToggleHealthAsync()
        {
            _healthOpen = !_healthOpen;
            // The status is fetched only when the panel opens, and fetched anew each time.
            if (_healthOpen) await LoadHealthAsync();
        }

        async Task LoadHealthAsync()
        {
            // _health is cleared first, so an old status is not shown while the new one loads.
            _healthBusy = true; _health = null; StateHasChanged();
            try { _health = await Http.GetFromJsonAsync<RecordingHealthDto>("api/Events/recordings/health"); }
            catch (Exception ex) { Console.WriteLine($"[Events] recording status: {ex.Message}"); }
            // This runs even when the health read above failed.
            await LoadDesktopAliveAsync();           // the desktop's own account
            _healthBusy = false;
        }

        static string Ago(DateTime? utc, DateTime now)
        {
            // A null time reads "never".
            if (utc is not DateTime t) return "never";
            var d = now - t;
            // Under 1 minute gives "just now", under 1 hour gives minutes, and under 2 days gives
            // hours (30 h shows "30 h ago"). Longer spans give days, rounded by the "0" format, so
            // 2.6 days shows "3 days ago".
            var rel = d.TotalMinutes < 1 ? "just now" : d.TotalHours < 1 ? $"{d.TotalMinutes:0} min ago"
                : d.TotalDays < 2 ? $"{d.TotalHours:0} h ago" : $"{d.TotalDays:0} days ago";
            return $"{t:dd MMM HH:mm}Z ({rel})";
        }

        /// <summary>
        /// A missing schedule time counts as stale, as does one more than 24 h old.
        /// </summary>
        static bool DriveStale(RecordingHealthDto h) => h.driveScheduleUtc is not DateTime t || (h.nowUtc - t).TotalHours > 24;

        // The one sentence the diagnosis comes to.
        static (string text, Severity sev) HealthVerdict(RecordingHealthDto h)
        {
            // Checks run from most to least severe, and the first that fails decides the verdict.
            if (!h.recordsHere) return ("This build does not record (Release). Recording runs in a Debug build only - start the Debug build on this PC.", Severity.Error);
            // A loop never reported, or last reported over 3 minutes before the server's now,
            // means the recorder is not running.
            if (h.lastLoopUtc is not DateTime l || (h.nowUtc - l).TotalMinutes > 3) return ("The recorder is not running on this PC.", Severity.Error);
            if (!h.autoOn) return ("Record every event is OFF on this PC - only the events you record by hand.", Severity.Warning);
            if (!string.IsNullOrEmpty(h.lastAutoError)) return ("The event lists could not be read: " + h.lastAutoError, Severity.Warning);
            // Drive staleness is checked only when a Drive folder is set. It appends a sentence
            // and lowers Success to Warning.
            var drive = h.driveFolder != null && DriveStale(h) ? " The desktop has sent nothing to Google Drive for over 24 h." : "";
            return ($"Recording every event: {h.recording.Count} now, {h.scheduled} scheduled.{drive}",
                drive.Length > 0 ? Severity.Warning : Severity.Success);
        }
        // Every event of the next 12 hours recorded, on or off.
        async Task OnAutoRecordChangedAsync(bool on)
        {
            // The switch is set before the request and reverted to the old value on a non-success
            // status.
            _autoRecord = on;
            var resp = await Http.PostAsync($"api/Events/recordings/auto?on={(on ? "true" : "false")}", null);
            if (!resp.IsSuccessStatusCode)
            {
                _autoRecord = !on;
                Snackbar.Add("Could not change it: " + await resp.Content.ReadAsStringAsync(), Severity.Warning);
                return;
            }
            Console.WriteLine($"[Events] record every event: {(on ? "on" : "off")}");
            if (on)
            {
                Snackbar.Add("Every event of the next 12 h will be recorded. Keep CyvaNia running.", Severity.Success);
                // After switching on, the recordings list is reloaded 16 s later. Switching off
                // reloads at once.
                await Task.Delay(16000);
            }
            await LoadRecordingsAsync();
        }

        // "Record this one": the server records the event from half an hour
        // before its start until two hours after its end.
        async Task RecordAsync(NetworkEvent ev)
        {
            // The request carries the event's identity, times and merged airports. For airports
            // ["eddf"] and a route EDDF→EGLL, EventAirports gives ["EDDF","EGLL"]: upper-cased,
            // blanks dropped, duplicates removed.
            var request = new NetworkEvent
            {
                Network = ev.Network, Id = ev.Id, Title = ev.Title,
                StartUtc = ev.StartUtc, EndUtc = ev.EndUtc,
                Airports = EventAirports(ev).ToList()
            };
            var resp = await Http.PostAsJsonAsync("api/Events/recordings", request);
            if (resp.IsSuccessStatusCode)
            {
                // The window shown runs from 30 min before the start to 2 h after the end, so an
                // event of 18:00–21:00 shows 17:30 – 23:00.
                Snackbar.Add($"'{ev.Title}' will be recorded: {ev.StartUtc.AddMinutes(-30):dd MMM HH:mm} – {ev.EndUtc.AddHours(2):HH:mm} UTC. Keep CyvaNia running.", Severity.Success);
                Console.WriteLine($"[Events] recording scheduled: {ev.Title} ({string.Join(",", request.Airports)})");
            }
            else Snackbar.Add("Could not schedule the recording: " + await resp.Content.ReadAsStringAsync(), Severity.Error);
            // The list is reloaded whether scheduling succeeded or not.
            await LoadRecordingsAsync();
        }

        async Task CancelRecordingAsync(EventRecordingDto rec)
        {
            // The response status is not checked. The reloaded list shows whether the recording is
            // gone.
            await Http.DeleteAsync("api/Events/recordings/" + Uri.EscapeDataString(rec.Id));
            await LoadRecordingsAsync();
        }

        async Task StopRecordingAsync(EventRecordingDto rec)
        {
            // Only a confirmed "Stop" continues; false, or null from closing the box, leaves the
            // recording running.
            if (await DialogService.ShowMessageBox("Stop recording", $"Stop recording \"{rec.Title}\" now? The {rec.Rows} positions recorded are kept and the report is made.", "Stop", cancelText: "Keep recording") != true) return;
            await Http.PostAsync("api/Events/recordings/" + Uri.EscapeDataString(rec.Id) + "/stop", null);
            await LoadRecordingsAsync();
        }
    }
}
