/*
 * The Daisy variant of the Datecs protocol. It redefines which status and error bits are decoded,
 * reads a numeric error code from status byte 3, and swaps in Daisy command classes for opening
 * receipts, cancelling, sales and financial reports. It keeps one piece of state, isRefund:
 * OpenRefundFiscalReceipt sets it, OpenFiscalReceipt and OpenOldFiscalReceipt clear it, and Sale
 * copies it onto each receipt so that DaisyRecordSaleCommand formats refund lines. A receipt
 * therefore has to be opened before its sales are sent.
 */
using SyraRex.Protocols.Datecs;
using SyraRex.Protocols.Datecs.Commands;
using SyraRex.Protocols.Daisy.Commands;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;

namespace SyraRex.Protocols.Daisy
{
    public class DaisyProtocol : DatecsProtocol
    {
        /// <summary>
        /// Bit masks within the status bytes; the number after BYTE_ is the index of the status
        /// byte they test. The masks from here down to BYTE_4_FISCAL_MEMORY_WRITE_ERROR are listed
        /// by GetErrors.
        /// </summary>
        private const byte BYTE_0_PRINT_DEVICE_ERROR = 0x10;

        private const byte BYTE_0_DATE_TIME_NOT_SET = 0x04;

        private const byte BYTE_0_INVALID_COMMAND = 0x02;

        private const byte BYTE_0_SYNTAX_ERROR = 0x01;

        private const byte BYTE_1_WRONG_PASSWORD = 0x40;

        private const byte BYTE_1_CUTTER_ERROR = 0x20;

        private const byte BYTE_1_COMMAND_NOT_ALLOWED = 0x02;

        private const byte BYTE_2_NO_PAPER = 0x01;

        private const byte BYTE_2_NO_PAPER_KLEN = 0x04;

        private const byte BYTE_4_TAX_TERMINAL_PROBLEM = 0x02;

        private const byte BYTE_4_FISCAL_MEMORY_WRITE_ERROR = 0x01;

        /// <summary>
        /// The masks from here down are listed by GetStatuses. No mask for byte 3 appears in either
        /// list.
        /// </summary>
        private const byte BYTE_0_NO_EXTERNAL_DISPLAY = 0x08;

        private const byte BYTE_1_MEMORY_ZEROED = 0x04;

        private const byte BYTE_1_SUM_OVERFLOW = 0x01;

        private const byte BYTE_2_DOCUMENT_PRINT_ALLOWED = 0x40;

        private const byte BYTE_2_OPEN_NON_FISCAL_RECEIPT = 0x20;

        private const byte BYTE_2_LOW_PAPER_KLEN = 0x10;

        private const byte BYTE_2_OPEN_FISCAL_RECEIPT = 0x08;

        private const byte BYTE_2_LOW_PAPER = 0x02;

        private const byte BYTE_4_FISCAL_MEMORY_FULL = 0x10;

        private const byte BYTE_4_FISCAL_MEMORY_LOW = 0x08;

        private const byte BYTE_4_WRONG_ENTRY_IN_FISCAL_MEMORY = 0x04;

        private const byte BYTE_5_FISCAL_MEMORY_READY = 0x40;

        private const byte BYTE_5_INDIVIDUAL_NUMBER_SET = 0x20;

        private const byte BYTE_5_TAX_RATES_SET = 0x10;

        private const byte BYTE_5_FISCAL_MODE_SET = 0x08;

        private const byte BYTE_5_FISCAL_MEMORY_FULL = 0x01;

        /// <summary>
        /// Keyed by the codes 1 to 0x7E. The constructor leaves every text empty except the one for
        /// 0x07.
        /// </summary>
        private Dictionary<int, string> daisyErrors = new Dictionary<int, string>();
        /// <summary>
        /// Set when a refund receipt is opened and cleared when a fiscal receipt is opened, so the
        /// Sales in between are marked as refunds.
        /// </summary>
        public bool isRefund { get; set; }
        public DaisyProtocol(SerialPort port, string locale = "en")
            : base(port, locale)
        {
            // A byte counter works here because the bound 0x7E is below 255, so ++i never wraps.
            for (byte i = 1; i <= 0x7E; ++i)
            {
                daisyErrors[i] = "";
            }
            daisyErrors[0x07] = "Забранена команда.";
        }

        public override string Name => "Daisy";

