/*
 * Provides the name, tooltip and wrapper style for a gate around ChildContent, using the injected
 * IFeatureGate.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Components
{
    public partial class PremiumGate : ComponentBase
    {
        [Parameter] public Feature Feature { get; set; }
        [Parameter] public string FeatureName { get; set; }
        [Parameter] public string CustomMessage { get; set; }
        [Parameter] public bool Block { get; set; }
        [Parameter] public bool Highlight { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        [Inject] private IFeatureGate Gate { get; set; }

        /// <summary>
        /// A non-null FeatureName is used as is, even if empty; otherwise the Feature enum name is
        /// spaced out.
        /// </summary>
        private string DisplayName => FeatureName ?? PrettyEnumName(Feature);
        /// <summary>
        /// With no CustomMessage, the tooltip is the display name followed by " — Training
        /// Edition".
        /// </summary>
        private string TooltipText => CustomMessage ?? $"{DisplayName} — Training Edition";
        /// <summary>
        /// Block makes the wrapper fill its parent; otherwise it sizes to its content.
        /// </summary>
        private string WrapperStyle => Block
            ? "position: relative; display: block; width: 100%; height: 100%; border-radius: 6px;"
            : "position: relative; display: inline-block; border-radius: 6px;";

        /// <summary>
        /// Adds a space only where a lowercase letter meets an uppercase one, so "AbCd" becomes "Ab
        /// Cd", while "ABCd" is unchanged.
        /// </summary>
        private static string PrettyEnumName(Feature f) =>
            Regex.Replace(f.ToString(), "([a-z])([A-Z])", "$1 $2");
    }
}
