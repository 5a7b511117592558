/*
 * Builds the data for the total command (code 0x35): the paid-mode character and a tab, then, only
 * when an amount is given, that amount with two decimals in invariant culture and another tab.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsCalculateTotalCommand : XDatecsCommand
	{
		public char paidMode;
		public double? amount = null;
		public XDatecsCalculateTotalCommand(XDatecsProtocol protocol, char paidMode, double? amount = null) : base(protocol)
		{
			this.paidMode = paidMode;
			this.amount = amount;
		}

		public override string Name => "xdatecs-calculate-total";

		public override string GetData()
		{


			string argSerialized = paidMode + "\t";
			if (amount != null)
			{
				// For example, mode 0 with 12.5 gives 0, tab, 12.50, tab; a null amount leaves
				// only 0 and a tab.
				argSerialized += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", amount) + "\t";
			}
			return argSerialized;
		}


		public override byte GetCode()
		{
			return 0x35;
		}
	}
}
