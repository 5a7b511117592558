using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsCloseFiscalReceiptCommand : XDatecsCommand
	{
		public XDatecsCloseFiscalReceiptCommand(XDatecsProtocol protocol) : base(protocol)
		{
		}

		public override string Name => "xdatecs-close-fiscal-receipt";

		public override byte GetCode()
		{
			return 0x38;
		}

		/// <summary>
		/// Failures on close are not raised here, and the status check happens elsewhere.
		/// </summary>
		protected override bool ShouldFail()
		{
			// return false because fiscal printer throws when signing 
			// a naked Z report and this helps us work around it on the UI level
			return false;
		}

	}
}
