/*
 * Holds the fields cut from a diagnostics reply: name, firmware revision, date and time, the Chk,
 * Sw, Ser and FM strings, and the whole reply as Raw text. Neither constructor sets PortName.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsDiagnostics
    {
        public string Name { get; set; }
        public string FwRev { get; set; }
        public string FwDate { get; set; }
        public string FwTime { get; set; }
        public string Chk { get; set; }
        public string Ser { get; set; }
        public string FM { get; set; }
        public string Sw { get; set; }
        public string Raw { get; set; }
        public string PortName { get; set; }

        public DatecsDiagnostics()
        {

        }

        /// <summary>
        /// The parameter order is not the property order: sw, fm and ser arrive in that sequence,
        /// so positional callers must follow this signature.
        /// </summary>
        public DatecsDiagnostics(string name, string fwRev, string fwDate, string fwTime, string chk, string sw, string fm, string ser, string raw)
        {
            this.Name = name;
            this.FwRev = fwRev;
            this.FwDate = fwDate;
            this.FwTime = fwTime;
            this.Chk = chk;
            this.Ser = ser;
            this.FM = fm;
            this.Sw = sw;
            this.Raw = raw;
        }
    }


}
