/*
 * Builds the Events page's pieces by hand as RenderFragments, writing elements and MudBlazor
 * components into a RenderTreeBuilder with fixed sequence numbers. A route row reads the route's
 * plan from _plans. Its selects and text fields show the plan's values and either write edits back
 * into it or hand them to OnArrRunwayPicked, OnFromChanged and OnBriefingRouteChanged, and a
 * spinner stands in until the plan exists. AirportRouteContent puts the typed From and briefing
 * route fields above a row built by RouteContent, which nests SelectItems, the chart source
 * buttons and the route check. The recording fragments show one recording's status and counts and
 * lay out their buttons through RecordingButton.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

/// <summary>
/// The fragments the page's BuildRenderTree hands to its components: one event's title, times,
/// airports and description, a chart link, a route row, and a recording's chip and actions.
/// </summary>
public partial class Events
{
    private RenderFragment TitleContent(NetworkEvent ev) => b => b.AddContent(343, ev.Title);

    /// <summary>
    /// The invariant culture keeps weekday and month names in English whatever the user's culture.
    /// The local part gives the full start but only the end's time, then both times are repeated in
    /// UTC, followed by the countdown.
    /// </summary>
    private RenderFragment TimesContent(NetworkEvent ev) => b =>
    {
        b.AddContent(351, ev.StartUtc.ToLocalTime().ToString("dddd dd MMMM yyyy, HH:mm", CultureInfo.InvariantCulture));
        b.AddMarkupContent(352, "\n                    – ");
        b.AddContent(353, ev.EndUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
        b.AddMarkupContent(354, " local\n                    (");
        b.AddContent(355, ev.StartUtc.ToString("HH:mm", CultureInfo.InvariantCulture));
        b.AddMarkupContent(356, "–");
        b.AddContent(357, ev.EndUtc.ToString("HH:mm", CultureInfo.InvariantCulture));
        b.AddMarkupContent(358, " UTC)\n                    · ");
        b.AddContent(359, Countdown(ev));
    };

    private RenderFragment AirportsContent(NetworkEvent ev) => b =>
    {
        b.AddMarkupContent(364, "<b>Airports:</b> ");
        b.AddContent(365, string.Join(", ", ev.Airports));
    };

    private RenderFragment DescriptionContent(NetworkEvent ev) => b => b.AddContent(371, Shorten(ev.Description));

    private RenderFragment ChartLinkContent(EventChartLink link) => b => b.AddContent(402, link.Label);

    private Task OpenChartLinkAsync(EventChartLink link) => OpenChartLink(link.Url);

    /// <summary>
    /// A row for an event that publishes no routes: the From airport and the briefing's route are
    /// typed here, then the row is a route row like the published ones.
    /// </summary>
    private RenderFragment AirportRouteContent(NetworkEventRoute r, EventRecordingDto? rec) => b =>
    {
        b.OpenElement(505, "div");
        b.AddAttribute(506, "class", "d-flex align-center flex-wrap gap-2 mb-1");
        b.OpenComponent<MudTextField<string>>(507);
        b.AddComponentParameter(508, "Label", "From");
        b.AddComponentParameter(509, "Variant", Variant.Outlined);
        b.AddComponentParameter(510, "Margin", Margin.Dense);
        b.AddComponentParameter(511, "Style", "width: 110px;");
        b.AddComponentParameter(512, "Value", r.Departure);
        // The callback carries r so the handler knows which row changed; creating it with this as
        // receiver makes the page re-render after the handler runs.
        b.AddComponentParameter(513, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnFromChanged(r, v)));
        b.CloseComponent();
        // The briefing route field needs the route's plan, so until _plans holds one only the From
        // field shows, with no spinner here.
        if (_plans.TryGetValue(r, out var plan))
        {
            b.OpenComponent<MudTextField<string>>(514);
            b.AddComponentParameter(515, "Label", "Briefing route");
            b.AddComponentParameter(516, "Variant", Variant.Outlined);
            b.AddComponentParameter(517, "Margin", Margin.Dense);
            b.AddComponentParameter(518, "Style", "min-width: 300px;");
            b.AddComponentParameter(519, "Value", plan.RouteText);
            b.AddComponentParameter(520, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnBriefingRouteChanged(r, plan, v)));
            b.CloseComponent();
        }
        // The div closes before the route row, so the typed fields sit on their own line above it.
        b.CloseElement();
        // A RenderFragment added with AddContent gets its own region, so the sequence numbers
        // inside RouteContent cannot clash with the ones used here.
        b.AddContent(521, RouteContent(r, rec));
    };

    /// <summary>
    /// One route row: the airports, the runway, approach and aircraft pickers, the chart buttons,
    /// the fly button, the suggested route, the notes and the route check.
    /// </summary>
    private RenderFragment RouteContent(NetworkEventRoute r, EventRecordingDto? rec) => b =>
    {
        // This flex row holds the airports, the selects or the spinner, the chart buttons and the
        // fly button; it closes only after the fly button.
        b.OpenElement(616, "div");
        b.AddAttribute(617, "class", "d-flex align-center flex-wrap gap-2");
        b.OpenElement(618, "b");
        b.AddAttribute(619, "style", "min-width: 120px;");
        b.AddContent(620, r.Departure);
        b.AddMarkupContent(621, " → ");
        b.AddContent(622, r.Arrival);
        b.CloseElement();
        // Until _plans has an entry for this route, a small spinner stands in for the selects.
        if (_plans.TryGetValue(r, out var plan))
        {
            b.OpenComponent<MudSelect<string>>(623);
            b.AddComponentParameter(624, "Value", plan.DepRunway);
            // A departure runway chosen here is the pilot's own pick; no other work runs.
            b.AddComponentParameter(625, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { plan.DepRunway = v; plan.DepPicked = true; }));
            b.AddComponentParameter(626, "Label", "Dep RWY");
            b.AddComponentParameter(627, "Variant", Variant.Outlined);
            b.AddComponentParameter(628, "Margin", Margin.Dense);
            b.AddComponentParameter(629, "Dense", true);
            b.AddComponentParameter(630, "Style", "width: 130px;");
            // SelectItems takes four sequence numbers from its base: 632 for each item, 633 for
            // Value, 634 for ChildContent and 635 for the text, which is why the next number here
            // is 636.
            b.AddAttribute(631, "ChildContent", SelectItems(plan.DepRunways, 632));
            b.CloseComponent();
            b.AddMarkupContent(636, "\n                                    ");
            b.OpenComponent<MudSelect<string>>(637);
            b.AddComponentParameter(638, "Value", plan.ArrRunway);
            // The arrival runway reloads the approaches (OnArrRunwayPicked).
            b.AddComponentParameter(639, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnArrRunwayPicked(r, v)));
            b.AddComponentParameter(640, "Label", "Arr RWY");
            b.AddComponentParameter(641, "Variant", Variant.Outlined);
            b.AddComponentParameter(642, "Margin", Margin.Dense);
            b.AddComponentParameter(643, "Dense", true);
            b.AddComponentParameter(644, "Style", "width: 130px;");
            b.AddAttribute(645, "ChildContent", SelectItems(plan.ArrRunways, 646));
            b.CloseComponent();
            b.AddMarkupContent(650, "\n                                    ");
            b.OpenComponent<MudSelect<string>>(651);
            b.AddComponentParameter(652, "Value", plan.Approach);
            // The approach and the aircraft are written straight into the plan with no further
            // work, unlike the arrival runway.
            b.AddComponentParameter(653, "ValueChanged", EventCallback.Factory.Create<string>(this, v => plan.Approach = v));
            b.AddComponentParameter(654, "Label", "Approach");
            b.AddComponentParameter(655, "Variant", Variant.Outlined);
            b.AddComponentParameter(656, "Margin", Margin.Dense);
            b.AddComponentParameter(657, "Dense", true);
            b.AddComponentParameter(658, "Style", "width: 140px;");
            // With no approaches listed, the select cannot be opened.
            b.AddComponentParameter(659, "Disabled", plan.Approaches.Count == 0);
            b.AddAttribute(660, "ChildContent", SelectItems(plan.Approaches, 661));
            b.CloseComponent();
            b.OpenComponent<MudTextField<string>>(668);
            b.AddComponentParameter(669, "Label", "Aircraft");
            b.AddComponentParameter(670, "Variant", Variant.Outlined);
            b.AddComponentParameter(671, "Margin", Margin.Dense);
            b.AddComponentParameter(672, "Style", "width: 110px;");
            b.AddComponentParameter(673, "Value", plan.Aircraft);
            b.AddComponentParameter(674, "ValueChanged", EventCallback.Factory.Create<string>(this, v => plan.Aircraft = v));
            b.CloseComponent();
        }
        else
        {
            b.OpenComponent<MudProgressCircular>(665);
            b.AddComponentParameter(666, "Size", Size.Small);
            b.AddComponentParameter(667, "Indeterminate", true);
            b.CloseComponent();
        }

        // The chart buttons, the fly button, the suggested route and the route check show whether
        // or not the plan has loaded; Fly is given only the route.
        b.AddContent(675, ChartSourceButtons(r));
        b.AddMarkupContent(676, "\n                                ");
        b.OpenComponent<MudButton>(677);
        b.AddComponentParameter(678, "Size", Size.Small);
        b.AddComponentParameter(679, "Variant", Variant.Filled);
        b.AddComponentParameter(680, "Class", "purple-button");
        b.AddComponentParameter(681, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M2.5,19h19v2h-19V19z M22.07,9.64c-0.21-0.8-1.04-1.28-1.84-1.06L14.92,10l-6.9-6.43L6.09,4.08l4.14,7.17l-4.97,1.33 l-1.97-1.54l-1.45,0.39l2.59,4.49c0,0,7.12-1.9,16.57-4.43C21.81,11.26,22.28,10.44,22.07,9.64z\"/></g></g></g>");
        b.AddComponentParameter(682, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Fly(r)));
        b.AddAttribute(683, "ChildContent", (RenderFragment)(b2 => b2.AddContent(684, "Fly this route")));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(685, "\n                            ");
        b.OpenElement(686, "div");
        b.AddAttribute(687, "class", "events-route mt-1");
        b.AddAttribute(688, "style", "font-size: 15px;");
        b.AddMarkupContent(689, "<b style=\"font-family: inherit;\">Suggested Route:</b> ");
        // An empty or whitespace-only published route shows the placeholder text instead.
        b.AddContent(690, string.IsNullOrWhiteSpace(r.Route) ? "(no route published)" : r.Route);
        b.CloseElement();
        // plan stays in scope after the TryGetValue above and is null when that failed, so the
        // notes are written only once the plan exists.
        if (plan != null)
        {
            // The departure note, then the arrival note; an empty one is skipped. Green only when
            // it came from ATIS and does not flag a mismatch ("NOT THE ONE"), red otherwise.
            foreach (var (txt, from) in new[] { (plan.DepNote, plan.DepFrom), (plan.ArrNote, plan.ArrFrom) })
            {
                if (txt.Length == 0) continue;
                b.OpenElement(691, "div");
                b.AddAttribute(692, "style", "font-size: 13px; font-weight: 600; margin-top: 3px; color: " + (from == "atis" && !txt.Contains("NOT THE ONE") ? "#2e7d32" : "#c62828") + ";");
                b.AddContent(693, txt);
                b.CloseElement();
            }
            // The ATIS note, when not empty, follows both runway notes in amber.
            if (plan.AtisNote.Length > 0)
            {
                b.OpenElement(694, "div");
                b.AddAttribute(695, "style", "font-size: 12px; color: #b26a00; margin-top: 2px;");
                b.AddContent(696, plan.AtisNote);
                b.CloseElement();
            }
        }
        b.AddContent(697, RouteCheckView(r));
    };

    /// <summary>
    /// Every item reuses the same four numbers from seq, which Blazor allows because they mark a
    /// place in the code; items are then matched by their order in values.
    /// </summary>
    private static RenderFragment SelectItems(List<string> values, int seq) => b =>
    {
        foreach (var v in values)
        {
            b.OpenComponent<MudSelectItem<string>>(seq);
            b.AddComponentParameter(seq + 1, "Value", v);
            // The lambda captures v, and foreach gives each pass its own v, so every item shows
            // its own value.
            b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(b2 => b2.AddContent(seq + 3, v)));
            b.CloseComponent();
        }
    };

    /// <summary>
    /// The chip of one recording: while recording it shows the end of the recording (event end plus
    /// two hours), otherwise its start (half an hour before the event).
    /// </summary>
    private RenderFragment RecordingChipContent(EventRecordingDto r) => b =>
    {
        b.AddContent(164, r.Network);
        b.AddContent(165, " ");
        b.AddContent(166, r.Title);
        b.AddContent(167, " ");
        // While recording, an EndUtc of 19:00 gives "· until 21:00Z"; otherwise a StartUtc of
        // 16:00 gives "· from 15:30Z". The UTC values are formatted without conversion, hence the
        // Z.
        b.AddContent(168, r.Status == "Recording"
            ? $"· until {(r.EndUtc + TimeSpan.FromHours(2)):HH:mm}Z"
            : $"· from {r.StartUtc - TimeSpan.FromMinutes(30):HH:mm}Z");
    };

    /// <summary>
    /// The chosen event's recording: Record when there is none; else its status, what it holds, the
    /// CSV, the reports (one per airport, each with its publishing button), Stop or Cancel.
    /// </summary>
    private RenderFragment RecordingContent(NetworkEvent ev, EventRecordingDto? rec) => b =>
    {
        b.OpenElement(403, "div");
        b.AddAttribute(404, "class", "d-flex align-center flex-wrap gap-2 mt-3");
        // With no recording only the Record button shows, and it is given the event, since there
        // is no recording to pass yet.
        if (rec == null)
        {
            RecordingButton(b, 405, "Record this event", () => RecordAsync(ev));
        }
        else
        {
            b.OpenComponent<MudChip<string>>(420);
            b.AddComponentParameter(421, "Size", Size.Small);
            b.AddAttribute(422, "ChildContent", (RenderFragment)(b2 => b2.AddContent(423, rec.Status)));
            b.CloseComponent();
            b.OpenComponent<MudText>(424);
            b.AddComponentParameter(425, "Typo", Typo.caption);
            b.AddAttribute(426, "ChildContent", (RenderFragment)(b2 =>
            {
                // The caption reads, for example, "1200 positions of 35 pilots", built from
                // rec.Rows and rec.Pilots.
                b2.AddContent(427, rec.Rows);
                b2.AddContent(428, " positions of ");
                b2.AddContent(429, rec.Pilots);
                b2.AddContent(430, " pilots");
            }));
            b.CloseComponent();
            RecordingButton(b, 431, "CSV", () => DownloadRecordingAsync(rec));
            // Each ICAO in rec.Reports gets a report button and a publish icon; the loop reuses
            // sequence numbers 440 to 445 and 451 to 455 on every pass.
            foreach (var icao in rec.Reports)
            {
                RecordingButton(b, 440, "Report " + icao, () => OpenReportAsync(rec, icao));
                b.OpenComponent<MudIconButton>(451);
                b.AddComponentParameter(452, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 4v2h14V4H5zm0 10h4v6h6v-6h4l-7-7-7 7z\"/>");
                b.AddComponentParameter(453, "Size", Size.Small);
                b.AddComponentParameter(454, "Style", "color:#00B4D8;");
                b.AddComponentParameter(455, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReportMaker.ForPublishingAsync(rec, icao)));
                b.CloseComponent();
            }
            // The label changes once a report exists: running it again rebuilds the reports.
            RecordingButton(b, 470, rec.Reports.Count > 0 ? "Make the report again" : "Make the report", () => MakeReportsAsync(rec));
            // Only the status "Recording" gets Stop; every other status gets Cancel.
            if (rec.Status == "Recording")
                RecordingButton(b, 480, "Stop", () => StopRecordingAsync(rec));
            else
                RecordingButton(b, 485, "Cancel", () => CancelRecordingAsync(rec));
        }
        b.CloseElement();
    };

    /// <summary>
    /// Writes straight into the caller's builder and takes six numbers from seq: the button,
    /// Variant, Size, OnClick, ChildContent and the text inside it, so 431 uses 431 to 436. The
    /// callers' bases 405, 431, 440 and 470 keep these ranges apart from the chip, caption and icon
    /// numbers used beside them.
    /// </summary>
    private void RecordingButton(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder b, int seq, string text, Func<Task> onClick)
    {
        b.OpenComponent<MudButton>(seq);
        b.AddComponentParameter(seq + 1, "Variant", Variant.Outlined);
        b.AddComponentParameter(seq + 2, "Size", Size.Small);
        // With this as receiver, the page re-renders after the returned task completes.
        b.AddComponentParameter(seq + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddAttribute(seq + 4, "ChildContent", (RenderFragment)(b2 => b2.AddContent(seq + 5, text)));
        b.CloseComponent();
    }
}
