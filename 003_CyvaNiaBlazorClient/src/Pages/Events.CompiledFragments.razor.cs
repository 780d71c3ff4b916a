/*
 * Builds parts of the Events page: a route row with runway, approach and aircraft inputs, notes
 * and a fly button, plus recording summaries, event details, chart links and per-airport report
 * buttons. Each nested class holds the data for one item (a route, recording, event, chart link or
 * airport code) and a link to an enclosing holder. Its methods either write render-tree content or
 * forward a click to a component method. The links form a chain: ov and ow reach ou, ou reaches
 * ot, and ot holds the Events instance, so handlers in those classes end up calling methods on
 * that page component. Route plans come from the component's _plans dictionary keyed by r, and a
 * route with no entry shows a spinner instead of its selects.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class Events : ComponentBase, IDisposable
{
    private sealed partial class og
    {
        /// <summary>
        /// Writes one route row in a fixed order: the label, the plan selects or a spinner, the
        /// aircraft field, the chart-source buttons and the fly button inside one flex div. Then
        /// come the suggested route line, the departure and arrival notes, any ATIS note, and last
        /// the route check view.
        /// </summary>
        internal void gtj(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            RoutePlan plan;
            RoutePlan pac;
            // The integer passed first to each builder call is a fixed sequence number that
            // Blazor's diffing uses to match frames between renders. These numbers must stay
            // unique within the component and keep their order, or updates can patch the wrong
            // elements.
            __builder3.OpenElement(616, "div");
            __builder3.AddAttribute(617, "class", "d-flex align-center flex-wrap gap-2");
            __builder3.OpenElement(618, "b");
            __builder3.AddAttribute(619, "style", "min-width: 120px;");
            __builder3.AddContent(620, r.Departure);
            __builder3.AddMarkupContent(621, " → ");
            __builder3.AddContent(622, r.Arrival);
            __builder3.CloseElement();
            // A missing _plans entry for r means no plan exists yet, so the else branch shows an
            // indeterminate spinner in place of all three selects.
            if (gtg.gva.guu._plans.TryGetValue(r, out plan))
            {
                __builder3.OpenComponent<global::MudBlazor.MudSelect<string>>(623);
                __builder3.AddComponentParameter(624, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(plan.DepRunway));
                // A departure pick writes the runway straight into the plan and sets DepPicked.
                // The DepPicked flag is also read below to choose which departure note is shown.
                __builder3.AddComponentParameter(625, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(gtg.gva.guu, new Action<string>((string v) => { plan.DepRunway = v; plan.DepPicked = true; }))));
                __builder3.AddComponentParameter(626, "Label", "Dep RWY");
                __builder3.AddComponentParameter(627, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
                __builder3.AddComponentParameter(628, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
                __builder3.AddComponentParameter(629, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(630, "Style", "width: 130px;");
                __builder3.AddAttribute(631, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    // Each runway string serves as both the item value and its visible text. An
                    // empty DepRunways list yields a select with no options.
                    foreach (var rw in plan.DepRunways)
                    {
                        __Blazor.CyvaNiaBlazorClient.Pages.Events.TypeInference.CreateMudSelectItem_3(__builder4, 632, 633, rw, 634, (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(635, rw);
                        }
                        ));
                    }
                    
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(636, "\n                                    ");
                __builder3.OpenComponent<global::MudBlazor.MudSelect<string>>(637);
                __builder3.AddComponentParameter(638, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(plan.ArrRunway));
                // An arrival pick does not write the plan directly. It goes through gtk to the
                // component's asynchronous OnArrRunwayPicked for r, so any follow-up work happens
                // there.
                __builder3.AddComponentParameter(639, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(gtg.gva.guu, new Func<string, global::System.Threading.Tasks.Task>(gtk))));
                __builder3.AddComponentParameter(640, "Label", "Arr RWY");
                __builder3.AddComponentParameter(641, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
                __builder3.AddComponentParameter(642, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
                __builder3.AddComponentParameter(643, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(644, "Style", "width: 130px;");
                __builder3.AddAttribute(645, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    foreach (var rw in plan.ArrRunways)
                    {
                        __Blazor.CyvaNiaBlazorClient.Pages.Events.TypeInference.CreateMudSelectItem_4(__builder4, 646, 647, rw, 648, (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(649, rw);
                        }
                        ));
                    }
                    
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(650, "\n                                    ");
                __builder3.OpenComponent<global::MudBlazor.MudSelect<string>>(651);
                __builder3.AddComponentParameter(652, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(plan.Approach));
                // An approach pick is stored directly on the plan, with no picked flag set.
                __builder3.AddComponentParameter(653, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(gtg.gva.guu, new Action<string>((string v) => plan.Approach = v))));
                __builder3.AddComponentParameter(654, "Label", "Approach");
                __builder3.AddComponentParameter(655, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
                __builder3.AddComponentParameter(656, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
                __builder3.AddComponentParameter(657, "Dense", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(658, "Style", "width: 140px;");
                // With zero approaches the select is disabled, so Approach keeps whatever value it
                // already had.
                __builder3.AddComponentParameter(659, "Disabled", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(plan.Approaches.Count == 0));
                __builder3.AddAttribute(660, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    foreach (var ap in plan.Approaches)
                    {
                        __Blazor.CyvaNiaBlazorClient.Pages.Events.TypeInference.CreateMudSelectItem_5(__builder4, 661, 662, ap, 663, (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                        {
                            __builder5.AddContent(664, ap);
                        }
                        ));
                    }
                    
                }
                ));
                __builder3.CloseComponent();
            }
            else
            {
                __builder3.OpenComponent<global::MudBlazor.MudProgressCircular>(665);
                __builder3.AddComponentParameter(666, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
                __builder3.AddComponentParameter(667, "Indeterminate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.CloseComponent();
            }
            // The aircraft field appears only when a plan exists; otherwise nothing is rendered at
            // this point, because the spinner above already covers the missing plan.
            if (gtg.gva.guu._plans.TryGetValue(r, out pac))
            {
                __builder3.OpenComponent<global::MudBlazor.MudTextField<string>>(668);
                __builder3.AddComponentParameter(669, "Label", "Aircraft");
                __builder3.AddComponentParameter(670, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Outlined));
                __builder3.AddComponentParameter(671, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(global::MudBlazor.Margin.Dense));
                __builder3.AddComponentParameter(672, "Style", "width: 110px;");
                __builder3.AddComponentParameter(673, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(pac.Aircraft));
                // This two-way binding writes every edited value back into pac.Aircraft, the same
                // plan object found under r.
                __builder3.AddComponentParameter(674, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(gtg.gva.guu, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(gtg.gva.guu, __value => pac.Aircraft = __value, pac.Aircraft))));
                __builder3.CloseComponent();
            }

            // The chart-source buttons for r come from a component method and are inserted as a
            // ready-made fragment.
            __builder3.AddContent(675, gtg.gva.guu.ChartSourceButtons(r));
            __builder3.AddMarkupContent(676, "\n                                ");
            __builder3.OpenComponent<global::MudBlazor.MudButton>(677);
            __builder3.AddComponentParameter(678, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
            __builder3.AddComponentParameter(679, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(global::MudBlazor.Variant.Filled));
            __builder3.AddComponentParameter(680, "Class", "purple-button");
            __builder3.AddComponentParameter(681, "StartIcon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M2.5,19h19v2h-19V19z M22.07,9.64c-0.21-0.8-1.04-1.28-1.84-1.06L14.92,10l-6.9-6.43L6.09,4.08l4.14,7.17l-4.97,1.33 l-1.97-1.54l-1.45,0.39l2.59,4.49c0,0,7.12-1.9,16.57-4.43C21.81,11.26,22.28,10.44,22.07,9.64z\"/></g></g></g>"));
            // A click calls gtl, which awaits the component's FlyRoute for this r.
            __builder3.AddComponentParameter(682, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(gtg.gva.guu, new Func<Task>(gtl))));
            __builder3.AddAttribute(683, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
            {
                __builder4.AddContent(684, "Fly this route");
            }
            ));
            __builder3.CloseComponent();
            // Closes the flex div opened at the start of the row, so the route text and notes
            // below sit on their own lines.
            __builder3.CloseElement();
            __builder3.AddMarkupContent(685, "\n                            ");
            __builder3.OpenElement(686, "div");
            __builder3.AddAttribute(687, "class", "events-route mt-1");
            __builder3.AddAttribute(688, "style", "font-size: 15px;");
            __builder3.AddMarkupContent(689, "<b style=\"font-family: inherit;\">Suggested Route:</b> ");
            // A null, empty or whitespace-only route prints the placeholder text instead of a
            // blank line.
            __builder3.AddContent(690, string.IsNullOrWhiteSpace(r.Route) ? "(no route published)" : r.Route);
            __builder3.CloseElement();
            RoutePlan b;
            if (gtg.gva.guu._plans.TryGetValue(r, out b))
            {
                // Handles the departure and arrival notes with one loop over two tuples, so both
                // get identical markup. Departure is always listed first.
                foreach ((string Note, string From, bool Picked) ct in new[] { (b.DepNote, b.DepFrom, b.DepPicked), (b.ArrNote, b.ArrFrom, b.ArrPicked) })
                {
                    var txt = ct.Note;
                    var from = ct.From;
                    // An empty note is skipped. DepNote and ArrNote must not be null, because
                    // their Length is read.
                    if (txt.Length == 0)
                    {
                        continue;
                    }

                    __builder3.OpenElement(691, "div");
                    // Colour rule: green (#2e7d32) only when the note came from "atis" and its
                    // text does not contain "NOT THE ONE", and red (#c62828) otherwise. For
                    // example, From "atis" with text "RWY 27" gives green, while the same From
                    // with "NOT THE ONE" in the text, or any other From, gives red. Both checks
                    // are case-sensitive.
                    __builder3.AddAttribute(692, "style", "font-size: 13px; font-weight: 600; margin-top: 3px; color: " + (from == "atis" && !txt.Contains("NOT THE ONE") ? "#2e7d32" : "#c62828") + ";");
                    __builder3.AddContent(693, txt);
                    __builder3.CloseElement();
                }

                // A non-empty AtisNote is added in amber below the runway notes. Like the others,
                // it must not be null.
                if (b.AtisNote.Length > 0)
                {
                    __builder3.OpenElement(694, "div");
                    __builder3.AddAttribute(695, "style", "font-size: 12px; color: #b26a00; margin-top: 2px;");
                    __builder3.AddContent(696, b.AtisNote);
                    __builder3.CloseElement();
                }

            }

            // The route check view is appended whether or not a plan exists for r.
            __builder3.AddContent(697, gtg.gva.guu.RouteCheckView(r));
        }
        /// <summary>
        /// Handler behind the arrival select. It passes the chosen runway and r to the component
        /// and returns its task so the select awaits it.
        /// </summary>
        internal System.Threading.Tasks.Task gtk(string v)
        {
            return gtg.gva.guu.OnArrRunwayPicked(r, v);
        }
        /// <summary>
        /// Handler behind the fly button.
        /// </summary>
        internal System.Threading.Tasks.Task gtl()
        {
            return gtg.gva.guu.FlyRoute(r);
        }
    }
    /// <summary>
    /// Holds one recording r and a link gtu. It renders the recording's chip text and forwards the
    /// chip's close action.
    /// </summary>
    private sealed class ok
    {
        public EventRecordingDto r;
        public Events.ny gtu;
        public ok()
        {
        }
        /// <summary>
        /// The chip argument is ignored. The call goes to gtu.gsf.StopOrCancelAsync with r alone.
        /// </summary>
        internal System.Threading.Tasks.Task gtv(global::MudBlazor.MudChip<string> a)
        {
            return gtu.gsf.StopOrCancelAsync(r);
        }
        internal void gtw(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(164, r.Network);
            __builder3.AddContent(165, " ");
            __builder3.AddContent(166, r.Title);
            __builder3.AddContent(167, " ");
            // While Status equals "Recording" exactly, the text shows EndUtc plus two hours; any
            // other status shows StartUtc minus 30 minutes. For example, EndUtc 20:00 gives "·
            // until 22:00Z", and StartUtc 18:00 gives "· from 17:30Z".
            __builder3.AddContent(168, r.Status == "Recording"
                              ? $"· until {(r.EndUtc + TimeSpan.FromHours(2)):HH:mm}Z"
                              : $"· from {r.StartUtc - TimeSpan.FromMinutes(30):HH:mm}Z");
        }
    }
    /// <summary>
    /// Holds one NetworkEvent and the Events component. Its methods render the event's title,
    /// times, airports and description, and the record action forwards to the component.
    /// </summary>
    private sealed class ot
    {
        public NetworkEvent ev;
        public Events guu;
        public ot()
        {
        }
        internal void guv(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(343, ev.Title);
        }
        internal void guw(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            // Local times use the invariant culture, so day and month names come out in English
            // whatever the browser culture is. The end shows only hours and minutes, with no date.
            __builder3.AddContent(351, ev.StartUtc.ToLocalTime().ToString("dddd dd MMMM yyyy, HH:mm", CultureInfo.InvariantCulture));
            __builder3.AddMarkupContent(352, "\n                    – ");
            __builder3.AddContent(353, ev.EndUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
            __builder3.AddMarkupContent(354, " local\n                    (");
            // The UTC part prints StartUtc and EndUtc as stored, with no conversion.
            __builder3.AddContent(355, ev.StartUtc.ToString("HH:mm", CultureInfo.InvariantCulture));
            __builder3.AddMarkupContent(356, "–");
            __builder3.AddContent(357, ev.EndUtc.ToString("HH:mm", CultureInfo.InvariantCulture));
            __builder3.AddMarkupContent(358, " UTC)\n                    · ");
            // Countdown is a static helper of Events that takes the whole event.
            __builder3.AddContent(359, Events.Countdown(ev));
        }
        internal void gux(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddMarkupContent(364, "<b>Airports:</b> ");
            // Airports are joined with a comma and a space. An empty list leaves only the bold
            // label.
            __builder3.AddContent(365, string.Join(", ", ev.Airports));
        }
        internal void guy(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            // The description passes through the static Shorten helper before display.
            __builder3.AddContent(371, Events.Shorten(ev.Description));
        }
        /// <summary>
        /// Handler for the record action. It passes this event to the component's RecordAsync.
        /// </summary>
        internal System.Threading.Tasks.Task guz()
        {
            return guu.RecordAsync(ev);
        }
    }
    /// <summary>
    /// Holds one recording rec and the enclosing ot, through which gva.guu reaches the Events
    /// component. It renders the recording's status and counts and forwards download, report, stop
    /// and cancel actions for rec.
    /// </summary>
    private sealed class ou
    {
        public EventRecordingDto rec;
        public Events.ot gva;
        public ou()
        {
        }
        internal void gvb(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(422, rec.Status);
        }
        internal void gvc(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            // Produces text such as "1200 positions of 35 pilots" from the Rows and Pilots values.
            __builder3.AddContent(427, rec.Rows);
            __builder3.AddContent(428, " positions of ");
            __builder3.AddContent(429, rec.Pilots);
            __builder3.AddContent(430, " pilots");
        }
        internal System.Threading.Tasks.Task gvd()
        {
            return gva.guu.DownloadRecordingAsync(rec);
        }
        internal System.Threading.Tasks.Task gve()
        {
            return gva.guu.MakeReportsAsync(rec);
        }
        internal void gvf(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            // The button label changes once rec already has at least one report, so a second run
            // reads "Make the report again".
            __builder3.AddContent(478, rec.Reports.Count > 0 ? "Make the report again" : "Make the report");
        }
        internal System.Threading.Tasks.Task gvg()
        {
            // Stop and cancel are separate component calls, both given the same rec.
            return gva.guu.StopRecordingAsync(rec);
        }
        internal System.Threading.Tasks.Task gvh()
        {
            return gva.guu.CancelRecordingAsync(rec);
        }
    }
    /// <summary>
    /// Holds one chart link and the enclosing ou. Clicking opens the link's Url through the
    /// component, and the button text is the link's Label.
    /// </summary>
    private sealed class ov
    {
        public EventChartLink link;
        public Events.ou gvi;
        public ov()
        {
        }
        internal System.Threading.Tasks.Task gvj()
        {
            return gvi.gva.guu.OpenChartLink(link.Url);
        }
        internal void gvk(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(402, link.Label);
        }
    }
    /// <summary>
    /// Holds one airport code for the recording in gvl. It renders the "Report" button and an extra
    /// icon button whose click goes to the report maker for that recording and code.
    /// </summary>
    private sealed class ow
    {
        public string icao;
        public Events.ou gvl;
        /// <summary>
        /// Caches the icon button's click delegate, so one delegate instance per airport is reused
        /// on every render.
        /// </summary>
        public Func<Task> gvm;
        public ow()
        {
        }
        internal System.Threading.Tasks.Task gvn()
        {
            // Opens the report for this recording and airport code through the component.
            return gvl.gva.guu.OpenReportAsync(gvl.rec, icao);
        }
        internal void gvo(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(445, "Report ");
            __builder3.AddContent(446, icao);
        }
        internal void gvp(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3)
        {
            __builder3.OpenComponent<global::MudBlazor.MudIconButton>(451);
            __builder3.AddComponentParameter(452, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 4v2h14V4H5zm0 10h4v6h6v-6h4l-7-7-7 7z\"/>"));
            __builder3.AddComponentParameter(453, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(global::MudBlazor.Size.Small));
            __builder3.AddComponentParameter(454, "Style", "color:#00B4D8;");
            // The icon is inline SVG markup. The ??= creates the gvq delegate on the first render
            // only, and later renders pass the same instance.
            __builder3.AddComponentParameter(455, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(gvl.gva.guu, gvm ??= new global::System.Func<global::System.Threading.Tasks.Task>(gvq))));
            __builder3.CloseComponent();
        }
        internal System.Threading.Tasks.Task gvq()
        {
            // Calls the component's ReportMaker with this recording and airport code and returns
            // its task to the click callback.
            return gvl.gva.guu.ReportMaker.ForPublishingAsync(gvl.rec, icao);
        }
    }
}
