using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsOpenFiscalReceiptCommand : XDatecsCommand
	{
		public int operatorNumber;
		public string operatorPassword;
		public string unp;
		public string tillNumber;
		public string invoice;

		/// <summary>
		/// The invoice argument is ignored, and invoice is always the empty string.
		/// </summary>
		public XDatecsOpenFiscalReceiptCommand(XDatecsProtocol protocol, int operatorNumber, string operatorPassword, string unp, string tillNumber, string invoice = null) : base(protocol)
		{
			// If the values are the default from P1, create clean values for a P1 printer
			if (this.protocol.PrinterInfo.IsFiscalPrinter && operatorPassword == "1")
			{
				operatorPassword = "0000";
			}
			this.operatorNumber = operatorNumber;
			this.operatorPassword = operatorPassword;
			this.unp = unp;
			this.tillNumber = tillNumber;
			this.invoice = "";
		}

		public override string Name => "xdatecs-open-fiscal-receipt";

		protected virtual List<string> GetArgumentList()
		{
			// Without a UNP the till number moves to the third position.
			if (string.IsNullOrEmpty(unp))
			{
				return new List<string>() { operatorNumber.ToString(), operatorPassword, tillNumber };
			}
			else
			{
				return new List<string>() { operatorNumber.ToString(), operatorPassword, unp, tillNumber };
			}
		}

		public override string GetData()
		{
			var args = GetArgumentList();
			var argSerialized = string.Join("\t", args.ToArray());
			argSerialized = argSerialized + "\t" + invoice + "\t";
			return argSerialized;
		}


		public override byte GetCode()
		{
			return 0x30;
		}

		protected override bool ShouldFail()
		{
			// return false because in some corner cases fiscal printer might 
			// respond with error code 2F when printer is out of paper
			// we work around it on receiptprinter level
			return false;
		}
	}
}
