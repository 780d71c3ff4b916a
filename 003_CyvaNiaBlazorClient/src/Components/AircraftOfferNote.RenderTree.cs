/*
 * Renders a fixed notice inside an outlined MudAlert for pilots whose aircraft is missing. It
 * offers a one-time paid preparation, suggests sharing the cost, explains how owners confirm
 * unverified commands and lights, describes building the aircraft themselves and sending it for
 * review, and ends with a mail link. BuildRenderTree writes one MudAlert whose ChildContent
 * fragment holds a heading and five MudText paragraphs. Its only input is the Class parameter from
 * the partial class, default mb-4, so every render produces the same tree apart from that CSS
 * class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

public partial class AircraftOfferNote : ComponentBase
{
#pragma warning disable 1998
    /// <summary>
    /// Runs on each render. The integer passed with every frame is a fixed sequence number for that
    /// source position, and the renderer's diff uses it to pair old and new frames. Numbers must
    /// stay unique within this method, and new content needs new numbers rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The alert is the single root frame, and the CloseComponent at the end of the method
        // matches it; every OpenComponent needs its CloseComponent on the same builder, or later
        // frames land under the wrong parent.
        __builder.OpenComponent<MudAlert>(0);
        // TypeCheck only pins the argument's type at compile time and passes the value through
        // unchanged. Normal severity with Outlined gives a neutral bordered box rather than a
        // warning colour.
        __builder.AddComponentParameter(1, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(MudBlazor.Severity.Normal));
        __builder.AddComponentParameter(2, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
        // Icon takes raw SVG path markup rather than an icon name, and the string is handed to
        // MudAlert as is.
        __builder.AddComponentParameter(3, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M21 16v-2l-8-5V3.5c0-.83-.67-1.5-1.5-1.5S10 2.67 10 3.5V9l-8 5v2l8-2.5V19l-2 1.5V22l3.5-1 3.5 1v-1.5L13 19v-5.5l8 2.5z\"/>"));
        // Forwards the Class parameter so a host page can change the spacing around the alert;
        // setting it replaces the default mb-4 rather than adding to it.
        __builder.AddComponentParameter(4, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Class));
        // Child content is a RenderFragment lambda that MudAlert invokes while rendering, so
        // nested frames are written through __builder2 and deeper builders, never the outer
        // __builder.
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(6);
            __builder2.AddComponentParameter(7, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.subtitle1));
            __builder2.AddAttribute(8, "ChildContent", (RenderFragment)((__builder3) => {
                // AddMarkupContent inserts the string as raw HTML, which is why the bold tag
                // renders instead of showing as text.
                __builder3.AddMarkupContent(9, "<b>Your aircraft is not in SFM yet?</b>");
            }));
            __builder2.CloseComponent();
            // These whitespace frames keep the source layout's line breaks; HTML collapses each
            // newline and indent to at most one space.
            __builder2.AddMarkupContent(10, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(11);
            __builder2.AddComponentParameter(12, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
            __builder2.AddComponentParameter(13, "Class", "mt-1");
            __builder2.AddAttribute(14, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(15, "\n        MSFS 2024 has well over a hundred aircraft models, and putting one in SFM takes hours: its checklist, every ⚡ command\n        tried in the simulator, its lights and its phase rules. We do it for you for a symbolic ");
                // Text split across two markup frames renders back to back with nothing between
                // them, so the sentence reads continuously.
                __builder3.AddMarkupContent(16, "<b>€25</b>, once.\n    ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(17, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(18);
            __builder2.AddComponentParameter(19, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
            __builder2.AddComponentParameter(20, "Class", "mt-1");
            __builder2.AddAttribute(21, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(22, "\n        Once an aircraft is in SFM, ");
                __builder3.AddMarkupContent(23, "<b>every pilot has it at once</b>. So share the cost with four or five friends who fly it,\n        or be the patron who brings it to everyone.\n    ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(24, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(25);
            __builder2.AddComponentParameter(26, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
            __builder2.AddComponentParameter(27, "Class", "mt-1");
            __builder2.AddAttribute(28, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(29, "<b>Its owners confirm it.</b> We prepare the aircraft without having to own it. In your first flights, a ⚡ command not\n        confirmed yet shows as an orange ⚡? (on the ground only): press it and say whether the switch moved; the lights bar asks\n        the same for each light. When two pilots agree, it is confirmed for everyone.\n    ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(31);
            __builder2.AddComponentParameter(32, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
            __builder2.AddComponentParameter(33, "Class", "mt-1");
            __builder2.AddAttribute(34, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(35, "\n        Rather build it yourself? The ");
                // The bold and italic tags only name a tab and a button in the text; they are not
                // links or handlers.
                __builder3.AddMarkupContent(36, "<b>New aircraft</b> tab has the tool and the steps (the Training Edition or its trial); press\n        ");
                __builder3.AddMarkupContent(37, "<i>Send for review</i> when it works in your flights, and you get ");
                __builder3.AddMarkupContent(38, "<b>5 months of the Training Edition free</b>. It goes live once\n        other pilots who own that aircraft have checked it - we cannot buy every model to test its rules.\n    ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(39, "\n    ");
            __builder2.OpenComponent<MudBlazor.MudText>(40);
            __builder2.AddComponentParameter(41, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
            __builder2.AddComponentParameter(42, "Class", "mt-1");
            __builder2.AddAttribute(43, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(44, "\n        Write to ");
                // The link is opened inside the paragraph's fragment and closed before the
                // trailing text, so it sits inline between the two text runs.
                __builder3.OpenComponent<MudBlazor.MudLink>(45);
                // The mailto target carries a prefilled subject, with spaces written as %20 so the
                // URI stays valid.
                __builder3.AddComponentParameter(46, "Href", "mailto:aircraft@flightdesk.example?subject=New%20aircraft%20for%20SFM");
                __builder3.AddAttribute(47, "ChildContent", (RenderFragment)((__builder4) => {
                    // AddContent HTML-encodes its text, unlike the markup frames, which is enough
                    // for a plain address used as the link label.
                    __builder4.AddContent(48, "aircraft@flightdesk.example");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(49, "\n        with the aircraft and its maker (for example \"FSS E175\").\n    ");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
#pragma warning restore 1998
}
