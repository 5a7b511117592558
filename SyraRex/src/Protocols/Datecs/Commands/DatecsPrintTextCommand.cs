/*
 * Sends raw text unchanged. The command code is 0x36 when isFiscalReceipt is set and 0x2A
 * otherwise.
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsPrintTextCommand : PrinterCommand
    {
        private string text;

        /// <summary>
        /// The constructor always overwrites this initial true.
        /// </summary>
        public bool isFiscalReceipt = true;

        public DatecsPrintTextCommand(IPrinterProtocol protocol, String text, bool isFiscalReceipt)
            :base(protocol)
        {
            this.text = text;

            this.isFiscalReceipt = isFiscalReceipt;
        }

        public override byte GetCode()
        {
            if ( isFiscalReceipt ) {
                return 0x36;
            }
            return 0x2A;
        }

        public override string Name => "print-text";

        public override string GetData()
        {
            return text;
        }

    }
}
