/*
 * Sends code 0x26. Because it derives from PrinterCommand, the XDatecsCommand frame building and
 * reply parsing do not apply to it.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsOpenNonfiscalReceiptCommand : PrinterCommand
	{
		public XDatecsOpenNonfiscalReceiptCommand(IPrinterProtocol protocol) : base(protocol)
		{

		}

		public override string Name => "xdatecs-open-nonfiscal-receipt";

		public override byte GetCode()
		{
			return 0x26;
		}
	}
}
