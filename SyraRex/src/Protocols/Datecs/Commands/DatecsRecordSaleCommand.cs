/*
 * Builds the Datecs record-sale line from a Receipt: name, tax letter, unit price, quantity and an
 * optional discount or surcharge. The constructor copies the receipt and signs the modified price,
 * and GetData turns that into a total difference over the quantity. The command code is 0x34 when
 * displayOnFiscalDevice is set and 0x31 otherwise, and the published data carries the source
 * receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsRecordSaleCommand : PrinterCommand
    {
        public String title;
        public String taxCd;
        public bool displayOnFiscalDevice;
        public double price;
        public int quantity;
        public double modifier;
        public string modifierType;
        protected Receipt receiptInfo;
        public DatecsRecordSaleCommand(IPrinterProtocol protocol, Receipt receiptInfo, bool displayOnFiscalDevice = false)
            : base(protocol)
        {
            // A modified price below the price is stored negative, so modifier differs from price
            // and a discount is written. For example, price 10 with ModifiedPrice 8 gives modifier
            // -8, while an unchanged price 10 gives 10 and no discount text.
            var modifierSign = 1;
            if (receiptInfo.ModifiedPrice < receiptInfo.Price)
            {
                modifierSign = -1;
            }
            title = receiptInfo.Name;
            taxCd = ResolveTaxRate(receiptInfo);
            price = receiptInfo.Price;
            quantity = receiptInfo.Quantity;
            modifier = receiptInfo.ModifiedPrice * modifierSign;
            modifierType = "abs";
            this.displayOnFiscalDevice = displayOnFiscalDevice;
            this.receiptInfo = receiptInfo;
        }

        /// <summary>
        /// Maps TaxRate 1, 2 and 3 to the Cyrillic letters Б, А and Г; any other rate throws
        /// InvalidOperationException.
        /// </summary>
        public static String ResolveTaxRate(Receipt receipt)
        {
            if (receipt.TaxRate == 1)
            {
                return "Б";
            }
            else if (receipt.TaxRate == 2)
            {
                return "А";
            }
            else if (receipt.TaxRate == 3)
            {
                return "Г";
            }
            else
            {
                throw new InvalidOperationException(string.Format("Invalid tax rate: {0}. This is a bug, contact support.", receipt.TaxRate));
            }
        }

        public override string Name => "record-sale";

        protected virtual string getAbsModifierSymbol()
        {
            return ";";
        }

        public override string GetData()
        {
            string discount = "";
            // modifier is overwritten with the line's total difference. For example, price 10,
            // quantity 3 and ModifiedPrice 12 give 36 - 30 = 6, written as ";6.00"; a discount
            // comes out negative. The constructor sets modifierType to "abs", and any other value
            // would use a comma prefix instead of getAbsModifierSymbol().
            if (price != modifier)
            {
                modifier = ((Math.Abs(modifier) * quantity) - (price * quantity));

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
            return title + "\t" + taxCd + string.Format(CultureInfo.InvariantCulture, "{0:F2}", price) + "*" + quantity.ToString() + discount;
        }

        /// <summary>
        /// Publishes the receipt this line was built from under the key printedReceipt.
        /// </summary>
        protected override void GetPublishDataCore(Dictionary<string, object> data)
        {
            data["printedReceipt"] = receiptInfo;
        }

        public override byte GetCode()
        {
            if (displayOnFiscalDevice)
            {
                return 0x34;
            }
            return 0x31;
        }

    }
}
