/*
 * Declares shared enums and one constant for the CyvaNia.Shared namespace: a Feature list of named
 * capabilities, the simulator data source, how a simulator value is converted, and kinds of
 * altitude restriction. The types hold no logic and share no state, and each enum takes its
 * numbers from member order unless they are given explicitly.
 */
using System.Text.Json.Serialization;

namespace CyvaNia.Shared
{
    /// <summary>
    /// Members have no explicit numbers, so each takes its position starting from zero, and
    /// inserting or reordering one shifts every later value.
    /// </summary>
    public enum Feature
    {
        FlightReports,
        RulesEngine,
        GeorefFaaCharts,
        IlsSimulation,
        AiFirstOfficer,
        GoAround,
        FlightRecorder,
        AStarRouting,
        FlightPlanIfr,
        FlightPlanVfr,
        FlightPlanImageOverflow,
        WeatherRadar,
        LiveRecord,
        ProjectTerrain,
        SimbriefGeneration,
        SimbriefLoad,
        Chat,
        RulesEngineCreate,
        RunwayApproachGuidance,
        AutoChecklists,
        AutomaticCtl,
        ChecklistImageSearch,
        InputEvents,
        FrFpComparison,
        ReplicateFrFp,
        AtcSpeech,
        MobiFlightEdit,
        MovingMapLeftDrawer,
        IvaoFlightPlan,
        ImportRules,
        Dashboard,
        AircraftCommands,
        FollowPlanHdg,
        GeneratePhaseRules,
        Tracking,
        Resources,
        Predict,
        Analyse,
        Autopredict,
        FlyMove,
        AdsbConvert,
        ChecklistAi,
        LightsBar,
        MaxRules,
        PhaseChecklist,
        FindControl,
        MobiFlight,
        GeneratePlanClick
    }

    public static class EventReportRules
    {
        /// <summary>
        /// A const is copied into calling code at compile time, so a changed value reaches callers
        /// only when they are rebuilt.
        /// </summary>
        public const int MinPilots = 35;
    }

}
namespace CyvaNia.Shared
{
    public enum FlightSimulatorSource
    {
        /// <summary>
        /// Microsoft Flight Simulator using the SimConnect SDK.
        /// </summary>
        Msfs,
        /// <summary>
        /// X-Plane simulator receiving data through the existing client Bridge UDP.
        /// </summary>
        XPlane
    }

    public enum SimulatorValueConversion
    {
        Scale,
        NegativeMeansArmed
    }

    /// <summary>
    /// Explicit numbers keep each kind's value fixed if members are moved, and None, being zero, is
    /// the default for an unset field.
    /// </summary>
    public enum AltitudeRestrictionType
        {
            None = 0,
            Exact = 1,
            AtOrAbove = 2,
            AtOrBelow = 3,
            BlockWindow = 4, // Intervalo (ex: 4000B5000)
            GlideSlope = 5,  // ILS / GS
            VnavStepDown = 6 // VPA / Step-down RNAV
        }



}
