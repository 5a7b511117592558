/*
 * The Daisy form of the sale line. It builds the same title, tax letter, price, quantity and
 * discount text as the Datecs base, with two differences: it writes $ before absolute discounts,
 * and refund lines print ModifiedPrice with no discount.
 */
using System;
using System.Globalization;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyRecordSaleCommand : DatecsRecordSaleCommand
    {
        public DaisyRecordSaleCommand(IPrinterProtocol protocol, Receipt receiptInfo, bool displayOnFiscalDevice = false)
            : base(protocol, receiptInfo, displayOnFiscalDevice)
        {

        }

        public override string GetData()
        {
            var output = "";
            string discount = "";
            // This follows the same discount rule as the base. For example, price 10, quantity 2
            // and modifier -8 give 8*2 - 10*2 = -4, written as "$-4.00".
            if (price != modifier)
            {
                modifier = (Math.Abs(modifier) * quantity) - (price * quantity);

                if (modifierType == "abs")
                {
                    discount = string.Format(CultureInfo.InvariantCulture, "{0}{1:F2}", getAbsModifierSymbol(), modifier);
                }
                else
                {
                    discount = string.Format(CultureInfo.InvariantCulture, ",{0:F2}", modifier);
                }

            }
            // Names are cut to 42 characters on fiscal printers and to 22 otherwise.
            int max_name_length = protocol.PrinterInfo.IsFiscalPrinter ? 42 : 22;
            if (title.Length > max_name_length)
            {
                title = title.Substring(0, max_name_length);
            }
            // Refund lines use ModifiedPrice as the unit price and drop any discount text computed
            // above.
            if (receiptInfo.isRefund)
            {
                output = title + "\t" + taxCd + string.Format(CultureInfo.InvariantCulture, "{0:F2}", receiptInfo.ModifiedPrice) + "*" + quantity.ToString();
            }
            else
            {
                output = title + "\t" + taxCd + string.Format(CultureInfo.InvariantCulture, "{0:F2}", price) + "*" + quantity.ToString() + discount;
            }
            return output;
        }

        protected override string getAbsModifierSymbol()
        {
            return "$";
        }
    }
}
