/*
 * Builds the comma-separated payload for opening a fiscal receipt (code 48). GetArgumentList picks
 * the field order from protocol.PrinterInfo.IsFiscalPrinter, and GetData appends the invoice, if
 * any, before joining. DatecsProtocol.OpenFiscalReceipt and OpenOldFiscalReceipt create and send
 * it.
 */
using System.Collections.Generic;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsOpenFiscalReceiptCommand : PrinterCommand
    {
        public int operatorNumber;
        public string operatorPassword;
        public string unp;
        public string tillNumber;
        public string invoice;

        public DatecsOpenFiscalReceiptCommand(IPrinterProtocol protocol, int operatorNumber, string operatorPassword, string unp, string tillNumber, string invoice=null) : base(protocol)
        {
            this.operatorNumber = operatorNumber;
            this.operatorPassword = operatorPassword;
            this.unp = unp;
            this.tillNumber = tillNumber;
            this.invoice = invoice;
        }

        public override string Name => "open-fiscal-receipt";


        /// <summary>
        /// protocol.PrinterInfo must already be set, as Probe does, or this throws
        /// NullReferenceException. A fiscal printer gets operator, password, till, unp, even when
        /// unp is empty. Otherwise unp comes before till and is dropped when null or empty. For
        /// example, operator 1, password "0000", unp "X" and till "1" give 1,0000,1,X on a fiscal
        /// printer and 1,0000,X,1 otherwise.
        /// </summary>
        protected virtual List<string> GetArgumentList()
        {
            if(protocol.PrinterInfo.IsFiscalPrinter)
            {
                return new List<string>() { operatorNumber.ToString(), operatorPassword, tillNumber,unp };
            }
            else
            {
                if(string.IsNullOrEmpty(unp))
                {
                    return new List<string>() { operatorNumber.ToString(), operatorPassword, tillNumber };
                }
                return new List<string>() { operatorNumber.ToString(), operatorPassword, unp, tillNumber };
            }
        }



        public override string GetData()
        {
            var args = GetArgumentList();
            
            // Only null skips the invoice; an empty string still adds a trailing empty field.
            if(invoice != null)
            {
                args.Add(invoice);
            }

            return string.Join(",", args.ToArray());
        }

        public override byte GetCode()
        {
            return 48;
        }

        protected override bool ShouldFail()
        {
            return false;
        }
    }
}
