/*
 * Builds the Events page's markup directly through a RenderTreeBuilder: a fixed overlay holding a
 * grid with a left panel that lists network events and a right panel whose content depends on
 * Edition.IsCommunity. The left panel filters the list by network and search text and, in builds
 * where CanRecord is true, adds recording controls; the community edition adds per-event debrief
 * compare buttons. On the right, the community edition lists recent debriefs, while the other
 * edition shows the event held in Traffic.Selected with its routes, ATC bookings, live traffic and
 * an X-Plane navdata import form. Each render reads component fields and helper fragments from the
 * rest of the partial class. Callbacks built with EventCallback.Factory and this as receiver write
 * those fields back, after which the component renders again.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class Events : ComponentBase, IDisposable
{
    /// <summary>
    /// Every integer passed to the builder is a sequence number that Blazor's diff uses to match
    /// frames between renders. Each is a fixed literal tied to its source position, and a loop body
    /// reuses the same numbers on every pass. The Open and Close calls must pair up in nesting
    /// order, because the builder rejects an unbalanced tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Page-local stylesheet emitted as one markup frame. It places the overlay 38px below the
        // top of the viewport and sets up two grid columns, which fall to one column at 1100px
        // width or less. It also defines the network, LIVE and ENDED badge classes that the rows
        // and detail panel below refer to by name.
        builder.AddMarkupContent(0, "<style>\n    /* Same overlay panel as Setup/Tools: opaque light background so the page is readable over the map. */\n    .setup-overlay { position: fixed; top: 38px; left: 0; right: 0; bottom: 0; z-index: 90; overflow-y: auto;\n        background: rgba(240, 242, 245, 0.90) !important; backdrop-filter: blur(12px); border: 1px solid #dcdcdc; }\n    .events-grid { display: grid; grid-template-columns: minmax(420px, 1fr) minmax(420px, 1.1fr); gap: 16px; padding: 16px; }\n    @media (max-width: 1100px) { .events-grid { grid-template-columns: 1fr; } }\n    .events-row-selected td { background: #ede7f6 !important; }\n    .events-net { display: inline-block; min-width: 52px; text-align: center; border-radius: 10px; padding: 0 6px; font-size: 11px; font-weight: 700; color: #fff; }\n    .events-net-ivao { background: #0d47a1; }\n    .events-net-vatsim { background: #2e7d32; }\n    .events-live { background: #c62828; color: #fff; border-radius: 10px; padding: 0 6px; font-size: 11px; font-weight: 700; margin-left: 6px; }\n    .events-ended { background: #757575; }\n    .events-route { font-family: Consolas, 'Courier New', monospace; font-size: 12px; word-break: break-word; }\n</style>\n\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "setup-overlay");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "events-grid");
        // In the community edition this inline style overrides the stylesheet, so the two panels
        // stack in a single column. An empty style leaves the two-column layout in force.
        builder.AddAttribute(5, "style", Edition.IsCommunity ? "grid-template-columns: 1fr;" : "");

        // Left panel: a header row of actions and filters, the recording area, the search box and
        // the events table.
        builder.OpenComponent<MudPaper>(6);
        builder.AddComponentParameter(7, "Elevation", 2);
        builder.AddComponentParameter(8, "Class", "pa-3");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b2 =>
        {
            // Flex header row that wraps. It is closed after the network button group, so every
            // control up to that point sits on one line when space allows.
            b2.OpenElement(10, "div");
            b2.AddAttribute(11, "class", "d-flex align-center flex-wrap gap-2 mb-2");
            b2.OpenComponent<MudText>(12);
            b2.AddComponentParameter(13, "Typo", Typo.h6);
            b2.AddAttribute(14, "ChildContent", (RenderFragment)(b3 => b3.AddContent(15, "Network events")));
            b2.CloseComponent();
            b2.AddMarkupContent(16, "\n                ");
            // Debrief upload. It accepts .html or .htm files, and the chosen IBrowserFile goes
            // straight to CompareWithDebriefAsync.
            b2.OpenComponent<MudFileUpload<IBrowserFile>>(17);
            b2.AddComponentParameter(18, "Accept", ".html,.htm");
            b2.AddComponentParameter(19, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, CompareWithDebriefAsync));
            // Disabled while _comparing is true, so a second comparison cannot start while one is
            // still running.
            b2.AddComponentParameter(20, "Disabled", _comparing);
            // In the community edition the upload stays in the tree but is hidden with
            // display:none rather than left out.
            b2.AddComponentParameter(21, "Style", Edition.IsCommunity ? "display:none;" : "");
            b2.AddAttribute(22, "ActivatorContent", (RenderFragment)(b3 =>
            {
                b3.OpenComponent<MudButton>(23);
                // The activator button renders as a label element, so a click on it reaches the
                // upload's file input and opens the picker.
                b3.AddComponentParameter(24, "HtmlTag", "label");
                b3.AddComponentParameter(25, "Variant", Variant.Outlined);
                b3.AddComponentParameter(26, "Size", Size.Small);
                b3.AddComponentParameter(27, "StartIcon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><g><path d=\"M9.01,14H2v2h7.01v3L13,15l-3.99-4V14z M14.99,13v-3H22V8h-7.01V5L11,9L14.99,13z\"/></g></g></g>");
                b3.AddComponentParameter(28, "Disabled", _comparing);
                b3.AddComponentParameter(29, "Title", "Received the debrief of an event you flew from its staff? Load it: your own flight is compared with the group's figures");
                // The caption reads "Comparing…" for as long as _comparing is set. The same flag
                // drives the Disabled states above, so text and enabled state change together.
                b3.AddAttribute(30, "ChildContent", (RenderFragment)(b4 => b4.AddContent(31, _comparing ? "Comparing…" : "Compare with an event debrief")));
                b3.CloseComponent();
            }));
            b2.CloseComponent();
            // Recording every event and its status: only in a build that records.
            if (CanRecord)
            {
                b2.OpenComponent<MudSwitch<bool>>(32);
                // One-way value plus a change callback. The switch shows _autoRecord, and a toggle
                // only changes what is displayed if OnAutoRecordChangedAsync updates that field.
                b2.AddComponentParameter(33, "Value", _autoRecord);
                b2.AddComponentParameter(34, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnAutoRecordChangedAsync));
                b2.AddComponentParameter(35, "Color", Color.Primary);
                b2.AddComponentParameter(36, "Label", "Record every event");
                b2.CloseComponent();
                b2.OpenComponent<MudButton>(37);
                b2.AddComponentParameter(38, "Variant", Variant.Text);
                b2.AddComponentParameter(39, "Size", Size.Small);
                // This button calls ToggleHealthAsync. Whether the status view appears is decided
                // further down by _healthOpen.
                b2.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHealthAsync));
                b2.AddAttribute(41, "ChildContent", (RenderFragment)(b3 => b3.AddContent(42, "Recording status")));
                b2.CloseComponent();
            }
            // The spacer takes up the free width of the flex row, which pushes the network button
            // group to the right-hand end.
            b2.OpenComponent<MudSpacer>(47);
            b2.CloseComponent();
            b2.AddMarkupContent(48, "\n                ");
            b2.OpenComponent<MudButtonGroup>(49);
            b2.AddComponentParameter(50, "Variant", Variant.Filled);
            b2.AddComponentParameter(51, "Size", Size.Small);
            b2.AddAttribute(52, "ChildContent", (RenderFragment)(b3 =>
            {
                b3.OpenComponent<MudButton>(53);
                // The active filter gets purple-button and the others get secondary-button. The
                // empty string stands for "All", so when _network is "" the first button is
                // highlighted.
                b3.AddComponentParameter(54, "Class", _network == "" ? "purple-button" : "secondary-button");
                // Clicking sets _network. Because the callback's receiver is this component, the
                // page renders again and the buttons and the filtered list pick up the new value.
                b3.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _network = ""));
                b3.AddAttribute(56, "ChildContent", (RenderFragment)(b4 => b4.AddContent(57, "All")));
                b3.CloseComponent();
                b3.AddMarkupContent(58, "\n                    ");
                b3.OpenComponent<MudButton>(59);
                b3.AddComponentParameter(60, "Class", _network == "IVAO" ? "purple-button" : "secondary-button");
                b3.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _network = "IVAO"));
                b3.AddAttribute(62, "ChildContent", (RenderFragment)(b4 => b4.AddContent(63, "IVAO")));
                b3.CloseComponent();
                b3.AddMarkupContent(64, "\n                    ");
                b3.OpenComponent<MudButton>(65);
                b3.AddComponentParameter(66, "Class", _network == "VATSIM" ? "purple-button" : "secondary-button");
                b3.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _network = "VATSIM"));
                b3.AddAttribute(68, "ChildContent", (RenderFragment)(b4 => b4.AddContent(69, "VATSIM")));
                b3.CloseComponent();
            }));
            b2.CloseComponent();
            // Closes the header row opened at the start of this fragment. Everything after it
            // stacks vertically in the panel.
            b2.CloseElement();

            // The recordings: the desktop's warning, the status when opened, one chip per recording.
            if (CanRecord)
            {
                // The property pattern binds warning only when DesktopAliveWarning returns a
                // non-null value. A null result means no alert is rendered.
                if (DesktopAliveWarning() is { } warning)
                {
                    b2.OpenComponent<MudAlert>(70);
                    b2.AddComponentParameter(71, "Severity", Severity.Warning);
                    b2.AddComponentParameter(72, "Dense", true);
                    b2.AddAttribute(73, "ChildContent", (RenderFragment)(b3 => b3.AddContent(74, warning)));
                    b2.CloseComponent();
                }
                // The recording status view renders only while _healthOpen is true.
                // RecordingHealthView is a method group cast to RenderFragment and inserted as
                // content.
                if (_healthOpen)
                {
                    b2.OpenElement(75, "div");
                    b2.AddAttribute(76, "style", "font-size: 12px;");
                    b2.AddContent(77, (RenderFragment)RecordingHealthView);
                    b2.CloseElement();
                }
                // One closable chip per entry in _recordings. The foreach variable is fresh on
                // each iteration, so each chip's close lambda passes its own recording to
                // StopOrCancelAsync.
                foreach (var rec in _recordings)
                {
                    b2.OpenComponent<MudChip<string>>(78);
                    b2.AddComponentParameter(79, "Size", Size.Small);
                    b2.AddComponentParameter(80, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, _ => StopOrCancelAsync(rec)));
                    // The chip's body comes from RecordingChipContent, which builds a fragment for
                    // that one recording.
                    b2.AddAttribute(81, "ChildContent", RecordingChipContent(rec));
                    b2.CloseComponent();
                }
            }

            // Search box. With Immediate set, _search is updated on each keystroke rather than
            // when the field loses focus.
            b2.OpenComponent<MudTextField<string>>(169);
            b2.AddComponentParameter(170, "Immediate", true);
            b2.AddComponentParameter(171, "Placeholder", "Airport (LPPT) or name");
            b2.AddComponentParameter(172, "Variant", Variant.Outlined);
            b2.AddComponentParameter(173, "Margin", Margin.Dense);
            b2.AddComponentParameter(174, "Adornment", Adornment.Start);
            b2.AddComponentParameter(175, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
            b2.AddComponentParameter(176, "Class", "mb-2");
            b2.AddComponentParameter(177, "Value", _search);
            // Two-way binding written out by hand: Value shows _search and the lambda stores each
            // new value.
            b2.AddComponentParameter(178, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _search = value));
            b2.CloseComponent();

            // The list area has three mutually exclusive states. Loading is checked first, then a
            // non-empty _loadError, and only otherwise are the count, hint and table rendered.
            if (_loading)
            {
                b2.OpenComponent<MudProgressLinear>(179);
                b2.AddComponentParameter(180, "Indeterminate", true);
                b2.AddComponentParameter(181, "Class", "my-2");
                b2.CloseComponent();
            }
            else if (!string.IsNullOrEmpty(_loadError))
            {
                b2.OpenComponent<MudAlert>(182);
                b2.AddComponentParameter(183, "Severity", Severity.Warning);
                b2.AddComponentParameter(184, "Dense", true);
                b2.AddAttribute(185, "ChildContent", (RenderFragment)(b3 => b3.AddContent(186, _loadError)));
                b2.CloseComponent();
            }
            else
            {
                b2.OpenComponent<MudText>(187);
                b2.AddComponentParameter(188, "Typo", Typo.caption);
                b2.AddComponentParameter(189, "Class", "mb-1 d-block");
                b2.AddAttribute(190, "ChildContent", (RenderFragment)(b3 =>
                {
                    // Filtered is enumerated here for the count and again for the table's Items.
                    // Caption and rows agree as long as both reads yield the same items within one
                    // render.
                    b3.AddContent(191, Filtered.Count());
                    b3.AddContent(192, " events. Times are your local time.");
                }));
                b2.CloseComponent();

                // Community-only hint that explains the per-row compare buttons rendered in the
                // extra column further down.
                if (Edition.IsCommunity)
                {
                    b2.OpenComponent<MudText>(193);
                    b2.AddComponentParameter(194, "Typo", Typo.caption);
                    b2.AddComponentParameter(195, "Class", "mb-1 d-block");
                    b2.AddAttribute(196, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.AddContent(197, "Debriefs are made for some of the larger events. When one exists, ");
                        b3.AddMarkupContent(198, "<b>Compare my flight</b> appears next to the event.");
                    }));
                    b2.CloseComponent();
                }

                // Events table, fed the same Filtered sequence as the count above.
                b2.OpenComponent<MudTable<NetworkEvent>>(199);
                b2.AddComponentParameter(200, "Items", Filtered);
                b2.AddComponentParameter(201, "Dense", true);
                b2.AddComponentParameter(202, "Hover", true);
                b2.AddComponentParameter(203, "FixedHeader", true);
                // The community edition subtracts 470px from the viewport height instead of 230px,
                // so its table is 240px shorter than the other edition's.
                b2.AddComponentParameter(204, "Height", Edition.IsCommunity ? "calc(100vh - 470px)" : "calc(100vh - 230px)");
                // A row click selects the event only outside the community edition. There, clicks
                // do nothing, and the right panel lists debriefs instead of a selection.
                b2.AddComponentParameter(205, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<NetworkEvent>>(this, args =>
                {
                    if (!Edition.IsCommunity)
                    {
                        Select(args.Item);
                    }
                }));
                // RowClass supplies each row's CSS class. The stylesheet above defines
                // events-row-selected with a tinted background for the cells.
                b2.AddComponentParameter(206, "RowClassFunc", new Func<NetworkEvent, int, string>(RowClass));
                b2.AddAttribute(207, "HeaderContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudTh>(208);
                    b3.AddAttribute(209, "ChildContent", (RenderFragment)(b4 => b4.AddContent(210, "When")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(211);
                    b3.AddAttribute(212, "ChildContent", (RenderFragment)(b4 => b4.AddContent(213, "Network")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(214);
                    b3.AddAttribute(215, "ChildContent", (RenderFragment)(b4 => b4.AddContent(216, "Event")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(217);
                    b3.AddAttribute(218, "ChildContent", (RenderFragment)(b4 => b4.AddContent(219, "Airports")));
                    b3.CloseComponent();
                    // The community edition adds an empty header cell so the header has five
                    // columns, matching the extra action cell that each row gets below.
                    if (Edition.IsCommunity)
                    {
                        b3.OpenComponent<MudTh>(220);
                        b3.CloseComponent();
                    }
                }));
                // RowTemplate is a function from the row's NetworkEvent (context) to a fragment.
                // The table calls it once per item.
                b2.AddAttribute(221, "RowTemplate", (RenderFragment<NetworkEvent>)(context => b3 =>
                {
                    b3.OpenComponent<MudTd>(222);
                    b3.AddComponentParameter(223, "Style", "white-space: nowrap;");
                    b3.AddAttribute(224, "ChildContent", (RenderFragment)(b4 =>
                    {
                        // The UTC start is shifted to the browser's local time and formatted with
                        // the invariant culture. Weekday and month abbreviations therefore stay in
                        // English whatever the user's culture, with a 24-hour clock.
                        b4.AddContent(225, context.StartUtc.ToLocalTime().ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture));
                        // Live is tested before ended, so a row shows at most one badge, and
                        // neither badge appears when both tests are false.
                        if (IsLive(context))
                        {
                            b4.AddMarkupContent(226, "<span class=\"events-live\">LIVE</span>");
                        }
                        else if (IsEnded(context))
                        {
                            b4.AddMarkupContent(227, "<span class=\"events-live events-ended\">ENDED</span>");
                        }
                    }));
                    b3.CloseComponent();
                    b3.AddMarkupContent(228, "\n                        ");
                    b3.OpenComponent<MudTd>(229);
                    b3.AddAttribute(230, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(231, "span");
                        // NetClass picks the colour class that is appended to the shared
                        // events-net badge class.
                        b4.AddAttribute(232, "class", "events-net " + NetClass(context));
                        b4.AddContent(233, context.Network);
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                    b3.AddMarkupContent(234, "\n                        ");
                    b3.OpenComponent<MudTd>(235);
                    b3.AddAttribute(236, "ChildContent", (RenderFragment)(b4 => b4.AddContent(237, context.Title)));
                    b3.CloseComponent();
                    b3.AddMarkupContent(238, "\n                        ");
                    b3.OpenComponent<MudTd>(239);
                    b3.AddComponentParameter(240, "Style", "font-size: 11px;");
                    b3.AddAttribute(241, "ChildContent", (RenderFragment)(b4 =>
                    {
                        // At most the first six airports are shown, separated by spaces. With
                        // eight airports, six codes are followed by " …". With six or fewer,
                        // nothing is appended.
                        b4.AddContent(242, string.Join(" ", context.Airports.Take(6)));
                        b4.AddContent(243, context.Airports.Count > 6 ? " …" : "");
                    }));
                    b3.CloseComponent();
                    if (Edition.IsCommunity)
                    {
                        b3.OpenComponent<MudTd>(244);
                        b3.AddComponentParameter(245, "Style", "white-space: nowrap;");
                        b3.AddAttribute(246, "ChildContent", (RenderFragment)(b4 =>
                        {
                            // The event page button appears only when Link holds non-whitespace
                            // text, and it opens that link through OpenUrl.
                            if (!string.IsNullOrWhiteSpace(context.Link))
                            {
                                b4.OpenComponent<MudTooltip>(247);
                                b4.AddComponentParameter(248, "Text", "The event's page");
                                b4.AddAttribute(249, "ChildContent", (RenderFragment)(b5 =>
                                {
                                    b5.OpenComponent<MudIconButton>(250);
                                    b5.AddComponentParameter(251, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>");
                                    b5.AddComponentParameter(252, "Size", Size.Small);
                                    b5.AddComponentParameter(253, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenUrl(context.Link)));
                                    b5.CloseComponent();
                                }));
                                b4.CloseComponent();
                            }
                            // One compare button per debrief that SiteReportsFor matches to this
                            // event, possibly none. Each lambda captures its own report from the
                            // loop.
                            foreach (var report in SiteReportsFor(context))
                            {
                                b4.OpenComponent<MudButton>(254);
                                b4.AddComponentParameter(255, "Variant", Variant.Filled);
                                b4.AddComponentParameter(256, "Size", Size.Small);
                                b4.AddComponentParameter(257, "Class", "purple-button");
                                b4.AddComponentParameter(258, "Disabled", _comparing);
                                b4.AddComponentParameter(259, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompareSiteAsync(report)));
                                // The tooltip title names which debrief the button compares
                                // against, which tells several buttons on one row apart.
                                b4.AddComponentParameter(260, "Title", "Your flight compared with the debrief: " + report.Label);
                                b4.AddAttribute(261, "ChildContent", (RenderFragment)(b5 => b5.AddContent(262, _comparing ? "Comparing…" : "Compare my flight")));
                                b4.CloseComponent();
                            }
                        }));
                        b3.CloseComponent();
                    }
                }));
                b2.AddAttribute(263, "NoRecordsContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudText>(264);
                    b3.AddComponentParameter(265, "Typo", Typo.body2);
                    b3.AddAttribute(266, "ChildContent", (RenderFragment)(b4 => b4.AddContent(267, "No events match.")));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }
        }));
        // Closes the left panel. The right panel follows as the grid's second child.
        builder.CloseComponent();

        // Community right panel: a table of recent debriefs, each with a compare button.
        if (Edition.IsCommunity)
        {
            builder.OpenComponent<MudPaper>(268);
            builder.AddComponentParameter(269, "Elevation", 2);
            builder.AddComponentParameter(270, "Class", "pa-3");
            builder.AddAttribute(271, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudText>(272);
                b2.AddComponentParameter(273, "Typo", Typo.h6);
                b2.AddAttribute(274, "ChildContent", (RenderFragment)(b3 => b3.AddContent(275, "Recent debriefs")));
                b2.CloseComponent();
                b2.AddMarkupContent(276, "\n                ");
                b2.OpenComponent<MudText>(277);
                b2.AddComponentParameter(278, "Typo", Typo.caption);
                b2.AddComponentParameter(279, "Class", "d-block mb-2");
                b2.AddAttribute(280, "ChildContent", (RenderFragment)(b3 => b3.AddContent(281, "Flew one of these events? Your flight is compared with the group, from your own flight report.")));
                b2.CloseComponent();
                // With no debriefs, a message is shown and return leaves only this ChildContent
                // lambda. The outer builder still closes the paper and both divs afterwards.
                if (_siteReports.Count == 0)
                {
                    b2.OpenComponent<MudText>(282);
                    b2.AddComponentParameter(283, "Typo", Typo.body2);
                    b2.AddAttribute(284, "ChildContent", (RenderFragment)(b3 => b3.AddContent(285, "No debrief read from debriefs.example yet.")));
                    b2.CloseComponent();
                    return;
                }
                b2.OpenComponent<MudSimpleTable>(286);
                b2.AddComponentParameter(287, "Dense", true);
                b2.AddComponentParameter(288, "Hover", true);
                b2.AddComponentParameter(289, "Style", "max-height: 190px; overflow-y: auto;");
                b2.AddAttribute(290, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(291, "tbody");
                    // Shows at most the first 25 entries of _siteReports, in the list's own order.
                    foreach (var report in _siteReports.Take(25))
                    {
                        b3.OpenElement(292, "tr");
                        b3.OpenElement(293, "td");
                        b3.AddAttribute(294, "style", "white-space: nowrap;");
                        b3.AddContent(295, report.Date);
                        b3.CloseElement();
                        b3.AddMarkupContent(296, "\n                                    ");
                        b3.OpenElement(297, "td");
                        b3.OpenElement(298, "span");
                        // Only the exact string "IVAO" gets the IVAO colour. Any other network
                        // value, including other casings, is styled with the VATSIM class.
                        b3.AddAttribute(299, "class", "events-net " + (report.Network == "IVAO" ? "events-net-ivao" : "events-net-vatsim"));
                        b3.AddContent(300, report.Network);
                        b3.CloseElement();
                        b3.CloseElement();
                        b3.AddMarkupContent(301, "\n                                    ");
                        b3.OpenElement(302, "td");
                        b3.AddContent(303, report.Label);
                        b3.CloseElement();
                        b3.AddMarkupContent(304, "\n                                    ");
                        b3.OpenElement(305, "td");
                        b3.AddAttribute(306, "style", "text-align: right;");
                        // The pilot count is printed as given, followed by " pilots", in a
                        // right-aligned cell.
                        b3.AddContent(307, report.Pilots);
                        b3.AddContent(308, " pilots");
                        b3.CloseElement();
                        b3.AddMarkupContent(309, "\n                                    ");
                        b3.OpenElement(310, "td");
                        b3.AddAttribute(311, "style", "white-space: nowrap;");
                        b3.OpenComponent<MudButton>(312);
                        b3.AddComponentParameter(313, "Variant", Variant.Filled);
                        b3.AddComponentParameter(314, "Size", Size.Small);
                        b3.AddComponentParameter(315, "Class", "purple-button");
                        // All compare buttons share _comparing, so while any comparison runs,
                        // every compare button on the page is disabled and shows "Comparing…".
                        b3.AddComponentParameter(316, "Disabled", _comparing);
                        b3.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CompareSiteAsync(report)));
                        b3.AddAttribute(318, "ChildContent", (RenderFragment)(b4 => b4.AddContent(319, _comparing ? "Comparing…" : "Compare my flight")));
                        b3.CloseComponent();
                        b3.CloseElement();
                        b3.CloseElement();
                    }
                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // Right panel of the other edition: details of the event held in Traffic.Selected.
            builder.OpenComponent<MudPaper>(320);
            builder.AddComponentParameter(321, "Elevation", 2);
            builder.AddComponentParameter(322, "Class", "pa-3");
            builder.AddAttribute(323, "ChildContent", (RenderFragment)(b2 =>
            {
                // The selected event is read once here and used as ev for the rest of this
                // fragment.
                var ev = Traffic.Selected;
                // Without a selection, only a prompt is rendered. The return ends this fragment
                // alone, so the outer panel and divs still close.
                if (ev == null)
                {
                    b2.OpenComponent<MudText>(324);
                    b2.AddComponentParameter(325, "Typo", Typo.h6);
                    b2.AddAttribute(326, "ChildContent", (RenderFragment)(b3 => b3.AddContent(327, "Choose an event")));
                    b2.CloseComponent();
                    b2.AddMarkupContent(328, "\n                ");
                    b2.OpenComponent<MudText>(329);
                    b2.AddComponentParameter(330, "Typo", Typo.body2);
                    b2.AddComponentParameter(331, "Class", "mt-2");
                    b2.AddAttribute(332, "ChildContent", (RenderFragment)(b3 => b3.AddMarkupContent(333, "\n                    Pick an event on the left to see its times, airports and routes, open its briefing, set the route up for\n                    your flight and follow its traffic live on the Moving Map.\n                ")));
                    b2.CloseComponent();
                    return;
                }

                // Title row: network badge, title and a live or ended badge, wrapping onto further
                // lines when space is short.
                b2.OpenElement(334, "div");
                b2.AddAttribute(335, "class", "d-flex align-center flex-wrap gap-2");
                b2.OpenElement(336, "span");
                b2.AddAttribute(337, "class", "events-net " + NetClass(ev));
                b2.AddContent(338, ev.Network);
                b2.CloseElement();
                b2.AddMarkupContent(339, "\n                    ");
                b2.OpenComponent<MudText>(340);
                b2.AddComponentParameter(341, "Typo", Typo.h6);
                // Title, times, airports and description each come from a helper that returns a
                // fragment for ev.
                b2.AddAttribute(342, "ChildContent", TitleContent(ev));
                b2.CloseComponent();
                // As in the table rows, live is tested before ended, so only one badge shows. Here
                // the live badge reads "LIVE NOW".
                if (IsLive(ev))
                {
                    b2.AddMarkupContent(344, "<span class=\"events-live\">LIVE NOW</span>");
                }
                else if (IsEnded(ev))
                {
                    b2.AddMarkupContent(345, "<span class=\"events-live events-ended\">ENDED</span>");
                }
                b2.CloseElement();
                b2.AddMarkupContent(346, "\n                ");
                b2.OpenComponent<MudText>(347);
                b2.AddComponentParameter(348, "Typo", Typo.body2);
                b2.AddComponentParameter(349, "Class", "mt-1");
                b2.AddAttribute(350, "ChildContent", TimesContent(ev));
                b2.CloseComponent();
                // The airports line is rendered only when the event lists at least one airport.
                if (ev.Airports.Count > 0)
                {
                    b2.OpenComponent<MudText>(360);
                    b2.AddComponentParameter(361, "Typo", Typo.body2);
                    b2.AddComponentParameter(362, "Class", "mt-1");
                    b2.AddAttribute(363, "ChildContent", AirportsContent(ev));
                    b2.CloseComponent();
                }
                if (!string.IsNullOrWhiteSpace(ev.Description))
                {
                    b2.OpenComponent<MudText>(366);
                    b2.AddComponentParameter(367, "Typo", Typo.body2);
                    b2.AddComponentParameter(368, "Class", "mt-2");
                    // pre-line keeps the description's line breaks while collapsing runs of
                    // spaces, so multi-line text keeps its paragraphs.
                    b2.AddComponentParameter(369, "Style", "white-space: pre-line;");
                    b2.AddAttribute(370, "ChildContent", DescriptionContent(ev));
                    b2.CloseComponent();
                }

                // Action row: the briefing link button when ev.Link is set, followed by the map
                // switch, which is always present.
                b2.OpenElement(372, "div");
                b2.AddAttribute(373, "class", "d-flex flex-wrap gap-2 mt-3");
                if (!string.IsNullOrWhiteSpace(ev.Link))
                {
                    b2.OpenComponent<MudButton>(374);
                    b2.AddComponentParameter(375, "Variant", Variant.Filled);
                    b2.AddComponentParameter(376, "Class", "purple-button");
                    b2.AddComponentParameter(377, "Size", Size.Small);
                    b2.AddComponentParameter(378, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>");
                    b2.AddComponentParameter(379, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLink));
                    b2.AddAttribute(380, "ChildContent", (RenderFragment)(b3 => b3.AddContent(381, "Briefing / event page")));
                    b2.CloseComponent();
                }
                b2.OpenComponent<MudSwitch<bool>>(382);
                // Value comes from Traffic.ShowOnMap and changes go through OnShowOnMapChanged.
                // The same flag later decides whether the "See them on the Moving Map" button
                // appears.
                b2.AddComponentParameter(383, "Value", Traffic.ShowOnMap);
                b2.AddComponentParameter(384, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnShowOnMapChanged));
                b2.AddComponentParameter(385, "Color", Color.Primary);
                b2.AddComponentParameter(386, "Label", "Show the event traffic on the Moving Map");
                b2.CloseComponent();
                b2.CloseElement();

                // The charts block is rendered only when the event has chart links. Each link gets
                // its own button, and its label comes from ChartLinkContent.
                if (ev.ChartLinks.Count > 0)
                {
                    b2.OpenComponent<MudText>(387);
                    b2.AddComponentParameter(388, "Typo", Typo.subtitle2);
                    b2.AddComponentParameter(389, "Class", "mt-3");
                    b2.AddAttribute(390, "ChildContent", (RenderFragment)(b3 => b3.AddContent(391, "Charts")));
                    b2.CloseComponent();
                    b2.AddMarkupContent(392, "\n                    ");
                    b2.OpenElement(393, "div");
                    b2.AddAttribute(394, "class", "d-flex flex-wrap gap-2 mt-1");
                    foreach (var link in ev.ChartLinks)
                    {
                        b2.OpenComponent<MudButton>(395);
                        b2.AddComponentParameter(396, "Variant", Variant.Filled);
                        b2.AddComponentParameter(397, "Class", "purple-button");
                        b2.AddComponentParameter(398, "Size", Size.Small);
                        b2.AddComponentParameter(399, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z\"/>");
                        // The loop variable is captured per iteration, so each button opens its
                        // own link through OpenChartLinkAsync.
                        b2.AddComponentParameter(400, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenChartLinkAsync(link)));
                        b2.AddAttribute(401, "ChildContent", ChartLinkContent(link));
                        b2.CloseComponent();
                    }
                    b2.CloseElement();
                }

                // Looked up once and passed to the recording block and to every route fragment
                // below. The route fragments receive it even when CanRecord is false.
                var recording = RecordingOf(ev);
                if (CanRecord)
                    b2.AddContent(403, RecordingContent(ev, recording));
                // Airport-based routes stand in for published ones. They appear only when the
                // event has no routes of its own and _airportRoutes is not empty, so this block
                // and the Routes block never render together.
                if (ev.Routes.Count == 0 && _airportRoutes.Count > 0)
                {
                    b2.OpenComponent<MudText>(494);
                    b2.AddComponentParameter(495, "Typo", Typo.subtitle2);
                    b2.AddComponentParameter(496, "Class", "mt-3");
                    b2.AddAttribute(497, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.AddContent(498, "Flying to the event's airport");
                        // Pluralises the heading: one route reads "airport", two or more read
                        // "airports".
                        b3.AddContent(499, _airportRoutes.Count > 1 ? "s" : "");
                        b3.AddContent(500, " (no routes published)");
                    }));
                    b2.CloseComponent();
                    foreach (var route in _airportRoutes)
                    {
                        b2.OpenComponent<MudPaper>(501);
                        b2.AddComponentParameter(502, "Outlined", true);
                        b2.AddComponentParameter(503, "Class", "pa-2 mt-1");
                        // Each airport route sits in its own outlined paper, with content from
                        // AirportRouteContent along with the recording found above.
                        b2.AddAttribute(504, "ChildContent", AirportRouteContent(route, recording));
                        b2.CloseComponent();
                    }
                }
                // Published routes, one outlined paper each, rendered by RouteContent with the
                // same recording.
                if (ev.Routes.Count > 0)
                {
                    b2.OpenComponent<MudText>(607);
                    b2.AddComponentParameter(608, "Typo", Typo.subtitle2);
                    b2.AddComponentParameter(609, "Class", "mt-3");
                    b2.AddAttribute(610, "ChildContent", (RenderFragment)(b3 => b3.AddContent(611, "Routes")));
                    b2.CloseComponent();
                    foreach (var route in ev.Routes)
                    {
                        b2.OpenComponent<MudPaper>(612);
                        b2.AddComponentParameter(613, "Outlined", true);
                        b2.AddComponentParameter(614, "Class", "pa-2 mt-1");
                        b2.AddAttribute(615, "ChildContent", RouteContent(route, recording));
                        b2.CloseComponent();
                    }
                }

                // The "ATC booked" heading always renders once an event is selected. One of four
                // states follows: a progress bar, a message, an empty notice or the table.
                b2.OpenComponent<MudText>(698);
                b2.AddComponentParameter(699, "Typo", Typo.subtitle2);
                b2.AddComponentParameter(700, "Class", "mt-3");
                b2.AddAttribute(701, "ChildContent", (RenderFragment)(b3 => b3.AddContent(702, "ATC booked")));
                b2.CloseComponent();
                // Order matters: while loading, neither a stale message nor the old bookings are
                // shown, and a non-empty _atcMessage takes precedence over the list.
                if (_atcLoading)
                {
                    b2.OpenComponent<MudProgressLinear>(703);
                    b2.AddComponentParameter(704, "Indeterminate", true);
                    b2.AddComponentParameter(705, "Class", "my-1");
                    b2.CloseComponent();
                }
                else if (!string.IsNullOrEmpty(_atcMessage))
                {
                    b2.OpenComponent<MudText>(706);
                    b2.AddComponentParameter(707, "Typo", Typo.caption);
                    b2.AddAttribute(708, "ChildContent", (RenderFragment)(b3 => b3.AddContent(709, _atcMessage)));
                    b2.CloseComponent();
                }
                else if (_atc.Count == 0)
                {
                    b2.OpenComponent<MudText>(710);
                    b2.AddComponentParameter(711, "Typo", Typo.caption);
                    b2.AddAttribute(712, "ChildContent", (RenderFragment)(b3 => b3.AddContent(713, "No ATC booked yet at these airports or their area centres (positions are often booked close to the day).")));
                    b2.CloseComponent();
                }
                else
                {
                    b2.OpenComponent<MudSimpleTable>(714);
                    b2.AddComponentParameter(715, "Dense", true);
                    b2.AddComponentParameter(716, "Hover", true);
                    b2.AddComponentParameter(717, "Style", "font-size: 12px;");
                    b2.AddAttribute(718, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // The header is static markup. Its five columns match the five cells
                        // written per booking below.
                        b3.AddMarkupContent(719, "<thead><tr><th>Local</th><th>UTC</th><th>Position</th><th>Station</th><th>Frequency</th></tr></thead>\n                        ");
                        b3.OpenElement(720, "tbody");
                        foreach (AtcBookingDto booking in _atc)
                        {
                            b3.OpenElement(721, "tr");
                            b3.OpenElement(722, "td");
                            // Local column. If StartUtc holds 14:00 UTC and the browser runs at
                            // UTC+1, it shows 15:00, while the UTC column shows the unconverted
                            // 14:00 with a trailing Z after the end time.
                            b3.AddContent(723, booking.StartUtc.ToLocalTime().ToString("HH:mm"));
                            b3.AddMarkupContent(724, "–");
                            b3.AddContent(725, booking.EndUtc.ToLocalTime().ToString("HH:mm"));
                            b3.CloseElement();
                            b3.AddMarkupContent(726, "\n                                    ");
                            b3.OpenElement(727, "td");
                            b3.AddContent(728, booking.StartUtc.ToString("HH:mm"));
                            b3.AddMarkupContent(729, "–");
                            b3.AddContent(730, booking.EndUtc.ToString("HH:mm"));
                            // The Z goes after the end time only, so a row reads like
                            // "14:00–16:00Z".
                            b3.AddContent(731, "Z");
                            b3.CloseElement();
                            b3.AddMarkupContent(732, "\n                                    ");
                            b3.OpenElement(733, "td");
                            b3.AddContent(734, booking.Position);
                            b3.CloseElement();
                            b3.AddMarkupContent(735, "\n                                    ");
                            b3.OpenElement(736, "td");
                            b3.AddContent(737, booking.Callsign);
                            b3.CloseElement();
                            b3.AddMarkupContent(738, "\n                                    ");
                            b3.OpenElement(739, "td");
                            b3.AddContent(740, booking.Frequency);
                            b3.CloseElement();
                            b3.CloseElement();
                        }
                        b3.CloseElement();
                    }));
                    b2.CloseComponent();
                }
                // Hints and the bookings disclaimer render only when neither loading nor a message
                // is active, that is, beside the empty notice or the table.
                if (!_atcLoading && string.IsNullOrEmpty(_atcMessage))
                {
                    // RestrictionStudyHints yields triples: Item1 is a bold label, Item2 is the
                    // text, and Item3 is a CSS colour put into the div's inline style.
                    foreach (var hint in RestrictionStudyHints(Traffic.Selected))
                    {
                        b2.OpenElement(741, "div");
                        b2.AddAttribute(742, "style", "font-size: 12px; margin-top: 2px; color: " + hint.Item3 + ";");
                        b2.OpenElement(743, "b");
                        b2.AddContent(744, hint.Item1);
                        b2.AddContent(745, ":");
                        b2.CloseElement();
                        b2.AddContent(746, " ");
                        b2.AddContent(747, hint.Item2);
                        b2.CloseElement();
                    }
                    b2.AddMarkupContent(748, "<div style=\"font-size: 11px; color: #888;\">Bookings only: a controller may still log on without one, and booked ones sometimes do not.</div>");
                }

                b2.OpenElement(749, "div");
                b2.AddAttribute(750, "class", "d-flex align-center mt-4");
                b2.OpenComponent<MudText>(751);
                b2.AddComponentParameter(752, "Typo", Typo.subtitle2);
                b2.AddAttribute(753, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.AddContent(754, "Traffic now: ");
                    // The heading counts the pilots currently in Traffic.Pilots, which is the same
                    // list the table below renders.
                    b3.AddContent(755, Traffic.Pilots.Count);
                    b3.AddContent(756, " pilot(s) to or from the event's airports");
                }));
                b2.CloseComponent();
                b2.AddMarkupContent(757, "\n                    ");
                b2.OpenComponent<MudSpacer>(758);
                b2.CloseComponent();
                b2.AddMarkupContent(759, "\n                    ");
                b2.OpenComponent<MudText>(760);
                b2.AddComponentParameter(761, "Typo", Typo.caption);
                b2.AddAttribute(762, "ChildContent", (RenderFragment)(b3 =>
                    b3.AddContent(763, Traffic.UpdatedLocal is DateTime updated ? $"updated {updated:HH:mm:ss}" : "")));
                b2.CloseComponent();
                b2.AddMarkupContent(764, "\n                    ");
                b2.OpenComponent<MudIconButton>(765);
                b2.AddComponentParameter(766, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
                b2.AddComponentParameter(767, "Size", Size.Small);
                // The explicit Func<Task> wraps Traffic.RefreshAsync as a parameterless async
                // handler. Because the receiver is this, the page renders again once the refresh
                // has finished.
                b2.AddComponentParameter(768, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Traffic.RefreshAsync)));
                b2.CloseComponent();
                b2.CloseElement();

                // A traffic error is shown as an alert above the table. The table still renders
                // with whatever Pilots holds.
                if (!string.IsNullOrEmpty(Traffic.Error))
                {
                    b2.OpenComponent<MudAlert>(769);
                    b2.AddComponentParameter(770, "Severity", Severity.Warning);
                    b2.AddComponentParameter(771, "Dense", true);
                    b2.AddAttribute(772, "ChildContent", (RenderFragment)(b3 => b3.AddContent(773, Traffic.Error)));
                    b2.CloseComponent();
                }

                b2.OpenComponent<MudTable<EventTrafficPilot>>(774);
                // The cast matches the Items parameter's IEnumerable type for
                // MudTable<EventTrafficPilot>.
                b2.AddComponentParameter(775, "Items", (IEnumerable<EventTrafficPilot>)Traffic.Pilots);
                b2.AddComponentParameter(776, "Dense", true);
                b2.AddComponentParameter(777, "Hover", true);
                b2.AddComponentParameter(778, "FixedHeader", true);
                b2.AddComponentParameter(779, "Height", "320px");
                b2.AddAttribute(780, "HeaderContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudTh>(781);
                    b3.AddAttribute(782, "ChildContent", (RenderFragment)(b4 => b4.AddContent(783, "Callsign")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(784);
                    b3.AddAttribute(785, "ChildContent", (RenderFragment)(b4 => b4.AddContent(786, "Type")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(787);
                    b3.AddAttribute(788, "ChildContent", (RenderFragment)(b4 => b4.AddMarkupContent(789, "From → To")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(790);
                    b3.AddAttribute(791, "ChildContent", (RenderFragment)(b4 => b4.AddContent(792, "State")));
                    b3.CloseComponent();
                    b3.AddMarkupContent(793, "\n                        ");
                    b3.OpenComponent<MudTh>(794);
                    b3.AddComponentParameter(795, "Style", "text-align:right");
                    b3.AddAttribute(796, "ChildContent", (RenderFragment)(b4 => b4.AddContent(797, "Alt (ft)")));
                    b3.CloseComponent();
                    b3.OpenComponent<MudTh>(798);
                    b3.AddComponentParameter(799, "Style", "text-align:right");
                    b3.AddAttribute(800, "ChildContent", (RenderFragment)(b4 => b4.AddContent(801, "GS (kt)")));
                    b3.CloseComponent();
                }));
                b2.AddAttribute(802, "RowTemplate", (RenderFragment<EventTrafficPilot>)(pilot => b3 =>
                {
                    b3.OpenComponent<MudTd>(803);
                    b3.AddAttribute(804, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(805, "b");
                        b4.AddContent(806, pilot.Callsign);
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                    b3.AddMarkupContent(807, "\n                        ");
                    b3.OpenComponent<MudTd>(808);
                    b3.AddAttribute(809, "ChildContent", (RenderFragment)(b4 => b4.AddContent(810, pilot.Aircraft)));
                    b3.CloseComponent();
                    b3.AddMarkupContent(811, "\n                        ");
                    b3.OpenComponent<MudTd>(812);
                    b3.AddAttribute(813, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.AddContent(814, pilot.Departure);
                        b4.AddMarkupContent(815, " → ");
                        b4.AddContent(816, pilot.Arrival);
                    }));
                    b3.CloseComponent();
                    b3.AddMarkupContent(817, "\n                        ");
                    b3.OpenComponent<MudTd>(818);
                    b3.AddAttribute(819, "ChildContent", (RenderFragment)(b4 => b4.AddContent(820, pilot.State)));
                    b3.CloseComponent();
                    b3.AddMarkupContent(821, "\n                        ");
                    b3.OpenComponent<MudTd>(822);
                    b3.AddComponentParameter(823, "Style", "text-align:right");
                    // N0 formats with thousands separators and no decimals in the current culture,
                    // so 35000 shows as "35,000" under an English culture.
                    b3.AddAttribute(824, "ChildContent", (RenderFragment)(b4 => b4.AddContent(825, pilot.AltitudeFt.ToString("N0"))));
                    b3.CloseComponent();
                    b3.AddMarkupContent(826, "\n                        ");
                    b3.OpenComponent<MudTd>(827);
                    b3.AddComponentParameter(828, "Style", "text-align:right");
                    b3.AddAttribute(829, "ChildContent", (RenderFragment)(b4 => b4.AddContent(830, pilot.GroundSpeedKt)));
                    b3.CloseComponent();
                }));
                b2.AddAttribute(831, "NoRecordsContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudText>(832);
                    b3.AddComponentParameter(833, "Typo", Typo.body2);
                    b3.AddAttribute(834, "ChildContent", (RenderFragment)(b4 => b4.AddContent(835, "Nobody connected to or from these airports right now.")));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();

                // The shortcut to the Moving Map appears only while the event traffic is switched
                // on for the map.
                if (Traffic.ShowOnMap)
                {
                    b2.OpenComponent<MudButton>(836);
                    b2.AddComponentParameter(837, "Variant", Variant.Text);
                    b2.AddComponentParameter(838, "Class", "mt-2");
                    b2.AddComponentParameter(839, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToMovingMap));
                    b2.AddComponentParameter(840, "EndIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>");
                    b2.AddAttribute(841, "ChildContent", (RenderFragment)(b3 => b3.AddContent(842, "See them on the Moving Map")));
                    b2.CloseComponent();
                }

                // The navdata import box sits inside the selected-event fragment, so it only
                // appears once an event is selected, after the early return above.
                b2.OpenComponent<MudPaper>(843);
                b2.AddComponentParameter(844, "Elevation", 2);
                b2.AddComponentParameter(845, "Class", "pa-3 mt-5");
                b2.AddComponentParameter(846, "Style", "border: 1px solid #9575cd; border-radius: 8px;");
                b2.AddAttribute(847, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudText>(848);
                    b3.AddComponentParameter(849, "Typo", Typo.h6);
                    b3.AddAttribute(850, "ChildContent", (RenderFragment)(b4 => b4.AddContent(851, "NavUpdate")));
                    b3.CloseComponent();
                    b3.AddMarkupContent(852, "\n                    ");
                    b3.OpenComponent<MudText>(853);
                    b3.AddComponentParameter(854, "Typo", Typo.caption);
                    b3.AddComponentParameter(855, "Class", "mb-2");
                    b3.AddComponentParameter(856, "Style", "display:block; color:#6b6b6b;");
                    b3.AddAttribute(857, "ChildContent", (RenderFragment)(b4 => b4.AddContent(858, "X-Plane 12 navdata into SFM: airports and points the event needs that SFM's data does not have.")));
                    b3.CloseComponent();
                    b3.AddMarkupContent(859, "\n                    ");
                    b3.OpenElement(860, "div");
                    b3.AddAttribute(861, "class", "d-flex flex-wrap align-center gap-2");
                    b3.OpenComponent<MudTextField<string>>(862);
                    b3.AddComponentParameter(863, "Label", "X-Plane 12 folder");
                    b3.AddComponentParameter(864, "Variant", Variant.Outlined);
                    b3.AddComponentParameter(865, "Margin", Margin.Dense);
                    b3.AddComponentParameter(866, "Placeholder", "C:\\X-Plane 12  or  \\\\SIM-PC\\X-Plane 12");
                    b3.AddComponentParameter(867, "Style", "min-width: 300px;");
                    // Leaving the folder field calls SaveXpFolderAsync. The typed text reaches
                    // _xpFolder through the ValueChanged binding below.
                    b3.AddComponentParameter(868, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, SaveXpFolderAsync));
                    b3.AddComponentParameter(869, "Adornment", Adornment.End);
                    b3.AddComponentParameter(870, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 6h-8l-2-2H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm0 12H4V8h16v10z\"/>");
                    b3.AddComponentParameter(871, "AdornmentAriaLabel", "Choose the folder");
                    // Clicking the folder adornment calls PickXpFolderAsync.
                    b3.AddComponentParameter(872, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, PickXpFolderAsync));
                    b3.AddComponentParameter(873, "Value", _xpFolder);
                    b3.AddComponentParameter(874, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _xpFolder = value));
                    b3.CloseComponent();
                    b3.AddMarkupContent(875, "\n                        ");
                    b3.OpenComponent<MudTextField<string>>(876);
                    b3.AddComponentParameter(877, "Label", "Airports");
                    b3.AddComponentParameter(878, "Variant", Variant.Outlined);
                    b3.AddComponentParameter(879, "Margin", Margin.Dense);
                    b3.AddComponentParameter(880, "Style", "width: 220px;");
                    // Airports field bound to _xpAirports through Value and a ValueChanged lambda.
                    // The airway switch below binds _xpAirways the same way.
                    b3.AddComponentParameter(881, "Value", _xpAirports);
                    b3.AddComponentParameter(882, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _xpAirports = value));
                    b3.CloseComponent();
                    b3.AddMarkupContent(883, "\n                        ");
                    b3.OpenComponent<MudSwitch<bool>>(884);
                    b3.AddComponentParameter(885, "Color", Color.Primary);
                    b3.AddComponentParameter(886, "Label", "and the airway points around them");
                    b3.AddComponentParameter(887, "Value", _xpAirways);
                    b3.AddComponentParameter(888, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _xpAirways = value));
                    b3.CloseComponent();
                    b3.CloseElement();
                    b3.AddMarkupContent(889, "\n                    ");
                    b3.OpenElement(890, "div");
                    b3.AddAttribute(891, "class", "d-flex flex-wrap align-center gap-2 mt-2");
                    b3.OpenComponent<MudButton>(892);
                    b3.AddComponentParameter(893, "Variant", Variant.Filled);
                    b3.AddComponentParameter(894, "Class", "purple-button");
                    b3.AddComponentParameter(895, "Size", Size.Small);
                    // Both import buttons are disabled while _xpBusy is set, so the two imports
                    // cannot overlap. The spinner and caption further down render under the same
                    // flag.
                    b3.AddComponentParameter(896, "Disabled", _xpBusy);
                    b3.AddComponentParameter(897, "StartIcon", "<g><path d=\"M22,16v-2l-8.5-5V3.5C13.5,2.67,12.83,2,12,2s-1.5,0.67-1.5,1.5V9L2,14v2l8.5-2.5V19L8,20.5L8,22l4-1l4,1l0-1.5L13.5,19 v-5.5L22,16z\"/><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g>");
                    // Imports the requested airports and their procedure points through
                    // ImportXpAirportsAsync.
                    b3.AddComponentParameter(898, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportXpAirportsAsync));
                    b3.AddAttribute(899, "ChildContent", (RenderFragment)(b4 => b4.AddContent(900, "Get airports + procedure points")));
                    b3.CloseComponent();
                    b3.AddMarkupContent(901, "\n                        ");
                    b3.OpenComponent<MudButton>(902);
                    b3.AddComponentParameter(903, "Variant", Variant.Outlined);
                    b3.AddComponentParameter(904, "Size", Size.Small);
                    b3.AddComponentParameter(905, "Disabled", _xpBusy);
                    b3.AddComponentParameter(906, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C8.14 2 5 5.14 5 9c0 5.25 7 13 7 13s7-7.75 7-13c0-3.86-3.14-7-7-7zm4 8h-3v3h-2v-3H8V8h3V5h2v3h3v2z\"/>");
                    // The second button calls ImportXpUserFixesAsync and shares the busy flag with
                    // the first.
                    b3.AddComponentParameter(907, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportXpUserFixesAsync));
                    b3.AddAttribute(908, "ChildContent", (RenderFragment)(b4 => b4.AddContent(909, "Load user_fix.dat")));
                    b3.CloseComponent();
                    if (_xpBusy)
                    {
                        b3.OpenComponent<MudProgressCircular>(910);
                        b3.AddComponentParameter(911, "Size", Size.Small);
                        b3.AddComponentParameter(912, "Indeterminate", true);
                        b3.CloseComponent();
                        b3.AddContent(913, " ");
                        b3.OpenComponent<MudText>(914);
                        b3.AddComponentParameter(915, "Typo", Typo.caption);
                        b3.AddAttribute(916, "ChildContent", (RenderFragment)(b4 => b4.AddMarkupContent(917, "reading X-Plane's files…")));
                        b3.CloseComponent();
                    }
                    b3.CloseElement();
                    b3.AddMarkupContent(918, "\n                    ");
                    b3.OpenComponent<MudText>(919);
                    b3.AddComponentParameter(920, "Typo", Typo.caption);
                    b3.AddComponentParameter(921, "Class", "mt-1");
                    b3.AddComponentParameter(922, "Style", "display:block; color:#6b6b6b;");
                    b3.AddAttribute(923, "ChildContent", (RenderFragment)(b4 => b4.AddMarkupContent(924, "\n                        Adds to SFM's navaids the points it does not have yet (and the airports OurAirports lacks), from X-Plane's Custom Data\n                        (Navigraph) or default data. The procedures themselves are not copied: only their points.\n                    ")));
                    b3.CloseComponent();
                    // The result text renders only when non-empty, in red when _xpError is set and
                    // in green otherwise. pre-line keeps its line breaks.
                    if (_xpResult.Length > 0)
                    {
                        b3.OpenElement(925, "div");
                        b3.AddAttribute(926, "style", "font-size: 12px; margin-top: 4px; white-space: pre-line; color: " + (_xpError ? "#c62828" : "#2e7d32") + ";");
                        b3.AddContent(927, _xpResult);
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // Closes the events grid and then the overlay, in reverse order of opening, which balances
        // the two elements opened at the top of the method.
        builder.CloseElement();
        builder.CloseElement();
    }
}
