/*
 * Prints text using code 0x36 when isFiscalReceipt is true and 0x2A otherwise, sending the text
 * plus a tab as data. A null text sends just the tab.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsPrintTextCommand : XDatecsCommand
	{
		private string text;
		public bool isFiscalReceipt = true;

		public XDatecsPrintTextCommand(XDatecsProtocol protocol, string text, bool isFiscalReceipt) : base(protocol)
		{
			this.text = text;
			this.isFiscalReceipt = isFiscalReceipt;
		}

		public override byte GetCode()
		{
			if (isFiscalReceipt)
			{
				return 0x36;
			}
			else return 0x2A;
		}

		public override string Name => "xdatecs-print-text";

		public override string GetData()
		{
			return text + "\t";
		}
	}
}
