/*
 * Builds the page served at /introduction: an opaque full-screen overlay holding a title, a short
 * description, a credits table and a collapsible table of open-source libraries. The markup is
 * produced directly with RenderTreeBuilder calls rather than from a template. Two read-only lists
 * of small records supply the rows of the two MudTable components. Each row template and header
 * fragment emits its cells through AddCell, which claims three consecutive sequence numbers per
 * cell. Because of that, call sites space their cells 10 apart.
 */
#pragma warning disable 1591

namespace CyvaNiaBlazorClient.Pages
{
    using System.Collections.Generic;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.JSInterop;
    using MudBlazor;


    [Route("/introduction")]
    public class Introduction : ComponentBase
    {
        /// <summary>
        /// One row of the credits table; the three values become the three columns, in declaration
        /// order.
        /// </summary>
        private record CreditEntry(string Entity, string Provides, string Note);
        /// <summary>
        /// One row of the open-source libraries table, shaped the same way as CreditEntry.
        /// </summary>
        private record OssEntry(string Package, string License, string Usage);

        /// <summary>
        /// Emitted as raw markup ahead of the overlay div. The fixed position with top at 38px
        /// leaves a 38px strip at the top of the viewport uncovered. overflow-y:auto makes the
        /// overlay scroll on its own, since a fixed element does not scroll with the page.
        /// </summary>
        private const string OverlayStyle =
            "<style>\n    /* Opaque overlay so the always-on-screen map behind Workspace.razor doesn't\n       bleed through the text — same idea as Setup.razor's .setup-overlay, just a\n       plain dark background since this page has no form inputs to restyle. */\n    .intro-overlay {\n        position: fixed;\n        top: 38px;\n        left: 0;\n        right: 0;\n        bottom: 0;\n        z-index: 90;\n        background: #15151f;\n        overflow-y: auto;\n    }\n</style>\n\n";

        /// <summary>
        /// Handed unchanged to the credits table as Items, so the order of this list is the order
        /// of the rows.
        /// </summary>
        private readonly List<CreditEntry> _credits = new()
        {
            new("MapTiler", "Map tiles", "Attribution also shown on the map itself"),
            new("OpenStreetMap contributors", "Map data", "Attribution also shown on the map itself"),
            new("Google (Gemini)", "Artificial intelligence", "First Officer, Chat, missed-approach extraction"),
            new("OpenAI", "Artificial intelligence", "Alternative AI features"),
            new("Microsoft Azure", "Speech recognition", "ATC Speech"),
            new("e-iceblue (Spire.PDF)", "PDF extraction/manipulation", "Reading approach charts"),
            new("Missionary Bush Pilot", "Overlay image", "Flight Plans route-tracing image overlay"),
            new("Dana Sampleton", "X-Plane Connector", "Original implementation used for X-Plane UDP connectivity"),
        };

        /// <summary>
        /// Rows for the table inside the expansion panel; as with _credits, list order is display
        /// order.
        /// </summary>
        private readonly List<OssEntry> _ossLibraries = new()
        {
            new("MudBlazor / MudBlazor.ThemeManager", "MIT", "UI"),
            new("Newtonsoft.Json", "MIT", "Serialization"),
            new("NLog", "BSD-3-Clause", "Logging"),
            new("PDFsharp", "MIT", "PDF generation"),
            new("PdfPig", "Apache-2.0", "PDF text extraction"),
            new("Plotly.Blazor", "MIT", "Charts (TAWS, profiles)"),
            new("Markdig", "BSD-2-Clause", "Markdown"),
            new("NAudio", "MIT", "Audio"),
            new("MaxRev.Gdal.Core / WindowsRuntime.Minimal", "MIT", "Geospatial processing"),
            new("Swashbuckle.AspNetCore", "MIT", "API documentation"),
            new("Microsoft.AspNetCore.*, Microsoft.Data.Sqlite*, Microsoft.Extensions.Logging, System.Drawing.Common",
                "MIT", "Framework/infrastructure"),
            new("Microsoft.Web.WebView2", "Microsoft SDK License (not MIT)", "Embedded browser component"),
            new("MapLibre GL JS", "BSD-3-Clause", "Map rendering engine"),
            new("Bootstrap", "MIT", "Base UI styles"),
            new("Chart.js", "MIT", "Charts"),
            new("PDF.js", "Apache-2.0", "Client-side PDF viewing"),
            new("Microsoft.Playwright", "Apache-2.0", "Authorized server-side browser automation (eAIP)"),
        };

