/*
 * Builds the whole MobiFlight page by hand with RenderTreeBuilder. It renders a MudPaper holding
 * an input-event explorer, a scripts table, an L-variable watch light, rows of RPN, SimConnect and
 * selected-event controls, and a saved-hashes table, followed by an edit modal while one is open
 * and then a style block. Nearly everything shown is read from fields and properties of this
 * partial class. Every input writes back through an EventCallback created with this as receiver,
 * so Blazor re-renders the component after each change and derived values such as FilteredEvents
 * and FilteredScripts are read again. Send, save, register, edit, move and delete buttons are
 * wrapped in PremiumGate with Feature.MobiFlightEdit and GateName, and each sequence argument must
 * stay constant for its call site because Blazor's diff matches frames by it.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Components;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class MobiFlight : ComponentBase, System.IDisposable
    {
        /// <summary>
        /// The one text passed as FeatureName to every PremiumGate built below, so every gated
        /// button on the page carries the same feature name. Being internal rather than private,
        /// other types in the same assembly can refer to the same string instead of repeating it.
        /// </summary>
        internal const string GateName = "MobiFlight editing and sending";

        /// <summary>
        /// Runs on every render and emits up to three top-level siblings in order: the MudPaper
        /// shell, the edit modal only while _editDialogOpen is true, and the style block last.
        /// Child content is handed over as RenderFragment lambdas, each with its own builder
        /// parameter (paper, grid, item, text and so on). The child component invokes these lambdas
        /// when it renders itself, so they read the fields as they stand at that moment rather than
        /// when BuildRenderTree started.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Elevation 0 gives a flat paper. The class mobiflight-shell is styled in the block at
            // the end as a full-width flex column with a minimum height of the viewport less 64px;
            // the fill spacer further down relies on that column layout to push the saved hashes
            // section toward the bottom.
            builder.OpenComponent<MudPaper>(0);
            builder.AddComponentParameter(1, "Elevation", 0);
            builder.AddComponentParameter(2, "Class", "mobiflight-shell");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(4);
                paper.AddComponentParameter(5, "Typo", Typo.h5);
                paper.AddComponentParameter(6, "Class", "mobiflight-title");
                paper.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Input Events Explorer")));
                paper.CloseComponent();

                // The caption appears only while FeatureGate reports MobiFlightEdit as not
                // enabled. When it is enabled, nothing is rendered between the title and the
                // divider.
                if (!FeatureGate.IsEnabled(Feature.MobiFlightEdit))
                {
                    paper.OpenComponent<MudText>(9);
                    paper.AddComponentParameter(10, "Typo", Typo.caption);
                    paper.AddComponentParameter(11, "Style", "color:#5f6368;");
                    paper.AddAttribute(12, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(13, "Free for the developer community: enumerate a model's input events, read values and browse the MobiFlight table.");
                        // In the community edition an empty string is added, so only the first
                        // sentence shows. Otherwise the Training Edition note is appended, and its
                        // leading space separates it from the full stop of the first sentence,
                        // since the two AddContent calls are joined with nothing in between.
                        text.AddContent(14, Edition.IsCommunity ? "" : " Sending, saving and editing are in the Training Edition.");
                    }));
                    paper.CloseComponent();
                }

                paper.OpenComponent<MudDivider>(15);
                paper.AddComponentParameter(16, "Class", "my-2");
                paper.CloseComponent();

                // Toolbar: enumerate, heading, status, grid toggle and count
                paper.OpenComponent<MudGrid>(18);
                // Six items share this row. Their sm widths are 2 + 2 + 2 + 3 + 1 + 2 = 12, which
                // exactly fills MudGrid's twelve-column row on small screens and wider. On the
                // narrowest screens xs 12 gives each item a full row of its own, so they stack.
                paper.AddComponentParameter(19, "Spacing", 2);
                paper.AddComponentParameter(20, "Class", "mobiflight-toolbar");
                paper.AddAttribute(21, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(22);
                    grid.AddComponentParameter(23, "xs", 12);
                    grid.AddComponentParameter(24, "sm", 2);
                    grid.AddAttribute(25, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudButton>(26);
                        item.AddComponentParameter(27, "Variant", Variant.Filled);
                        item.AddComponentParameter(28, "Size", Size.Small);
                        item.AddComponentParameter(29, "Class", "mobiflight-enumerate-button");
                        // The callback has this as receiver, so Blazor re-renders this component
                        // after EnumerateEvents completes. That re-render is what lets the
                        // Disabled flag and the label below follow _isLoading. While _isLoading is
                        // true at render time, the button is disabled and reads Enumerating...,
                        // which keeps a second click from starting during that state.
                        item.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EnumerateEvents));
                        item.AddComponentParameter(31, "Disabled", _isLoading);
                        item.AddComponentParameter(32, "Style", "min-width: 130px;");
                        item.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, _isLoading ? "Enumerating..." : "Enumerate Events")));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(36);
                    grid.AddComponentParameter(37, "xs", 12);
                    grid.AddComponentParameter(38, "sm", 2);
                    grid.AddAttribute(39, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudButton>(40);
                        item.AddComponentParameter(41, "Variant", Variant.Filled);
                        item.AddComponentParameter(42, "Color", Color.Secondary);
                        item.AddComponentParameter(43, "Size", Size.Small);
                        // ReadHeading has no Disabled binding, so it can be pressed at any time.
                        // Its result is shown through _headingDisplay in the next grid item, which
                        // this component's re-render after the handler reads again.
                        item.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadHeading));
                        item.AddComponentParameter(45, "Style", "min-width: 130px;");
                        item.AddAttribute(46, "ChildContent", (RenderFragment)(text => text.AddContent(47, "Read Heading")));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(49);
                    grid.AddComponentParameter(50, "xs", 12);
                    grid.AddComponentParameter(51, "sm", 2);
                    grid.AddAttribute(52, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(53);
                        item.AddComponentParameter(54, "Typo", Typo.body1);
                        item.AddComponentParameter(55, "Class", "mt-1");
                        // _headingDisplay is added as a text frame, so Blazor encodes it and any
                        // angle brackets in the value show literally rather than as markup. A null
                        // value renders nothing.
                        item.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, _headingDisplay)));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(59);
                    grid.AddComponentParameter(60, "xs", 12);
                    grid.AddComponentParameter(61, "sm", 3);
                    grid.AddAttribute(62, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(63);
                        item.AddComponentParameter(64, "Typo", Typo.body2);
                        item.AddComponentParameter(65, "Class", "mt-1");
                        item.AddComponentParameter(66, "Color", Color.Info);
                        // _statusText is rendered in the Info colour next to the heading. It is
                        // plain text, so whatever the handlers last stored there is what the user
                        // sees after the next render.
                        item.AddAttribute(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, _statusText)));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(70);
                    grid.AddComponentParameter(71, "xs", 12);
                    grid.AddComponentParameter(72, "sm", 1);
                    grid.AddAttribute(73, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudButton>(74);
                        item.AddComponentParameter(75, "Variant", Variant.Outlined);
                        item.AddComponentParameter(76, "Color", Color.Info);
                        item.AddComponentParameter(77, "Size", Size.Small);
                        // The icon and the label both follow _showEnumerateGrid: ExpandLess with
                        // Hide while the events section is open, and ExpandMore with Show while it
                        // is closed. ToggleEnumerateGrid changes the flag, and the MudCollapse
                        // below reads the same flag for Expanded, so the button and the section
                        // stay in step.
                        item.AddComponentParameter(78, "StartIcon", _showEnumerateGrid ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                        item.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEnumerateGrid));
                        item.AddComponentParameter(80, "Style", "min-width: 92px;");
                        item.AddAttribute(81, "ChildContent", (RenderFragment)(text => text.AddContent(82, _showEnumerateGrid ? "Hide" : "Show")));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(84);
                    grid.AddComponentParameter(85, "xs", 12);
                    grid.AddComponentParameter(86, "sm", 2);
                    grid.AddAttribute(87, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(88);
                        item.AddComponentParameter(89, "Typo", Typo.body2);
                        item.AddComponentParameter(90, "Class", "mt-2");
                        item.AddAttribute(91, "ChildContent", (RenderFragment)(text =>
                        {
                            // The filtered count comes first and the total second, each as its own
                            // frame. For example, a filter that leaves 12 of 340 enumerated events
                            // reads 12 / 340 events. Both numbers are read on every render, so
                            // typing in the filter updates the first figure while the second only
                            // changes when _allEvents changes.
                            text.AddContent(92, FilteredCount);
                            text.AddContent(93, " / ");
                            text.AddContent(94, _allEvents.Count);
                            text.AddContent(95, " events");
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // Input events table
                paper.OpenComponent<MudCollapse>(97);
                // Holds the event filter and the events table. Both are built inside the
                // collapse's ChildContent, so they are shown or hidden together according to
                // _showEnumerateGrid.
                paper.AddComponentParameter(98, "Expanded", _showEnumerateGrid);
                paper.AddAttribute(99, "ChildContent", (RenderFragment)(collapse =>
                {
                    collapse.OpenComponent<MudGrid>(100);
                    collapse.AddComponentParameter(101, "Spacing", 2);
                    collapse.AddComponentParameter(102, "Class", "mobiflight-toolbar mt-1");
                    collapse.AddAttribute(103, "ChildContent", (RenderFragment)(grid =>
                    {
                        grid.OpenComponent<MudItem>(104);
                        grid.AddComponentParameter(105, "xs", 12);
                        grid.AddComponentParameter(106, "sm", 4);
                        grid.AddAttribute(107, "ChildContent", (RenderFragment)(item =>
                        {
                            // The sfm-filter class is shared with the scripts filter below. The
                            // field only writes _filterText; the narrowing itself happens wherever
                            // FilteredEvents is computed, which the table reads as its Items on
                            // the next render.
                            item.OpenComponent<MudTextField<string>>(108);
                            item.AddComponentParameter(109, "Class", "sfm-filter");
                            item.AddComponentParameter(110, "Label", "Filter events");
                            item.AddComponentParameter(111, "Variant", Variant.Outlined);
                            item.AddComponentParameter(112, "Margin", Margin.Dense);
                            // Immediate true makes MudTextField raise ValueChanged on every
                            // keystroke instead of on blur. Because the callback's receiver is
                            // this, each keystroke re-renders the component and the table's Items
                            // is read again with the new _filterText.
                            item.AddComponentParameter(113, "Immediate", true);
                            item.AddComponentParameter(114, "Adornment", Adornment.Start);
                            item.AddComponentParameter(115, "AdornmentIcon", Icons.Material.Filled.Search);
                            item.AddComponentParameter(116, "Value", _filterText);
                            item.AddComponentParameter(117, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _filterText = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }));
                    collapse.CloseComponent();

                    collapse.OpenComponent<MudTable<InputEventDto>>(119);
                    // FilteredEvents is read as Items on each render. A 220px height with
                    // FixedHeader keeps the column headers visible while the body scrolls, and the
                    // mobiflight-table rules in the style block also make the header cells sticky
                    // with their own background.
                    collapse.AddComponentParameter(120, "Items", FilteredEvents);
                    collapse.AddComponentParameter(121, "Dense", true);
                    collapse.AddComponentParameter(122, "Hover", true);
                    collapse.AddComponentParameter(123, "Bordered", true);
                    collapse.AddComponentParameter(124, "Height", "220px");
                    collapse.AddComponentParameter(125, "FixedHeader", true);
                    collapse.AddComponentParameter(126, "Class", "mobiflight-table");
                    // MudTable calls this delegate with each row item and its index, and it puts
                    // the returned string on that row as its class. The style block defines
                    // mobiflight-row-white and mobiflight-row-blue backgrounds for rows of tables
                    // with class mobiflight-table, plus one shared hover colour.
                    collapse.AddComponentParameter(127, "RowClassFunc", new System.Func<InputEventDto, int, string>(EventRowClass));
                    // Selecting a row calls OnEventSelected with that InputEventDto. Further down,
                    // the Trigger and Insert buttons stay disabled while _selectedEvent is null,
                    // and the read-only Selected Event field shows _selectedEventName.
                    collapse.AddComponentParameter(128, "SelectedItemChanged", EventCallback.Factory.Create<InputEventDto>(this, OnEventSelected));
                    collapse.AddComponentParameter(129, "Style", "font-size: 12px;");
                    // The three header widths add up to 60 + 25 + 15 = 100 percent, so Name, Hash
                    // and Type fill the table width between them.
                    collapse.AddAttribute(130, "HeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudTh>(131);
                        header.AddComponentParameter(132, "Style", "width: 60%");
                        header.AddAttribute(133, "ChildContent", (RenderFragment)(text => text.AddContent(134, "Name")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(136);
                        header.AddComponentParameter(137, "Style", "width: 25%");
                        header.AddAttribute(138, "ChildContent", (RenderFragment)(text => text.AddContent(139, "Hash")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(141);
                        header.AddComponentParameter(142, "Style", "width: 15%");
                        header.AddAttribute(143, "ChildContent", (RenderFragment)(text => text.AddContent(144, "Type")));
                        header.CloseComponent();
                    }));
                    // RowTemplate is a RenderFragment<InputEventDto>, a function from one row item
                    // to a fragment. MudTable calls it once per item with that item as context.
                    // DataLabel is emitted as the cell's data-label attribute, which the style
                    // block selects on for the saved table. It also serves as the cell caption
                    // when MudTable switches to its stacked small-screen layout, which this table
                    // keeps because no Breakpoint is set.
                    collapse.AddAttribute(145, "RowTemplate", (RenderFragment<InputEventDto>)(context => row =>
                    {
                        row.OpenComponent<MudTd>(146);
                        row.AddComponentParameter(147, "DataLabel", "Name");
                        row.AddAttribute(148, "ChildContent", (RenderFragment)(text => text.AddContent(149, context.Name)));
                        row.CloseComponent();
                        row.OpenComponent<MudTd>(151);
                        row.AddComponentParameter(152, "DataLabel", "Hash");
                        row.AddAttribute(153, "ChildContent", (RenderFragment)(text => text.AddContent(154, context.Hash)));
                        row.CloseComponent();
                        row.OpenComponent<MudTd>(156);
                        row.AddComponentParameter(157, "DataLabel", "Type");
                        row.AddAttribute(158, "ChildContent", (RenderFragment)(text => text.AddContent(159, context.EventType)));
                        row.CloseComponent();
                    }));
                    collapse.CloseComponent();
                }));
                paper.CloseComponent();

                // Scripts header
                paper.OpenComponent<MudStack>(161);
                // A horizontal stack with Wrap lets the heading, the filter field and the toggle
                // button drop onto the next line on narrow screens instead of overflowing the
                // paper.
                paper.AddComponentParameter(162, "Row", true);
                paper.AddComponentParameter(163, "AlignItems", AlignItems.Center);
                paper.AddComponentParameter(164, "Spacing", 2);
                paper.AddComponentParameter(165, "Class", "mt-2 mb-1");
                paper.AddComponentParameter(166, "Wrap", Wrap.Wrap);
                paper.AddAttribute(167, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<MudText>(168);
                    stack.AddComponentParameter(169, "Typo", Typo.subtitle2);
                    stack.AddAttribute(170, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(171, "Scripts (");
                        // Count() is the LINQ extension, so FilteredScripts only has to be
                        // enumerable. The property is read here and again as the scripts table's
                        // Items, so the header count and the rows come from two separate reads in
                        // the same render. With 3 of 20 scripts matching, the heading reads
                        // Scripts (3 / 20).
                        text.AddContent(172, FilteredScripts.Count());
                        text.AddContent(173, " / ");
                        text.AddContent(174, _scripts.Count);
                        text.AddContent(175, ")");
                    }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudTextField<string>>(177);
                    stack.AddComponentParameter(178, "Class", "sfm-filter");
                    stack.AddComponentParameter(179, "Immediate", true);
                    // The filter is bound to the FilterScripts property rather than a field, and
                    // Immediate true updates it on each keystroke. The label names the two kinds
                    // of text the user is invited to enter: a script label or an L: variable.
                    stack.AddComponentParameter(180, "Label", "Filter (label or L:var)");
                    stack.AddComponentParameter(181, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(182, "Margin", Margin.Dense);
                    stack.AddComponentParameter(183, "Style", "max-width:260px;");
                    stack.AddComponentParameter(184, "Adornment", Adornment.End);
                    stack.AddComponentParameter(185, "AdornmentIcon", Icons.Material.Filled.Search);
                    stack.AddComponentParameter(186, "Value", FilterScripts);
                    stack.AddComponentParameter(187, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { FilterScripts = value; }));
                    stack.CloseComponent();

                    stack.OpenComponent<MudButton>(189);
                    stack.AddComponentParameter(190, "Variant", Variant.Outlined);
                    stack.AddComponentParameter(191, "Color", Color.Info);
                    stack.AddComponentParameter(192, "Size", Size.Small);
                    stack.AddComponentParameter(193, "StartIcon", _showScripts ? Icons.Material.Filled.ExpandLess : Icons.Material.Filled.ExpandMore);
                    // Unlike the events section, the toggle is an inline lambda that flips
                    // _showScripts. The receiver is still this, so the component re-renders and
                    // the collapse below opens or closes.
                    stack.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showScripts = !_showScripts; }));
                    stack.AddComponentParameter(195, "Style", "min-width: 92px;");
                    stack.AddAttribute(196, "ChildContent", (RenderFragment)(text => text.AddContent(197, _showScripts ? "Hide" : "Show")));
                    stack.CloseComponent();
                }));
                paper.CloseComponent();

                // Scripts table
                paper.OpenComponent<MudCollapse>(199);
                paper.AddComponentParameter(200, "Expanded", _showScripts);
                paper.AddAttribute(201, "ChildContent", (RenderFragment)(collapse =>
                {
                    // The warning alert is built only while _scriptsError holds a message. It sits
                    // inside the collapse ahead of the table, so it is seen only while the scripts
                    // section is expanded.
                    if (_scriptsError != null)
                    {
                        collapse.OpenComponent<MudAlert>(202);
                        collapse.AddComponentParameter(203, "Severity", Severity.Warning);
                        collapse.AddComponentParameter(204, "Dense", true);
                        collapse.AddComponentParameter(205, "Class", "mb-1");
                        collapse.AddAttribute(206, "ChildContent", (RenderFragment)(text => text.AddContent(207, _scriptsError)));
                        collapse.CloseComponent();
                    }

                    collapse.OpenComponent<MudTable<ScriptItem>>(208);
                    collapse.AddComponentParameter(209, "Items", FilteredScripts);
                    collapse.AddComponentParameter(210, "Dense", true);
                    collapse.AddComponentParameter(211, "Hover", true);
                    collapse.AddComponentParameter(212, "Bordered", true);
                    collapse.AddComponentParameter(213, "Height", "220px");
                    collapse.AddComponentParameter(214, "FixedHeader", true);
                    // Breakpoint.None keeps this table in its normal column layout at every screen
                    // width. The events table, with no Breakpoint set, keeps MudTable's default
                    // and can switch to the stacked layout on small screens.
                    collapse.AddComponentParameter(215, "Breakpoint", Breakpoint.None);
                    collapse.AddComponentParameter(216, "Style", "font-size: 12px; cursor: pointer;");
                    // A click anywhere on a row calls OnScriptRowClicked with
                    // TableRowClickEventArgs, whose Item is the clicked ScriptItem. The cursor:
                    // pointer in the table style signals that rows respond to clicks; this table
                    // has no SelectedItemChanged wiring.
                    collapse.AddComponentParameter(217, "OnRowClick", EventCallback.Factory.Create<TableRowClickEventArgs<ScriptItem>>(this, OnScriptRowClicked));
                    collapse.AddAttribute(218, "HeaderContent", (RenderFragment)(header =>
                    {
                        header.OpenComponent<MudTh>(219);
                        // Label, L-vars and Script take 30 + 30 + 40 = 100 percent of the width.
                        header.AddComponentParameter(220, "Style", "width: 30%");
                        header.AddAttribute(221, "ChildContent", (RenderFragment)(text => text.AddContent(222, "Label")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(224);
                        header.AddComponentParameter(225, "Style", "width: 30%");
                        header.AddAttribute(226, "ChildContent", (RenderFragment)(text => text.AddContent(227, "L-vars")));
                        header.CloseComponent();
                        header.OpenComponent<MudTh>(229);
                        header.AddComponentParameter(230, "Style", "width: 40%");
                        header.AddAttribute(231, "ChildContent", (RenderFragment)(text => text.AddContent(232, "Script")));
                        header.CloseComponent();
                    }));
                    collapse.AddAttribute(233, "RowTemplate", (RenderFragment<ScriptItem>)(context => row =>
                    {
                        row.OpenComponent<MudTd>(234);
                        row.AddComponentParameter(235, "DataLabel", "Label");
                        row.AddAttribute(236, "ChildContent", (RenderFragment)(text => text.AddContent(237, context.Label)));
                        row.CloseComponent();
                        row.OpenComponent<MudTd>(239);
                        row.AddComponentParameter(240, "DataLabel", "L-vars");
                        // The cast makes the compiler pick the Join overload that takes
                        // IEnumerable<string>. The variables are joined with a comma and a space,
                        // so L:A and L:B become "L:A, L:B", and an empty list gives an empty cell.
                        row.AddAttribute(241, "ChildContent", (RenderFragment)(text => text.AddContent(242, string.Join(", ", (IEnumerable<string>)context.LVars))));
                        row.CloseComponent();
                        row.OpenComponent<MudTd>(244);
                        row.AddComponentParameter(245, "DataLabel", "Script");
                        // Long scripts are kept to one line, cut off at 360px and ended with an
                        // ellipsis. The title parameter below carries the full script text, so the
                        // browser shows it as a tooltip on hover.
                        row.AddComponentParameter(246, "Style", "max-width:360px; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                        row.AddComponentParameter(247, "title", context.Script);
                        row.AddAttribute(248, "ChildContent", (RenderFragment)(text => text.AddContent(249, context.Script)));
                        row.CloseComponent();
                    }));
                    collapse.CloseComponent();
                }));
                paper.CloseComponent();

                // L variable watch with indicator light
                paper.OpenComponent<MudGrid>(251);
                // Two items of sm 5 use ten of the twelve columns: the name field on the left and
                // the indicator light on the right.
                paper.AddComponentParameter(252, "Spacing", 2);
                paper.AddComponentParameter(253, "Class", "mobiflight-toolbar mt-2");
                paper.AddAttribute(254, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(255);
                    grid.AddComponentParameter(256, "xs", 12);
                    grid.AddComponentParameter(257, "sm", 5);
                    grid.AddAttribute(258, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(259);
                        item.AddComponentParameter(260, "Value", _watchLVar);
                        // Unlike the other text fields, the watched name goes through the
                        // OnWatchLVarChanged handler rather than a plain assignment. Immediate
                        // false together with the DebounceInterval below makes MudTextField raise
                        // the change after typing pauses, not on every keystroke.
                        item.AddComponentParameter(261, "ValueChanged", EventCallback.Factory.Create<string>(this, OnWatchLVarChanged));
                        item.AddComponentParameter(262, "Label", "L variable to watch (L:name)");
                        item.AddComponentParameter(263, "Variant", Variant.Outlined);
                        item.AddComponentParameter(264, "Margin", Margin.Dense);
                        item.AddComponentParameter(265, "Immediate", false);
                        // The d suffix boxes a double, which is the type MudTextField declares for
                        // DebounceInterval; a boxed int would fail to convert when parameters are
                        // set. The value 400 means the change is raised once input has been idle
                        // for 400 milliseconds.
                        item.AddComponentParameter(266, "DebounceInterval", 400d);
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(268);
                    grid.AddComponentParameter(269, "xs", 12);
                    grid.AddComponentParameter(270, "sm", 5);
                    grid.AddAttribute(271, "ChildContent", (RenderFragment)(item =>
                    {
                        // The light is raw HTML: a flex row whose title shows LightTooltip when
                        // hovered anywhere over it, holding a coloured dot followed by LightText.
                        item.OpenElement(272, "div");
                        item.AddAttribute(273, "style", "display:flex; align-items:center; gap:10px; margin-top:6px;");
                        item.AddAttribute(274, "title", LightTooltip);
                        item.OpenElement(275, "span");
                        // LightColor is interpolated twice into inline CSS, as the dot's fill and
                        // as a 6px glow around it. A LightColor of green gives
                        // background:green;box-shadow:0 0 6px green;. The 18px square with
                        // border-radius 50% renders as a circle.
                        item.AddAttribute(276, "style", $"display:inline-block;width:18px;height:18px;border-radius:50%;background:{LightColor};box-shadow:0 0 6px {LightColor};");
                        item.CloseElement();
                        item.OpenComponent<MudText>(278);
                        item.AddComponentParameter(279, "Typo", Typo.body2);
                        item.AddAttribute(280, "ChildContent", (RenderFragment)(text => text.AddContent(281, LightText)));
                        item.CloseComponent();
                        item.CloseElement();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // RPN command and output registration
                paper.OpenComponent<MudGrid>(283);
                paper.AddComponentParameter(284, "Spacing", 2);
                paper.AddComponentParameter(285, "Class", "mobiflight-toolbar mt-1");
                paper.AddAttribute(286, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(287);
                    grid.AddComponentParameter(288, "xs", 12);
                    grid.AddComponentParameter(289, "sm", 5);
                    grid.AddAttribute(290, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(291);
                        item.AddComponentParameter(292, "Label", "RPN / HubHop preset command");
                        item.AddComponentParameter(293, "Variant", Variant.Outlined);
                        item.AddComponentParameter(294, "Margin", Margin.Dense);
                        // Immediate true updates _rpnCommand on every keystroke, so the Disabled
                        // tests on the Send RPN, Save RPN and Send with Value buttons are
                        // re-evaluated as the user types, not only when the field loses focus.
                        item.AddComponentParameter(295, "Immediate", true);
                        item.AddComponentParameter(296, "Class", "mobiflight-rpn-label");
                        item.AddComponentParameter(297, "Value", _rpnCommand);
                        item.AddComponentParameter(298, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _rpnCommand = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(300);
                    grid.AddComponentParameter(301, "xs", 6);
                    grid.AddComponentParameter(302, "sm", 1);
                    grid.AddAttribute(303, "ChildContent", (RenderFragment)(item =>
                    {
                        // The button is wrapped in PremiumGate with the MobiFlightEdit feature and
                        // GateName. It stays disabled while _rpnCommand is null, empty or
                        // whitespace only, such as three spaces, so ExecuteRpn is reachable only
                        // with some visible text present.
                        item.OpenComponent<PremiumGate>(304);
                        item.AddComponentParameter(305, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(306, "FeatureName", GateName);
                        item.AddAttribute(307, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(308);
                            gate.AddComponentParameter(309, "Variant", Variant.Filled);
                            gate.AddComponentParameter(310, "Color", Color.Primary);
                            gate.AddComponentParameter(311, "Size", Size.Small);
                            gate.AddComponentParameter(312, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExecuteRpn));
                            gate.AddComponentParameter(313, "Disabled", string.IsNullOrWhiteSpace(_rpnCommand));
                            gate.AddComponentParameter(314, "Style", "min-width: 80px;");
                            gate.AddAttribute(315, "ChildContent", (RenderFragment)(text => text.AddContent(316, "Send RPN")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(318);
                    grid.AddComponentParameter(319, "xs", 6);
                    grid.AddComponentParameter(320, "sm", 1);
                    grid.AddAttribute(321, "ChildContent", (RenderFragment)(item =>
                    {
                        // Save RPN goes to InsertRpnCommand and uses the same blank test as Send
                        // RPN, so both buttons become usable at the same moment.
                        item.OpenComponent<PremiumGate>(322);
                        item.AddComponentParameter(323, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(324, "FeatureName", GateName);
                        item.AddAttribute(325, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(326);
                            gate.AddComponentParameter(327, "Variant", Variant.Filled);
                            gate.AddComponentParameter(328, "Color", Color.Success);
                            gate.AddComponentParameter(329, "Size", Size.Small);
                            gate.AddComponentParameter(330, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertRpnCommand));
                            gate.AddComponentParameter(331, "Disabled", string.IsNullOrWhiteSpace(_rpnCommand));
                            gate.AddComponentParameter(332, "Style", "min-width: 80px;");
                            gate.AddAttribute(333, "ChildContent", (RenderFragment)(text => text.AddContent(334, "Save RPN")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(336);
                    grid.AddComponentParameter(337, "xs", 12);
                    grid.AddComponentParameter(338, "sm", 3);
                    grid.AddAttribute(339, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(340);
                        item.AddComponentParameter(341, "Label", "Type (hdg,spd,..)");
                        item.AddComponentParameter(342, "Variant", Variant.Outlined);
                        item.AddComponentParameter(343, "Margin", Margin.Dense);
                        item.AddComponentParameter(344, "Immediate", true);
                        // The type text is stored in _mobiFlightOutputVariable on each keystroke.
                        // The Register button beside it stays disabled while that text is blank.
                        item.AddComponentParameter(345, "Value", _mobiFlightOutputVariable);
                        item.AddComponentParameter(346, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _mobiFlightOutputVariable = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(348);
                    grid.AddComponentParameter(349, "xs", 6);
                    grid.AddComponentParameter(350, "sm", 1);
                    grid.AddAttribute(351, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(352);
                        item.AddComponentParameter(353, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(354, "FeatureName", GateName);
                        item.AddAttribute(355, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(356);
                            gate.AddComponentParameter(357, "Variant", Variant.Filled);
                            gate.AddComponentParameter(358, "Color", Color.Secondary);
                            gate.AddComponentParameter(359, "Size", Size.Small);
                            // RegisterMobiFlightOutput is reachable only once
                            // _mobiFlightOutputVariable has non-whitespace text. The index field
                            // after it has no effect on whether the button is enabled.
                            gate.AddComponentParameter(360, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterMobiFlightOutput));
                            gate.AddComponentParameter(361, "Disabled", string.IsNullOrWhiteSpace(_mobiFlightOutputVariable));
                            gate.AddComponentParameter(362, "Style", "min-width: 95px;");
                            gate.AddAttribute(363, "ChildContent", (RenderFragment)(text => text.AddContent(364, "Register")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(366);
                    grid.AddComponentParameter(367, "xs", 6);
                    grid.AddComponentParameter(368, "sm", 1);
                    grid.AddAttribute(369, "ChildContent", (RenderFragment)(item =>
                    {
                        // MudTextField<int> converts the typed text to an int before ValueChanged.
                        // _mobiFlightOutputIndex therefore only ever holds a whole number, and it
                        // starts from whatever value the field held when the page first rendered.
                        item.OpenComponent<MudTextField<int>>(370);
                        item.AddComponentParameter(371, "Label", "Idx");
                        item.AddComponentParameter(372, "Variant", Variant.Outlined);
                        item.AddComponentParameter(373, "Margin", Margin.Dense);
                        item.AddComponentParameter(374, "Value", _mobiFlightOutputIndex);
                        item.AddComponentParameter(375, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _mobiFlightOutputIndex = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // Response and RPN with value
                paper.OpenComponent<MudGrid>(377);
                // The sm widths are 5 + 2 + 2 + 3 = 12: the response, the value field, the send
                // button and the hint.
                paper.AddComponentParameter(378, "Spacing", 2);
                paper.AddComponentParameter(379, "Class", "mobiflight-toolbar mt-1");
                paper.AddAttribute(380, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(381);
                    grid.AddComponentParameter(382, "xs", 12);
                    grid.AddComponentParameter(383, "sm", 5);
                    grid.AddAttribute(384, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(385);
                        // The field is read-only and has no ValueChanged, so it just shows
                        // _mobiFlightResponseText as the handlers last set it, refreshed on each
                        // render.
                        item.AddComponentParameter(386, "Value", _mobiFlightResponseText);
                        item.AddComponentParameter(387, "Label", "MobiFlight response");
                        item.AddComponentParameter(388, "Variant", Variant.Outlined);
                        item.AddComponentParameter(389, "Margin", Margin.Dense);
                        item.AddComponentParameter(390, "ReadOnly", true);
                        item.AddComponentParameter(391, "Class", "mobiflight-rpn-label");
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(393);
                    grid.AddComponentParameter(394, "xs", 12);
                    grid.AddComponentParameter(395, "sm", 2);
                    grid.AddAttribute(396, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(397);
                        item.AddComponentParameter(398, "Label", "Value (for {value})");
                        item.AddComponentParameter(399, "Variant", Variant.Outlined);
                        item.AddComponentParameter(400, "Margin", Margin.Dense);
                        item.AddComponentParameter(401, "Immediate", true);
                        // _rpnTemplateValue holds the number the label says replaces {value}. That
                        // string has no $ prefix, so the braces are shown literally rather than
                        // interpolated.
                        item.AddComponentParameter(402, "Value", _rpnTemplateValue);
                        item.AddComponentParameter(403, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _rpnTemplateValue = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(405);
                    grid.AddComponentParameter(406, "xs", 6);
                    grid.AddComponentParameter(407, "sm", 2);
                    grid.AddAttribute(408, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(409);
                        item.AddComponentParameter(410, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(411, "FeatureName", GateName);
                        item.AddAttribute(412, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(413);
                            gate.AddComponentParameter(414, "Variant", Variant.Filled);
                            gate.AddComponentParameter(415, "Color", Color.Warning);
                            gate.AddComponentParameter(416, "Size", Size.Small);
                            gate.AddComponentParameter(417, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendRpnWithValue));
                            // Both the value and the command must contain non-whitespace text. For
                            // example, a filled RPN command with the value "   " still leaves the
                            // button disabled.
                            gate.AddComponentParameter(418, "Disabled", string.IsNullOrWhiteSpace(_rpnTemplateValue) || string.IsNullOrWhiteSpace(_rpnCommand));
                            gate.AddComponentParameter(419, "Style", "min-width: 140px;");
                            gate.AddAttribute(420, "ChildContent", (RenderFragment)(text => text.AddContent(421, "Send with Value")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(423);
                    grid.AddComponentParameter(424, "xs", 12);
                    grid.AddComponentParameter(425, "sm", 3);
                    grid.AddAttribute(426, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(427);
                        item.AddComponentParameter(428, "Typo", Typo.caption);
                        item.AddComponentParameter(429, "Class", "mt-2");
                        item.AddAttribute(430, "ChildContent", (RenderFragment)(text =>
                        {
                            // Put is added as encoded text. The rest goes through
                            // AddMarkupContent, which inserts it as raw HTML, so the code tag
                            // becomes an element and {value} shows with its braces in code style.
                            text.AddContent(431, "Put ");
                            text.AddMarkupContent(432, "<code>{value}</code> in the RPN box where the number should go.");
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // SimConnect event
                paper.OpenComponent<MudGrid>(434);
                // The sm widths are 4 + 1 + 1 + 1 + 5 = 12: event name, value, Register, Transmit
                // and the status field.
                paper.AddComponentParameter(435, "Spacing", 2);
                paper.AddComponentParameter(436, "Class", "mobiflight-toolbar mt-1");
                paper.AddAttribute(437, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(438);
                    grid.AddComponentParameter(439, "xs", 12);
                    grid.AddComponentParameter(440, "sm", 4);
                    grid.AddAttribute(441, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(442);
                        item.AddComponentParameter(443, "Label", "SimConnect event");
                        item.AddComponentParameter(444, "Variant", Variant.Outlined);
                        item.AddComponentParameter(445, "Margin", Margin.Dense);
                        item.AddComponentParameter(446, "Immediate", true);
                        item.AddComponentParameter(447, "Class", "mobiflight-simconnect-label");
                        item.AddComponentParameter(448, "Value", _simConnectEventName);
                        item.AddComponentParameter(449, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _simConnectEventName = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(451);
                    grid.AddComponentParameter(452, "xs", 6);
                    grid.AddComponentParameter(453, "sm", 1);
                    grid.AddAttribute(454, "ChildContent", (RenderFragment)(item =>
                    {
                        // An int field for the event's value. It is written to
                        // _simConnectEventValue but plays no part in the Disabled tests of the two
                        // buttons beside it.
                        item.OpenComponent<MudTextField<int>>(455);
                        item.AddComponentParameter(456, "Label", "Value");
                        item.AddComponentParameter(457, "Variant", Variant.Outlined);
                        item.AddComponentParameter(458, "Margin", Margin.Dense);
                        item.AddComponentParameter(459, "Value", _simConnectEventValue);
                        item.AddComponentParameter(460, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _simConnectEventValue = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(462);
                    grid.AddComponentParameter(463, "xs", 6);
                    grid.AddComponentParameter(464, "sm", 1);
                    grid.AddAttribute(465, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(466);
                        item.AddComponentParameter(467, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(468, "FeatureName", GateName);
                        item.AddAttribute(469, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(470);
                            gate.AddComponentParameter(471, "Variant", Variant.Filled);
                            gate.AddComponentParameter(472, "Color", Color.Success);
                            gate.AddComponentParameter(473, "Size", Size.Small);
                            // Register calls InsertSimConnectEvent and Transmit calls
                            // TransmitSimConnectEvent. Both use the same blank test on
                            // _simConnectEventName, so typing a name enables the two buttons
                            // together.
                            gate.AddComponentParameter(474, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertSimConnectEvent));
                            gate.AddComponentParameter(475, "Disabled", string.IsNullOrWhiteSpace(_simConnectEventName));
                            gate.AddComponentParameter(476, "Style", "min-width: 90px;");
                            gate.AddAttribute(477, "ChildContent", (RenderFragment)(text => text.AddContent(478, "Register")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(480);
                    grid.AddComponentParameter(481, "xs", 6);
                    grid.AddComponentParameter(482, "sm", 1);
                    grid.AddAttribute(483, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(484);
                        item.AddComponentParameter(485, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(486, "FeatureName", GateName);
                        item.AddAttribute(487, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(488);
                            gate.AddComponentParameter(489, "Variant", Variant.Filled);
                            gate.AddComponentParameter(490, "Color", Color.Warning);
                            gate.AddComponentParameter(491, "Size", Size.Small);
                            gate.AddComponentParameter(492, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TransmitSimConnectEvent));
                            gate.AddComponentParameter(493, "Disabled", string.IsNullOrWhiteSpace(_simConnectEventName));
                            gate.AddComponentParameter(494, "Style", "min-width: 95px;");
                            gate.AddAttribute(495, "ChildContent", (RenderFragment)(text => text.AddContent(496, "Transmit")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(498);
                    grid.AddComponentParameter(499, "xs", 12);
                    grid.AddComponentParameter(500, "sm", 5);
                    grid.AddAttribute(501, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(502);
                        // Read-only, with no ValueChanged, so it just shows _simConnectEventStatus
                        // as the two SimConnect handlers last left it.
                        item.AddComponentParameter(503, "Value", _simConnectEventStatus);
                        item.AddComponentParameter(504, "Label", "SimConnect event status");
                        item.AddComponentParameter(505, "Variant", Variant.Outlined);
                        item.AddComponentParameter(506, "Margin", Margin.Dense);
                        item.AddComponentParameter(507, "ReadOnly", true);
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // Selected event: trigger and save to the hash table
                paper.OpenComponent<MudGrid>(509);
                // The sm widths here add up to 14, more than the twelve columns of a row. On sm
                // and wider the items through Function fill 3 + 1 + 1 + 2 + 2 + 1 + 1 = 11
                // columns, and the Comment item of width 2 would need 13, so Comment and Insert
                // wrap onto a second line.
                paper.AddComponentParameter(510, "Spacing", 2);
                paper.AddComponentParameter(511, "Class", "mobiflight-toolbar mt-2");
                paper.AddAttribute(512, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<MudItem>(513);
                    grid.AddComponentParameter(514, "xs", 12);
                    grid.AddComponentParameter(515, "sm", 3);
                    grid.AddAttribute(516, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(517);
                        // Shows _selectedEventName, which is independent of the events table's
                        // highlight. Only OnEventSelected and the other handlers decide what
                        // appears here.
                        item.AddComponentParameter(518, "Value", _selectedEventName);
                        item.AddComponentParameter(519, "Label", "Selected Event");
                        item.AddComponentParameter(520, "Variant", Variant.Outlined);
                        item.AddComponentParameter(521, "Margin", Margin.Dense);
                        item.AddComponentParameter(522, "ReadOnly", true);
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(524);
                    grid.AddComponentParameter(525, "xs", 6);
                    grid.AddComponentParameter(526, "sm", 1);
                    grid.AddAttribute(527, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(528);
                        item.AddComponentParameter(529, "Label", "Value");
                        item.AddComponentParameter(530, "Variant", Variant.Outlined);
                        item.AddComponentParameter(531, "Margin", Margin.Dense);
                        // Unlike the SimConnect value, the trigger value is kept as text in
                        // _triggerValue. No parsing happens in the field itself.
                        item.AddComponentParameter(532, "Value", _triggerValue);
                        item.AddComponentParameter(533, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _triggerValue = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(535);
                    grid.AddComponentParameter(536, "xs", 6);
                    grid.AddComponentParameter(537, "sm", 1);
                    grid.AddAttribute(538, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(539);
                        item.AddComponentParameter(540, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(541, "FeatureName", GateName);
                        item.AddAttribute(542, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(543);
                            gate.AddComponentParameter(544, "Variant", Variant.Filled);
                            gate.AddComponentParameter(545, "Color", Color.Warning);
                            gate.AddComponentParameter(546, "Size", Size.Small);
                            // TriggerEvent is reachable only once a row has been selected, because
                            // the button is disabled while _selectedEvent is null.
                            gate.AddComponentParameter(547, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerEvent));
                            gate.AddComponentParameter(548, "Disabled", _selectedEvent == null);
                            gate.AddComponentParameter(549, "Style", "min-width: 80px;");
                            gate.AddAttribute(550, "ChildContent", (RenderFragment)(text => text.AddContent(551, "Trigger")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(553);
                    grid.AddComponentParameter(554, "xs", 12);
                    grid.AddComponentParameter(555, "sm", 2);
                    grid.AddAttribute(556, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(557);
                        item.AddComponentParameter(558, "Label", "Aircraft");
                        item.AddComponentParameter(559, "Variant", Variant.Outlined);
                        item.AddComponentParameter(560, "Margin", Margin.Dense);
                        item.AddComponentParameter(561, "Value", _aircraft);
                        item.AddComponentParameter(562, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _aircraft = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(564);
                    grid.AddComponentParameter(565, "xs", 12);
                    grid.AddComponentParameter(566, "sm", 2);
                    grid.AddAttribute(567, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(568);
                        item.AddComponentParameter(569, "Label", "CheckList");
                        item.AddComponentParameter(570, "Variant", Variant.Outlined);
                        item.AddComponentParameter(571, "Margin", Margin.Dense);
                        item.AddComponentParameter(572, "Value", _checkList);
                        item.AddComponentParameter(573, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _checkList = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(575);
                    grid.AddComponentParameter(576, "xs", 6);
                    grid.AddComponentParameter(577, "sm", 1);
                    grid.AddAttribute(578, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(579);
                        item.AddComponentParameter(580, "Label", "Sim");
                        item.AddComponentParameter(581, "Variant", Variant.Outlined);
                        item.AddComponentParameter(582, "Margin", Margin.Dense);
                        item.AddComponentParameter(583, "Value", _simulator);
                        item.AddComponentParameter(584, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _simulator = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(586);
                    grid.AddComponentParameter(587, "xs", 6);
                    grid.AddComponentParameter(588, "sm", 1);
                    grid.AddAttribute(589, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<string>>(590);
                        // ToStringFunc makes the select show MobiFunc.Label of the chosen value
                        // instead of the raw value string. The options below pass the same label
                        // as their content, so the closed select and the open list show the same
                        // text.
                        item.AddComponentParameter(591, "ToStringFunc", new System.Func<string, string>(MobiFunc.Label));
                        item.AddComponentParameter(592, "Label", "Function");
                        item.AddComponentParameter(593, "Variant", Variant.Outlined);
                        item.AddComponentParameter(594, "Margin", Margin.Dense);
                        item.AddComponentParameter(595, "Dense", true);
                        item.AddComponentParameter(596, "Value", _function);
                        item.AddComponentParameter(597, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _function = value; }));
                        item.AddAttribute(598, "ChildContent", (RenderFragment)(options =>
                        {
                            // Every iteration calls AddSelectItem with the same sequence numbers.
                            // Blazor allows this inside a loop and matches the repeated frames by
                            // their order. With no keys, a change in the order of MobiFunc.All is
                            // diffed position by position.
                            foreach (var function in MobiFunc.All)
                            {
                                // In a C# foreach each iteration gets a fresh function variable.
                                // The label lambda, which runs later when the select renders its
                                // items, therefore sees its own function rather than the last one
                                // in the list.
                                AddSelectItem(options, 599, function, label => label.AddContent(602, MobiFunc.Label(function)));
                            }
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(604);
                    grid.AddComponentParameter(605, "xs", 12);
                    grid.AddComponentParameter(606, "sm", 2);
                    grid.AddAttribute(607, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudTextField<string>>(608);
                        item.AddComponentParameter(609, "Label", "Comment");
                        item.AddComponentParameter(610, "Variant", Variant.Outlined);
                        item.AddComponentParameter(611, "Margin", Margin.Dense);
                        item.AddComponentParameter(612, "Value", _comment);
                        item.AddComponentParameter(613, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _comment = value; }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();

                    grid.OpenComponent<MudItem>(615);
                    grid.AddComponentParameter(616, "xs", 6);
                    grid.AddComponentParameter(617, "sm", 1);
                    grid.AddAttribute(618, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<PremiumGate>(619);
                        item.AddComponentParameter(620, "Feature", Feature.MobiFlightEdit);
                        item.AddComponentParameter(621, "FeatureName", GateName);
                        item.AddAttribute(622, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(623);
                            gate.AddComponentParameter(624, "Variant", Variant.Filled);
                            gate.AddComponentParameter(625, "Color", Color.Success);
                            gate.AddComponentParameter(626, "Size", Size.Small);
                            // InsertPritaZa shares the Trigger button's test, so both need a
                            // selected event. The Aircraft, CheckList, Sim, Function and Comment
                            // fields can be left empty without disabling it.
                            gate.AddComponentParameter(627, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InsertPritaZa));
                            gate.AddComponentParameter(628, "Disabled", _selectedEvent == null);
                            gate.AddComponentParameter(629, "Style", "min-width: 80px;");
                            gate.AddAttribute(630, "ChildContent", (RenderFragment)(text => text.AddContent(631, "Insert")));
                            gate.CloseComponent();
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                paper.CloseComponent();

                // The style block gives this div flex 1 1 auto and at least 8px of height. Inside
                // the column-flex shell it takes up any spare height, which pushes the divider and
                // the saved hashes section down when the page is taller than its content.
                paper.AddMarkupContent(632, "<div class=\"mobiflight-fill-spacer\"></div>");

                paper.OpenComponent<MudDivider>(633);
                paper.AddComponentParameter(634, "Class", "my-3");
                paper.CloseComponent();

                // Saved hashes header with table source and aircraft filter
                paper.OpenElement(636, "div");
                // A wrapping flex row with a 16px gap holds the heading, the two selects and the
                // row count, and closes with the CloseElement after the count.
                paper.AddAttribute(637, "style", "display:flex; align-items:center; gap:16px; flex-wrap:wrap;");

                paper.OpenComponent<MudText>(638);
                paper.AddComponentParameter(639, "Typo", Typo.h6);
                paper.AddAttribute(640, "ChildContent", (RenderFragment)(text => text.AddContent(641, "Saved Hashes")));
                paper.CloseComponent();

                paper.OpenComponent<MudSelect<string>>(643);
                // Changing the table goes through OnHashSourceChanged. The option values main and
                // staging are what _hashSource holds, while the user sees the labels PritaZaTable
                // and AI Staging.
                paper.AddComponentParameter(644, "Value", _hashSource);
                paper.AddComponentParameter(645, "ValueChanged", EventCallback.Factory.Create<string>(this, OnHashSourceChanged));
                paper.AddComponentParameter(646, "Label", "Table");
                paper.AddComponentParameter(647, "Variant", Variant.Outlined);
                paper.AddComponentParameter(648, "Margin", Margin.Dense);
                paper.AddComponentParameter(649, "Dense", true);
                paper.AddComponentParameter(650, "Style", "width:150px;");
                paper.AddAttribute(651, "ChildContent", (RenderFragment)(options =>
                {
                    // AddSelectItem uses sequence to sequence + 2, and the content lambda uses
                    // sequence + 3 in its own builder. Steps of five, such as 652 then 657, keep
                    // each call's numbers apart.
                    AddSelectItem(options, 652, "main", label => label.AddContent(655, "PritaZaTable"));
                    AddSelectItem(options, 657, "staging", label => label.AddContent(660, "AI Staging"));
                }));
                paper.CloseComponent();

                paper.OpenComponent<MudSelect<string>>(662);
                // Changes go through OnSavedAircraftFilterChanged. Clearable adds a clear button,
                // and flex 1 1 320px lets this select grow into the width left over in the row.
                // Its options come from SavedAircraftOptions, with each aircraft string used both
                // as the value and as the label.
                paper.AddComponentParameter(663, "Value", _savedAircraftFilter);
                paper.AddComponentParameter(664, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSavedAircraftFilterChanged));
                paper.AddComponentParameter(665, "Label", "Filter");
                paper.AddComponentParameter(666, "Variant", Variant.Outlined);
                paper.AddComponentParameter(667, "Margin", Margin.Dense);
                paper.AddComponentParameter(668, "Dense", true);
                paper.AddComponentParameter(669, "Clearable", true);
                paper.AddComponentParameter(670, "Style", "min-width:320px; flex:1 1 320px;");
                paper.AddAttribute(671, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var aircraft in SavedAircraftOptions)
                    {
                        // Each iteration captures its own aircraft variable, so every option's
                        // label lambda renders its own name when the select later builds its
                        // items.
                        AddSelectItem(options, 672, aircraft, label => label.AddContent(675, aircraft));
                    }
                }));
                paper.CloseComponent();

                paper.OpenComponent<MudText>(677);
                paper.AddComponentParameter(678, "Typo", Typo.body2);
                paper.AddAttribute(679, "ChildContent", (RenderFragment)(text =>
                {
                    // The same "staging" test as at 934 and 1041. Any value other than "staging"
                    // is labelled PritaZaTable, including a null source.
                    text.AddContent(680, _hashSource == "staging" ? "AI Staging" : "PritaZaTable");
                    text.AddContent(681, ": ");
                    // _savedHashes.Count counts the rows currently loaded, not the rows that match
                    // a filter. A staging list of 42 rows reads AI Staging: 42 rows.
                    text.AddContent(682, _savedHashes.Count);
                    text.AddContent(683, " rows");
                }));
                paper.CloseComponent();

                paper.CloseElement();

                // Saved hashes table
                paper.OpenComponent<MudTable<PritaZaDto>>(685);
                // The cast passes the list as the IEnumerable<PritaZaDto> that Items expects.
                paper.AddComponentParameter(686, "Items", (IEnumerable<PritaZaDto>)_savedHashes);
                paper.AddComponentParameter(687, "Dense", true);
                paper.AddComponentParameter(688, "Hover", true);
                paper.AddComponentParameter(689, "Bordered", true);
                // This table is 260px tall against 220px for the events and scripts tables, again
                // with a fixed header so the column names stay in view while scrolling.
                paper.AddComponentParameter(690, "Height", "260px");
                paper.AddComponentParameter(691, "FixedHeader", true);
                // For staging the class list ends with mobiflight-comments-ellipsis, which the
                // style block uses to cut Comments cells to one line. Otherwise an empty string is
                // appended after a trailing space, and browsers ignore the extra space in a class
                // list.
                paper.AddComponentParameter(692, "Class", "mobiflight-table mobiflight-saved-table " + (_hashSource == "staging" ? "mobiflight-comments-ellipsis" : ""));
                // SavedHashRowClass feeds the same row-class mechanism as the events table. The
                // returned class is applied per row, with the item and its index as inputs.
                paper.AddComponentParameter(693, "RowClassFunc", new System.Func<PritaZaDto, int, string>(SavedHashRowClass));
                // Selecting a saved row calls OnSavedSelected with that PritaZaDto. Nothing else
                // rendered in this method depends on that selection.
                paper.AddComponentParameter(694, "SelectedItemChanged", EventCallback.Factory.Create<PritaZaDto>(this, OnSavedSelected));
                paper.AddComponentParameter(695, "Style", "font-size: 12px;");
                paper.AddAttribute(696, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudTh>(697);
                    header.AddComponentParameter(698, "Style", "width: 7%");
                    header.AddAttribute(699, "ChildContent", (RenderFragment)(text => text.AddContent(700, "Type")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(702);
                    header.AddComponentParameter(703, "Style", "width: 6%");
                    header.AddAttribute(704, "ChildContent", (RenderFragment)(text => text.AddContent(705, "Sim")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(707);
                    header.AddComponentParameter(708, "Style", "width: 11%");
                    header.AddAttribute(709, "ChildContent", (RenderFragment)(text => text.AddContent(710, "Aircraft")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(712);
                    header.AddComponentParameter(713, "Style", "width: 10%");
                    header.AddAttribute(714, "ChildContent", (RenderFragment)(text => text.AddContent(715, "CheckList")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(717);
                    header.AddComponentParameter(718, "Style", "width: 9%");
                    header.AddAttribute(719, "ChildContent", (RenderFragment)(text => text.AddContent(720, "Function")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(722);
                    header.AddComponentParameter(723, "Style", "width: 13%");
                    header.AddAttribute(724, "ChildContent", (RenderFragment)(text => text.AddContent(725, "Name")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(727);
                    header.AddComponentParameter(728, "Style", "width: 20%");
                    header.AddAttribute(729, "ChildContent", (RenderFragment)(text => text.AddContent(730, "Hash/RPN")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(732);
                    header.AddComponentParameter(733, "Style", "width: 5%");
                    header.AddAttribute(734, "ChildContent", (RenderFragment)(text => text.AddContent(735, "Val")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(737);
                    header.AddComponentParameter(738, "Style", "width: 16%");
                    header.AddAttribute(739, "ChildContent", (RenderFragment)(text => text.AddContent(740, "Comments")));
                    header.CloseComponent();
                    header.OpenComponent<MudTh>(742);
                    header.AddComponentParameter(743, "Style", "width: 7%");
                    header.AddAttribute(744, "ChildContent", (RenderFragment)(text => text.AddContent(745, "Edit")));
                    header.CloseComponent();
                }));
                paper.AddAttribute(746, "RowTemplate", (RenderFragment<PritaZaDto>)(context => row =>
                {
                    row.OpenComponent<MudTd>(747);
                    row.AddComponentParameter(748, "DataLabel", "Type");
                    row.AddAttribute(749, "ChildContent", (RenderFragment)(text => text.AddContent(750, context.CommandType)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(752);
                    row.AddComponentParameter(753, "DataLabel", "Sim");
                    row.AddAttribute(754, "ChildContent", (RenderFragment)(text => text.AddContent(755, context.Simulator)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(757);
                    row.AddComponentParameter(758, "DataLabel", "Aircraft");
                    row.AddAttribute(759, "ChildContent", (RenderFragment)(text => text.AddContent(760, context.Aircraft)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(762);
                    row.AddComponentParameter(763, "DataLabel", "CheckList");
                    row.AddAttribute(764, "ChildContent", (RenderFragment)(text => text.AddContent(765, context.CheckList)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(767);
                    row.AddComponentParameter(768, "DataLabel", "Function");
                    // The stored function value is shown through MobiFunc.Label, the same mapping
                    // the Function selects use, so the table and the selects display the same text
                    // for a given value.
                    row.AddAttribute(769, "ChildContent", (RenderFragment)(text => text.AddContent(770, MobiFunc.Label(context.Function))));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(772);
                    row.AddComponentParameter(773, "DataLabel", "Name");
                    row.AddAttribute(774, "ChildContent", (RenderFragment)(text => text.AddContent(775, context.Name)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(777);
                    row.AddComponentParameter(778, "DataLabel", "Hash/RPN");
                    // The two branches have different types, a string and a ulong, so the cast to
                    // object gives the conditional expression a common type and the
                    // AddContent(object) overload renders either one. An RPN row shows its command
                    // text, and any other row shows its hash number as text.
                    row.AddAttribute(779, "ChildContent", (RenderFragment)(text => text.AddContent(780, IsRpnRow(context) ? context.RpnCommand : (object)context.HashValue)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(782);
                    row.AddComponentParameter(783, "DataLabel", "Val");
                    row.AddAttribute(784, "ChildContent", (RenderFragment)(text => text.AddContent(785, context.ValuePar)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(787);
                    row.AddComponentParameter(788, "DataLabel", "Comments");
                    // title carries the full comment text as a browser tooltip. The staging
                    // ellipsis rule relies on it so that truncated comments can still be read in
                    // full on hover.
                    row.AddComponentParameter(789, "title", context.Comments);
                    row.AddAttribute(790, "ChildContent", (RenderFragment)(text => text.AddContent(791, context.Comments)));
                    row.CloseComponent();
                    row.OpenComponent<MudTd>(793);
                    row.AddComponentParameter(794, "DataLabel", "Edit");
                    // The actions cell is styled as a nowrap flex row with a 4px gap, so Edit,
                    // Move when shown, and Delete stay on one line.
                    row.AddComponentParameter(795, "Class", "mobiflight-actions-cell");
                    row.AddAttribute(796, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<PremiumGate>(797);
                        cell.AddComponentParameter(798, "Feature", Feature.MobiFlightEdit);
                        cell.AddComponentParameter(799, "FeatureName", GateName);
                        cell.AddAttribute(800, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudButton>(801);
                            gate.AddComponentParameter(802, "Variant", Variant.Outlined);
                            gate.AddComponentParameter(803, "Color", Color.Primary);
                            gate.AddComponentParameter(804, "Size", Size.Small);
                            gate.AddComponentParameter(805, "StartIcon", Icons.Material.Filled.Edit);
                            // The lambda captures this row's context, so each Edit button passes
                            // its own PritaZaDto object to StartEditHash. Move and Delete pass
                            // only the Id.
                            gate.AddComponentParameter(806, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEditHash(context)));
                            gate.AddAttribute(807, "ChildContent", (RenderFragment)(text => text.AddContent(808, "Edit")));
                            gate.CloseComponent();
                        }));
                        cell.CloseComponent();

                        // Move appears only while _hashSource is staging. In the main table each
                        // row has only Edit and Delete.
                        if (_hashSource == "staging")
                        {
                            cell.OpenComponent<PremiumGate>(809);
                            cell.AddComponentParameter(810, "Feature", Feature.MobiFlightEdit);
                            cell.AddComponentParameter(811, "FeatureName", GateName);
                            cell.AddAttribute(812, "ChildContent", (RenderFragment)(gate =>
                            {
                                gate.OpenComponent<MudButton>(813);
                                gate.AddComponentParameter(814, "Variant", Variant.Outlined);
                                gate.AddComponentParameter(815, "Color", Color.Success);
                                gate.AddComponentParameter(816, "Size", Size.Small);
                                gate.AddComponentParameter(817, "StartIcon", Icons.Material.Filled.ArrowForward);
                                // MovePritaZaFromStaging receives the Id of the row whose button
                                // was clicked, captured from that row's context.
                                gate.AddComponentParameter(818, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MovePritaZaFromStaging(context.Id)));
                                gate.AddAttribute(819, "ChildContent", (RenderFragment)(text => text.AddContent(820, "Move")));
                                gate.CloseComponent();
                            }));
                            cell.CloseComponent();
                        }

                        cell.OpenComponent<PremiumGate>(821);
                        cell.AddComponentParameter(822, "Feature", Feature.MobiFlightEdit);
                        cell.AddComponentParameter(823, "FeatureName", GateName);
                        cell.AddAttribute(824, "ChildContent", (RenderFragment)(gate =>
                        {
                            gate.OpenComponent<MudIconButton>(825);
                            gate.AddComponentParameter(826, "Icon", Icons.Material.Filled.Delete);
                            gate.AddComponentParameter(827, "Size", Size.Small);
                            gate.AddComponentParameter(828, "Color", Color.Error);
                            // Only the Id is passed to DeletePritaZa. The icon button has no
                            // label, so the Delete icon and the Error colour are all the user
                            // sees.
                            gate.AddComponentParameter(829, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePritaZa(context.Id)));
                            gate.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            // Closes the MudPaper. The modal and the style block that follow are siblings of the
            // paper, not children, so the shell's overflow: hidden does not clip the
            // fixed-position modal.
            builder.CloseComponent();

            // The modal is plain HTML rather than a MudDialog. A full-screen backdrop contains a
            // centred panel, both styled in the block at the end, with a z-index of 10000 that
            // places them above the page.
            if (_editDialogOpen)
            {
                builder.OpenElement(830, "div");
                builder.AddAttribute(831, "class", "mobiflight-modal-backdrop");
                // An EventCallback on a plain element is wired as a DOM click handler, so a click
                // on the dim area around the panel runs CancelEditHash just as the Cancel button
                // does.
                builder.AddAttribute(832, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditHash));
                builder.OpenElement(833, "div");
                builder.AddAttribute(834, "class", "mobiflight-modal");
                // Stopping propagation keeps clicks inside the panel, on fields, selects or the
                // Save button, from bubbling up to the backdrop. Without it, any click in the form
                // would also run CancelEditHash.
                builder.AddEventStopPropagationAttribute(835, "onclick", true);
                builder.AddMarkupContent(836, "<div class=\"mobiflight-modal-title\">Edit Saved Variable</div>");

                // The form grid is built only when _editingHash is set. If the dialog is open with
                // no row, just the title and the buttons render, and Save stays disabled.
                if (_editingHash != null)
                {
                    builder.OpenComponent<MudGrid>(837);
                    builder.AddComponentParameter(838, "Spacing", 2);
                    // The sm widths form four rows of twelve: Type, Sim, Aircraft and CheckList at
                    // 3 each, then Function 4 with Name 8, then the hash or RPN 8 with Value 4,
                    // and Comments at full width.
                    builder.AddAttribute(839, "ChildContent", (RenderFragment)(grid =>
                    {
                        grid.OpenComponent<MudItem>(840);
                        grid.AddComponentParameter(841, "xs", 12);
                        grid.AddComponentParameter(842, "sm", 3);
                        grid.AddAttribute(843, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudSelect<string>>(844);
                            item.AddComponentParameter(845, "Label", "Type");
                            item.AddComponentParameter(846, "Variant", Variant.Outlined);
                            item.AddComponentParameter(847, "Margin", Margin.Dense);
                            item.AddComponentParameter(848, "Dense", true);
                            item.AddComponentParameter(849, "Value", _editingHash.CommandType);
                            // Every field in the dialog writes straight into the matching property
                            // of _editingHash on change. Save then calls SaveEditHash, while
                            // Cancel and backdrop clicks call CancelEditHash.
                            item.AddComponentParameter(850, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.CommandType = value; }));
                            item.AddAttribute(851, "ChildContent", (RenderFragment)(options =>
                            {
                                // The stored values are HASH, RPN and SIMCONNECT_EVENT. The last
                                // one is shown with the shorter label SIMCONNECT, so the label and
                                // the stored value differ for that option.
                                AddSelectItem(options, 852, "HASH", label => label.AddContent(855, "HASH"));
                                AddSelectItem(options, 857, "RPN", label => label.AddContent(860, "RPN"));
                                AddSelectItem(options, 862, "SIMCONNECT_EVENT", label => label.AddContent(865, "SIMCONNECT"));
                            }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(867);
                        grid.AddComponentParameter(868, "xs", 12);
                        grid.AddComponentParameter(869, "sm", 3);
                        grid.AddAttribute(870, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(871);
                            item.AddComponentParameter(872, "Label", "Sim");
                            item.AddComponentParameter(873, "Variant", Variant.Outlined);
                            item.AddComponentParameter(874, "Margin", Margin.Dense);
                            item.AddComponentParameter(875, "Value", _editingHash.Simulator);
                            item.AddComponentParameter(876, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.Simulator = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(878);
                        grid.AddComponentParameter(879, "xs", 12);
                        grid.AddComponentParameter(880, "sm", 3);
                        grid.AddAttribute(881, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(882);
                            item.AddComponentParameter(883, "Label", "Aircraft");
                            item.AddComponentParameter(884, "Variant", Variant.Outlined);
                            item.AddComponentParameter(885, "Margin", Margin.Dense);
                            item.AddComponentParameter(886, "Value", _editingHash.Aircraft);
                            item.AddComponentParameter(887, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.Aircraft = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(889);
                        grid.AddComponentParameter(890, "xs", 12);
                        grid.AddComponentParameter(891, "sm", 3);
                        grid.AddAttribute(892, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(893);
                            item.AddComponentParameter(894, "Label", "CheckList");
                            item.AddComponentParameter(895, "Variant", Variant.Outlined);
                            item.AddComponentParameter(896, "Margin", Margin.Dense);
                            item.AddComponentParameter(897, "Value", _editingHash.CheckList);
                            item.AddComponentParameter(898, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.CheckList = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(900);
                        grid.AddComponentParameter(901, "xs", 12);
                        grid.AddComponentParameter(902, "sm", 4);
                        grid.AddAttribute(903, "ChildContent", (RenderFragment)(item =>
                        {
                            // The same Function select as in the selected-event row, with the same
                            // ToStringFunc and options. Its sequences start at 913 so they do not
                            // collide with the other frames in this dialog fragment.
                            item.OpenComponent<MudSelect<string>>(904);
                            item.AddComponentParameter(905, "ToStringFunc", new System.Func<string, string>(MobiFunc.Label));
                            item.AddComponentParameter(906, "Label", "Function");
                            item.AddComponentParameter(907, "Variant", Variant.Outlined);
                            item.AddComponentParameter(908, "Margin", Margin.Dense);
                            item.AddComponentParameter(909, "Dense", true);
                            item.AddComponentParameter(910, "Value", _editingHash.Function);
                            item.AddComponentParameter(911, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.Function = value; }));
                            item.AddAttribute(912, "ChildContent", (RenderFragment)(options =>
                            {
                                foreach (var function in MobiFunc.All)
                                {
                                    AddSelectItem(options, 913, function, label => label.AddContent(916, MobiFunc.Label(function)));
                                }
                            }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(918);
                        grid.AddComponentParameter(919, "xs", 12);
                        grid.AddComponentParameter(920, "sm", 8);
                        grid.AddAttribute(921, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(922);
                            item.AddComponentParameter(923, "Label", "Name");
                            item.AddComponentParameter(924, "Variant", Variant.Outlined);
                            item.AddComponentParameter(925, "Margin", Margin.Dense);
                            item.AddComponentParameter(926, "Value", _editingHash.Name);
                            item.AddComponentParameter(927, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.Name = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(929);
                        grid.AddComponentParameter(930, "xs", 12);
                        grid.AddComponentParameter(931, "sm", 8);
                        grid.AddAttribute(932, "ChildContent", (RenderFragment)(item =>
                        {
                            // IsRpnRow is applied to the row being edited each time this fragment
                            // renders. The rule that picks RpnCommand or HashValue for the saved
                            // table's cell therefore also picks which of the two fields can be
                            // edited here, and the other field's value is left as it is.
                            if (IsRpnRow(_editingHash))
                            {
                                item.OpenComponent<MudTextField<string>>(933);
                                item.AddComponentParameter(934, "Label", "RPN Command");
                                item.AddComponentParameter(935, "Variant", Variant.Outlined);
                                item.AddComponentParameter(936, "Margin", Margin.Dense);
                                item.AddComponentParameter(937, "Lines", 3);
                                item.AddComponentParameter(938, "Value", _editingHash.RpnCommand);
                                item.AddComponentParameter(939, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.RpnCommand = value; }));
                                item.CloseComponent();
                            }
                            else
                            {
                                // MudNumericField<ulong> accepts the full unsigned 64-bit range, 0
                                // to 18446744073709551615, and no negative numbers.
                                // HideSpinButtons removes the up and down arrows, so the hash is
                                // typed in directly.
                                item.OpenComponent<MudNumericField<ulong>>(940);
                                item.AddComponentParameter(941, "Label", "Hash");
                                item.AddComponentParameter(942, "Variant", Variant.Outlined);
                                item.AddComponentParameter(943, "Margin", Margin.Dense);
                                item.AddComponentParameter(944, "HideSpinButtons", true);
                                item.AddComponentParameter(945, "Value", _editingHash.HashValue);
                                item.AddComponentParameter(946, "ValueChanged", EventCallback.Factory.Create<ulong>(this, value => { _editingHash.HashValue = value; }));
                                item.CloseComponent();
                            }
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(948);
                        grid.AddComponentParameter(949, "xs", 12);
                        grid.AddComponentParameter(950, "sm", 4);
                        grid.AddAttribute(951, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudNumericField<int>>(952);
                            item.AddComponentParameter(953, "Label", "Value");
                            item.AddComponentParameter(954, "Variant", Variant.Outlined);
                            item.AddComponentParameter(955, "Margin", Margin.Dense);
                            item.AddComponentParameter(956, "HideSpinButtons", true);
                            // ValuePar is edited as an int. The saved table shows the same
                            // property in its Val column.
                            item.AddComponentParameter(957, "Value", _editingHash.ValuePar);
                            item.AddComponentParameter(958, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _editingHash.ValuePar = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();

                        grid.OpenComponent<MudItem>(960);
                        grid.AddComponentParameter(961, "xs", 12);
                        grid.AddAttribute(962, "ChildContent", (RenderFragment)(item =>
                        {
                            item.OpenComponent<MudTextField<string>>(963);
                            item.AddComponentParameter(964, "Label", "Comments");
                            item.AddComponentParameter(965, "Variant", Variant.Outlined);
                            item.AddComponentParameter(966, "Margin", Margin.Dense);
                            item.AddComponentParameter(967, "Lines", 2);
                            item.AddComponentParameter(968, "Value", _editingHash.Comments);
                            item.AddComponentParameter(969, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editingHash.Comments = value; }));
                            item.CloseComponent();
                        }));
                        grid.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.OpenElement(970, "div");
                // The actions row is styled as a right-aligned flex row with an 8px gap, which
                // places Cancel before Save.
                builder.AddAttribute(971, "class", "mobiflight-modal-actions");
                builder.OpenComponent<MudButton>(972);
                builder.AddComponentParameter(973, "Variant", Variant.Text);
                // Cancel is not wrapped in PremiumGate, so it is rendered the same way whatever
                // the feature state. It calls the same CancelEditHash as a click on the backdrop.
                builder.AddComponentParameter(974, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditHash));
                builder.AddAttribute(975, "ChildContent", (RenderFragment)(text => text.AddContent(976, "Cancel")));
                builder.CloseComponent();
                builder.OpenComponent<PremiumGate>(978);
                builder.AddComponentParameter(979, "Feature", Feature.MobiFlightEdit);
                builder.AddComponentParameter(980, "FeatureName", GateName);
                builder.AddAttribute(981, "ChildContent", (RenderFragment)(gate =>
                {
                    gate.OpenComponent<MudButton>(982);
                    gate.AddComponentParameter(983, "Variant", Variant.Filled);
                    gate.AddComponentParameter(984, "Color", Color.Success);
                    gate.AddComponentParameter(985, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditHash));
                    // Save is wrapped in PremiumGate like the other editing buttons. It is
                    // disabled only while _editingHash is null; the form fields themselves are not
                    // checked here.
                    gate.AddComponentParameter(986, "Disabled", _editingHash == null);
                    gate.AddAttribute(987, "ChildContent", (RenderFragment)(text => text.AddContent(988, "Save")));
                    gate.CloseComponent();
                }));
                builder.CloseComponent();
                // These three CloseElement calls close the actions div, then the panel, then the
                // backdrop, the reverse of the order in which they were opened. The open and close
                // calls must stay paired in that order.
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // The style block is emitted on every render after the paper and the modal, as raw
            // markup. It holds the rules for the mobiflight-* class names used above: the row
            // colours, the sticky table headers, the saved table's cell truncation, the actions
            // cell and the modal layout.
            builder.AddMarkupContent(989, "<style>\n    .mobiflight-shell {\n        background: rgba(255,255,255,0.92);\n        border-radius: 0;\n        margin: 0;\n        padding: 12px 16px;\n        width: 100%;\n        min-height: calc(100vh - 64px);\n        overflow: hidden;\n        display: flex;\n        flex-direction: column;\n    }\n\n    .mobiflight-title {\n        margin-top: 0;\n    }\n\n    .mobiflight-toolbar {\n        align-items: center;\n    }\n\n    .mobiflight-table {\n        width: 100%;\n    }\n\n    .mobiflight-fill-spacer {\n        flex: 1 1 auto;\n        min-height: 8px;\n    }\n\n    .mobiflight-enumerate-button {\n        background-color: #0b6f69 !important;\n        color: #ffffff !important;\n    }\n\n        .mobiflight-enumerate-button:hover {\n            background-color: #095b56 !important;\n        }\n\n    .mobiflight-rpn-label .mud-input-label,\n    .mobiflight-rpn-label label {\n        color: #8a3ffc !important;\n        font-weight: 600;\n    }\n\n    .mobiflight-simconnect-label .mud-input-label,\n    .mobiflight-simconnect-label label {\n        color: #0b4f9c !important;\n        font-weight: 600;\n    }\n\n    .mobiflight-table thead th,\n    .mobiflight-table .mud-table-head .mud-table-cell {\n        background-color: #f7fbff !important;\n        position: sticky;\n        top: 0;\n        z-index: 5;\n        box-shadow: 0 1px 0 rgba(0,0,0,0.25);\n    }\n\n    .mobiflight-table tbody tr.mobiflight-row-white > td {\n        background-color: #ffffff;\n    }\n\n    .mobiflight-table tbody tr.mobiflight-row-blue > td {\n        background-color: #e8f4ff;\n    }\n\n    .mobiflight-table tbody tr.mobiflight-row-white:hover > td,\n    .mobiflight-table tbody tr.mobiflight-row-blue:hover > td {\n        background-color: #cfe9ff;\n    }\n\n    .mobiflight-saved-table td,\n    .mobiflight-saved-table th {\n        padding-left: 6px !important;\n        padding-right: 6px !important;\n        white-space: nowrap;\n        overflow: hidden;\n        text-overflow: ellipsis;\n    }\n\n        .mobiflight-saved-table td[data-label=\"Comments\"] {\n            white-space: normal;\n            line-height: 1.2;\n        }\n\n        /* AI Staging comments are often long AI-generated text — wrapping them\n           blows up row height. Truncate with ellipsis instead; the title=\n           attribute on the cell still shows the full text on hover. */\n        .mobiflight-saved-table.mobiflight-comments-ellipsis td[data-label=\"Comments\"] {\n            white-space: nowrap;\n            overflow: hidden;\n            text-overflow: ellipsis;\n            max-width: 1px; /* forces overflow to kick in within the MudTh-defined column width */\n        }\n\n    .mobiflight-actions-cell {\n        display: flex;\n        align-items: center;\n        gap: 4px;\n        white-space: nowrap;\n    }\n\n    .mobiflight-modal-backdrop {\n        position: fixed;\n        inset: 0;\n        background: rgba(0,0,0,0.35);\n        z-index: 10000;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        padding: 24px;\n    }\n\n    .mobiflight-modal {\n        width: min(980px, 94vw);\n        max-height: 88vh;\n        overflow-y: auto;\n        background: rgba(255,255,255,0.98);\n        color: #111;\n        border: 1px solid rgba(0,0,0,0.35);\n        box-shadow: 0 16px 42px rgba(0,0,0,0.35);\n        padding: 16px;\n    }\n\n    .mobiflight-modal-title {\n        font-size: 20px;\n        font-weight: 600;\n        margin-bottom: 12px;\n    }\n\n    .mobiflight-modal-actions {\n        display: flex;\n        justify-content: flex-end;\n        gap: 8px;\n        margin-top: 12px;\n    }\n</style>");
        }

        /// <summary>
        /// Emits one MudSelectItem&lt;string&gt; with the given value and content into whichever
        /// builder the caller holds. It uses three sequence numbers, from sequence to sequence + 2,
        /// so callers space their starting numbers to leave room. Being static, it reads no
        /// component state, and everything it renders comes from its arguments.
        /// </summary>
        private static void AddSelectItem(RenderTreeBuilder builder, int sequence, string value, RenderFragment content)
        {
            builder.OpenComponent<MudSelectItem<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddAttribute(sequence + 2, "ChildContent", content);
            builder.CloseComponent();
        }
    }
}
