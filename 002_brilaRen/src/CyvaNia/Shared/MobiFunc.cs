/*
 * MobiFunc is a fixed vocabulary of function names, in which each constant's value equals its own
 * identifier. Label turns a stored value into a grid header: ACARS becomes "AUTOMATION", any other
 * value comes back unchanged, and null becomes an empty string.
 */
namespace CyvaNia.Shared
{
    public static class MobiFunc
    {
        /// <summary>
        /// To add a function, declare a constant here with its value equal to its name, and also
        /// add it to All, since nothing fills that array automatically.
        /// </summary>
        public const string HDG_KNOB        = "HDG_KNOB";
        public const string HDG_PULL        = "HDG_PULL";
        public const string ALT_KNOB        = "ALT_KNOB";
        public const string ALT_PULL        = "ALT_PULL";
        public const string SPD_KNOB        = "SPD_KNOB";
        public const string SPD_PULL        = "SPD_PULL";
        public const string VS_KNOB         = "VS_KNOB";
        public const string VS_PULL         = "VS_PULL";
        public const string HDG_PUSH        = "HDG_PUSH";
        public const string ALT_PUSH        = "ALT_PUSH";
        public const string SPD_PUSH        = "SPD_PUSH";
        public const string VS_PUSH         = "VS_PUSH";
        public const string AP_TOGGLE       = "AP_TOGGLE";
        public const string AP_PUSH         = "AP_PUSH";
        public const string AP_PULL         = "AP_PULL";
        public const string AP_FLAPS        = "AP_FLAPS";
        public const string AP_ONOFF        = "AP_ONOFF";
        public const string THROTTLE        = "THROTTLE";
        public const string RUDDER          = "RUDDER";
        public const string ELEVATOR        = "ELEVATOR";
        public const string ATHR            = "ATHR";
        public const string PARKING_BRAKE   = "PARKING_BRAKE";
        public const string LANDING_GEAR    = "LANDING_GEAR";
        public const string SPEEDBRAKE      = "SPEEDBRAKE";
        public const string ACARS           = "ACARS";

        /// <summary>Grid column header; the cell value is stored as "ACARS".</summary>
        public static string Label(string f) => f == ACARS ? "AUTOMATION" : f ?? "";

        /// <summary>
        /// Lists all 25 constants once each. The order is knob and pull pairs, then pushes, then
        /// autopilot entries, then controls, and ACARS last.
        /// </summary>
        public static readonly string[] All =
        {
            HDG_KNOB, HDG_PULL, ALT_KNOB, ALT_PULL, SPD_KNOB, SPD_PULL, VS_KNOB, VS_PULL,
            HDG_PUSH, ALT_PUSH, SPD_PUSH, VS_PUSH,
            AP_TOGGLE, AP_PUSH, AP_PULL, AP_FLAPS, AP_ONOFF,
            THROTTLE, RUDDER, ELEVATOR, ATHR, PARKING_BRAKE, LANDING_GEAR, SPEEDBRAKE,
            ACARS
        };
    }
}
