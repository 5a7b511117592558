/*
 * Sends code 0x3c with no data override, relying on XDatecsCommand for framing and reply checks.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsCancelFiscalReceipt : XDatecsCommand
	{
		public XDatecsCancelFiscalReceipt(XDatecsProtocol protocol) : base(protocol)
		{

		}

		public override string Name => "xdatecs-cancel-receipt";

		public override byte GetCode()
		{
			return 0x3c;
		}
	}
}
