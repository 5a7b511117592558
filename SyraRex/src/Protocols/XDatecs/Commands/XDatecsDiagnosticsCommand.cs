using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsDiagnosticsCommand: XDatecsCommand
	{
		public XDatecsDiagnosticsCommand(XDatecsProtocol protocol) : base(protocol)
		{
			// Status is not checked, and ShouldFail returns false, so a diagnostics reply with
			// error bits still yields a result.
			this.ShouldVerifyStatus = false;
		}

		public override string Name => "xdatecs-diagnostics";

		public XDatecsDiagnostics Result { get; set; }

		protected override bool ShouldFail()
		{
			return false;
		}

		public override byte[] DeserializeResponse(byte[] response)
		{
			// Published once the reply is parsed, so the progress carries the diagnostics.
			bool publish = ShouldPublishResults;
			ShouldPublishResults = false;
			response = base.DeserializeResponse(response);
			string errCode = null;
			int index = 0;
			// The fields after the name take 49 bytes in total: 4+7+4+4+8+8+8 plus 6 tabs. The 50
			// also counts the tab that follows the name, so the name takes whatever length is
			// left.
			var rawLen = (response.Length - 50);
			var name = System.Text.Encoding.ASCII.GetString(response, index, rawLen);
			// The reply starts with its error code field, which goes before the name.
			var nameStart = name.IndexOf('\t');
			errCode = name.Substring(0, nameStart);
			name = name.Substring(nameStart + 1);
			index += rawLen;
			index++; // skip the tab character
			var fwRev = System.Text.Encoding.ASCII.GetString(response, index, 4);
			index += 4;
			index++; // skip the tab character
			var fwDate = System.Text.Encoding.ASCII.GetString(response, index, 7);
			index += 7;
			index++; // skip the tab character
			var fwTime = System.Text.Encoding.ASCII.GetString(response, index, 4);
			index += 4;
			index++; // skip the tab character
			var chk = System.Text.Encoding.ASCII.GetString(response, index, 4);
			index += 4;
			index++; // skip the tab character
			var sw = System.Text.Encoding.ASCII.GetString(response, index, 8);
			index += 8;
			index++; // skip the tab character
			var ser = System.Text.Encoding.ASCII.GetString(response, index, 8);
			index += 8;
			index++; // skip the tab character
			var fm = System.Text.Encoding.ASCII.GetString(response, index, 8);
			// Note that fm is passed before ser, following the constructor's parameter order,
			// although ser is read first.
			Result = new XDatecsDiagnostics(errCode, name, fwRev, fwDate, fwTime, chk, sw, fm, ser, System.Text.Encoding.ASCII.GetString(response));
			ShouldPublishResults = publish;
			OnProgress(this);

			return response;
		}

		protected override void GetPublishDataCore(Dictionary<string, object> data)
		{
			data["diagnostics"] = Result;
		}

		public override byte GetCode()
		{
			return 0x5A;
		}
	}
}
