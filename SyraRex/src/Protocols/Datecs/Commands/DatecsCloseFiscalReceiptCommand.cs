/*
 * Defines the close-fiscal-receipt command, code 56, with no payload of its own.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsCloseFiscalReceiptCommand : PrinterCommand
    {
        public DatecsCloseFiscalReceiptCommand(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "close-fiscal-receipt";

        public override byte GetCode()
        {
            return 56;
        }

        /// <summary>
        /// Returns false in place of the base class's failure decision; how PrinterCommand acts on
        /// that result is defined there.
        /// </summary>
        protected override bool ShouldFail()
        {
            return false;
        }
    }
}
