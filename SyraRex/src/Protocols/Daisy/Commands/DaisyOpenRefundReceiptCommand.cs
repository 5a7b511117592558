/*
 * Builds the Daisy payload for opening a refund receipt from the args dictionary and sends it with
 * command code 0x30. A missing key throws KeyNotFoundException from the dictionary indexer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyOpenRefundReceiptCommand : DatecsOpenRefundReceiptCommand
    {
        public DaisyOpenRefundReceiptCommand(IPrinterProtocol protocol, Dictionary<string, object> args) : base(protocol, args)
        {

        }

        public override string GetData()
        {
            // docDateTime must match yyyy-MM-dd HH:mm:ss exactly or ParseExact throws. It is
            // resent with a two-digit year and no seconds.
            var docDate = DateTime.ParseExact(args["docDateTime"].ToString(), "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
            var docDateTime = docDate.ToString("dd-MM-yy HH:mm", CultureInfo.InvariantCulture);

            string reason = args["reason"].ToString();
            // The reason words map to codes: cancel is 0, accident is 1 and discount is 2. Any
            // other value throws.
            if (reason == "accident")
            {
                reason = "1";
            }
            else if (reason == "cancel")
            {
                reason = "0";
            }
            else if (reason == "discount")
            {
                reason = "2";
            }
            else
            {
                throw new InvalidOperationException("Invalid refund reason: " + reason);
            }
            string docNumber = args["docNumber"].ToString();

            // The layout is operator id, password and unp; a tab; R plus the reason code, document
            // number and date; a tab; then fmNumber.
            return $"{args["operatorId"]},{args["operatorPassword"]},{args["unp"]}{"\t"}R{reason},{docNumber},{docDateTime}{"\t"}{args["fmNumber"]}";
        }

        public override byte GetCode()
        {
            return 0x30;
        }
    }
}
