using System.Globalization;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

using brilaRen.Shared;

namespace CyvaNiaBlazorClient.Services;

/// <summary>Sends a checklist-item command through the flight-controls endpoints. Kept apart from
/// the page so the call site stays small: the page says what was ticked; how that becomes X-Plane
/// calls lives here.</summary>
public static class AircraftCommandSender
{
    /// <summary>A timed step in the command text: (SPLIT:<i>ms</i>) pauses between the pieces
    /// around it.</summary>
    public static readonly Regex SplitRx = new(@"\(SPLIT:(\d+)\)");

    /// <summary>An input event: (IE:<i>name</i>=<i>value</i>) triggers the named input
    /// event with that value.</summary>
    public static readonly Regex IeRx = new(@"\(IE:([A-Za-z0-9_]+)=(-?\d+(?:\.\d+)?)\)");

    /// <summary>
    /// Returns true only when every request actually sent got a success status. Pieces held back by
    /// a guard and the delays do not count against it. Null or empty text gives one empty piece,
    /// sends nothing and returns true.
    /// </summary>
    public static async Task<bool> SendAsync(HttpClient http, string commandText, string logTag)
    {
        var allOk = true;
        // Capturing split: even indices are send text, odd indices are the delays between them.
        var parts = SplitRx.Split(commandText ?? "");
        for (var i = 0; i < parts.Length; i++)
        {
            if (i % 2 == 1)
            {
                // The regex admits only digits, but a value above int.MaxValue still makes
                // int.Parse throw OverflowException.
                await Task.Delay(int.Parse(parts[i], CultureInfo.InvariantCulture));
                continue;
            }
            // (PMDG:FIELD>=value) and the like hold the piece back until the aircraft agrees.
            var (tests, pieceText) = PmdgGuard.Split(parts[i]);
            // A failed guard skips only this piece; later pieces are still sent after their
            // delays.
            if (tests.Count > 0 && !await TestsHoldAsync(http, tests, logTag))
                continue;
            var piece = pieceText.Trim();

            foreach (var step in XPlaneCommandText.Steps(piece))
            {
                HttpResponseMessage resp;
                if (step.IsCommand)
                    resp = await http.PostAsJsonAsync("api/XPlane/command", new { name = step.Name });
                else
                    resp = await http.PostAsJsonAsync("api/XPlane/dref",
                        new { name = step.Name, value = step.Value });
                using (resp)
                {
                    Console.WriteLine($"[ChecklistCmd] {logTag}: X-Plane " +
                        (step.IsCommand ? "command " + step.Name : step.Name + " = " + step.Value.ToString(CultureInfo.InvariantCulture)) +
                        $" -> {(int)resp.StatusCode}");
                    allOk &= resp.IsSuccessStatusCode;
                }
            }
            // X-Plane steps are stripped first so that they are not sent again as input events or
            // RPN.
            piece = XPlaneCommandText.Strip(piece);
            if (piece.Length > 0)
            {
                // Example: "(IE:FLAPS=1.5)" triggers input event FLAPS with the value 1.5.
                foreach (Match ie in IeRx.Matches(piece))
                {
                    double value = double.Parse(ie.Groups[2].Value, CultureInfo.InvariantCulture);
                    using var resp = await http.PostAsJsonAsync(
                        "api/FlightControls/TriggerInputEventByName",
                        new { name = ie.Groups[1].Value, value });
                    Console.WriteLine($"[ChecklistCmd] {logTag}: input event {ie.Groups[1].Value} = {value} " +
                        $"-> {(int)resp.StatusCode}");
                    allOk &= resp.IsSuccessStatusCode;
                }
                // Whatever is left after the input events are removed goes to the server as one
                // RPN string.
                piece = IeRx.Replace(piece, "").Trim();
                if (piece.Length > 0)
                {
                    using var resp = await http.PostAsJsonAsync("api/FlightControls/ExecuteRpn", new { rpn = piece });
                    Console.WriteLine($"[ChecklistCmd] {logTag}: {piece} -> {(int)resp.StatusCode}");
                    allOk &= resp.IsSuccessStatusCode;
                }
            }
        }
        return allOk;
    }

    /// <summary>Evaluates every (PMDG:FIELD&gt;=value) test on the piece. A field that could not
    /// be read sends the piece unchanged: a hold must never strand a split.</summary>
    private static async Task<bool> TestsHoldAsync(HttpClient http, List<PmdgGuard.Test> tests, string logTag)
    {
        foreach (var t in tests)
        {
            PmdgFieldValue? r = null;
            try
            {
                r = await http.GetFromJsonAsync<PmdgFieldValue>(
                    "api/FlightControls/pmdg-field?name=" + Uri.EscapeDataString(t.Field));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChecklistCmd] {logTag}: PMDG {t.Field} not read ({ex.Message}) - sent without the test");
                return true;
            }
            // A null response or a missing value sends the piece unguarded, just like a failed
            // read.
            if (r?.Value is not double value)
            {
                Console.WriteLine($"[ChecklistCmd] {logTag}: PMDG {t.Field} " +
                    (r?.Receiving == true ? "- not in the table of fields" : "- no PMDG SDK data (EnableDataBroadcast=1 in the options file?)") +
                    " - sent without the test");
                return true;
            }
            // The first test that fails stops the check; the remaining tests are not read.
            if (!PmdgGuard.Holds(t, value))
            {
                Console.WriteLine($"[ChecklistCmd] {logTag}: not sent - PMDG {t.Field} = {value.ToString("0.###", CultureInfo.InvariantCulture)} (wanted {t})");
                return false;
            }
        }
        return true;
    }
}
