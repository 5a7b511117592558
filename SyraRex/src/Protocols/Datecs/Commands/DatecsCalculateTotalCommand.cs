/*
 * Builds the calculate-total payload: a tab, the one-character paid mode and, when an amount is
 * given, that amount with two decimals.
 */
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsCalculateTotalCommand : PrinterCommand
    {
        public DatecsCalculateTotalCommand(IPrinterProtocol protocol, char paidMode, double? amount = null) : base(protocol)
        {
            this.paidMode = paidMode;
            this.amount = amount;
        }

    
        public char paidMode;
        public double? amount = null;
        public override string Name => "calculate-total";


        public override string GetData()
        {
            string text = "\t" + this.paidMode.ToString();
            if(this.amount != null)
            {
                // The invariant culture keeps a dot as the decimal separator on any machine
                // locale. For example, mode 'P' with 12.5 gives "\tP12.50", and with no amount it
                // gives just "\tP".
                text += string.Format(CultureInfo.InvariantCulture, "{0:F2}", amount);
            }
            return text;
        }

        public override byte GetCode()
        {
            return 53;
        }
    }
}
