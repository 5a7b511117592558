/*
 * Serializes a cash-in or cash-out for code 0x46 as a direction digit and an unsigned two-decimal
 * amount, each followed by a tab.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsCashImportExportCommand : XDatecsCommand
	{
		private double? amount;

		public XDatecsCashImportExportCommand(XDatecsProtocol protocol, double? amount = null) : base(protocol)
		{
			this.amount = amount;
		}

		public override string Name => "xdatecs-import-export";

		public override string GetData()
		{
			string direction = "0";
			double? sum = amount;
			// A negative amount sets direction 1 and is negated, so -25.5 gives 1, tab, 25.50,
			// tab. A null amount compares false here and yields 0, tab, tab.
			if (amount < 0)
			{
				direction = "1";
				sum *= -1;
			}
			var formattedAmount = sum != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", sum) : "";
			return direction + "\t" + formattedAmount + "\t";
		}

		public override byte GetCode()
		{
			return 0x46;
		}
	}
}
