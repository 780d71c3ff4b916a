namespace brilaRen.Shared
{
    /// <summary>
    /// One variable override for an aircraft.
    /// </summary>
    /// <param name="Variable">
    /// The named variable, or empty when the override has none.
    /// </param>
    /// <param name="SimVar">The simulator variable the value belongs to.</param>
    /// <param name="Unit">Unit of the value.</param>
    /// <param name="OnFrom">
    /// When set, a raw value at or above it translates to 1 and anything below to 0.
    /// Null passes the raw value through unchanged.
    /// </param>
    /// <param name="StandardSimVar">
    /// The standard SimVar this override stands for.
    /// </param>
    public sealed record AircraftVariableOverride(
        string Variable,
        string SimVar,
        string Unit = "Number",
        double? OnFrom = null,
        string? StandardSimVar = null)
    {
        /// <summary>
        /// With OnFrom 1, raw 0 gives 0 and raw 1 or 2 gives 1; with no OnFrom, raw 0.5 stays 0.5.
        /// </summary>
        public double Translate(double raw) =>
            OnFrom is { } from ? (raw >= from ? 1 : 0) : raw;
    }

    /// <summary>
    /// A set of overrides for every aircraft whose title contains all of TitleKeywords.
    /// </summary>
    public sealed record AircraftVariableSet(
        string Name,
        string[] TitleKeywords,
        AircraftVariableOverride[] Variables);

    public static class AircraftFixedVariables
    {
        /// <summary>
        /// The override in the set whose standard SimVar matches the given one,
        /// ignoring case and a trailing ":1" index on either side.
        /// </summary>
        public static AircraftVariableOverride? ForProfileVariable(
            AircraftVariableSet set,
            string standardSimVar)
        {
            // A null set or blank name yields no override rather than throwing.
            if (set == null || string.IsNullOrWhiteSpace(standardSimVar))
                return null;

            string wanted = Normalise(standardSimVar);

            // Only the first match counts, so if two entries share a standard SimVar, list order
            // decides.
            return set.Variables.FirstOrDefault(v =>
                v.StandardSimVar != null && string.Equals(
                    Normalise(v.StandardSimVar), wanted, StringComparison.OrdinalIgnoreCase));
        }

        public static AircraftVariableSet? For(string? title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return null;

            // The first set whose keywords all appear in the title wins, so put more specific sets
            // before broader ones.
            return Sets.FirstOrDefault(s => s.TitleKeywords.All(
                k => title.Contains(k, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Several entries may read the same SimVar: LIGHT NAV and LIGHT LOGO both map to the nav
        /// and logo switch.
        /// </summary>
        public static readonly AircraftVariableSet[] Sets =
        [
            new(
                "Fenix A32x",
                ["FENIX"],
                [
                    new("LIGHTBEACON", "L:S_OH_EXT_LT_BEACON", OnFrom: 1, StandardSimVar: "LIGHT BEACON"),
                    new("LIGHTNAV", "L:S_OH_EXT_LT_NAV_LOGO", OnFrom: 1, StandardSimVar: "LIGHT NAV"),
                    new("BRAKEPARKING", "L:S_MIP_PARKING_BRAKE", OnFrom: 1, StandardSimVar: "BRAKE PARKING POSITION"),
                    new("", "L:S_OH_EXT_LT_NAV_LOGO", OnFrom: 1, StandardSimVar: "LIGHT LOGO"),
                    new("", "L:S_OH_ELEC_BAT1", StandardSimVar: "ELECTRICAL MASTER BATTERY:1"),
                    new("", "L:S_OH_ELEC_BAT2", StandardSimVar: "ELECTRICAL MASTER BATTERY:2"),
                    new("", "L:S_OH_ELEC_EXT_PWR", StandardSimVar: "EXTERNAL POWER ON:1"),
                    new("", "L:S_OH_ELEC_APU_GENERATOR", StandardSimVar: "APU GENERATOR ACTIVE:1"),
                    new("", "L:S_OH_PNEUMATIC_ENG1_ANTI_ICE", StandardSimVar: "ENG ANTI ICE:1"),
                    new("", "L:S_OH_PNEUMATIC_ENG2_ANTI_ICE", StandardSimVar: "ENG ANTI ICE:2"),
                ]),
        ];

        /// <summary>
        /// Trims the name and drops a trailing ":1" index.
        /// </summary>
        internal static string Normalise(string s)
        {
            s = s.Trim();
            // Only ":1" is dropped, so "ENG ANTI ICE:1" matches "ENG ANTI ICE" but ":2" names stay
            // distinct. Trimming again removes a space left before the index.
            return s.EndsWith(":1") ? s[..^2].TrimEnd() : s;
        }
    }
}
