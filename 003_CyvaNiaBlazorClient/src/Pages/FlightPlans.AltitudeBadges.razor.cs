using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using CyvaNia.Shared;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class FlightPlans : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Batch lookup of altitude-constraint descriptions for a list of waypoint names, optionally narrowed by
        /// procedure, transition and source. Results are keyed case-insensitively by waypoint name; missing names
        /// simply aren't in the dictionary.
        /// </summary>
        private async Task<Dictionary<string, AltitudeConstraintInfo>> GetAltitudeDescriptionsAsync(string icao, List<string> waypointNames,
            string? procedure = null, string? transition = null, string? source = null)
        {
            try
            {
                // Empty input skips the request and returns an empty dictionary that still ignores
                // case, so lookups by callers behave the same on every path.
                if (string.IsNullOrWhiteSpace(icao) || waypointNames == null || waypointNames.Count == 0)
                {
                    return new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
                }

                // Missing filters are sent as empty strings rather than null.
                var request = new { icao, waypointNames, procedure = procedure ?? "", transition = transition ?? "", source = source ?? "" };
                var response = await Http.PostAsJsonAsync("api/PROC/altitude-descriptions", request);
                if (!response.IsSuccessStatusCode)
                {
                    return new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
                }

                var apiResponse = await response.Content.ReadFromJsonAsync<AltitudeDescriptionsResponse>();
                // The server's dictionary is copied into one that ignores case, because its own
                // comparer is not known.
                return apiResponse?.Data != null
                    ? new Dictionary<string, AltitudeConstraintInfo>(apiResponse.Data, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Every failure is only logged and turned into an empty result, so the page keeps
                // rendering without restrictions.
                Console.WriteLine($"[AltitudeDescriptions] lookup failed: {ex.Message}");
                return new Dictionary<string, AltitudeConstraintInfo>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Builds a map chart badge label that shows a waypoint name/position with its aviation-style altitude restriction
        /// when available, e.g. "FK:+4000", "DEBUN:6000", "ABC:B5000-7000", or "WP:~3000" when the leg only has a
        /// known cruising altitude but no explicit restriction type.
        /// </summary>
        private static string BuildAltitudeBadgeLabel(string ident, double altitude, AltitudeConstraintInfo info)
        {
            // Only a restriction type with its bound above zero yields an explicit badge; a zero
            // or negative bound falls through to the leg altitude below. For example, AtOrAbove
            // with MinAltitude 4000 gives "FK:+4000", while AtOrAbove with MinAltitude 0 falls
            // through.
            switch (info?.RestrictionType)
            {
                case AltitudeRestrictionType.AtOrAbove when info.MinAltitude > 0:
                    return $"{ident}:+{info.MinAltitude:0}";
                case AltitudeRestrictionType.AtOrBelow when info.MaxAltitude > 0:
                    return $"{ident}:-{info.MaxAltitude:0}";
                case AltitudeRestrictionType.BlockWindow when info.MinAltitude > 0 && info.MaxAltitude > 0:
                    return $"{ident}:B{info.MinAltitude:0}-{info.MaxAltitude:0}";
                case AltitudeRestrictionType.Exact when info.MinAltitude > 0:
                    return $"{ident}:{info.MinAltitude:0}";
            }

            // With no usable restriction and no positive leg altitude, the badge is just the
            // ident, with no colon.
            if (altitude <= 0)
            {
                return ident;
            }

            // A missing or Unknown restriction marks the leg altitude with "~", so it reads as an
            // estimate rather than a restriction.
            if (info == null || info.RestrictionType == AltitudeRestrictionType.None)
            {
                return $"{ident}:~{altitude:0}";
            }

            // Only "+", "-" or "B" is shown before the leg altitude; any other symbol is dropped,
            // so a known type with an unusable bound gives "WP:5000" rather than an unrecognised
            // marker.
            var symbol = info.Symbol is "+" or "-" or "B" ? info.Symbol : "";
            return $"{ident}:{symbol}{altitude:0}";
        }

        /// <summary>
        /// Human-readable aviation-style altitude restriction summary appended to the map chart badge tooltip, e.g.
        /// "\nAt or above 4000 ft" or "\nBetween 5000 and 7000 ft". Returns the restriction-less case as
        /// "\nNo altitude restriction" rather than a null string, so callers can append it unconditionally.
        /// </summary>
        private static string BuildAltitudeTooltipSuffix(AltitudeConstraintInfo info)
        {
            // Values that are zero or negative count as absent, so a zero bound never prints as "0
            // ft".
            double? minAlt = info?.MinAltitude > 0 ? info.MinAltitude : null;
            double? maxAlt = info?.MaxAltitude > 0 ? info.MaxAltitude : null;
            double? glideSlope = info?.GlideSlopeAltitude > 0 ? info.GlideSlopeAltitude : null;

            var text = info?.RestrictionType switch
            {
                AltitudeRestrictionType.AtOrAbove when minAlt != null => $"At or above {minAlt:0} ft",
                AltitudeRestrictionType.AtOrBelow when maxAlt != null => $"At or below {maxAlt:0} ft",
                AltitudeRestrictionType.BlockWindow when minAlt != null && maxAlt != null => $"Between {minAlt:0} and {maxAlt:0} ft",
                AltitudeRestrictionType.Exact when minAlt != null => $"At {minAlt:0} ft",
                AltitudeRestrictionType.GlideSlope => (minAlt != null ? $"Final approach fix: at or above {minAlt:0} ft" : maxAlt != null ? $"Final approach fix: at {maxAlt:0} ft" : "Final approach fix")
                    + (glideSlope != null ? $", glide slope {glideSlope:0} ft" : ""),
                AltitudeRestrictionType.VnavStepDown => "VNAV step-down fix" + (glideSlope != null ? $", {glideSlope:0} ft" : ""),
                _ => null,
            };

            // The leading newline is always present, so callers can append this to a tooltip line
            // without adding a separator.
            return "\n" + (text ?? "No altitude restriction");
        }

        /// <summary>Full human-readable procedure name for a single route leg's tooltip (SID/STAR/Approach/Enroute, with the transition when known).</summary>
        private static string ProcedureTooltipLine(string origem, string proc, string transit)
        {
            string prefix = origem switch
            {
                "sid" => "SID",
                "star" => "STAR",
                "iap" => "Approach",
                "enroute" or "astar" => "Enroute",
                _ => "",
            };
            if (prefix.Length == 0) return "";
            // Enroute legs never show a procedure name. A transition equal to AllApproaches is
            // left out, as it names no specific transition.
            if (prefix == "Enroute" || string.IsNullOrWhiteSpace(proc)) return $"\n{prefix}";
            return $"\n{prefix} {proc}{(string.IsNullOrWhiteSpace(transit) || transit == AllApproaches ? "" : $" / {transit}")}";
        }
    }
}
