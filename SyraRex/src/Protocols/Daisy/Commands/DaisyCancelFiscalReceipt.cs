/*
 * The Datecs cancel-receipt command, reused for Daisy printers with its command code overridden to
 * 0x82.
 */
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyCancelFiscalReceipt : DatecsCancelFiscalReceipt
    {
        public DaisyCancelFiscalReceipt(IPrinterProtocol protocol) 
            : base(protocol)
        {
        }

        public override byte GetCode() => 0x82;
    }
}
