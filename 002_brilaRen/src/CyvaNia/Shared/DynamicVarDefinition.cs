/*
 * Holds one variable name with its unit and abbreviation; all three default to empty strings.
 */
namespace CyvaNia.Shared
{
    public class DynamicVarDefinition
    {
        public string Variable { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Abbreviation { get; set; } = "";
    }
}
