using System;
using System.Collections.Generic;
using System.Linq;

namespace brilaRen.Shared;

/// <summary>One cockpit's vote for a command or a light. Section holds the group label or the
/// light's label.</summary>
public class AircraftVoteDto
{
    public int Seq { get; set; }
    public string Model { get; set; } = "";
    public string Kind { get; set; } = "C"; // C = a command, L = a light
    public string Section { get; set; } = "";
    public string Command { get; set; } = ""; // for a light: the test that was sent
    public string SentValue { get; set; } = "";
    public string Answer { get; set; } = "";
}

/// <summary>A counted vote row: how many votes gave one answer for a section, kind and sent
/// value.</summary>
public class AircraftVoteCountDto
{
    public int Seq { get; set; }
    public string Kind { get; set; } = "";
    public string Section { get; set; } = "";
    public string SentValue { get; set; } = "";
    public string Answer { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>Rules for votes: when a command counts as confirmed, which positions a light's
/// votes agree on, and when a light is agreed to do nothing.</summary>
public static class AircraftVotes
{
    public const string KindCommand = "C";
    public const string KindLight = "L";

    public const string Moved = "moved";
    public const string Nothing = "nothing";
    public const string Other = "other";

    /// <summary>
    /// Every threshold here, for both commands and answers, uses this count.
    /// </summary>
    public const int Needed = 2; // votes that must agree before an answer stands

    // Confirmed when tested, or when enough votes say it works and not enough say it does not.
    public static bool IsConfirmed(AircraftCommandDto c) =>
        c.Tested == 1 || (c.VotesOk >= Needed && c.VotesBad < Needed);

    /// <summary>The ON and OFF positions a light is tested at: the ones named ON and OFF,
    /// else the last and the first listed. Null when fewer than two positions are listed or
    /// both share a value.</summary>
    public static ((string Name, int Value) on, (string Name, int Value) off)? TestValues(AircraftLightsDto light)
    {
        var ps = light.PositionList().ToList();
        if (ps.Count < 2) return null;

        var on = ps.FirstOrDefault(x => x.Name.Equals("ON", StringComparison.OrdinalIgnoreCase));
        var off = ps.FirstOrDefault(x => x.Name.Equals("OFF", StringComparison.OrdinalIgnoreCase));

        // A missing ON gives a default tuple whose Name is null; that is what this tests.
        if (on.Name == null) on = ps[^1]; // no ON listed: the last one
        if (off.Name == null) off = ps[0]; // no OFF listed: the first one

        return on.Value == off.Value ? null : (on, off);
    }

    public static string? AgreedAnswer(IEnumerable<AircraftVoteCountDto> votesForValue)
    {
        // Answers with fewer than Needed votes are dropped before they are ranked.
        var tally = votesForValue
            .Where(v => v.Count >= Needed)
            .OrderByDescending(v => v.Count)
            .ToList();

        if (tally.Count == 0) return null;

        // Two different answers tied: pilots disagree, and disagreement is never an answer.
        if (tally.Count > 1 && tally[1].Count == tally[0].Count) return null;

        return tally[0].Answer;
    }

    /// <summary>
    /// A light's positions as the votes agree on them: each sent value whose agreed answer
    /// names a position gives that position its value; the rest keep theirs, or a single
    /// remaining name takes the single remaining value. The listed positions are returned
    /// unchanged when nothing is agreed or the answers clash.
    /// </summary>
    public static string CorrectPositions(AircraftLightsDto light, IEnumerable<AircraftVoteCountDto> votes)
    {
        var pairs = light.PositionList().ToList();
        if (pairs.Count == 0) return light.Positions; // nothing to work out from

        var mine = votes
            .Where(v => v.Kind == KindLight && v.Section.Equals(light.Label, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (mine.Count == 0) return light.Positions;

        var found = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var g in mine.GroupBy(v => v.SentValue))
        {
            // Sent values that are not integers cannot become a position value and are skipped.
            if (!int.TryParse(g.Key, out var value)) continue;

            var answer = AgreedAnswer(g);
            // Answers such as moved, nothing or other do not name a position and fix nothing.
            if (answer == null || !pairs.Any(p => p.Name.Equals(answer, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (found.ContainsKey(answer) || found.ContainsValue(value))
                return light.Positions; // two names claim one number, or two numbers one name

            found[answer] = value;
        }

        if (found.Count == 0) return light.Positions; // nothing agreed

        var unsaid = pairs.Where(p => !found.ContainsKey(p.Name)).ToList();
        var freeValues = pairs.Select(p => p.Value).Distinct().Where(v => !found.ContainsValue(v)).ToList();

        // Example: OFF=0;DIM=1;ON=2 with OFF agreed at 0 and ON at 2 leaves DIM and 1, so DIM gets
        // 1.
        if (unsaid.Count == 1 && freeValues.Count == 1)
        {
            found[unsaid[0].Name] = freeValues[0]; // only one number can be left for the last name
        }
        else
        {
            foreach (var p in unsaid)
            {
                // A listed value already claimed by an agreed name would make two names share one
                // number.
                if (found.ContainsValue(p.Value)) return light.Positions;
                found[p.Name] = p.Value;
            }
        }

        // Output keeps the listed order, so only values change, never names.
        return string.Join(";", pairs.Select(p => $"{p.Name}={found[p.Name]}"));
    }

    /// <summary>
    /// Whether the votes agree that both the ON and the OFF test value did nothing.
    /// </summary>
    public static bool LightDoesNothing(AircraftLightsDto light, IEnumerable<AircraftVoteCountDto> votes)
    {
        var test = TestValues(light);
        if (test == null) return false;

        var mine = votes.Where(v =>
            v.Kind == KindLight && v.Section.Equals(light.Label, StringComparison.OrdinalIgnoreCase)).ToList();

        return AgreedAnswer(mine.Where(v =>
            v.SentValue == test.Value.on.Value.ToString())) == Nothing
            && AgreedAnswer(mine.Where(v =>
            v.SentValue == test.Value.off.Value.ToString())) == Nothing;
    }
}
