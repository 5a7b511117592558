/*
 * Adapts the Datecs open-fiscal-receipt command for Eltrade printers: the command code becomes
 * 0x90 and the argument list shrinks to just the operator number followed by unp.
 */
using System.Collections.Generic;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Eltrade.Commands
{
    public class EltradeOpenFiscalReceiptCommand : DatecsOpenFiscalReceiptCommand
    {
        public EltradeOpenFiscalReceiptCommand(IPrinterProtocol protocol, int operatorNumber, string unp) : base(protocol, operatorNumber, "", unp, "1", null)
        {
        }

        public override byte GetCode()
        {
            return 0x90;
        }

        protected override List<string> GetArgumentList()
        {
            return new List<string>() {operatorNumber.ToString(), unp};
        }
    }
}
