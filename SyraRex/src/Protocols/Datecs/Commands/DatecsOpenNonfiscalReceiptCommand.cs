namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsOpenNonfiscalReceiptCommand : PrinterCommand
    {
        public DatecsOpenNonfiscalReceiptCommand(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "open-nonfiscal-receipt";

        /// <summary>
        /// Decimal 38 opens a non-fiscal receipt and is paired with 39, which closes it.
        /// </summary>
        public override byte GetCode()
        {
            return 38;
        }
    }
}
