using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaNia.Shared;

// One event as the outbox lists it: the report file, and where it goes.
public class EventOutboxRow
{
    public string File { get; set; } = "";
    public string Url { get; set; } = "";
    public string EventLink { get; set; } = "";
    public string Network { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public string Icao { get; set; } = "";
    public bool Ready { get; set; }
    public bool GifOnline { get; set; }
    public string ContactKey { get; set; } = "";

    // What the contact record holds, copied in when the row is read.
    public string Division { get; set; } = "";
    public string Website { get; set; } = "";
    public string Email1 { get; set; } = "";
    public string Email2 { get; set; } = "";
    public string Email3 { get; set; } = "";
    public string GifUrl { get; set; } = "";

    // The last contact.
    public string LastEvent { get; set; } = "";
    public DateTime? LastSentUtc { get; set; }
    public bool Sent { get; set; }

    // Every arriving airfield the event reported — it can reach several, and each is a report in its own right.
    public List<EventOutboxReport> Reports { get; set; } = new();

    /// <summary>
    /// Free-text grouping key for display; nothing here sets or reads it.
    /// </summary>
    public string Group { get; set; } = "";
}

/// <summary>
/// One arrival airfield's report within an event row, with its own file, image and readiness.
/// </summary>
public class EventOutboxReport
{
    public string Icao { get; set; } = "";
    public string File { get; set; } = "";
    public string Url { get; set; } = "";
    public string GifUrl { get; set; } = "";
    public bool Ready { get; set; }
    public bool GifOnline { get; set; }

    /// <summary>
    /// Starts as true, so a report counts as published unless something clears it.
    /// </summary>
    public bool Published { get; set; } = true;

    public bool ProfileOnline { get; set; }
    public string ProfileUrl { get; set; } = "";
    public string EmailHtml { get; set; } = "";
}

public static class EventOutboxEmails
{
    /// <summary>
    /// Pulls plain addresses out of free text; a display name or brackets around an address are
    /// left behind.
    /// </summary>
    private static readonly Regex Address = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled);

    // Joined back the way the pilot reads them, duplicates gone.
    public static string Clean(string field)
        => string.Join(", ", Address.Matches(field ?? "").Select(m => m.Value.ToLowerInvariant()).Distinct());
}

/// <summary>
/// What the outbox sends back for one event: the contact fields as edited and the send choices.
/// </summary>
public class EventOutboxSend
{
    public string File { get; set; } = "";
    public string Network { get; set; } = "";

    public string ContactKey { get; set; } = "";
    public string Division { get; set; } = "";
    public string Website { get; set; } = "";
    public string Email1 { get; set; } = "";
    public string Email2 { get; set; } = "";
    public string Email3 { get; set; } = "";

    public string Title { get; set; } = "";
    public bool Skip { get; set; }
    public bool GifPasted { get; set; }
    public bool OptOut { get; set; }
    public bool NoExplorer { get; set; }
    public bool SaveOnly { get; set; }
    /// <summary>
    /// Every report file the send covers, since one event can have several arrivals.
    /// </summary>
    public List<string> Files { get; set; } = new();
}