        /// <summary>
        /// Sequence numbers are fixed literals at each call site so the renderer can match frames
        /// between renders. Each nested RenderFragment lambda writes through its own builder and
        /// starts again at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block is a sibling placed before the overlay div, not a child of it.
            builder.AddMarkupContent(0, OverlayStyle);
            // The outer div carries the intro-overlay class, and the inner div centres the content
            // at a width of at most 900px.
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "intro-overlay");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "padding: 24px 32px; max-width: 900px; margin: 0 auto; color:#e0e0e0;");

            // Title
            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, "Typo", Typo.h4);
            builder.AddComponentParameter(7, "Style", "color:#fff; font-weight:700;");
            // AddContent writes the title as text, which is HTML-encoded. The description below
            // uses AddMarkupContent, which inserts its string as raw markup.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(0, "CyvaNia")));
            builder.CloseComponent();
            // Whitespace text between sibling components; it adds spacing only and carries no
            // content.
            builder.AddMarkupContent(9, "\n    ");

            // Description
            builder.OpenComponent<MudText>(10);
            builder.AddComponentParameter(11, "Typo", Typo.body1);
            builder.AddComponentParameter(12, "Class", "mt-3");
            builder.AddComponentParameter(13, "Style", "line-height:1.7;");
            // Passed as markup, so any tags in this string would be rendered rather than escaped;
            // as written it holds only text and whitespace.
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0,
                "\n        CyvaNia is a flight simulation companion app (MSFS 2020/2024,\n        Prepar3D, X-Plane) with a moving map, flight planning, terrain/TAWS,\n        FAA/eAIP charts, ATC speech recognition, checklists, RulesEngine, and\n        autopilot controls.\n    ")));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n\n    ");

            builder.OpenComponent<MudDivider>(16);
            builder.AddComponentParameter(17, "Class", "my-6");
            builder.AddComponentParameter(18, "Style", "opacity:0.2;");
            builder.CloseComponent();
            builder.AddMarkupContent(19, "\n\n    ");

            // Credits
            builder.OpenComponent<MudText>(20);
            builder.AddComponentParameter(21, "Typo", Typo.h5);
            builder.AddComponentParameter(22, "Style", "color:#fff; font-weight:700;");
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Credits")));
            builder.CloseComponent();
            builder.AddMarkupContent(24, "\n    ");

            builder.OpenComponent<MudText>(25);
            builder.AddComponentParameter(26, "Typo", Typo.body2);
            builder.AddComponentParameter(27, "Class", "mt-2 mb-4");
            builder.AddComponentParameter(28, "Style", "color:#bbb;");
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0,
                "\n        CyvaNia uses and thanks the following third-party services and technologies:\n    ")));
            builder.CloseComponent();
            builder.AddMarkupContent(30, "\n\n    ");

            // The generic argument must match the RenderFragment<CreditEntry> given as
            // RowTemplate, or the parameter types will not line up.
            builder.OpenComponent<MudTable<CreditEntry>>(31);
            builder.AddComponentParameter(32, "Items", _credits);
            builder.AddComponentParameter(33, "Dense", true);
            builder.AddComponentParameter(34, "Hover", false);
            builder.AddComponentParameter(35, "Bordered", false);
            builder.AddComponentParameter(36, "Elevation", 0);
            builder.AddComponentParameter(37, "Style", "background:transparent;");
            // Header cells use sequences 0, 10 and 20. AddCell consumes start, start+1 and
            // start+2, for example 10, 11 and 12, so a step of 10 keeps the cells from colliding.
            builder.AddComponentParameter(38, "HeaderContent", (RenderFragment)(b =>
            {
                AddCell<MudTh>(b, 0, "color:#fff;", "Entity");
                AddCell<MudTh>(b, 10, "color:#fff;", "Provides");
                AddCell<MudTh>(b, 20, "color:#fff;", "Note");
            }));
            // The outer lambda receives one item from Items and returns the fragment that draws
            // that row. The table invokes it once per entry, so eight credit entries give eight
            // rows.
            builder.AddComponentParameter(39, "RowTemplate", (RenderFragment<CreditEntry>)(entry => b =>
            {
                AddCell<MudTd>(b, 0, "color:#e0e0e0; font-weight:600;", entry.Entity);
                AddCell<MudTd>(b, 10, "color:#e0e0e0;", entry.Provides);
                AddCell<MudTd>(b, 20, "color:#9e9e9e; font-size:0.85rem;", entry.Note);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(40, "\n\n    ");

            // Open-source libraries
            builder.OpenComponent<MudExpansionPanels>(41);
            builder.AddComponentParameter(42, "Class", "mt-6");
            builder.AddComponentParameter(43, "Elevation", 0);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(panels =>
            {
                panels.OpenComponent<MudExpansionPanel>(0);
                panels.AddComponentParameter(1, "Text", "Open-source libraries used");
                panels.AddComponentParameter(2, "Style", "background:#1e1e2f; color:#e0e0e0;");
                // The panel body has its own builder, so numbering restarts at 0 even though it
                // sits inside another fragment.
                panels.AddAttribute(3, "ChildContent", (RenderFragment)(panel =>
                {
                    // Same column layout and cell spacing as the credits table, fed from
                    // _ossLibraries with OssEntry rows.
                    panel.OpenComponent<MudTable<OssEntry>>(0);
                    panel.AddComponentParameter(1, "Items", _ossLibraries);
                    panel.AddComponentParameter(2, "Dense", true);
                    panel.AddComponentParameter(3, "Hover", false);
                    panel.AddComponentParameter(4, "Bordered", false);
                    panel.AddComponentParameter(5, "Elevation", 0);
                    panel.AddComponentParameter(6, "Style", "background:transparent;");
                    panel.AddComponentParameter(7, "HeaderContent", (RenderFragment)(b =>
                    {
                        AddCell<MudTh>(b, 0, "color:#fff;", "Package");
                        AddCell<MudTh>(b, 10, "color:#fff;", "License");
                        AddCell<MudTh>(b, 20, "color:#fff;", "Used for");
                    }));
                    panel.AddComponentParameter(8, "RowTemplate", (RenderFragment<OssEntry>)(entry => b =>
                    {
                        AddCell<MudTd>(b, 0, "color:#e0e0e0;", entry.Package);
                        AddCell<MudTd>(b, 10, "color:#9e9e9e;", entry.License);
                        AddCell<MudTd>(b, 20, "color:#9e9e9e; font-size:0.85rem;", entry.Usage);
                    }));
                    panel.CloseComponent();
                }));
                panels.CloseComponent();
            }));
            builder.CloseComponent();

            // These two calls close the inner and then the outer div opened near the top. They
            // must balance those OpenElement calls for the tree to be well formed.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Emits one header or data cell as component TCell, setting its Style at sequence+1 and
        /// its text at sequence+2. For a start of 20 the cell takes 20, 21 and 22. The text is
        /// captured in the closure and written with AddContent, so it is encoded. TCell must accept
        /// Style and ChildContent parameters, which MudTh and MudTd do in the calls above.
        /// </summary>
        private static void AddCell<TCell>(RenderTreeBuilder builder, int sequence, string style, string text)
            where TCell : IComponent
        {
            builder.OpenComponent<TCell>(sequence);
            builder.AddComponentParameter(sequence + 1, "Style", style);
            builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
            builder.CloseComponent();
        }
    }
}
