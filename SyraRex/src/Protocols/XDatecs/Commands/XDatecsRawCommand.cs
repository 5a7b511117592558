/*
 * Sends a caller-chosen code with the given text plus a tab. The constructor turns on result
 * publishing, so the code and the decoded reply text are added to the base publish data.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsRawCommand : XDatecsCommand
	{
		private byte code;
		private string data;

		public XDatecsRawCommand(XDatecsProtocol protocol, byte code, string text) : base(protocol)
		{
			this.code = code;
			this.data = text;
			this.ShouldPublishResults = true;
		}

		public override string Name => "xdatecs-raw-command";

		public override byte GetCode()
		{
			return code;
		}

		public override string GetData()
		{
			if (code == 0x37)
			{
				return data + "\t";
			}
			else return data + "\t";
		}

		protected override void GetPublishDataCore(Dictionary<string, object> data)
		{
			base.GetPublishDataCore(data);
			data["rawCode"] = code;
			data["rawResponse"] = TextResponse;
		}
	}
}
