/*
 * Requests code 0x6d with empty data, so the frame carries only its header, code and trailer.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsDuplicateFiscalReceipt: XDatecsCommand
	{
		public XDatecsDuplicateFiscalReceipt(XDatecsProtocol protocol) : base(protocol)
		{

		}

		public override string Name => "xdatecs-duplicate-receipt";

		public override byte GetCode()
		{
			return 0x6d;
		}

		public override string GetData()
		{
			return "";
		}
	}
}
