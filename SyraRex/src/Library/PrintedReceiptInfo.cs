using System;
using System.Collections.Generic;
using System.IO;
using SyraRex;
using Newtonsoft.Json;

namespace Library
{
    /// <summary>
    /// Progress record for one receipt transaction, stored in a per-printer JSON log so an
    /// interrupted receipt can resume where it stopped.
    /// </summary>
    public class PrintedReceiptInfo
    {
        /// <summary>
        /// Not serialized; set by Get, so only instances obtained through Get save to the right
        /// printer's log.
        /// </summary>
        string printerSerialNumber;

        [JsonProperty]
        public string DocumentName { get; set; }

        [JsonProperty]
        public string DocumentDate { get; set; }

        [JsonProperty]
        public string TransactionId { get; set; }

        [JsonProperty]
        public bool IsReceiptOpen { get; set; }

        [JsonProperty]
        public bool IsReceiptClosed { get; set; }

        [JsonProperty]
        public bool IsDateTimeRetrieved { get; set; }

        [JsonProperty]
        public bool IsOperatorPrinted { get; set; }

        [JsonProperty]
        public bool ItemsPrinted { get; set; }

        [JsonProperty]
        public bool IsTotalCalculated { get; set; }

        [JsonProperty]
        public bool IsDocumentNameRetrieved { get; set; }

        /// <summary>
        /// -1 means no item has been printed yet; Reset restores this value.
        /// </summary>
        [JsonProperty]
        public int PrintedItemIndex { get; set; } = -1;

        public PrintedReceiptInfo (string transactionId)
        {
            TransactionId = transactionId;
        }

        public void Reset()
        {
            IsReceiptOpen = false;
            IsReceiptClosed = false;
            IsDateTimeRetrieved = false;
            IsOperatorPrinted = false;
            ItemsPrinted = false;
            IsTotalCalculated = false;
            IsDocumentNameRetrieved = false;
            PrintedItemIndex = -1;
        }

        /// <summary>
        /// Replaces the entry with the same TransactionId, or appends one, dropping the oldest when
        /// the log is at ReceiptLogLength, so with a length of 10 the eleventh new transaction
        /// evicts the first. A log that cannot be read is left as it is and nothing is saved.
        /// </summary>
        public void Save()
        {
            List<PrintedReceiptInfo> log = ReadReceiptLog(printerSerialNumber);
            if (log == null)
            {
                return;
            }

            int index = log.FindIndex(r => r.TransactionId == TransactionId);
            if (index == -1)
            {
                // A log longer than the limit, e.g. after the limit was lowered, is cut back to it.
                while (log.Count > 0 && log.Count >= PrintConfig.CurrentConfig.ReceiptLogLength)
                {
                    log.RemoveAt(0);
                }

                log.Add(this);
            } else
            {
                log[index] = this;
            }

            UpdateReceiptLog(log, printerSerialNumber);
        }

        /// <summary>
        /// Write failures are logged and swallowed, so Save never throws on disk errors and
        /// progress may silently go unsaved.
        /// </summary>
        void UpdateReceiptLog(List<PrintedReceiptInfo> log, string printerSerialNumber)
        {
            string jsonString = JsonConvert.SerializeObject(log);
            try
            {
                File.WriteAllText(CreateReceiptLogName(printerSerialNumber), jsonString);
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }
        }

        /// <summary>
        /// Returns an empty list when the file is missing or deserializes to null, and null when it
        /// cannot be read or parsed.
        /// </summary>
        static List<PrintedReceiptInfo> ReadReceiptLog(string printerSerialNumber)
        {
            List<PrintedReceiptInfo> log = new List<PrintedReceiptInfo>();
            string receiptLogPath = CreateReceiptLogName(printerSerialNumber);

            if (!File.Exists(receiptLogPath))
            {
                return log;
            }

            try
            {
                string jsonString = File.ReadAllText(receiptLogPath);
                log = JsonConvert.DeserializeObject<List<PrintedReceiptInfo>>(jsonString);
            }
            catch (Exception e)
            {
                Logger.LogError(e);
                return null;
            }

            if (log == null)
            {
                log = new List<PrintedReceiptInfo>();
            }
            return log;
        }

        private static string CreateReceiptLogName(string printerSerialNumber)
        {
            return $"{Logger.LogFileDir}/{printerSerialNumber}.log";
        }

        /// <summary>
        /// Always returns an instance; an unknown transaction gets a fresh record with every step
        /// unset.
        /// </summary>
        public static PrintedReceiptInfo Get(string transactionId, string printerSerialNumber)
        {
            List<PrintedReceiptInfo> log = ReadReceiptLog(printerSerialNumber) ?? new List<PrintedReceiptInfo>();
            PrintedReceiptInfo info = log.Find(r => r.TransactionId == transactionId);
            if (info == null)
            {
                info = new PrintedReceiptInfo(transactionId);
            }

            info.printerSerialNumber = printerSerialNumber;

            return info;
        }
    }
}
