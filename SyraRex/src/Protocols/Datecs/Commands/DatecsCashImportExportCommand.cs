/*
 * Defines the cash import/export command, whose payload is the optional amount written with two
 * decimals in the invariant culture.
 */
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsCashImportExportCommand : PrinterCommand
    {
        public DatecsCashImportExportCommand(IPrinterProtocol protocol, double? amount = null) : base(protocol)
        {
            this.amount = amount;
        }

    
        private double? amount;
        public override string Name => "import-export";


        public override string GetData()
        {
            // For example, 150 gives "150.00" and -20.5 gives "-20.50", while a null amount gives
            // an empty payload.
            return amount != null ? string.Format(CultureInfo.InvariantCulture, "{0:F2}", amount) : "";
        }

        public override byte GetCode()
        {
            return 70;
        }
    }
}
