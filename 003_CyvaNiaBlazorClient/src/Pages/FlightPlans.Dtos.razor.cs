/*
 * Declares the nested data shapes held by the FlightPlans page component. Most are mutable classes
 * with settable properties, and a few are immutable records for values the page builds itself.
 * None of these types has behaviour of its own: they only carry fields, and the code that fills
 * and reads them lives in the other parts of the partial class. Most string and list properties
 * start as empty values, so readers can use them without a null check when nothing sets them.
 * Nullable members mark values that may genuinely be absent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using MudBlazor;
using brilaRen.Shared;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

public partial class FlightPlans : ComponentBase, IAsyncDisposable
{
    private sealed partial class LatestPlnDto
    {
        public string Filename { get; set; } = "";
        public string Content { get; set; } = "";
    }

    private sealed class VfrAdviceResponse
    {
        public bool AirspaceReady { get; set; }
        public string Cycle { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>
        /// Points starts as an empty list, so a response with no points gives zero entries rather
        /// than null.
        /// </summary>
        public List<VfrAdvice> Points { get; set; } = new();
    }

    private sealed class VfrAdvice
    {
        public int AltitudeFt { get; set; }
        public string Reason { get; set; } = "";
        public string Warning { get; set; } = "";
        public string Airspace { get; set; } = "";
    }

    private class VfrWaypointDto
    {
        /// <summary>
        /// System.Text.Json matches names case-sensitively by default, so these lowercase names are
        /// the keys that bind unless serializer options relax case; renaming them changes which
        /// keys fill them.
        /// </summary>
        public double latitude { get; set; }
        public double longitude { get; set; }
        public bool locked { get; set; }
        public string name { get; set; } = string.Empty;
        public string tooltip { get; set; } = string.Empty;
    }

    private class OpenTopoDataResponse
    {
        public List<OpenTopoDataResult> results { get; set; } = new();
    }

    private class OpenTopoDataResult
    {
        public double elevation { get; set; }
    }

    private sealed class IvaoLoginUrl
    {
        public string Url { get; set; } = "";
    }

    private class AltitudeDescriptionsResponse
    {
        /// <summary>
        /// Data has no initializer and is nullable, unlike the list-based responses, so it stays
        /// null when nothing sets it and readers must check before a lookup.
        /// </summary>
        public Dictionary<string, AltitudeConstraintInfo>? Data { get; set; }
    }

	private class HoldingPatternInfoDto
	{
		public bool found { get; set; }
		public string fixIdent { get; set; } = "";
		public double lat { get; set; }
		public double lon { get; set; }
		public double altitudeFt { get; set; }
		public double magneticCourseDeg { get; set; }
		public bool isRightTurn { get; set; }
		/// <summary>
		/// Leg time and leg length are both nullable, so a hold can carry either measure, both or
		/// neither; null, not zero, is what marks a missing value.
		/// </summary>
		public double? legTimeMinutes { get; set; }
		public double? legLengthNM { get; set; }
	}

    private sealed class RawStarDto
    {
        /// <summary>
        /// These strings have no initializer, so unlike the other DTOs they stay null until
        /// assigned.
        /// </summary>
        public string SidstarApproachIdentifier { get; set; }
        public string FixIdentifier { get; set; }
        public int Altitude_1 { get; set; }
        public int SequenceNumber { get; set; }
        public string RouteType { get; set; }
        public string TransitionIdentifier { get; set; }
        public string PathAndTermination { get; set; }
        public double FixLatitude { get; set; }
        public double FixLongitude { get; set; }
        public string TurnDirection { get; set; }
        public double CenterLat { get; set; }
        public double CenterLon { get; set; }
        public string CenterFixIdent { get; set; }
    }

    private class WaypointRoleDto
    {
        public string ident { get; set; } = "";
        public double lat { get; set; }
        public double lon { get; set; }
        public double altitude { get; set; }
        public string pathAndTermination { get; set; } = "";
        public string wdc1 { get; set; } = "";
        public string wdc2 { get; set; } = "";
        public string wdc3 { get; set; } = "";
        public string wdc4 { get; set; } = "";
    }

    private class WaypointRolesResponse
    {
        public List<WaypointRoleDto> data { get; set; } = new();
    }

    /// <summary>
    /// Records compare by value, so two ComboFix instances with the same Kind, Proc, Transit and
    /// Owner are equal; Owner is empty when a caller omits it.
    /// </summary>
    private sealed record ComboFix(string Kind, string Proc, string Transit, string Owner = "");

    private sealed class SectionalChartDto
    {
        public string Name { get; set; } = "";
        public string Edition { get; set; } = "";
        public string Expires { get; set; } = "";
        public double West { get; set; }
        public double East { get; set; }
        public double South { get; set; }
        public double North { get; set; }
        public bool Clipped { get; set; }
    }

    public sealed class PlnFixDto
    {
        public string Ident { get; set; } = "";
        public string Type { get; set; } = "";
        public string Region { get; set; } = "";
        public string Airport { get; set; } = "";
    }

    /// <summary>
    /// Alt, Min and Max are nullable so a fix with no known altitude or bound is told apart from
    /// one at zero.
    /// </summary>
    private sealed record DescentRateFix(string Name, double Lat, double Lon, double? Alt, bool OnProcedure, double? Min = null, double? Max = null, string? AltWhy = null);

    private sealed class SpeedLimitsResponse
    {
        public Dictionary<string, double>? Data { get; set; }
    }

    /// <summary>
    /// TodLat and TodLon are nullable so a ramp can exist without that position, while AnchorLat
    /// and AnchorLon fall back to 0 when a caller omits them.
    /// </summary>
    private sealed record ThreeDegRamp(
        Dictionary<int, double> Alt,
        string AnchorName, double AnchorAlt, double Cruise,
        double? TodLat, double? TodLon, int TodBefore,
        double AnchorLat = 0, double AnchorLon = 0);

    /// <summary>
    /// As a readonly record struct this is a value type with value equality; DisplayTransition is
    /// nullable so a result can carry no transition text.
    /// </summary>
    private readonly record struct StarPlaceholderTransitionResult(bool IsDuplicate, string? DisplayTransition);

    private class SIDWaypointsResponse
    {
        public List<string> Data { get; set; } = new();
    }

    private class IAPRouteResponse
    {
        public List<string> Data { get; set; } = new();
    }

    private class STARDetailsResponse
    {
        public List<string> Data { get; set; } = new();
    }

    private class WaypointDto
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
        public string? name { get; set; }
    }
}
