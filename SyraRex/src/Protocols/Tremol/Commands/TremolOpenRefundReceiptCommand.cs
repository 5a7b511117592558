/*
 * Tremol command 0x30, the same code used to open a fiscal receipt, here sent with extra fields to
 * open a refund receipt. The whole args dictionary is kept and read only in GetData. A missing
 * key, an unknown reason or a badly shaped date therefore surfaces when GetData runs, not at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolOpenRefundReceiptCommand : TremolCommand
    {
        private Dictionary<string, object> args;

        public TremolOpenRefundReceiptCommand(TremolProtocol protocol, Dictionary<string, object> data) : base(protocol)
        {
            args = data;
        }

        public override string Name
        {
            get { return "tremol-open-refund-receipt"; }
        }

        public override string GetData()
        {
            //format date and time as dd-MM-yy HH:mm:ss;
            DateTime date = DateTime.ParseExact(args["docDateTime"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            string formattedDate = date.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);

            string refundReasonPrinter = args["reason"].ToString();

            // Reasons map to digits 0, 1 and 2 for accident, cancel and discount; any other word
            // throws InvalidOperationException.
            if (refundReasonPrinter == "accident")
            {
                refundReasonPrinter = "0";
            }
            else if (refundReasonPrinter == "cancel")
            {
                refundReasonPrinter = "1";
            }
            else if (refundReasonPrinter == "discount")
            {
                refundReasonPrinter = "2";
            }
            else
            {
                throw new InvalidOperationException("Invalid refund reason: " + refundReasonPrinter);
            }

            // Field order is operatorId, password, 1, 1, @, reason digit, docNumber, date,
            // fmNumber, unp; a missing key throws KeyNotFoundException.
            return string.Join(";",
                args["operatorId"], args["operatorPassword"].ToString(), 1, 1, "@", refundReasonPrinter, args["docNumber"], formattedDate, args["fmNumber"], args["unp"]);
        }

        public override byte GetCode()
        {
            return 0x30;
        }
    }
}
