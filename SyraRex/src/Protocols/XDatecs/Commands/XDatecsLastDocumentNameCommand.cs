using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsLastDocumentNameCommand : XDatecsCommand
	{
		public XDatecsLastDocumentNameCommand(XDatecsProtocol protocol) : base(protocol)
		{

		}

		public override string Name => "xdatecs-last-document-name";

		public override byte GetCode()
		{
			return 0x4C;
		}

		/// <summary>
		/// Opening and closing a receipt also skip this check, so a paper-out error there is not
		/// raised as a failure.
		/// </summary>
		protected override bool ShouldFail()
		{
			// return false because in some corner cases fiscal printer might 
			// respond with error code 2F when printer is out of paper
			// we work around it on receiptprinter level
			return false;
		}
	}
}
