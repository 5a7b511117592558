/*
 * Defines the duplicate-receipt command, with code 109 and the fixed payload "1"; nothing in it
 * varies per instance.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsDuplicateFiscalReceipt : PrinterCommand
    {
        public DatecsDuplicateFiscalReceipt(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "duplicate-receipt";

        public override byte GetCode()
        {
            return 109;
        }

        public override string GetData()
        {
            return "1";
        }
    }
}
