/*
 * Builds, in hand-written C# render code rather than markup, a left-anchored temporary MudBlazor
 * drawer that holds a flight configuration form. BuildRenderTree opens the drawer and passes
 * BuildDrawerContent as its body. That method renders a header and a container filled by
 * BuildFormContent, which lays out fields, selects, radio groups, labels, dividers and buttons
 * through small helper methods. Each input writes its new value back to a private property through
 * a ValueChanged callback, so the next render shows the stored value. The helpers take a base
 * sequence number and use fixed offsets from it, so callers space the bases far enough apart that
 * the ranges never overlap.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace CyvaNiaBlazorClient.Components
{
    public class LeftDrawer : ComponentBase
    {
        [Parameter]
        public bool IsOpen { get; set; }

        [Parameter]
        public EventCallback<bool> IsOpenChanged { get; set; }

        /// <summary>
        /// Backing value for the numeric field, whose Min 0 and Max 20000 bound it. It starts at
        /// 3000.
        /// </summary>
        private int RunwayLength { get; set; } = 3000;
        private string Type { get; set; } = string.Empty;
        /// <summary>
        /// Each select and radio-group default matches one of the option values offered below, so a
        /// choice shows as selected on first render. For example, "25kms" matches the second
        /// distance radio and "normal" the first generation-mode radio.
        /// </summary>
        private string Dropdown1Value { get; set; } = "0";
        private string Dropdown2Value { get; set; } = "Option A";
        private string Dropdown3Value { get; set; } = "Choice 1";
        private string DistanceUnit { get; set; } = "25kms";
        private string HeadChart { get; set; } = "HeadT";
        private string ChartType { get; set; } = "Flight";
        private string AutoPilot { get; set; } = "FlightS";
        private string GenerationMode { get; set; } = "normal";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDrawer>(0);
            builder.AddComponentParameter(1, "Anchor", Anchor.Left);
            builder.AddComponentParameter(2, "Elevation", 16);
            builder.AddComponentParameter(3, "Variant", DrawerVariant.Temporary);
            builder.AddComponentParameter(4, "Width", "300px");
            builder.AddComponentParameter(5, "Style", "z-index: 9999; background-color: white;");
            builder.AddComponentParameter(6, "Open", IsOpen);
            // Stores the new open state locally before notifying the parent, so the component's
            // own IsOpen follows the drawer even when no parent binds IsOpenChanged.
            builder.AddComponentParameter(7, "OpenChanged", EventCallback.Factory.Create<bool>(this, (Func<bool, Task>)(async value => { IsOpen = value; await IsOpenChanged.InvokeAsync(value); })));
            // The method group is cast to the RenderFragment delegate, so the drawer calls back
            // into BuildDrawerContent with its own builder when it renders its body.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildDrawerContent);
            builder.CloseComponent();
            // Sequence 352 sits above every number the helpers use. The .compact-radio rules it
            // emits are the class AddRadioGroup puts on every radio group, removing the vertical
            // margins between radios.
            builder.AddMarkupContent(352, "<style>\r\n    .compact-radio .mud-radio {\r\n        margin-bottom: 0px;\r\n        margin-top: 0px;\r\n    }\r\n\r\n    .compact-radio {\r\n        margin-bottom: 4px;\r\n    }\r\n</style>");
        }

        private void BuildDrawerContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDrawerHeader>(9);
            builder.AddComponentParameter(10, "Style", "background-color: white; padding: 8px 12px; min-height: 32px;");
            // The nested lambda receives its own builder, but sequence numbers still continue the
            // same increasing series as the outer frames.
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudText>(12);
                header.AddComponentParameter(13, "Typo", Typo.subtitle1);
                header.AddComponentParameter(14, "Color", Color.Dark);
                header.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, "Flight Configuration")));
                header.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudContainer>(18);
            builder.AddComponentParameter(19, "Class", "pa-2");
            builder.AddComponentParameter(20, "Style", "background-color: white;");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)BuildFormContent);
            builder.CloseComponent();
        }

        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudNumericField<int>>(22);
            builder.AddComponentParameter(23, "Label", "Runway Length");
            builder.AddComponentParameter(24, "Variant", Variant.Outlined);
            builder.AddComponentParameter(25, "Min", 0);
            builder.AddComponentParameter(26, "Max", 20000);
            builder.AddComponentParameter(27, "Margin", Margin.Dense);
            builder.AddComponentParameter(28, "Class", "mb-1");
            builder.AddComponentParameter(29, "Value", RunwayLength);
            // Creating the callback with this as receiver makes the component re-render after the
            // assignment, so the field redisplays RunwayLength.
            builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<int>(this, (Action<int>)(value => RunwayLength = value)));
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(32);
            builder.AddComponentParameter(33, "Label", "Type");
            builder.AddComponentParameter(34, "Variant", Variant.Outlined);
            builder.AddComponentParameter(35, "Margin", Margin.Dense);
            builder.AddComponentParameter(36, "Class", "mb-1");
            builder.AddComponentParameter(37, "Value", Type);
            builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<string>(this, (Action<string>)(value => Type = value)));
            builder.CloseComponent();

            // CloseDrawer is an async method with no parameters, so the factory overload used here
            // ignores the mouse event arguments and awaits the returned task.
            AddButton(builder, 40, "CLOSE THIS", Variant.Text, EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer), "mb-1");
            AddButton(builder, 51, "MinLength", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnMinLengthClick), "mb-1");

            // Each select reserves sequence numbers base through base+11. For example, 62 covers
            // 62–73 and the next select starts at 85.
            AddSelect(builder, 62, "Select Option 1", Dropdown1Value, value => Dropdown1Value = value, "0", "1", "2");
            AddSelect(builder, 85, "Select Option 2", Dropdown2Value, value => Dropdown2Value = value, "Option A", "Option B", "Option C");
            AddSelect(builder, 108, "Select Option 3", Dropdown3Value, value => Dropdown3Value = value, "Choice 1", "Choice 2");

            AddButton(builder, 126, "Load FP", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnLoadFPClick), "mb-1");
            AddButton(builder, 137, "TAWS", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnTAWSClick), "mb-1");

            AddDivider(builder, 148);

            // The lambda is the group's ChildContent fragment. It runs when the group renders its
            // children, adding one MudRadio per call.
            AddRadioGroup(builder, 151, DistanceUnit, value => DistanceUnit = value, radios =>
            {
                // Both distance labels pass true, so both render in the primary color. The other
                // groups pass true for the first option only, or for neither.
                AddRadio(radios, 156, "50kms", "50 kms", true);
                AddRadio(radios, 167, "25kms", "25 kms", true);
            });

            AddDivider(builder, 178);

            AddLabel(builder, 181, "Head. Chart", "mb-1");
            AddRadioGroup(builder, 187, HeadChart, value => HeadChart = value, radios =>
            {
                AddRadio(radios, 192, "HeadT", "HeadT", true);
                AddRadio(radios, 203, "HeadM", "HeadM", false);
            });

            AddLabel(builder, 213, "Chart Type", "mt-2 mb-1");
            AddRadioGroup(builder, 219, ChartType, value => ChartType = value, radios =>
            {
                AddRadio(radios, 224, "Flight", "Flight", true);
                AddRadio(radios, 235, "Landing", "Landing", false);
            });

            AddLabel(builder, 245, "AutoPilot", "mt-2 mb-1");
            AddRadioGroup(builder, 251, AutoPilot, value => AutoPilot = value, radios =>
            {
                AddRadio(radios, 256, "FlightS", "FlightS", true);
                AddRadio(radios, 267, "Client", "Client", false);
            });

            AddButton(builder, 277, "Record Resume", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnRecordResumeClick), "mt-2 mb-1");

            AddLabel(builder, 288, "After Flight", "mb-1");

            AddButton(builder, 294, "Start Speech", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnStartSpeechClick), "mb-1");
            AddButton(builder, 305, "Gener. Inverse", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnGenerInverseClick), "mb-1");

            AddRadioGroup(builder, 316, GenerationMode, value => GenerationMode = value, radios =>
            {
                AddRadio(radios, 321, "normal", "normal", false);
                AddRadio(radios, 331, "autogen", "autogen", false);
            });

            AddButton(builder, 341, "Gera FP from Editado", Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnGeraFPClick), "mt-2");
        }

        /// <summary>
        /// Occupies sequence numbers sequence through sequence+9. The next element must start at
        /// least ten higher, as with 40 followed by 51.
        /// </summary>
        private static void AddButton(RenderTreeBuilder builder, int sequence, string text, Variant variant, EventCallback<MouseEventArgs> onClick, string cssClass)
        {
            builder.OpenComponent<MudButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Variant", variant);
            builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
            builder.AddComponentParameter(sequence + 3, "FullWidth", true);
            builder.AddComponentParameter(sequence + 4, "Size", Size.Small);
            builder.AddComponentParameter(sequence + 5, "Style", "height: 32px;");
            builder.AddComponentParameter(sequence + 6, "OnClick", onClick);
            builder.AddComponentParameter(sequence + 7, "Class", cssClass);
            // The label text is rendered at sequence+9 inside the button's child content, using
            // the text captured by the lambda.
            builder.AddAttribute(sequence + 8, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 9, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Instance method rather than static, because the ValueChanged callback is created with
        /// this as receiver so a selection re-renders this component.
        /// </summary>
        private void AddSelect(RenderTreeBuilder builder, int sequence, string label, string value, Action<string> setValue, params string[] items)
        {
            builder.OpenComponent<MudSelect<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(sequence + 3, "Margin", Margin.Dense);
            builder.AddComponentParameter(sequence + 4, "Class", "mb-1");
            builder.AddComponentParameter(sequence + 5, "Value", value);
            builder.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddAttribute(sequence + 7, "ChildContent", (RenderFragment)(options =>
            {
                // Every option reuses the same sequence numbers, sequence+8 to sequence+11. Frames
                // emitted in a loop may repeat numbers, and the diff matches them by position.
                foreach (var item in items)
                {
                    options.OpenComponent<MudSelectItem<string>>(sequence + 8);
                    options.AddComponentParameter(sequence + 9, "Value", item);
                    // foreach gives each iteration a fresh item variable, so every option's text
                    // lambda shows its own value and not the last one.
                    options.AddAttribute(sequence + 10, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 11, item)));
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The group's Value is matched against each child radio's Value to decide which one is
        /// checked. setValue runs when the user picks another radio.
        /// </summary>
        private void AddRadioGroup(RenderTreeBuilder builder, int sequence, string value, Action<string> setValue, RenderFragment radios)
        {
            builder.OpenComponent<MudRadioGroup<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Class", "compact-radio");
            builder.AddComponentParameter(sequence + 2, "Value", value);
            builder.AddComponentParameter(sequence + 3, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            // The caller's fragment is passed through unchanged. Its radios must use sequence
            // numbers above sequence+4, as in 151 followed by radios at 156 and 167.
            builder.AddAttribute(sequence + 4, "ChildContent", radios);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence through sequence+9. primaryLabel only controls whether the label text gets
        /// the primary color, not the radio button's color.
        /// </summary>
        private static void AddRadio(RenderTreeBuilder builder, int sequence, string value, string label, bool primaryLabel)
        {
            builder.OpenComponent<MudRadio<string>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Value", value);
            builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
            builder.AddComponentParameter(sequence + 3, "Dense", true);
            builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(sequence + 5);
                content.AddComponentParameter(sequence + 6, "Typo", Typo.body2);
                // When primaryLabel is false, sequence+7 is skipped. The numbers that follow still
                // increase, which is all the builder needs.
                if (primaryLabel)
                {
                    content.AddComponentParameter(sequence + 7, "Color", Color.Primary);
                }
                content.AddAttribute(sequence + 8, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 9, label)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// A subtitle-style heading above a group of controls. It uses sequence through sequence+4.
        /// </summary>
        private static void AddLabel(RenderTreeBuilder builder, int sequence, string text, string cssClass)
        {
            builder.OpenComponent<MudText>(sequence);
            builder.AddComponentParameter(sequence + 1, "Typo", Typo.subtitle2);
            builder.AddComponentParameter(sequence + 2, "Class", cssClass);
            builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 4, text)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Thin separator with small vertical margin, using two sequence numbers.
        /// </summary>
        private static void AddDivider(RenderTreeBuilder builder, int sequence)
        {
            builder.OpenComponent<MudDivider>(sequence);
            builder.AddComponentParameter(sequence + 1, "Class", "my-1");
            builder.CloseComponent();
        }

        private async Task CloseDrawer()
        {
            IsOpen = false;
            await IsOpenChanged.InvokeAsync(IsOpen);
        }

        private void OnMinLengthClick()
        {
        }

        private void OnLoadFPClick()
        {
        }

        private void OnTAWSClick()
        {
        }

        private void OnRecordResumeClick()
        {
        }

        private void OnStartSpeechClick()
        {
        }

        private void OnGenerInverseClick()
        {
        }

        private void OnGeraFPClick()
        {
        }
    }
}
