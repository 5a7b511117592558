/*
 * Holds the fields of a diagnostics reply as strings, plus the raw reply text. It is filled either
 * through the properties or in one step by the full constructor.
 */
namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsDiagnostics
	{
		public string ErrorCode { get; set; }
		public string Name { get; set; }
		public string FwRev { get; set; }
		public string FwDate { get; set; }
		public string FwTime { get; set; }
		public string Chk { get; set; }
		public string Ser { get; set; }
		public string FM { get; set; }
		public string Sw { get; set; }
		public string Raw { get; set; }

		public XDatecsDiagnostics() { }

		/// <summary>
		/// The arguments run sw, fm, ser, which is not the order the properties are declared in, so
		/// callers must follow this list.
		/// </summary>
		public XDatecsDiagnostics(string errCode, string name, string fwRev, string fwDate, string fwTime, string chk, string sw, string fm, string ser, string raw)
		{
			ErrorCode = errCode;
			Name = name;
			FwRev = fwRev;
			FwDate = fwDate;
			FwTime = fwTime;
			Chk = chk;
			Ser = ser;
			FM = fm;
			Sw = sw;
			Raw = raw;
		}
	}
}
