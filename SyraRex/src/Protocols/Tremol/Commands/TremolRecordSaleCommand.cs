/*
 * Tremol command 0x31 that records one receipt line. The line holds a 36-character name, the tax
 * code, price times quantity and, when the modified price differs, an absolute subtotal
 * adjustment.
 */
using System;
using System.Globalization;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolRecordSaleCommand : TremolCommand
    {
        private Receipt item;

        public TremolRecordSaleCommand(TremolProtocol protocol, Receipt item) : base(protocol)
        {
            this.item = item;
        }

        public override string Name
        {
            get { return "tremol-record-sale"; }
        }

        public override string GetData()
        {
            // The tax code comes from the Datecs resolver for the same Receipt.
            string taxCharCode = DatecsRecordSaleCommand.ResolveTaxRate(item);

            //subtotal modifier
            string subtotalModifier = "";
            double modAmount = item.ModifiedPrice;
            string modMode = "abs";

            if (item.Price != modAmount)
            {
                // Example: price 10, modified price 8 and quantity 3 give 8*3 - 10*3 = -6, sent as
                // :-6.00; equal prices send no modifier at all.
                modAmount = Math.Abs(modAmount) * item.Quantity - item.Price * item.Quantity;

                if (modMode == "abs")
                {
                    subtotalModifier = string.Format(CultureInfo.InvariantCulture, ":{0:F2}", modAmount);
                }
                else
                {
                    subtotalModifier = string.Format(CultureInfo.InvariantCulture, ",{0:F2}", modAmount);
                }
            }

            //name
            string itemName = "";

            // Longer names are cut and shorter ones padded with spaces, so the field is always
            // exactly 36 characters; a null Name throws.
            if (item.Name.Length > 36) //trim to 36 if more than 36
            {
                itemName = item.Name.Substring(0, 36);
            }
            else //pad right to the right length
            {
                itemName = item.Name.PadRight(36, ' ');
            }

            //rec command: Name;Tax;Price*Quantity:SubtotalValueToAddOrSubtract
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2:F2}*{3}{4}", itemName, taxCharCode, item.Price, item.Quantity, subtotalModifier);
        }

        public override byte GetCode()
        {
            return 0x31;
        }
    }
}
