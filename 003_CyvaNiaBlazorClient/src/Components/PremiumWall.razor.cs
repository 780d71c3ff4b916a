/*
 * Supplies parameters and a display name for a premium wall around ChildContent, with an Open
 * flag, an optional FreeOffer fragment and the injected IFeatureGate.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Components
{
    public partial class PremiumWall : ComponentBase
    {
        [Parameter] public Feature Feature { get; set; }
        [Parameter] public string FeatureName { get; set; }
        [Parameter] public string Description { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public bool Open { get; set; }
        [Parameter] public RenderFragment FreeOffer { get; set; }
        [Inject] private IFeatureGate Gate { get; set; }

        /// <summary>
        /// Holds SVG child-element markup (a rect and a path) without an enclosing svg tag.
        /// </summary>
        private const string PremiumIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M9.68,13.69L12,11.93l2.31,1.76l-0.88-2.85L15.75,9h-2.84L12,6.19L11.09,9H8.25l2.31,1.84L9.68,13.69z M20,10 c0-4.42-3.58-8-8-8s-8,3.58-8,8c0,2.03,0.76,3.87,2,5.28V23l6-2l6,2v-7.72C19.24,13.87,20,12.03,20,10z M12,4c3.31,0,6,2.69,6,6 s-2.69,6-6,6s-6-2.69-6-6S8.69,4,12,4z\"/>";

        /// <summary>
        /// FeatureName takes precedence whenever it is non-null; only a null value falls back to
        /// the formatted Feature name.
        /// </summary>
        private string DisplayName => FeatureName ?? PrettyEnumName(Feature);

        /// <summary>
        /// Uses the same rule as PremiumGate: a space goes only between a lowercase and an
        /// uppercase letter, so "AbCd" becomes "Ab Cd".
        /// </summary>
        private static string PrettyEnumName(Feature f) =>
            Regex.Replace(f.ToString(), "([a-z])([A-Z])", "$1 $2");
    }
}
