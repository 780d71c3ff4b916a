/*
 * Data-transfer classes for recorded flights: a session header, per-tick samples of flight
 * variables, scoring results with their items, rule events and per-rule summaries, transcript
 * lines, and a view of a flight still in progress. They hold only settable properties and no
 * logic. Most of them carry a FlightId and a long Ts or Utc time stamp, which is how a caller
 * relates samples, events, scores and transcript lines to one flight. Non-nullable string and list
 * properties are given defaults, so a newly constructed object never has null in them.
 */
using System.Collections.Generic;

namespace brilaRen.Shared
{
    /// <summary>
    /// EndUtc and the end position are nullable. CurrentFlightDto's own comment describes a flight
    /// with no end time as one still in progress.
    /// </summary>
    public class FlightSessionDto
    {
        public long FlightId { get; set; }
        public long StartUtc { get; set; }
        public long? EndUtc { get; set; }
        public string? Aircraft { get; set; }
        public string? DepartureIcao { get; set; }
        public string? ArrivalIcao { get; set; }
        public double? StartLat { get; set; }
        public double? StartLon { get; set; }
        public double? EndLat { get; set; }
        public double? EndLon { get; set; }
        public double? MaxAltFt { get; set; }
        public double? MaxIasKt { get; set; }
        public double? DistanceNm { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>One recorded sample of flight variables.</summary>
    public class FlightSampleDto
    {
        public long   Ts       { get; set; }
        public double Lat      { get; set; }
        public double Lon      { get; set; }
        public double AltFt    { get; set; }
        public double IasKt    { get; set; }
        public double GsKt     { get; set; }
        public double VsFpm    { get; set; }
        public double HeadingDeg { get; set; }
        public double BankDeg  { get; set; }
        /// <summary>
        /// FlapsIdx is stored as a double, so a caller must round or cast it to an int before
        /// passing it as the detent to FlapAdvisor.Advise.
        /// </summary>
        public double FlapsIdx { get; set; }
        public double GearDn   { get; set; }
        public double ThrotLim { get; set; }
        public double AltAgl   { get; set; }
        public double GForce   { get; set; }
        public double N1Avg    { get; set; }
        public double TotalWeight { get; set; }
    }

    public class FlightScoreItemDto
    {
        public int RuleId { get; set; }
        public string RuleName { get; set; } = "";
        public string? Phase { get; set; }
        public string? Pack { get; set; }
        public int Points { get; set; }
        public string? Message { get; set; }
        public long Ts { get; set; }
    }

    public class FlightScoreDto
    {
        public long FlightId { get; set; }
        public string? Pack { get; set; }
        public int Total { get; set; }
        public int Bonus { get; set; }
        public int Penalty { get; set; }
        /// <summary>
        /// Items and Warnings both start as empty lists, so a caller can iterate a new score
        /// without checking for null.
        /// </summary>
        public List<FlightScoreItemDto> Items { get; set; } = new();
        public List<FlightScoreItemDto> Warnings { get; set; } = new();
    }

    public class RuleEventDto
    {
        public long Id { get; set; }
        /// <summary>
        /// FlightId is nullable here, unlike in the score and session classes, so an event can be
        /// stored with no flight attached.
        /// </summary>
        public long? FlightId { get; set; }
        public long Ts { get; set; }
        public int RuleId { get; set; }
        public string RuleName { get; set; } = "";
        public string? Message { get; set; }
        public string? Kind { get; set; }
        public string? Phase { get; set; }
        public double? AltFt { get; set; }
        public double? IasKt { get; set; }
        public double? Lat { get; set; }
        public double? Lon { get; set; }
        public string? Pack { get; set; }
        public int Points { get; set; }
        public string? Detail { get; set; }
        /// <summary>
        /// Aircraft, DepartureIcao, ArrivalIcao and FlightStartUtc repeat fields of
        /// FlightSessionDto. This lets an event carry its flight's details without a separate
        /// session lookup.
        /// </summary>
        public string? Aircraft { get; set; }
        public string? DepartureIcao { get; set; }
        public string? ArrivalIcao { get; set; }
        public long? FlightStartUtc { get; set; }
    }

    public class RuleSummaryDto
    {
        public int RuleId { get; set; }
        public string RuleName { get; set; } = "";
        public string? Message { get; set; }
        public string? Kind { get; set; }
        public int Count { get; set; }
        public int FlightCount { get; set; }
        public long FirstTs { get; set; }
        public long LastTs { get; set; }
    }

    public class TranscriptLineDto
    {
        public long Id { get; set; }
        public long? FlightId { get; set; }
        public long Ts { get; set; }
        /// <summary>
        /// Speaker and Text default to empty strings rather than null.
        /// </summary>
        public string Speaker { get; set; } = "";
        public string Text { get; set; } = "";
    }

    /// <summary>A flight still in progress (no end time), with its events so far.</summary>
    public class CurrentFlightDto
    {
        public long FlightId { get; set; }
        public long StartUtc { get; set; }
        public string? FirstPhase { get; set; }
        public string? LastPhase { get; set; }
        public bool Resumed { get; set; }
        /// <summary>
        /// Events starts as an empty list, so a flight with no events yet can be read without a
        /// null check.
        /// </summary>
        public List<CurrentFlightEventDto> Events { get; set; } = new();
    }

    public class CurrentFlightEventDto
    {
        public int RuleId { get; set; }
        public string? Phase { get; set; }
        public string? Kind { get; set; }
        public int Points { get; set; }
    }
}
