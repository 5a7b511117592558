/*
 * Builds the Eltrade command that opens a refund receipt. It reuses the Eltrade open command (code
 * 0x90) and appends refund details after its operator number and unp arguments. The constructor
 * copies four entries from the args dictionary as strings. GetArgumentList maps the reason word to
 * a printer letter and reformats the document date before appending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyraRex.Protocols.Eltrade.Commands
{
    public class EltradeOpenRefundReceiptCommand : EltradeOpenFiscalReceiptCommand
    {
        private string fmNumber;
        private string reason;
        private string docNum;
        private string dateTime;

        public EltradeOpenRefundReceiptCommand(IPrinterProtocol protocol, int operatorNumber, string unp, Dictionary<string, object> args) 
        : base(protocol, operatorNumber, unp)
        {
            // Each key must be present and non-null, or construction throws before anything is
            // sent.
            this.fmNumber = args["fmNumber"].ToString();
            this.reason = args["reason"].ToString();
            this.docNum = args["docNumber"].ToString();
            this.dateTime = args["docDateTime"].ToString();
        }
        
        protected override List<string> GetArgumentList()
        {
            var list = base.GetArgumentList();

            //reason
            //O - s greshka (документ, издаден по грешка);
            //R - анулиране (сторнира се приходен документ);
            //T – отстъпка (принтира се документ, след като е извършена продажба)"
            string reasonPrinter = null;
            if (reason == "accident")
            {
                reasonPrinter = "O";
            }
            else if (reason == "cancel")
            {
                reasonPrinter = "R";
            }
            else if (reason == "discount")
            {
                reasonPrinter = "T";
            }
            else
            {
                throw new InvalidOperationException("Invalid refund reason: " + reason);
            }

            // Only the exact pattern yyyy-MM-dd HH:mm:ss parses, otherwise FormatException; the
            // value is re-emitted with a literal T between date and time.
            DateTime parsedDate = DateTime.ParseExact(dateTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            // Appended after operator and unp, in this order: S, fmNumber, reason letter, docNum,
            // timestamp.
            list.AddRange(new[] {"S", fmNumber, reasonPrinter, docNum, parsedDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)});

            return list;
        }
    }
}
