using brilaRen.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyvaNiaBlazorClient.Services
{
    /* The aircraft data the pilot checklist reads.
     *
     * Built-in aircraft live in code, shipped with the app. Cloud aircraft are read from the API,
     * api/AircraftData, keyed by model:
     *     models     every aircraft the cloud holds, with its status and checklist folder
     *     commands   model + Section + Seq -> the checklist command
     *     lights     model + SortOrder -> the label and the positions each light needs
     *     votes      the pilots' vote counts for the model
     * Every read tries the cloud first and only falls back to the built-in data when the cloud holds
     * nothing at all for the model. Answers are cached until Invalidate. */
    public class AircraftDataState
    {
        private sealed record CanWriteDto(bool canWrite);

        /// <summary>
        /// Keys compare without case, so a model asked for as "a320" and as "A320" share one cache
        /// entry.
        /// </summary>
        readonly Dictionary<string, List<AircraftCommandDto>> _commands = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<AircraftLightsDto>> _lights = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, List<AircraftVoteCountDto>> _votes = new(StringComparer.OrdinalIgnoreCase);

        /* The aircraft models shown: the cloud's own, then the built-in ones the cloud does not hold. */
        List<AircraftModelDto> _models;
        bool? _developer;
        readonly HashSet<string> _inAzure = new(StringComparer.OrdinalIgnoreCase);

        readonly SemaphoreSlim _lock = new(1, 1);

        /* Nothing cached - the next question reads the cloud fresh, so what was just saved is what is shown. */
        public void Invalidate()
        {
            _models = null;
            _commands.Clear();
            _lights.Clear();
            _votes.Clear();
        }

        public async Task<List<AircraftModelDto>> ModelsAsync(HttpClient http)
        {
            if (_models is not null) return _models;   // read once; after Invalidate it is read again
            await _lock.WaitAsync();
            try
            {
                // Checked again under the lock: a caller that waited while another read the list
                // returns that list instead of reading it twice.
                if (_models is not null) return _models;

                List<AircraftModelDto> azure = new();
                try
                {
                    // A null body counts as an empty list; a failed request also leaves it empty,
                    // so only built-in models are shown and nothing is thrown.
                    azure = await http.GetFromJsonAsync<List<AircraftModelDto>>("api/AircraftData/models") ?? new();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AircraftData] models not read from Azure: {ex.Message}");
                }

                /* Only the aircraft flown here: the developer's own, those not from a pilot, and pilots'
                 * aircraft in test or live. */
                azure = azure.Where(FlownHere).ToList();
                // Names the cloud holds after the filter; a model left out here counts as unknown
                // to the cloud and may fall back to built-in data.
                HashSet<string> names = azure.Select(m => m.Model).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _inAzure.Clear();
                _inAzure.UnionWith(names);
                // On a name clash the cloud's entry wins and the built-in one is left out, so each
                // model appears once.
                _models = azure.Concat(BuiltInAircraftData.Models.Where(b => !names.Contains(b.Model))).ToList();

                Console.WriteLine($"[AircraftData] {_models.Count} aircraft models ({azure.Count} from Azure)");
                return _models;
            }
            finally
            {
                _lock.Release();
            }
        }

        /* The aircraft a pilot gets: the Mine flag of the developer's own copies, any not from a pilot,
         * and a pilot's only in test or live. */
        static bool FlownHere(AircraftModelDto m)
        {
            // Status is lowered before the match, so "Test" and "LIVE" count; a null Status throws
            // here.
            return m.Mine || !m.FromPilot
                || m.Status.ToLowerInvariant() is "test" or "live";
        }

        /* Every aircraft the cloud holds, unfiltered and uncached, plus the built-in ones it does not hold. */
        public async Task<List<AircraftModelDto>> AllModelsAsync(HttpClient http)
        {
            // No try here: a failed request throws to the caller, and nothing is cached or written
            // to _inAzure.
            var azure = await http.GetFromJsonAsync<List<AircraftModelDto>>("api/AircraftData/models")
                ?? new List<AircraftModelDto>();
            var names = azure.Select(m => m.Model).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return azure.Concat(BuiltInAircraftData.Models.Where(b => !names.Contains(b.Model))).ToList();
        }

        /* The model matching this simulator title. */
        public async Task<AircraftModelDto> ModelForAsync(HttpClient http, string title)
        {
            var t = title;
            return AircraftTitleMatch.Find(t, await ModelsAsync(http));
        }

        public async Task<string> FolderForTitleAsync(HttpClient http, string title)
        {
            try
            {
                string folder = (await ModelForAsync(http, title))?.ChecklistAircraft?.Trim();
                return folder is { Length: > 0 } ? folder : null;
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> StatusOfAsync(HttpClient http, string model)
        {
            var models = await ModelsAsync(http);
            // A model not in the list reads as "live", so it counts as voting and not as test.
            return models.FirstOrDefault(m => m.Model.Equals(model, StringComparison.OrdinalIgnoreCase))?.Status ?? "live";
        }

        public async Task<bool> IsTestAsync(HttpClient http, string model)
        {
            return string.Equals(await StatusOfAsync(http, model), "test", StringComparison.OrdinalIgnoreCase);
        }

        /* An aircraft takes votes while it is in test or live. */
        public async Task<bool> IsVotingAsync(HttpClient http, string model)
        {
            string status = (await StatusOfAsync(http, model)).ToLowerInvariant();
            return status is "test" or "live";
        }

        public async Task<List<AircraftVoteCountDto>> VotesAsync(HttpClient http, string model)
        {
            if (_votes.TryGetValue(model, out var cached)) return cached;

            var rows = new List<AircraftVoteCountDto>();
            // Only models the cloud holds are asked for votes; _inAzure is filled by ModelsAsync,
            // so before that every model gets an empty list.
            if (_inAzure.Contains(model))
            {
                try
                {
                    rows = await http.GetFromJsonAsync<List<AircraftVoteCountDto>>(
                        "api/AircraftData/votes?model=" + Uri.EscapeDataString(model)) ?? new();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[AircraftData] {model}: votes not read: {ex.Message}");
                }
            }

            // An empty list is cached too, even after a failed read, so votes are not asked again
            // until Invalidate or a successful vote.
            _votes[model] = rows;
            return rows;
        }

        /* Whether the developer is signed in - the answer the server gives. Cached.
         * A failure answers No: nobody is ever shown the way in because a request did not get through. */
        public async Task<bool> IsDeveloperAsync(HttpClient http)
        {
            if (_developer.HasValue) return _developer.Value;
            try
            {
                var answer = await http.GetFromJsonAsync<CanWriteDto>("api/AircraftData/can-write");
                // A null body or a false flag both answer No, and the answer is kept until the
                // page reloads; Invalidate does not clear it.
                _developer = answer?.canWrite == true;
            }
            catch
            {
                _developer = false;
            }

            return _developer.Value;
        }

        /* The developer's mark: whether this one checklist command does what it should. The aircraft's
         * commands are read fresh, the one row is changed and all of them are written back. A row that is
         * not there, or whose command has changed, answers 409; a failure answers 0. */
        public async Task<int> MarkTestedAsync(HttpClient http, string model, string section, int seq,
            string command, int tested)
        {
            string q = "?model=" + Uri.EscapeDataString(model);
            try
            {
                var rows = await http.GetFromJsonAsync<List<AircraftCommandDto>>("api/AircraftData/commands" + q)
                    ?? new List<AircraftCommandDto>();
                // Sections match after trimming and without case, so " Before Start" and "before
                // start" are the same row.
                var row = rows.FirstOrDefault(r => string.Equals(r.Section?.Trim(), section?.Trim(),
                        StringComparison.OrdinalIgnoreCase) && r.Seq == seq);
                // The command text must match exactly, case included, before the mark is written.
                if (row == null || row.Command != command) return 409;   // not there to change, or changed under us
                row.Tested = tested;

                /* Every row of the aircraft, not just this one. */
                var response = await http.PutAsJsonAsync("api/AircraftData/commands" + q, rows);
                try
                {
                    Console.WriteLine($"[AircraftData] developer's test {model} {section} {seq} = {tested}"
                        + $" ({rows.Count} rows written) -> {(int)response.StatusCode}");
                    // Only a success drops the cached commands; after a failure the old list stays
                    // cached.
                    if (response.IsSuccessStatusCode) _commands.Remove(model);
                    return (int)response.StatusCode;
                }
                finally
                {
                    response?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AircraftData] developer's test not saved: {ex.Message}");
                return 0;
            }
        }

        /* Sends a pilot's vote. A 409 means the data changed meanwhile: the cached commands and lights are
         * dropped so they are read again. A failure answers 0. */
        public async Task<int> VoteAsync(HttpClient http, AircraftVoteDto vote)
        {
            try
            {
                var response = await http.PostAsJsonAsync("api/AircraftData/vote", vote);
                try
                {
                    Console.WriteLine($"[AircraftData] vote {vote.Kind} {vote.Model} {vote.Section} {vote.Seq}"
                        + $" {vote.SentValue} = {vote.Answer} -> {(int)response.StatusCode}");
                    // A success drops this model's cached votes so the new count is read next
                    // time.
                    if (response.IsSuccessStatusCode) _votes.Remove(vote.Model);
                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        _commands.Remove(vote.Model);
                        _lights.Remove(vote.Model);
                    }
                    return (int)response.StatusCode;
                }
                finally
                {
                    response?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AircraftData] vote not sent: {ex.Message}");
                return 0;
            }
        }

        public async Task<List<AircraftCommandDto>> CommandsAsync(HttpClient http, string model)
        {
            if (_commands.TryGetValue(model, out var cached)) return cached;

            var rows = new List<AircraftCommandDto>();
            try
            {
                rows = await http.GetFromJsonAsync<List<AircraftCommandDto>>(
                    "api/AircraftData/commands?model=" + Uri.EscapeDataString(model)) ?? new();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AircraftData] {model}: commands not read from Azure: {ex.Message}");
            }

            string source = "Azure";
            // Makes sure _inAzure is filled before it is asked whether the cloud knows this model.
            await ModelsAsync(http);   // did the cloud hold any of this aircraft at all
            // A cloud model with no command rows stays empty instead of taking the built-in rows.
            if (rows.Count == 0 && !_inAzure.Contains(model))
            {
                rows = BuiltInAircraftData.Commands().Where(c => c.Model.Equals(model, StringComparison.OrdinalIgnoreCase)).ToList();
                source = "built in";
            }

            /* Off the checklist: a command switched off, one tested as not working, and one with two or
             * more bad votes. */
            rows = rows.Where(c => !string.Equals(c.Status, "off", StringComparison.OrdinalIgnoreCase)
                && c.Tested != 0 && c.VotesBad < 2).ToList();

            Console.WriteLine($"[AircraftData] {model}: {rows.Count} checklist commands ({source})");
            /* A list whose commands are all empty is not cached, so the next question reads it again. */
            if (rows.Count > 0 && rows.All(c => string.IsNullOrEmpty(c.Command)))
            {
                return rows;
            }
            _commands[model] = rows;
            return rows;
        }

        public async Task<List<AircraftLightsDto>> LightsAsync(HttpClient http, string model)
        {
            if (_lights.TryGetValue(model, out var cached)) return cached;

            var rows = new List<AircraftLightsDto>();
            try
            {
                rows = await http.GetFromJsonAsync<List<AircraftLightsDto>>(
                    "api/AircraftData/lights?model=" + Uri.EscapeDataString(model)) ?? new();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AircraftData] {model}: lights not read from Azure: {ex.Message}");
            }

            /* Built in only for a model the cloud knows nothing of at all. */
            await ModelsAsync(http);
            if (rows.Count == 0 && !_inAzure.Contains(model))
            {
                rows = BuiltInAircraftData.Lights().Where(l => l.Model.Equals(model, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            /* Once there are votes, a light voted as doing nothing is dropped and the positions of the
             * others are the ones the votes give. */
            var votes = await VotesAsync(http, model);
            if (votes.Count > 0)
            {
                // New objects are built so the votes' positions do not change the rows they came
                // from.
                rows = rows.Where(l => !AircraftVotes.LightDoesNothing(l, votes)).Select(l => new AircraftLightsDto
                {
                    Model = l.Model, SortOrder = l.SortOrder, Label = l.Label, Command = l.Command,
                    Positions = AircraftVotes.CorrectPositions(l, votes)
                }).ToList();
            }

            // Sorted by SortOrder whatever order the cloud or the built-in list gave.
            _lights[model] = rows.OrderBy(l => l.SortOrder).ToList();
            return _lights[model];
        }

        /* The checklist command for one line of a checklist - keyed by the section and the line's
         * sequence, and null when there is nothing to show on that line: no section, a sequence that is
         * not a number, or a number with no command beside it. */
        public static AircraftCommandDto For(IEnumerable<AircraftCommandDto> commands, string section, string sequence)
        {
            // Null, blank or non-numeric input answers null instead of throwing; " 12 " reads as
            // 12.
            if (string.IsNullOrWhiteSpace(section) || !int.TryParse(sequence?.Trim(), out int seq)) return null;
            var s = section.Trim();
            // The first match wins if a section holds the same sequence twice; a command with a
            // null Section throws here.
            return commands.FirstOrDefault(c => c.Seq == seq && string.Equals(c.Section.Trim(), s, StringComparison.OrdinalIgnoreCase));
        }
    }
}
