/*
 * Turns a Receipt line into sale data for code 0x31: the name, a mapped tax code, the price, the
 * quantity and an optional price-change modifier, all tab-separated. The constructor copies the
 * values and computes the modifier once. GetData joins the fields, and GetPublishDataCore hands
 * back the original Receipt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsRecordSaleCommand : XDatecsCommand
	{
		public string title;
		public int taxCd;
		public bool displayOnFiscalDevice;
		public double price;
		public double modifiedPrice;
		public int quantity;
		public string modifier;
		protected Receipt receiptInfo;

		public XDatecsRecordSaleCommand(XDatecsProtocol protocol, Receipt receiptInfo, bool displayOnFiscalDevice = false) : base(protocol)
		{
			title = receiptInfo.Name;
			this.taxCd = ResolveTaxRate(receiptInfo);

			price = receiptInfo.Price;
			modifiedPrice = receiptInfo.ModifiedPrice;
			quantity = receiptInfo.Quantity;
			// This must run after price, modifiedPrice and quantity are set, because getModifier
			// reads them.
			modifier = getModifier();

			this.displayOnFiscalDevice = displayOnFiscalDevice;
			this.receiptInfo = receiptInfo;
		}

		/// <summary>
		/// Maps tax rate 1 to 2, 2 to 1 and 3 to 4; any other rate throws.
		/// </summary>
		public static int ResolveTaxRate(Receipt receipt)
		{
			if (receipt.TaxRate == 1)
			{
				return 2; // print as B
			}
			else if (receipt.TaxRate == 2)
			{
				return 1; // print as A
			}
			else if (receipt.TaxRate == 3)
			{
				return 4; // print as D
			}
			else throw new InvalidOperationException($"Invalid tax rate: {receipt.TaxRate}. This is a bug, contact support.");
		}

		public override string Name => "record-sale";

		protected virtual string getAbsModifierSymbol()
		{
			return ";";
		}

		public override string GetData()
		{
			int titleLen = 72;

			// Titles over 72 characters are cut, and the title field itself is shortened.
			if (title.Length > titleLen)
			{
				title = title.Substring(0, titleLen);
			}

            // Quantity is an int printed with three decimals, so 2 becomes 2.000. The modifier is
            // followed by 0 and a tab.
            return title + "\t" + taxCd.ToString() + "\t" + string.Format(CultureInfo.InvariantCulture, "{0:F2}", price) + "\t" + string.Format(CultureInfo.InvariantCulture, "{0:F3}", quantity) + "\t" + modifier + "0\t";
		}


		protected string getModifier()
		{
			double interval = 0;
			string modifier = "";

			if (price != modifiedPrice)
			{
				if (modifiedPrice > price)
				{
					// For example, price 10, modified price 12 and quantity 2 give 24 - 20 = 4,
					// sent as 3, tab, 4.00, tab. The lower branch uses 4 in the same way.
					interval = Math.Abs(modifiedPrice) * quantity - price * quantity;
					modifier = "3" + "\t" + string.Format(CultureInfo.InvariantCulture, "{0:F2}", interval) + "\t";
				}
				else
				{
					interval = Math.Abs(price) * quantity - modifiedPrice * quantity;
					modifier = "4" + "\t" + string.Format(CultureInfo.InvariantCulture, "{0:F2}", interval) + "\t";
				}
			}
			else
			{
				// With no price change, the modifier slot still holds two empty tab-terminated
				// fields.
				modifier = "\t" + "\t";
			}
			return modifier;
		}

		protected override void GetPublishDataCore(Dictionary<string, object> data)
		{
			
			data["printedReceipt"] = receiptInfo;
		}

		public override byte GetCode()
		{
			return 0x31;
		}
	}
}
