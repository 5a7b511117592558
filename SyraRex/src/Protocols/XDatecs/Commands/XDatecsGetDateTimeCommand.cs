/*
 * Sends code 0x3E with no data override and leaves reply handling to XDatecsCommand.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsGetDateTimeCommand : XDatecsCommand
	{
		public XDatecsGetDateTimeCommand(XDatecsProtocol protocol)
			: base(protocol)
		{
		}

		public override string Name => "xdatecs-get-date-time";

		public override byte GetCode()
		{
			return 0x3E;
		}
	}
}
