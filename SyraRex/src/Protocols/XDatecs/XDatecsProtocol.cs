/*
 * Drives a fiscal printer over a serial port in the XDatecs dialect of the Datecs protocol, with
 * one override per printer operation. Each operation builds an XDatecs command object and passes
 * it to SendCommand. SendCommand writes the serialized bytes, reads the reply up to ETX or NAK,
 * and hands the bytes back to the command to deserialize. Status bytes are read through two tables
 * of bit masks, one for informational statuses and one for errors, and matched texts are looked up
 * by locale. Probe identifies the device and fills PrinterInfo, which CreateUnp later reads for
 * the serial number. The report methods share the period field to work out a missing end date.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

using static SyraRex.DorterelPrinter;

namespace SyraRex.Protocols.XDatecs
{
    using Datecs;
    using Commands;

    /// <summary>
    /// Protocol class that maps the base printer operations onto XDatecs command classes and uses
    /// the shared SendCommand framing for every exchange.
    /// </summary>
    public class XDatecsProtocol : DatecsProtocol
    {
        /// <summary>
        /// ETX marks the end of a normal reply and is kept as the last byte of the buffer. NAK ends
        /// the read as an error and is not stored.
        /// </summary>
        private const byte ETX = 0x03;
        private const byte NAK = 0x15;

        /// <summary>
        /// Each ERROR_n_ constant is a bit mask that only has meaning within status byte n. The
        /// same value appears under different bytes, for example 0x40 in byte 0 and in byte 1, so a
        /// mask must always be paired with its ByteIndex.
        /// </summary>
        private const byte ERROR_0_PRINTER_HATCH_OPEN = 0x40;
        private const byte ERROR_0_PRINTING_DEVICE_FAULT = 0x10;
        private const byte ERROR_0_DATE_TIME_NOT_SET = 0x04;
        private const byte ERROR_0_INVALID_COMMAND_CODE = 0x02;
        private const byte ERROR_0_COMMAND_SYNTAX_ERROR = 0x01;
        /// <summary>
        /// 0xA1 includes the 0x01 bit, so a byte that matches this mask also matches
        /// ERROR_0_COMMAND_SYNTAX_ERROR, and both texts are reported.
        /// </summary>
        private const byte ERROR_0_COMMAND_GENERAL_ERROR = 0xA1;

        private const byte ERROR_1_TAX_TERMINAL_UNRESPONSIVE = 0x40;
        private const byte ERROR_1_COMMAND_NOT_ALLOWED = 0x02;

        private const byte ERROR_2_NO_PAPER = 0x01;

        private const byte ERROR_4_FISCAL_MEMORY_WRITE_ERROR = 0x01;
        private const byte ERROR_4_FISCAL_MEMORY_FULL = 0x10;

        private const byte ERROR_5_FISCAL_MEMORY_READ_ERROR = 0x20;

        /// <summary>
        /// The masks from here down feed GetStatuses and describe printer state rather than
        /// failures. The one exception is ERROR_1_SUM_OVERFLOW, which GetErrors also lists.
        /// </summary>
        private const byte ERROR_0_DISPLAY_DISCONNECTED = 0x08;

        private const byte ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN = 0x20;
        private const byte ERROR_1_OPEN_REFUND_RECEIPT = 0x10;
        private const byte ERROR_1_BATTERY_LOW = 0x08;
        private const byte ERROR_1_ZEROED_OPERATING_MEMORY = 0x04;
        private const byte ERROR_1_SUM_OVERFLOW = 0x01;

        private const byte ERROR_2_OPEN_NONFISCAL_RECEIPT = 0x20;
        /// <summary>
        /// Probe also reads this mask, from byte 2 of the diagnostics status, to set
        /// PrinterInfo.IsFiscalReceiptOpen.
        /// </summary>
        private const byte ERROR_2_OPEN_FISCAL_RECEIPT = 0x08;
        private const byte ERROR_2_LOW_PAPER = 0x02;

        private const byte ERROR_4_PRINTING_HEAD_OVERHEATED = 0x40;
        private const byte ERROR_4_FISCAL_MEMORY_LOW = 0x08;
        private const byte ERROR_4_INDIVIDUAL_NUMBER_SET = 0x04;
        private const byte ERROR_4_EIK_SET = 0x02;

        private const byte ERROR_5_LAST_MEMORY_WRITE_UNSUCCESSFUL = 0x04;
        private const byte ERROR_5_TAX_RATES_SET = 0x10;
        private const byte ERROR_5_FISCAL_MODE_SET = 0x08;
        private const byte ERROR_5_LAST_MEMORY_FORMATTED = 0x02;
        private const byte ERROR_5_LAST_MEMORY_READ_ONLY = 0x01;

        /// <summary>
        /// A filler byte that the printer may send while a reply is pending. SendCommand discards
        /// it and reads on.
        /// </summary>
        private const byte CONTINUE = 0x16;

        /// <summary>
        /// Holds the period of the most recent periodic report, either "month" or "year". Each
        /// report method passes it on to GetReportEndDate.
        /// </summary>
        private string period = "month";

        /// <summary>
        /// The locale passed to the base constructor is later copied onto every command and used to
        /// build the culture for status texts.
        /// </summary>
        public XDatecsProtocol(SerialPort port, string locale = "en") : base(port, locale)
        {
        }

        public override string Name { get => "XDatecs"; }

        /// <summary>
        /// ERROR_1_SUM_OVERFLOW is listed both here and among the errors, so it shows up in both
        /// lists.
        /// </summary>
        protected override List<ProtocolStatusInfo> GetStatuses()
        {
            // A new list is built on every call. No entry checks byte 3, so bits in that byte are
            // never reported.
            return new List<ProtocolStatusInfo>
            {
                new ProtocolStatusInfo() { Code = ERROR_0_DISPLAY_DISCONNECTED, Text = "ERROR_0_DISPLAY_DISCONNECTED", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN, Text = "ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_OPEN_REFUND_RECEIPT, Text = "ERROR_1_OPEN_REFUND_RECEIPT", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_BATTERY_LOW, Text = "ERROR_1_BATTERY_LOW", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_ZEROED_OPERATING_MEMORY, Text = "ERROR_1_ZEROED_OPERATING_MEMORY", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_SUM_OVERFLOW, Text = "ERROR_1_SUM_OVERFLOW", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_2_OPEN_NONFISCAL_RECEIPT, Text = "ERROR_2_OPEN_NONFISCAL_RECEIPT", ByteIndex = 2 },
                new ProtocolStatusInfo() { Code = ERROR_2_OPEN_FISCAL_RECEIPT, Text= "ERROR_2_OPEN_FISCAL_RECEIPT", ByteIndex = 2 },
                new ProtocolStatusInfo() { Code = ERROR_2_LOW_PAPER, Text= "ERROR_2_LOW_PAPER", ByteIndex = 2 },
                new ProtocolStatusInfo() { Code = ERROR_4_PRINTING_HEAD_OVERHEATED, Text = "ERROR_4_PRINTING_HEAD_OVERHEATED", ByteIndex = 4 },
                new ProtocolStatusInfo() { Code = ERROR_4_FISCAL_MEMORY_LOW, Text = "ERROR_4_FISCAL_MEMORY_LOW", ByteIndex = 4 },
                new ProtocolStatusInfo() { Code = ERROR_4_INDIVIDUAL_NUMBER_SET, Text= "ERROR_4_INDIVIDUAL_NUMBER_SET", ByteIndex = 4 },
                new ProtocolStatusInfo() { Code = ERROR_4_EIK_SET, Text = "ERROR_4_EIK_SET", ByteIndex = 4 },
                new ProtocolStatusInfo() { Code = ERROR_5_LAST_MEMORY_WRITE_UNSUCCESSFUL, Text = "ERROR_5_LAST_MEMORY_WRITE_UNSUCCESSFUL", ByteIndex = 5 },
                new ProtocolStatusInfo() { Code = ERROR_5_TAX_RATES_SET, Text = "ERROR_5_TAX_RATES_SET", ByteIndex = 5 },
                new ProtocolStatusInfo() { Code = ERROR_5_FISCAL_MODE_SET, Text = "ERROR_5_FISCAL_MODE_SET", ByteIndex = 5 },
                new ProtocolStatusInfo() { Code = ERROR_5_LAST_MEMORY_FORMATTED, Text = "ERROR_5_LAST_MEMORY_FORMATTED", ByteIndex = 5 },
                new ProtocolStatusInfo() { Code = ERROR_5_LAST_MEMORY_READ_ONLY, Text = "ERROR_5_LAST_MEMORY_READ_ONLY", ByteIndex = 5 }
            };
        }

        /// <summary>
        /// Errors are checked with an all-bits match per byte index. ERROR_0_COMMAND_GENERAL_ERROR
        /// spans several bits, so it counts only when all of them are set.
        /// </summary>
        protected override List<ProtocolStatusInfo> GetErrors()
        {
            // As with the statuses, no entry refers to byte 3.
            return new List<ProtocolStatusInfo>
            {
                new ProtocolStatusInfo() { Code = ERROR_0_PRINTER_HATCH_OPEN, Text = "ERROR_0_PRINTER_HATCH_OPEN", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_0_PRINTING_DEVICE_FAULT, Text = "ERROR_0_PRINTING_DEVICE_FAULT", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_0_DATE_TIME_NOT_SET, Text = "ERROR_0_DATE_TIME_NOT_SET", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_0_INVALID_COMMAND_CODE, Text = "ERROR_0_INVALID_COMMAND_CODE", ByteIndex = 0},
                new ProtocolStatusInfo() { Code = ERROR_0_COMMAND_SYNTAX_ERROR, Text = "ERROR_0_COMMAND_SYNTAX_ERROR", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_0_COMMAND_GENERAL_ERROR, Text = "ERROR_0_COMMAND_GENERAL_ERROR", ByteIndex = 0 },
                new ProtocolStatusInfo() { Code = ERROR_1_TAX_TERMINAL_UNRESPONSIVE, Text = "ERROR_1_TAX_TERMINAL_UNRESPONSIVE", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_COMMAND_NOT_ALLOWED, Text = "ERROR_1_COMMAND_NOT_ALLOWED", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_1_SUM_OVERFLOW, Text = "ERROR_1_SUM_OVERFLOW", ByteIndex = 1 },
                new ProtocolStatusInfo() { Code = ERROR_2_NO_PAPER, Text = "ERROR_2_NO_PAPER", ByteIndex = 2 },
                new ProtocolStatusInfo() { Code = ERROR_4_FISCAL_MEMORY_FULL, Text = "ERROR_4_FISCAL_MEMORY_FULL", ByteIndex = 4 },
                new ProtocolStatusInfo() { Code = ERROR_4_FISCAL_MEMORY_WRITE_ERROR, Text = "ERROR_4_FISCAL_MEMORY_WRITE_ERROR", ByteIndex = 4},
                new ProtocolStatusInfo() { Code = ERROR_5_FISCAL_MEMORY_READ_ERROR, Text = "ERROR_5_FISCAL_MEMORY_READ_ERROR", ByteIndex = 5}
            };
        }

        /// <summary>
        /// Only the error table is used, so informational statuses never appear here. The list is
        /// empty when no error mask fully matches.
        /// </summary>
        public override List<string> GetHumanReadableErrors(byte[] statusBytes)
        {
            return GetStatusStrings(statusBytes, GetErrors());
        }

        /// <summary>
        /// The statusBytes array must be longer than the largest ByteIndex, which is 5. Texts come
        /// from resources in the protocol's locale.
        /// </summary>
        protected List<string> GetStatusStrings(byte[] statusBytes, List<ProtocolStatusInfo> infos)
        {
            List<string> statuses = new List<string>();

            foreach (ProtocolStatusInfo info in infos)
            {
                // With byte 0 equal to 0x21, the 0x01 mask matches because 0x21 & 0x01 is 0x01.
                // The 0xA1 mask does not match, because 0x21 & 0xA1 is 0x21, not 0xA1.
                if (this.IsSet(statusBytes[info.ByteIndex], info.Code))
                {
                    // The culture is built again for each matched entry. An unknown locale name
                    // makes the CultureInfo constructor throw CultureNotFoundException.
                    var culture = new System.Globalization.CultureInfo(this.locale);
                    // The Text value serves as the resource key, passed together with the protocol
                    // name and the culture.
                    var realErrror = Resources.GetString(info.Text, this.Name, culture);
                    statuses.Add(realErrror);
                }
            }

            return statuses;
        }

        /// <summary>
        /// Same all-bits test as isByteOn, but applied to a single status byte that has already
        /// been selected.
        /// </summary>
        private bool IsSet(byte statusBits, byte errorCode)
        {
            return (statusBits & errorCode) == errorCode;
        }

        /// <summary>
        /// This protocol adds nothing before serialization. SendCommand still calls this hook, so a
        /// subclass can override it.
        /// </summary>
        protected override void PrepareCommand(PrinterCommand command)
        {

        }

        /// <summary>
        /// Takes only XDatecsCommand instances; any other type fails the cast. Reads until ETX,
        /// skipping CONTINUE bytes. A NAK ends the read without adding ETX, and whatever was
        /// gathered is still parsed.
        /// </summary>
        public override byte[] SendCommand(PrinterCommand commandObject)
        {
            // The cast runs before anything is written. A command of another type throws
            // InvalidCastException and the port is left untouched.
            var command = (XDatecsCommand)commandObject;
            PrepareCommand(commandObject);
            // The locale must be set before Serialize so that serialization sees it.
            commandObject.Locale = this.locale;
            var data = commandObject.Serialize();
            var buffer = new List<byte>();

            // There is no timeout handling here. ReadByte blocks or throws as the port is
            // configured.
            this.port.Write(data, 0, data.Length);
            // ReadByte returns an int, and the cast to byte keeps its low 8 bits.
            byte b = (byte)this.port.ReadByte();

            while (b != ETX)
            {
                if (b == CONTINUE) // continue, keep reading bytes
                {
                    b = (byte)this.port.ReadByte();
                    continue;
                }

                if (b == NAK) // error byte received instead of ETX
                {
                    break;
                }

                // Every byte other than CONTINUE, NAK and ETX is kept in arrival order, including
                // any leading framing bytes.
                buffer.Add(b);
                b = (byte)this.port.ReadByte();
            }

            // When the loop exits, b can only be ETX or NAK.
            if (b == NAK)
            {
                // The null-conditional on PrinterInfo lets this log line run before Probe has set
                // PrinterInfo, for example during the first diagnostics command.
                Logger.LogEvent($"{this.Name} protocol: printer {this.PrinterInfo?.SerialNumber} returned error response byte for command {commandObject.CommandText}.");
            }
            else
            {
                buffer.Add(b); // has to be ETX
            }

            // ToArray builds a new array on each call, so the command and the caller get separate
            // copies of the same bytes.
            command.DeserializeResponse(buffer.ToArray());

            return buffer.ToArray();
        }

        public override PrinterCommand OpenFiscalReceipt(Dictionary<string, object> args)
        {
            // These keys must be present; a missing key throws KeyNotFoundException. The operator
            // id must parse as Int32.
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();
            string placeId = args["operatorPlaceId"].ToString();
            // The sale number uses the format SERIAL-OOOO-CCCCCCC. For serial "dt12", operator "1"
            // and counter "42", it is "DT12-0001-0000042".
            string uniqueSaleNumber = CreateUnp(args);

            var command = new XDatecsOpenFiscalReceiptCommand(this, Int32.Parse(operatorId), operatorPassword, uniqueSaleNumber, placeId, null);
            // The raw reply is not used here. Callers read what the command has parsed from the
            // returned command object.
            SendCommand(command);

            return command;
        }

        /// <summary>
        /// Reads PrinterInfo.SerialNumber, so Probe must have set PrinterInfo first, or a
        /// NullReferenceException is thrown. It also needs an "unpCounter" key in args. PadLeft
        /// never shortens a value, so an operator id of "12345" stays five characters long.
        /// </summary>
        protected string CreateUnp(Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string unpCounter = args["unpCounter"].ToString().PadLeft(7,'0');

            return $"{this.PrinterInfo.SerialNumber.ToUpper()}-{operatorId.PadLeft(4, '0')}-{unpCounter.PadLeft(7, '0')}";
        }

        public override void Sale(Receipt receipt)
        {
            // The sale is never shown on the fiscal device's display from this path.
            bool displayOnFiscalDevice = false;
            var command = new XDatecsRecordSaleCommand(this, receipt, displayOnFiscalDevice);
            this.SendCommand(command);
        }

        public override void CalculateTotal(string paymentType, double totalReceiptAmount)
        {
            // The payment type is translated before any command is built, so an unsupported type
            // throws without touching the port.
            PrinterCommand command = new XDatecsCalculateTotalCommand(this, TranslatePaymentType(paymentType, this.Name), totalReceiptAmount);
            this.SendCommand(command);
        }

        /// <summary>
        /// Card and online share code '2'. Any other type throws.
        /// </summary>
        protected override char TranslatePaymentType(string paymentType, string protocolName)
        {
            // The comparisons are exact and case-sensitive, so "Cash" falls through to the
            // exception.
            if (paymentType == "cash")
            {
                return '0';
            }
            else if (paymentType == "card" || paymentType == "online")
            {
                return '2';
            }
            else if (paymentType == "check")
            {
                return '3';
            }
            else if (paymentType == "voucher")
            {
                return '4';
            }
            else
            {
                throw new InvalidOperationException("Unsupported payment type");
            }
        }

        public override PrinterCommand CloseFiscalReceipt()
        {
            var command = new XDatecsCloseFiscalReceiptCommand(this);
            this.SendCommand(command);

            return command;
        }

        protected override string GetSerialNumberPrefix()
        {
            // Probe compares this prefix against the lowercased serial, so it must stay lowercase.
            return "dt";
        }

        /// <summary>
        /// Returns null when no result comes back or the serial number lacks the "dt" prefix, so
        /// other protocols can be tried on the same port.
        /// </summary>
        public override PrinterInfo Probe(bool publishResults = false)
        {
            var command = new XDatecsDiagnosticsCommand(this);
            // Set before sending, so the command knows during deserialization whether to publish
            // its result.
            command.ShouldPublishResults = publishResults;

            this.SendCommand(command);

            // A null Result means the reply did not parse into diagnostics, which usually means
            // another protocol or device is on the port.
            if(command.Result == null){
                return null;
            }

            // The serial is lowercased before the check. "DT123456" passes, while "FP123456"
            // returns null.
            if(!command.Result.Ser.ToLower().StartsWith(this.GetSerialNumberPrefix())){
                return null;
            }

            // A new object is created only when no PrinterInfo exists yet, so references held
            // elsewhere see the refreshed values.
            PrinterInfo info = new PrinterInfo();
            // An existing PrinterInfo is updated in place rather than replaced.
            if(this.PrinterInfo != null)
            {
                info = this.PrinterInfo;
            }

            // These fields are overwritten on every probe, including the port name, so moving the
            // device to another port updates it.
            info.PortName = this.port.PortName;
            info.Protocol = this.Name;
            info.SerialNumber = command.Result.Ser;
            info.FmNumber = command.Result.FM;
            info.Name = command.Result.Name;

            // RawStatus needs at least three bytes, or isByteOn throws IndexOutOfRangeException.
            info.IsFiscalReceiptOpen = this.isByteOn(command.RawStatus, 2, ERROR_2_OPEN_FISCAL_RECEIPT);

            this.PrinterInfo = info;

            return info;
        }

        /// <summary>
        /// Tells whether all bits of errorCode are set in the status byte at byteIndex.
        /// </summary>
        public bool isByteOn(byte[] status, int byteIndex, byte errorCode) {
          // A byteIndex beyond the array throws IndexOutOfRangeException.
          byte currentByte = status[byteIndex];
          return (currentByte & errorCode) == errorCode;
        }

        public override void ImportExport(double sum, string operatorId, string operatorPassword, string note)
        {
            var command = new XDatecsCashImportExportCommand(this, sum);
            this.SendCommand(command);
        }

        public override void CloseNonFiscalReceipt()
        {
            var command = new XDatecsCloseNonfiscalReceiptCommand(this);
            this.SendCommand(command);
        }

        public override void OpenNonFiscalReceipt(string operatorId, string operatorPassword)
        {
            var command = new XDatecsOpenNonfiscalReceiptCommand(this);
            this.SendCommand(command);
        }

        /// <summary>
        /// The clock is set first so the Z report carries the current time. A failure there is only
        /// logged, and the report still runs.
        /// </summary>
        public override void ZReport()
        {
            try
            {
                SetDateTime(DateTime.Now);
            }
            catch (Exception e)
            {
                Logger.LogError(e);
            }

            // Report type Z comes from the base Datecs daily report command. Only the XDatecs
            // command class differs.
            var command = new XDatecsDailyFinancialReportCommand(this, Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType.Z);
            this.SendCommand(command);
        }

        public override void XReport()
        {
            // Unlike ZReport, the clock is not set before an X report.
            var command = new XDatecsDailyFinancialReportCommand(this, Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType.X);
            this.SendCommand(command);
        }

        public override void DuplicateReceipt()
        {
            var command = new XDatecsDuplicateFiscalReceipt(this);
            this.SendCommand(command);
        }

        public override void SetDateTime(DateTime dateTime)
        {
            var command = new XDatecsSetDateTimeCommand(this, dateTime);
            this.SendCommand(command);
        }

        /// <summary>
        /// The name is taken from the third tab-separated field of the reply.
        /// </summary>
        public override String GetLastDocumentName()
        {
            var command = new XDatecsLastDocumentNameCommand(this);
            this.SendCommand(command);
            // If the reply has fewer than three tab-separated fields, reading index 2 throws
            // IndexOutOfRangeException.
            var response = command.TextResponse.Split('\t');
            return response[2];
        }

        public override void ShortMonthlyReport(DateTime start, DateTime? end)
        {
            // The period field is overwritten by each report call. Concurrent reports on one
            // instance would share it.
            period = "month";
            // Without an explicit end, a monthly report from 1 March ends on 31 March.
            var command = new XDatecsShortFinancialReportCommand(this, start, GetReportEndDate(period, start, end), XDatecsPeriodicFinancialReportCommand.FinancialReportType.Short);
            this.SendCommand(command);
        }

        public override void ShortYearlyReport(DateTime start, DateTime? end)
        {
            period = "year";
            // Without an explicit end, a yearly report from 1 March 2024 ends on 28 February 2025.
            var command = new XDatecsShortFinancialReportCommand(this, start, GetReportEndDate(period, start, end), XDatecsPeriodicFinancialReportCommand.FinancialReportType.Short);
            this.SendCommand(command);
        }

        public override void DetailedMonthlyReport(DateTime start, DateTime? end)
        {
            period = "month";
            var command = new XDatecsDetailedFinancialReportCommand(this, start, GetReportEndDate(period, start, end), XDatecsPeriodicFinancialReportCommand.FinancialReportType.Detailed);
            this.SendCommand(command);
        }

        public override void DetailedYearlyReport(DateTime start, DateTime? end)
        {
            period = "year";
            var command = new XDatecsDetailedFinancialReportCommand(this, start, GetReportEndDate(period, start, end), XDatecsPeriodicFinancialReportCommand.FinancialReportType.Detailed);
            this.SendCommand(command);
        }

        /// <summary>
        /// The expected format depends on this machine's local DST state, not the printer's.
        /// Daylight time expects a " DST" suffix. If that parse fails, the whole reply is parsed as
        /// "dd.MM.yy HH:mm:ss".
        /// </summary>
        public override DateTime GetDateTime()
        {
            var command = new XDatecsGetDateTimeCommand(this);
            this.SendCommand(command);
            // Declared nullable so it can be assigned inside both the try and the catch.
            DateTime? dateTime = null;

            try
            {
                var splitReponse = command.TextResponse.Split('\t');

                DateTime nowDateTime = DateTime.Now;
                bool isSummerTimeNow = TimeZoneInfo.Local.IsDaylightSavingTime(nowDateTime);

                if (isSummerTimeNow)
                {
                    // Example: "15-03-24 10:20:30 DST" parses to 15 March 2024 at 10:20:30. Any
                    // other suffix, or a reply without a second tab field, throws and moves to the
                    // fallback.
                    dateTime = DateTime.ParseExact(splitReponse[1], "dd-MM-yy HH:mm:ss DST", new System.Globalization.DateTimeFormatInfo());
                }
                else
                {
                    dateTime = DateTime.ParseExact(splitReponse[1], "dd-MM-yy HH:mm:ss", new System.Globalization.DateTimeFormatInfo());
                }
            }
            catch (Exception)
            {
                // The fallback parses the full TextResponse, not a split field. For example,
                // "15.03.24 10:20:30" parses here. If this parse fails too, the FormatException
                // reaches the caller.
                dateTime = DateTime.ParseExact(command.TextResponse, "dd.MM.yy HH:mm:ss", new System.Globalization.DateTimeFormatInfo());
            }

            // Every path either assigns dateTime or throws, so Value always has a value here.
            return dateTime.Value;
        }

        public override void CancelReceipt()
        {
            var command = new XDatecsCancelFiscalReceipt(this);
            this.SendCommand(command);
        }

        public override PrinterCommand OpenRefundFiscalReceipt(Dictionary<string, object> args)
        {
            // The whole args dictionary goes to the command, which picks out its own keys.
            var command = new XDatecsOpenRefundReceiptCommand(this, args);
            this.SendCommand(command);

            return command;
        }

        public override void PrintText(string text, bool isFiscalText)
        {
            var command = new XDatecsPrintTextCommand(this, text, isFiscalText);
            this.SendCommand(command);
        }

        public override PrinterCommand OpenOldFiscalReceipt(Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();
            string placeId = args["operatorPlaceId"].ToString();
            // This is an old receipt, so an empty sale number is sent instead of a generated one.
            var command = new XDatecsOpenFiscalReceiptCommand(this, Int32.Parse(operatorId), operatorPassword, "", placeId, null);
            this.SendCommand(command);

            return command;
        }

        /// <summary>
        /// Only builds the command. The caller must send it.
        /// </summary>
        public override PrinterCommand CreateRawCommand(RawCommandData data)
        {
            return new XDatecsRawCommand(this, data.Code, data.Text);
        }

        /// <summary>
        /// Without an explicit end, the end is one period later minus a day. A month starting on
        /// the 15th ends on the 14th of the next month.
        /// </summary>
        private DateTime GetReportEndDate(string period, DateTime start, DateTime? end)
        {
            var endDate = start;

            if (!end.HasValue)
            {
                if (period == "month")
                {
                    // AddMonths clamps to the last day of the month. A start of 31 January 2023
                    // becomes 28 February 2023, and after AddDays(-1) the end is 27 February 2023.
                    endDate = endDate.AddMonths(1).AddDays(-1);
                }
                else
                {
                    // A start of 29 February 2024 becomes 28 February 2025 through AddYears, and
                    // the end is 27 February 2025.
                    endDate = endDate.AddYears(1).AddDays(-1);
                }
            }
            else
            {
                // An explicit end is used as given, with no check that it falls on or after start.
                endDate = end.Value;
            }

            return endDate;
        }
    }
}
