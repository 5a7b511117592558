/*
 * Records a purchase as a refund receipt. It opens each receipt with the cancel data given at
 * construction, keeps only sales the base job would process that are also fiscal, and totals every
 * refund as cash with amount 0.
 */
using SyraRex.Protocols.Datecs;
using System.Collections.Generic;

namespace SyraRex.Jobs
{
    public class CancelPurchaseJob : RecordPurchaseJob
    {
        private Dictionary<string, object> cancelInfo;

        public CancelPurchaseJob(PrinterInfo info, ReceiptInfo[] receiptInfos, Dictionary<string, object> cancelInfo, bool skipLastStep)
            : base(info, receiptInfos, skipLastStep)
        {
            this.cancelInfo = cancelInfo;
        }

        protected override PrinterCommand OpenReceipt(IPrinterProtocol printerImpl, Dictionary<string, object> data)
        {
            // The per-receipt data argument is not used; the same cancelInfo is sent for every
            // receipt.
            return printerImpl.OpenRefundFiscalReceipt(cancelInfo);
        }

        protected override bool ShouldProcessSale(ReceiptInfo info)
        {
            return base.ShouldProcessSale(info) && info.IsFiscal;
        }

        protected override void CalculateTotal(IPrinterProtocol printerImpl, string paymentType, double totalReceiptAmount = 0)
        {
            printerImpl.CalculateTotal("cash", 0);
        }
    }
}
