/*
 * Renders the confirmation shown before approach and descent guidance is calculated: a title, a
 * question naming the airport, and Cancel and Yes buttons. The buttons call Cancel and Confirm in
 * the partial class. Both act on the cascaded IMudDialogInstance, so the component only works when
 * hosted as a MudBlazor dialog. Yes closes with DialogResult.Ok(true), while Cancel ends the
 * dialog with a canceled result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components;

public partial class ApproachCalcConfirmDialog : ComponentBase
{
#pragma warning disable 1998
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        // The inline style fixes a white background and dark text, whatever theme is active.
        __builder.AddComponentParameter(1, "Style", "background-color: white; color: #333;");
        // TitleContent, DialogContent and DialogActions fill MudDialog's three slots, each as a
        // separate fragment with its own builder.
        __builder.AddAttribute(2, "TitleContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(3);
            __builder2.AddComponentParameter(4, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h6));
            __builder2.AddAttribute(5, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(6, "Approach calculation");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(7, "DialogContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudText>(8);
            __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(10, "Calculate approach/descent guidance for ");
                // AirportIdent goes through AddContent, so it is HTML-encoded. With the default
                // empty string the text reads "Calculate approach/descent guidance for ?".
                __builder3.AddContent(11, AirportIdent);
                __builder3.AddContent(12, "?");
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(13, "DialogActions", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudButton>(14);
            // EventCallback.Factory.Create with this as receiver wraps the parameterless Cancel as
            // a click callback, so this component handles the event and not MudButton.
            __builder2.AddComponentParameter(15, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Cancel))));
            __builder2.AddAttribute(16, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(17, "Cancel");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(18, "\n        ");
            __builder2.OpenComponent<MudBlazor.MudButton>(19);
            __builder2.AddComponentParameter(20, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
            __builder2.AddComponentParameter(21, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Filled));
            // Wired the same way as Cancel, but to Confirm, which closes the dialog with Ok(true)
            // instead of a canceled result.
            __builder2.AddComponentParameter(22, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Confirm))));
            __builder2.AddAttribute(23, "ChildContent", (RenderFragment)((__builder3) => {
                __builder3.AddContent(24, "Yes");
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
#pragma warning restore 1998
}