        /// <summary>
        /// These are the informational bits. BYTE_4_FISCAL_MEMORY_FULL and
        /// BYTE_5_FISCAL_MEMORY_FULL share the value 0x10 and 0x01 respectively but test different
        /// bytes.
        /// </summary>
        protected override List<ProtocolStatusInfo> GetStatuses()
        {
            return new List<ProtocolStatusInfo>()
            {
                new ProtocolStatusInfo{ ByteIndex = 0, Code = BYTE_0_NO_EXTERNAL_DISPLAY, Text = "BYTE_0_NO_EXTERNAL_DISPLAY"},

                new ProtocolStatusInfo{ ByteIndex = 1, Code = BYTE_1_MEMORY_ZEROED, Text = "BYTE_1_MEMORY_ZEROED"},
                new ProtocolStatusInfo{ ByteIndex = 1, Code = BYTE_1_SUM_OVERFLOW, Text="BYTE_1_SUM_OVERFLOW"},

                new ProtocolStatusInfo{ByteIndex = 2, Code= BYTE_2_DOCUMENT_PRINT_ALLOWED, Text="BYTE_2_DOCUMENT_PRINT_ALLOWED"},
                new ProtocolStatusInfo{ByteIndex = 2, Code= BYTE_2_OPEN_NON_FISCAL_RECEIPT, Text="BYTE_2_OPEN_NON_FISCAL_RECEIPT"},
                new ProtocolStatusInfo{ByteIndex = 2, Code= BYTE_2_LOW_PAPER_KLEN, Text="BYTE_2_LOW_PAPER_KLEN"},
                new ProtocolStatusInfo{ByteIndex = 2, Code= BYTE_2_OPEN_FISCAL_RECEIPT, Text="BYTE_2_OPEN_FISCAL_RECEIPT"},
                new ProtocolStatusInfo{ByteIndex = 2, Code= BYTE_2_LOW_PAPER, Text="BYTE_2_LOW_PAPER"},

                new ProtocolStatusInfo{ByteIndex = 4, Code = BYTE_4_FISCAL_MEMORY_FULL, Text="BYTE_4_FISCAL_MEMORY_FULL"},
                new ProtocolStatusInfo{ByteIndex = 4, Code = BYTE_4_FISCAL_MEMORY_LOW, Text="BYTE_4_FISCAL_MEMORY_LOW"},
                new ProtocolStatusInfo{ByteIndex = 4, Code = BYTE_4_WRONG_ENTRY_IN_FISCAL_MEMORY, Text="BYTE_4_WRONG_ENTRY_IN_FISCAL_MEMORY"},

                new ProtocolStatusInfo{ByteIndex = 5, Code = BYTE_5_FISCAL_MEMORY_READY, Text="BYTE_5_FISCAL_MEMORY_READY"},
                new ProtocolStatusInfo{ByteIndex = 5, Code = BYTE_5_INDIVIDUAL_NUMBER_SET, Text="BYTE_5_INDIVIDUAL_NUMBER_SET"},
                new ProtocolStatusInfo{ByteIndex = 5, Code = BYTE_5_TAX_RATES_SET, Text="BYTE_5_TAX_RATES_SET"},
                new ProtocolStatusInfo{ByteIndex = 5, Code = BYTE_5_FISCAL_MODE_SET, Text="BYTE_5_FISCAL_MODE_SET"},
                new ProtocolStatusInfo{ByteIndex = 5, Code = BYTE_5_FISCAL_MEMORY_FULL, Text="BYTE_5_FISCAL_MEMORY_FULL"},
            };
        }

        /// <summary>
        /// These are the bits reported as errors. GetHumanReadableErrors turns whichever of them
        /// are set into their Text names.
        /// </summary>
        protected override List<ProtocolStatusInfo> GetErrors()
        {
            return new List<ProtocolStatusInfo>()
            {
                new ProtocolStatusInfo{ByteIndex = 0, Code = BYTE_0_PRINT_DEVICE_ERROR, Text="BYTE_0_PRINT_DEVICE_ERROR"},
                new ProtocolStatusInfo{ByteIndex = 0, Code = BYTE_0_DATE_TIME_NOT_SET, Text="BYTE_0_DATE_TIME_NOT_SET"},
                new ProtocolStatusInfo{ByteIndex = 0, Code = BYTE_0_INVALID_COMMAND, Text="BYTE_0_INVALID_COMMAND"},
                new ProtocolStatusInfo{ByteIndex = 0, Code = BYTE_0_SYNTAX_ERROR, Text="BYTE_0_SYNTAX_ERROR"},

                new ProtocolStatusInfo{ByteIndex = 1, Code = BYTE_1_WRONG_PASSWORD, Text="BYTE_1_WRONG_PASSWORD"},
                new ProtocolStatusInfo{ByteIndex = 1, Code = BYTE_1_CUTTER_ERROR, Text="BYTE_1_CUTTER_ERROR"},
                new ProtocolStatusInfo{ByteIndex = 1, Code = BYTE_1_COMMAND_NOT_ALLOWED, Text="BYTE_1_COMMAND_NOT_ALLOWED"},

                new ProtocolStatusInfo{ByteIndex = 2, Code = BYTE_2_NO_PAPER, Text="BYTE_2_NO_PAPER"},
                new ProtocolStatusInfo{ByteIndex = 2, Code = BYTE_2_NO_PAPER_KLEN, Text="BYTE_2_NO_PAPER_KLEN"},

                new ProtocolStatusInfo{ByteIndex = 4, Code = BYTE_4_TAX_TERMINAL_PROBLEM, Text="BYTE_4_TAX_TERMINAL_PROBLEM"},
                new ProtocolStatusInfo{ByteIndex = 4, Code = BYTE_4_FISCAL_MEMORY_WRITE_ERROR, Text="BYTE_4_FISCAL_MEMORY_WRITE_ERROR"}
            };
        }

