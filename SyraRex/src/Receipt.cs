/*
 * One receipt line item read from JSON: name, quantity, price, modified price with its display
 * text, tax rate and a refund flag.
 */
using System;
using Newtonsoft.Json;

namespace SyraRex
{
    public class Receipt
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("price")]
        public double Price { get; set; }

        [JsonProperty("modifiedPrice")]
        public double ModifiedPrice { get; set; }

        [JsonProperty("modifiedPriceText")]
        public string ModifiedPriceText { get; set; }

        [JsonProperty("taxRate")]
        public int TaxRate { get; set; }

        /// <summary>
        /// Has no JsonProperty, so Newtonsoft uses the name isRefund as it stands.
        /// </summary>
        public bool isRefund { get; set; }

        /// <summary>
        /// Returns two lines; quantity 2 and name Coffee give "2x Coffee", followed by
        /// ModifiedPriceText.
        /// </summary>
        public string[] GetNonFiscalText()
        {
            return new String[] {
                String.Format("{0}x {1}", this.Quantity, this.Name),
                this.ModifiedPriceText
            };
        }
    }
}
