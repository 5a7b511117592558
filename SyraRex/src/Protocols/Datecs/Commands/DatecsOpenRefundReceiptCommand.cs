/*
 * Builds the payload for opening a refund receipt (code 0x2E) from a dictionary of named
 * arguments. GetData reformats the document date and maps the reason word to a code. It then joins
 * the fields in an order that depends on whether PrinterInfo reports a fiscal printer. A missing
 * key throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsOpenRefundReceiptCommand : PrinterCommand
    {

        protected Dictionary<string, object> args;

        public DatecsOpenRefundReceiptCommand(IPrinterProtocol protocol, Dictionary<string, object> args) : base(protocol)
        {
            this.args = args;
        }

        public override string Name => "open-refund-receipt";

        public override string GetData()
        {
            // docDateTime must match yyyy-MM-dd HH:mm:ss exactly, or ParseExact throws
            // FormatException. It is rewritten as day, month, two-digit year, hour, minute and
            // second with no separators.
            var dt = DateTime.ParseExact(args["docDateTime"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var dtStr = dt.ToString("ddMMyyHHmmss", CultureInfo.InvariantCulture);
            var reason = args["reason"].ToString();

            // accident, cancel and discount map to 0, 1, 2, or to E, R, T on a fiscal printer. Any
            // other reason throws InvalidOperationException.
            var reasonCodes = new[] { "0", "1", "2" };

            if (protocol.PrinterInfo.IsFiscalPrinter)
            {
                reasonCodes = new[] { "E", "R", "T" };
            }

            if (reason == "accident")
            {
                reason = reasonCodes[0];
            }
            else if (reason == "cancel")
            {
                reason = reasonCodes[1];
            }
            else if (reason == "discount")
            {
                reason = reasonCodes[2];
            }
            else
            {
                throw new InvalidOperationException("Invalid refund reason: " + reason);
            }

            var data = "";
            // On a fiscal printer the reason code is joined directly to docNumber, and unp appears
            // both before it and after it. Otherwise every value is its own field, and unp comes
            // before operatorPlaceId.
            if (protocol.PrinterInfo.IsFiscalPrinter)
            {
                data = $"{args["operatorId"]},{args["operatorPassword"]},{args["operatorPlaceId"]},{args["unp"]},{reason}{args["docNumber"]},{args["unp"]},{dtStr},{args["fmNumber"]}";

            }
            else
            {
                data = $"{args["operatorId"]},{args["operatorPassword"]},{args["unp"]},{args["operatorPlaceId"]},{reason},{args["docNumber"]},{dtStr},{args["fmNumber"]}";
            }

            return data;
        }

        public override byte GetCode()
        {
            return 0x2E;
        }
    }
}
