/*
 * PritaZaDto is one stored command record tied to an aircraft, checklist and function. It holds a
 * hash value, a command type, an RpnCommand string and variables text.
 */
namespace CyvaNia.Shared
{
    public class PritaZaDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public ulong HashValue { get; set; }
        public string Comments { get; set; } = "";
        public string DtInsert { get; set; } = "";
        public string Aircraft { get; set; } = "";
        public string CheckList { get; set; } = "";
        public string Function { get; set; } = "";
        public string Simulator { get; set; } = "MSFS";
        public int ValuePar { get; set; } = 0;
        /// <summary>
        /// New records default to "HASH", with ValuePar 0 and Simulator "MSFS".
        /// </summary>
        public string CommandType { get; set; } = "HASH";
        public string RpnCommand { get; set; } = "";
        public string Variables { get; set; } = "";
    }
}
