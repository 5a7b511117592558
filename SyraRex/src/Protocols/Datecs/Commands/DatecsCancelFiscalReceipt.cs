/*
 * Defines the cancel-receipt command: a name and the code 0x3C, with no data override, so
 * everything else comes from PrinterCommand.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsCancelFiscalReceipt : PrinterCommand
    {
        public DatecsCancelFiscalReceipt(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "cancel-receipt";

        public override byte GetCode()
        {
            return 0x3C;
        }
    }
}
