/*
 * Plain data shapes for simulator variables. DataRefsSql describes one variable with its source,
 * section, unit, description and current Value, all kept as text. SaveDataRefsSelRequest bundles a
 * simulator, name and aircraft with a list of DataRefsSelSql selection rows.
 */
using System.Collections.Generic;

namespace CyvaNia.Shared
{
    public class DataRefsSql
    {
        public bool Display { get; set; }
        public string Source { get; set; } = "";
        public string Section { get; set; } = "";
        public string Variable { get; set; } = "";
        public string vtype { get; set; } = "";
        public string Type { get; set; } = "";
        public string BoolOpts { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Description { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Each row repeats Simulador, Name and Aircraft, which the request also carries at its top
    /// level. Simulador defaults to "MSFS" in both places.
    /// </summary>
    public class DataRefsSelSql
    {
        public int Dtins { get; set; }
        public string Simulador { get; set; } = "MSFS";
        public string Name { get; set; } = "";
        public string Abrev { get; set; } = "";
        public string Variavel { get; set; } = "";
        public string Unidade { get; set; } = "";
        /// <summary>
        /// Valido starts at 1 unless the caller sets it otherwise.
        /// </summary>
        public int Valido { get; set; } = 1;
        public string Aircraft { get; set; } = "";
    }

    public class SaveDataRefsSelRequest
    {
        public string Simulador { get; set; } = "MSFS";
        public string Name { get; set; } = "";
        public string Aircraft { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a request with no rows has a Count of 0 rather than a null
        /// Variables.
        /// </summary>
        public List<DataRefsSelSql> Variables { get; set; } = new List<DataRefsSelSql>();
    }
}
