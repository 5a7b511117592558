/*
 * Defines the close-nonfiscal-receipt command: only its name and code 39, with payload and reply
 * handling left to PrinterCommand.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsCloseNonfiscalReceiptCommand : PrinterCommand
    {
        public DatecsCloseNonfiscalReceiptCommand(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "close-nonfiscal-receipt";

        public override byte GetCode()
        {
            return 39;
        }
    }
}
