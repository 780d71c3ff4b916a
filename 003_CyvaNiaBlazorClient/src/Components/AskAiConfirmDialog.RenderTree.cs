/*
 * Renders the dialog that asks before an item with no saved answer is sent to the AI. It shows a
 * title, then a paragraph naming the item and its optional aircraft, then one naming the provider
 * and model from Setup. A caption says the answer is kept in the Chat, followed by Cancel and Ask
 * the AI buttons. All four shown values come from string parameters in the partial class, each
 * defaulting to empty. The buttons call Cancel and Confirm there, which end the cascaded dialog
 * instance with a canceled or an Ok(true) result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

public partial class AskAiConfirmDialog : ComponentBase
{
#pragma warning disable 1998
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        __builder.AddComponentParameter(1, "Style", "background-color: white; color: #333;");
        __builder.AddAttribute(2, "TitleContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(3);
            __builder2.AddComponentParameter(4, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h6));
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(6, "Ask the AI?");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(7, "DialogContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(8);
            __builder2.AddComponentParameter(9, "Class", "mb-2");
            __builder2.AddAttribute(10, "ChildContent", (RenderFragment)((__builder3) => {
                // The \r\n and indents in these markup strings collapse in the browser to one
                // space, so the line reads "There is no saved answer for" followed by the title.
                __builder3.AddMarkupContent(11, "\r\n            There is no saved answer for ");
                // The title sits in a real b element opened with OpenElement, not inside a markup
                // string. That way ItemTitle passes through AddContent and is HTML-encoded, and a
                // title containing < or & shows as text.
                __builder3.OpenElement(12, "b");
                __builder3.AddContent(13, ItemTitle);
                __builder3.CloseElement();
                // The aircraft is appended in parentheses only when it has visible characters.
                // Aircraft "A320" gives " (A320)" after the bold title, while null, empty or
                // whitespace gives an empty string, so the period follows the title directly.
                __builder3.AddContent(14, string.IsNullOrWhiteSpace(Aircraft) ? "" : " (" + Aircraft + ")");
                __builder3.AddMarkupContent(15, ".\r\n        ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(16, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudText>(17);
            __builder2.AddComponentParameter(18, "Class", "mb-2");
            __builder2.AddAttribute(19, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddMarkupContent(20, "\r\n            If you continue, the ");
                // This markup is static; the provider and model follow as encoded content frames,
                // so their values are never read as HTML.
                __builder3.AddMarkupContent(21, "<b>AI is used</b>: the aircraft, the checklist and the text of this item are sent to\r\n            ");
                __builder3.OpenElement(22, "b");
                // Provider and Model are joined with " / " inside one bold element. Provider "P"
                // and Model "M" show "P / M", and with both left at their empty defaults only " /
                // " appears.
                __builder3.AddContent(23, Provider);
                __builder3.AddContent(24, " / ");
                __builder3.AddContent(25, Model);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(26, " (the provider chosen in Setup).\r\n        ");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(27, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudText>(28);
            // Caption typography sets the note about saving to the Chat in smaller text than the
            // two paragraphs above it.
            __builder2.AddComponentParameter(29, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.caption));
            __builder2.AddAttribute(30, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(31, "The answer is shown here and saved in the Chat, so it is not asked again.");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(32, "DialogActions", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(33);
            __builder2.AddComponentParameter(34, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel))));
            __builder2.AddAttribute(35, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(36, "Cancel");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(37, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudButton>(38);
            __builder2.AddComponentParameter(39, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Filled));
            // The filled orange style with bold text sets the confirming button apart from the
            // plain Cancel button.
            __builder2.AddComponentParameter(40, "Style", "background-color:#ff9800; color:#ffffff; font-weight:600;");
            // Wired like Cancel, but to Confirm, which closes the dialog with Ok(true) rather than
            // a canceled result.
            __builder2.AddComponentParameter(41, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Confirm))));
            __builder2.AddAttribute(42, "ChildContent", (RenderFragment)((__builder3) => {
                // The surrounding newlines collapse, so the button shows only "Ask the AI".
                __builder3.AddMarkupContent(43, "\r\n            Ask the AI\r\n        ");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
#pragma warning restore 1998
}
