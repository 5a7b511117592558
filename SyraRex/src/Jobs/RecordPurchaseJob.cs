/*
 * Prints a batch of purchase receipts and reports one progress event per transaction. Fiscal sales
 * can be resumed: a PrintedReceiptInfo record, looked up by transaction id and printer serial,
 * holds a flag for each step (open, date read, operator, items, total, close, document name).
 * Every step sets its flag and saves before the next one starts, so a rerun after a failure skips
 * whatever already reached the printer. A transaction whose record already has a document name is
 * not printed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace SyraRex.Jobs
{
    public class RecordPurchaseJob : BasePrinterJob
    {
        private ReceiptInfo[] receiptInfos;
        /// <summary>
        /// Format of DocumentDate, a 24-hour timestamp with seconds.
        /// </summary>
        private string dateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private string printerSerial = "";

        public RecordPurchaseJob(PrinterInfo info, ReceiptInfo[] receiptInfos, bool skipLastStep)
            : base(info)
        {
            this.receiptInfos = receiptInfos;
        }


        /// <summary>
        /// Virtual hook so a subclass can change how a new, non-old fiscal receipt is opened; the
        /// base opens a normal fiscal receipt.
        /// </summary>
        protected virtual PrinterCommand OpenReceipt(IPrinterProtocol printerImpl, Dictionary<string, object> data)
        {
            return printerImpl.OpenFiscalReceipt(data);
        }


        protected virtual void CalculateTotal(IPrinterProtocol printerImpl, string paymentType, double totalReceiptAmount = 0)
        {
            printerImpl.CalculateTotal(paymentType, totalReceiptAmount);
        }


        private void DoFiscalSale(IPrinterProtocol printerImpl, ReceiptInfo info, Library.PrintedReceiptInfo printedReceipt)
        {
            PrinterCommand command = null;
            // Written to the protocol's shared PrinterInfo before any command for this receipt is
            // sent.
            printerImpl.PrinterInfo.IsFiscalPrinter = info.IsFiscalPrinterReceipt;
            string printerSerialNumber = printerImpl.PrinterInfo.SerialNumber;

            // The amount is the whole receipt's, items sold before a resume included.
            double totalReceiptAmount = info.Receipts.Sum(receipt => receipt.ModifiedPrice * receipt.Quantity);

            // If the saved state says open but the printer reports no open fiscal receipt, the
            // saved progress is discarded and the receipt starts from scratch; a receipt saved as
            // closed is not open on the printer either, and only its document name is fetched.
            PrinterInfo initialProbe = printerImpl.Probe();
            if (printedReceipt.IsReceiptOpen && !printedReceipt.IsReceiptClosed && !initialProbe.IsFiscalReceiptOpen)
            {
                printedReceipt.Reset();
            }

            if (!printedReceipt.IsReceiptOpen)
            {
                if (info.IsOld)
                {
                    command = printerImpl.OpenOldFiscalReceipt(info.AdditionalData);
                }
                else
                {
                    command = OpenReceipt(printerImpl, info.AdditionalData);
                }

                // An empty reply counts as a failed open; throwing here leaves IsReceiptOpen
                // false, so a retry opens the receipt again.
                if(command.TextResponse == "")
                {
                    throw new PrinterCommandException(command);
                }

                printedReceipt.IsReceiptOpen = true;
                printedReceipt.Save();
            }

            // Read on every run, resumed or not; this clock value becomes DocumentDate once the
            // document name is fetched.
            DateTime dateTime = printerImpl.GetDateTime();
            printedReceipt.IsDateTimeRetrieved = true;
            printedReceipt.Save();

            if (!printedReceipt.IsOperatorPrinted)
            {
                printerImpl.PrintText(info.OperatorName, info.IsFiscal);
                printedReceipt.IsOperatorPrinted = true;
                printedReceipt.Save();
            }

            if (!printedReceipt.ItemsPrinted)
            {
                for (int i = 0; i < info.Receipts.Length; ++i)
                {
                    // PrintedItemIndex holds the last index sold. With 5 items and a saved index
                    // of 2, only items 3 and 4 are sold; for item 0 to be sold, the stored index
                    // must start below 0.
                    if (printedReceipt.PrintedItemIndex >= i)
                    {
                        continue;
                    }

                    Receipt receipt = info.Receipts[i];
                    printerImpl.Sale(receipt);
                    // Saved after each item, so a failure partway through the list resumes right
                    // after the last item sold instead of repeating it.
                    printedReceipt.PrintedItemIndex = i;
                    printedReceipt.Save();
                }

                printedReceipt.ItemsPrinted = true;
                printedReceipt.Save();
            }

            if (!printedReceipt.IsTotalCalculated)
            {
                CalculateTotal(printerImpl, info.PaymentType, totalReceiptAmount);
                printedReceipt.IsTotalCalculated = true;
                printedReceipt.Save();
            }

            if (!printedReceipt.IsReceiptClosed)
            {
                command = printerImpl.CloseFiscalReceipt();
                // An empty close reply is logged and thrown as a failure, leaving IsReceiptClosed
                // false so the next run tries to close again.
                if(command.TextResponse == "")
                {
                    Logger.LogEvent("Close fiscal receipt failed. Empty command response.");
                    throw new PrinterCommandException(command);
                }
                printedReceipt.IsReceiptClosed = true;
                printedReceipt.Save();
            }

            if (!printedReceipt.IsDocumentNameRetrieved)
            {
                // Setting DocumentName here is what makes ExecuteCore skip this transaction on any
                // later run.
                string documentName = printerImpl.GetLastDocumentName();
                printedReceipt.IsDocumentNameRetrieved = true;
                printedReceipt.DocumentName = documentName;
                printedReceipt.DocumentDate = dateTime.ToString(dateTimeFormat);
                printedReceipt.Save();
            }
        }


        /// <summary>
        /// Prints a non-fiscal receipt in one pass with no saved progress: the operator line, then
        /// every text line of every item, then it closes and fetches the last document name.
        /// </summary>
        private void DoNonFiscalSale(IPrinterProtocol printerImpl, ReceiptInfo info, out string documentName)
        {
            printerImpl.OpenNonFiscalReceipt(info.OperatorId, info.OperatorPassword);
            printerImpl.PrintText(info.OperatorName, info.IsFiscal);

            for (int i = 0; i < info.Receipts.Length; i += 1)
            {
                Receipt receipt = info.Receipts[i];
                string[] nonFiscalText = receipt.GetNonFiscalText();
                for (int j = 0; j < nonFiscalText.Length; j += 1)
                {
                    printerImpl.PrintText(nonFiscalText[j], info.IsFiscal);
                }
            }

            printerImpl.CloseNonFiscalReceipt();
            documentName = printerImpl.GetLastDocumentName();
        }


        protected virtual bool ShouldProcessSale(ReceiptInfo info)
        {
            // A transaction with no items is skipped but still reported as complete.
            return info.Receipts.Length != 0;
        }


        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            printerSerial = printerImpl.PrinterInfo.SerialNumber;

            foreach (ReceiptInfo receiptInfo in receiptInfos)
            {
                string progressStatus = "transaction-complete";

                string failureMessage = "";
                string stackTrace = "";
                // One record per transaction and printer serial, so the same transaction on
                // another printer keeps separate progress.
                Library.PrintedReceiptInfo printedReceiptInfo = Library.PrintedReceiptInfo.Get(receiptInfo.TransactionId, printerImpl.PrinterInfo.SerialNumber);

                try
                {
                    if (printedReceiptInfo.DocumentName == null && ShouldProcessSale(receiptInfo))
                    {
                        if (receiptInfo.IsFiscal)
                        {
                            this.DoFiscalSale(printerImpl, receiptInfo, printedReceiptInfo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown after it is recorded, so the remaining receipts of
                    // the batch are not processed.
                    progressStatus = "transaction-failed";
                    failureMessage = ex.Message;
                    stackTrace = ex.StackTrace;
                    Logger.LogError(ex);

                    throw ex;
                }
                finally
                {
                    // Runs on success, skip and failure alike, so each transaction reached
                    // produces exactly one progress event, sent before any exception leaves the
                    // loop.
                    Dictionary<string, object> progressData = new Dictionary<string, object>();
                    progressData["channel"] = GetChannel();
                    progressData["requestId"] = Id;
                    progressData["jobStatus"] = "progress";
                    progressData["event"] = progressStatus;
                    // Null when the document name was never retrieved, for example after a failure
                    // before the final step.
                    progressData["documentName"] = printedReceiptInfo.DocumentName;
                    progressData["documentDateTime"] = printedReceiptInfo.DocumentDate;
                    progressData["reason"] = failureMessage;
                    progressData["stackTrace"] = stackTrace;
                    progressData["transactionId"] = receiptInfo.TransactionId;
                    progressData["action"] = Action;
                    OnProgress(progressData);
                }
            }
        }
    }
}
