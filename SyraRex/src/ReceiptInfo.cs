/*
 * JSON model of a whole receipt: its line items, payment type, free-form additional data,
 * transaction id, fiscal flags and operator details.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SyraRex
{
    public class ReceiptInfo
    {
        /// <summary>
        /// The JSON key is items while the property is Receipts; each element is one line item.
        /// </summary>
        [JsonProperty("items")]
        public Receipt[] Receipts { get; set; }

        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("additionalData")]
        public Dictionary<string, object> AdditionalData { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("isFiscal")]
        public bool IsFiscal { get; set; }

        [JsonProperty("isFiscalPrinterReceipt")]
        public bool IsFiscalPrinterReceipt { get; set; }

        [JsonProperty("isOld")]
        public bool IsOld { get; set; }
        
        [JsonProperty("operatorName")]
        public string OperatorName { get; set; }

        [JsonProperty("operatorId")]
        public string OperatorId { get; set; }

        [JsonProperty("operatorPassword")]
        public string OperatorPassword { get; set; }
    }
}
