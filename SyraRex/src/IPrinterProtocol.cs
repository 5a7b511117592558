/*
 * Declares the operations a fiscal printer protocol offers to the jobs: reports, opening and
 * closing fiscal, refund and non-fiscal receipts, item sales, totals, cash import/export, clock
 * access, status decoding and raw command sending, plus a two-value language enum. Jobs receive an
 * implementation in ExecuteCore and drive it step by step through these calls.
 */
using System;
using System.Collections.Generic;
using SyraRex.Protocols;


namespace SyraRex
{
    public enum TLanguage
    {
        English = 0,
        Bulgarian = 1
    }

    public interface IPrinterProtocol
    {
        /// <summary>
        /// Settable, and RecordPurchaseJob writes IsFiscalPrinter on it before each fiscal sale.
        /// </summary>
        PrinterInfo PrinterInfo { get; set; }
        string GetPortName();

        void ZReport();
        void XReport();
        void ShortMonthlyReport(DateTime start, DateTime? end);
        void ShortYearlyReport(DateTime start, DateTime? end);
        void DetailedMonthlyReport(DateTime start, DateTime? end);
        void DetailedYearlyReport(DateTime start, DateTime? end);

        /// <summary>
        /// RecordPurchaseJob treats a returned command whose TextResponse is empty as a failed
        /// open.
        /// </summary>
        PrinterCommand OpenFiscalReceipt(Dictionary<string, object> args);
        PrinterCommand OpenOldFiscalReceipt(Dictionary<string, object> args);
        PrinterCommand CloseFiscalReceipt();
        PrinterCommand OpenRefundFiscalReceipt(Dictionary<string, object> args);
        PrinterCommand CreateRawCommand(RawCommandData data);
        void OpenNonFiscalReceipt(string operatorId, string operatorPassword);
        void CloseNonFiscalReceipt();
        void PrintText(string text, bool isFiscalText);
        void Sale(Receipt receiptInfo);
        void CalculateTotal(string paymentType, double totalReceiptAmount = 0);
        void ImportExport(double sum, string operatorId, string operatorPassword, string note);
        void DuplicateReceipt();
        void CancelReceipt();


        void SetDateTime(DateTime dateTime);
        DateTime GetDateTime();
        string GetLastDocumentName();
        PrinterInfo Probe(bool publishResults = false);
        List<string> GetHumanReadableErrors(byte[] statusBytes);
        List<string> GetStatusInfo(byte[] statusBytes);
        byte[] SendCommand(PrinterCommand command);
    }
}