        /// <summary>
        /// Names the set error bits through GetStatusStrings, then reads the low seven bits of
        /// status byte 3 as an error number. For example, 0x87 gives 7, which is looked up as the
        /// resource DAISY_ERROR_7 for this protocol's locale; if no text is found, "Daisy error: 7"
        /// is added instead. A byte 3 of 0 or 0x80 adds nothing. statusBytes must hold at least
        /// four bytes.
        /// </summary>
        public override List<String> GetHumanReadableErrors(byte[] statusBytes)
        {
            var byte3noMSB = (byte)(statusBytes[3] & 0x7f);
            var statusStrings = GetStatusStrings(statusBytes, GetErrors());
            if (byte3noMSB > 0)
            {
                string str = DorterelPrinter.Resources.GetString("DAISY_ERROR_" + byte3noMSB, this.Name, new CultureInfo(locale));
                if (string.IsNullOrEmpty(str))
                {
                    str = "Daisy error: " + byte3noMSB;
                }
                statusStrings.Add(str);
            }
            return statusStrings;
        }

        public override void CancelReceipt()
        {
            SendCommand(new DaisyCancelFiscalReceipt(this));
        }

        /// <summary>
        /// A missing operatorPassword or operatorId key throws, and operatorId must parse as an
        /// int. If reading the password or CreateUnp throws, isRefund keeps its old value, because
        /// it is cleared only after them.
        /// </summary>
        public override PrinterCommand OpenFiscalReceipt(Dictionary<string, object> args)
        {
            string operatorPassword = args["operatorPassword"].ToString();
            string unp = CreateUnp(args);
            isRefund = false;

            var command = new DaisyOpenFiscalReceiptCommand(this, int.Parse(args["operatorId"].ToString()), operatorPassword, unp);
            SendCommand(command);

            return command;
        }

        /// <summary>
        /// The flag is set before the command is sent, so it stays set even if sending throws.
        /// </summary>
        public override PrinterCommand OpenRefundFiscalReceipt(Dictionary<string, object> args)
        {
            isRefund = true;

            var command = new DaisyOpenRefundReceiptCommand(this, args);

            SendCommand(command);

            return command;
        }

        /// <summary>
        /// Clears the refund flag, then defers to the Datecs implementation.
        /// </summary>
        public override PrinterCommand OpenOldFiscalReceipt(Dictionary<string, object> args)
        {
            isRefund = false;
            return base.OpenOldFiscalReceipt(args);
        }

        /// <summary>
        /// Monthly and yearly detailed reports send the same Daisy command, whose GetData always
        /// sends a full date range.
        /// </summary>
        public override void DetailedMonthlyReport(DateTime start, DateTime? end)
        {
            DetailedYearlyReport(start, end);
        }

        public override void DetailedYearlyReport(DateTime start, DateTime? end)
        {
            DaisyDetailedFinancialReportCommand command = new DaisyDetailedFinancialReportCommand(this, start, end);
            SendCommand(command);
        }

        /// <summary>
        /// Like the detailed reports, the short monthly and yearly reports share one command.
        /// </summary>
        public override void ShortMonthlyReport(DateTime start, DateTime? end)
        {
            ShortYearlyReport(start, end);
        }

        public override void ShortYearlyReport(DateTime start, DateTime? end)
        {
            DaisyShortFinancialReportCommand command = new DaisyShortFinancialReportCommand(this, start, end);
            SendCommand(command);
        }

        /// <summary>
        /// Only sets receipt.isRefund while a refund is open; it never clears a flag the receipt
        /// already carries.
        /// </summary>
        public override void Sale(Receipt receipt)
        {
            if (isRefund) receipt.isRefund = true;
            var command = new DaisyRecordSaleCommand(this, receipt);
            SendCommand(command);
        }

        protected override string GetSerialNumberPrefix() => "dy";
    }
}
