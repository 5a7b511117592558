/*
 * Specialises the Datecs protocol for Eltrade printers. It swaps in the Eltrade open and refund
 * receipt commands, an Eltrade payment-letter table and the ed serial-number prefix. Each open
 * method builds its command from the args dictionary, sends it at once through the inherited
 * SendCommand, and returns it so callers can read the response.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using SyraRex.Protocols.Datecs;
using SyraRex.Protocols.Eltrade.Commands;

namespace SyraRex.Protocols.Eltrade
{
    public class EltradeProtocol : DatecsProtocol
    {
        public EltradeProtocol(SerialPort port, string locale = "en") : base(port, locale)
        {
        }

        public override PrinterCommand OpenFiscalReceipt(Dictionary<string, object> args)
        {
            string unp = CreateUnp(args);
            // operatorId must hold integer text, or Int32.Parse throws before anything is sent.
            int operatorID = Int32.Parse(args["operatorId"].ToString());

            var command = new EltradeOpenFiscalReceiptCommand(this, operatorID, unp);
            SendCommand(command);

            return command;
        }

        protected override char TranslatePaymentType(string paymentType, string protocolName)
        {
            if (paymentType == "cash")
            {
                return 'P';
            }

            if (paymentType == "card")
            {
                return 'L';
            }

            if (paymentType == "check")
            {
                return 'N';
            }

            if (paymentType == "voucher")
            {
                return 'C';
            }

            if (paymentType == "cash_on_delivery")
            {
                return 'R';
            }

            // Unlisted types fall through to the Datecs table, passing this protocol's Name rather
            // than the protocolName argument.
            return base.TranslatePaymentType(paymentType, this.Name);
        }

        public override PrinterCommand OpenRefundFiscalReceipt(Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            // Unlike OpenFiscalReceipt, the refund takes unp from args instead of creating one
            // with CreateUnp.
            string unp = args["unp"].ToString();

            var cmd = new EltradeOpenRefundReceiptCommand(this, Int32.Parse(operatorId), unp, args);
            SendCommand(cmd);

            return cmd;
        }
            
        protected override string GetSerialNumberPrefix() { return "ed"; }

        public override string Name
        {
            get { return "Eltrade"; }
        }
    }
}
