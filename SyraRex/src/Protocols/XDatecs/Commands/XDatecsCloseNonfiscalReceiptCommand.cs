/*
 * Sends code 0x27. Because it derives from PrinterCommand, the XDatecsCommand frame building and
 * reply parsing do not apply to it.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsCloseNonfiscalReceiptCommand : PrinterCommand
	{
		public XDatecsCloseNonfiscalReceiptCommand(IPrinterProtocol protocol) : base(protocol)
		{

		}

		public override string Name => "xdatecs-close-nonfiscal-receipt";

		public override byte GetCode()
		{
			return 0x27;
		}
	}
}
