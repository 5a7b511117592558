/*
 * The Daisy form of the open-fiscal-receipt command. It passes an empty string as the Datecs
 * constructor's fifth argument and sends only the operator number, password and unp as arguments.
 */
using System.Collections.Generic;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyOpenFiscalReceiptCommand : DatecsOpenFiscalReceiptCommand
    {
        public DaisyOpenFiscalReceiptCommand(IPrinterProtocol protocol, int operatorNumber, string operatorPassword, string unp,
            string invoice = null) : base(protocol, operatorNumber, operatorPassword, unp, "", invoice)
        {
        }

        protected override List<string> GetArgumentList()
        {
            return new List<string>()
            {
                operatorNumber.ToString(), operatorPassword, unp
            };
        }
    }
}
