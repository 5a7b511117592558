/*
 * Implements the Datecs protocol over a serial port. Each public operation builds a command object
 * and passes it to SendCommand, which writes the serialized frame and reads bytes up to END.
 * SendCommand hands a reply whose frame matches back to the command to parse. Probe sends
 * diagnostics and fills PrinterInfo, which CreateUnp and the receipt-opening commands read, so it
 * has to run before them. Status bytes become translated messages by testing the bit masks listed
 * in GetStatuses and GetErrors, and subclasses override the virtual members to change codes, lists
 * or steps.
 */
using System;

namespace SyraRex.Protocols.Datecs
{
    public class DatecsProtocol : IPrinterProtocol
    {

        /// <summary>
        /// These are the framing bytes checked by SendCommand: a reply is parsed only if it starts
        /// with START and ends with END, and an ERROR byte stops the read loop.
        /// </summary>
        public const byte START = 0x01;
        public const byte END = 0x03;
        public const byte DELIMITER = 0x05;
        public const byte ERROR = 0x15;

        protected string locale;
        protected System.IO.Ports.SerialPort port;
        /// <summary>
        /// This is the message table that GetErrorMessage indexes.
        /// </summary>
        public Errors_FiscalDevice err = new Errors_FiscalDevice();

        /// <summary>
        /// Bytes with this value are skipped while reading a reply and never stored in it.
        /// </summary>
        const byte CONTINUE = 0x16;
        // PROTOCOL
        private const byte ERROR_0_PRINTER_HATCH_OPEN = 0x40;
        private const byte ERROR_0_PRINTING_DEVICE_FAULT = 0x10;
        private const byte ERROR_0_DATE_TIME_NOT_SET = 0x04;
        private const byte ERROR_0_INVALID_COMMAND_CODE = 0x02;
        private const byte ERROR_0_COMMAND_SYNTAX_ERROR = 0x01;
        private const byte ERROR_1_TAX_TERMINAL_UNRESPONSIVE = 0x40;
        private const byte ERROR_1_COMMAND_NOT_ALLOWED = 0x02;
        private const byte ERROR_2_NO_PAPER = 0x01;
        public const byte ERROR_RESPONSE_LENGTH = 43;
        private const byte PAYLOAD_START_INDEX = 4;

        private const byte ERROR_4_FISCAL_MEMORY_WRITE_ERROR = 0x01;
        private const byte ERROR_4_FISCAL_MEMORY_FULL = 0x10;
        private const byte ERROR_5_FISCAL_MEMORY_READ_ERROR = 0x20;

        private const byte ERROR_0_DISPLAY_DISCONNECTED = 0x08;
        private const byte ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN = 0x20;
        private const byte ERROR_1_OPEN_REFUND_RECEIPT = 0x10;
        private const byte ERROR_1_BATTERY_LOW = 0x08;
        private const byte ERROR_1_ZEROED_OPERATING_MEMORY = 0x04;
        private const byte ERROR_1_SUM_OVERFLOW = 0x01;
        private const byte ERROR_2_OPEN_NONFISCAL_RECEIPT = 0x20;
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
        /// The locale picks the culture for status translations and is copied onto every command.
        /// The constructor does not open the port, so it must be open before SendCommand writes to
        /// it.
        /// </summary>
        public DatecsProtocol(System.IO.Ports.SerialPort port, string locale = "en")
        {
            this.locale = locale;
            this.port = port;
        }

        /// <summary>
        /// These flags are reported as statuses rather than errors. ERROR_1_SUM_OVERFLOW is in this
        /// list and in GetErrors, so both GetStatusInfo and GetHumanReadableErrors report it.
        /// </summary>
        protected virtual System.Collections.Generic.List<ProtocolStatusInfo> GetStatuses()
        {
            return new System.Collections.Generic.List<ProtocolStatusInfo>() {
                new ProtocolStatusInfo { Code = ERROR_0_DISPLAY_DISCONNECTED, Text = "ERROR_0_DISPLAY_DISCONNECTED", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN,  Text = "ERROR_1_ROTATED_NONFISCAL_RECEIPT_OPEN", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_OPEN_REFUND_RECEIPT,  Text = "ERROR_1_OPEN_REFUND_RECEIPT", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_BATTERY_LOW, Text = "ERROR_1_BATTERY_LOW", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_ZEROED_OPERATING_MEMORY,  Text = "ERROR_1_ZEROED_OPERATING_MEMORY", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_SUM_OVERFLOW, Text = "ERROR_1_SUM_OVERFLOW", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_2_OPEN_NONFISCAL_RECEIPT,  Text = "ERROR_2_OPEN_NONFISCAL_RECEIPT", ByteIndex = 2 },
                new ProtocolStatusInfo { Code = ERROR_2_OPEN_FISCAL_RECEIPT,  Text = "ERROR_2_OPEN_FISCAL_RECEIPT", ByteIndex = 2 },
                new ProtocolStatusInfo { Code = ERROR_2_LOW_PAPER, Text = "ERROR_2_LOW_PAPER", ByteIndex = 2 },
                new ProtocolStatusInfo { Code = ERROR_4_PRINTING_HEAD_OVERHEATED,  Text = "ERROR_4_PRINTING_HEAD_OVERHEATED", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_4_FISCAL_MEMORY_LOW,  Text = "ERROR_4_FISCAL_MEMORY_LOW", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_4_INDIVIDUAL_NUMBER_SET,  Text = "ERROR_4_INDIVIDUAL_NUMBER_SET", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_4_EIK_SET, Text = "ERROR_4_EIK_SET", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_5_LAST_MEMORY_WRITE_UNSUCCESSFUL,  Text = "ERROR_5_LAST_MEMORY_WRITE_UNSUCCESSFUL", ByteIndex = 5 },
                new ProtocolStatusInfo { Code = ERROR_5_TAX_RATES_SET, Text = "ERROR_5_TAX_RATES_SET", ByteIndex = 5 },
                new ProtocolStatusInfo { Code = ERROR_5_FISCAL_MODE_SET,  Text = "ERROR_5_FISCAL_MODE_SET", ByteIndex = 5 },
                new ProtocolStatusInfo { Code = ERROR_5_LAST_MEMORY_FORMATTED, Text = "ERROR_5_LAST_MEMORY_FORMATTED", ByteIndex = 5 },
                new ProtocolStatusInfo { Code = ERROR_5_LAST_MEMORY_READ_ONLY,  Text = "ERROR_5_LAST_MEMORY_READ_ONLY", ByteIndex = 5 },
            };
        }

        /// <summary>
        /// These are the flags reported as errors.
        /// </summary>
        protected virtual System.Collections.Generic.List<ProtocolStatusInfo> GetErrors()
        {
            // Neither this list nor GetStatuses tests byte 3, and both read index 5, so status
            // arrays need at least six bytes.
            return new System.Collections.Generic.List<ProtocolStatusInfo>() {
                new ProtocolStatusInfo { Code = ERROR_0_PRINTER_HATCH_OPEN, Text = "ERROR_0_PRINTER_HATCH_OPEN", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_0_PRINTING_DEVICE_FAULT,  Text = "ERROR_0_PRINTING_DEVICE_FAULT", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_0_DATE_TIME_NOT_SET,  Text = "ERROR_0_DATE_TIME_NOT_SET", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_0_INVALID_COMMAND_CODE, Text = "ERROR_0_INVALID_COMMAND_CODE", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_0_COMMAND_SYNTAX_ERROR,  Text = "ERROR_0_COMMAND_SYNTAX_ERROR", ByteIndex = 0 },
                new ProtocolStatusInfo { Code = ERROR_1_TAX_TERMINAL_UNRESPONSIVE, Text = "ERROR_1_TAX_TERMINAL_UNRESPONSIVE", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_COMMAND_NOT_ALLOWED, Text = "ERROR_1_COMMAND_NOT_ALLOWED", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_1_SUM_OVERFLOW, Text = "ERROR_1_SUM_OVERFLOW", ByteIndex = 1 },
                new ProtocolStatusInfo { Code = ERROR_2_NO_PAPER,  Text = "ERROR_2_NO_PAPER", ByteIndex = 2 },
                new ProtocolStatusInfo { Code = ERROR_4_FISCAL_MEMORY_FULL,  Text = "ERROR_4_FISCAL_MEMORY_FULL", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_4_FISCAL_MEMORY_WRITE_ERROR, Text = "ERROR_4_FISCAL_MEMORY_WRITE_ERROR", ByteIndex = 4 },
                new ProtocolStatusInfo { Code = ERROR_5_FISCAL_MEMORY_READ_ERROR, Text = "ERROR_5_FISCAL_MEMORY_READ_ERROR", ByteIndex = 5 },
             };
        }

        public virtual string Name
        {
            get
            {
                return "Datecs";
            }
        }



        /// <summary>
        /// Returns translated names of the error flags that are set; an empty list means none of
        /// the listed error bits is on.
        /// </summary>
        public virtual System.Collections.Generic.List<string> GetHumanReadableErrors(byte[] statusBytes)
        {
            return this.GetStatusStrings(statusBytes, this.GetErrors());
        }

        public virtual System.Collections.Generic.List<string> GetStatusInfo(byte[] statusBytes)
        {
            return GetStatusStrings(statusBytes, this.GetStatuses());
        }

        /// <summary>
        /// Walks the list in order and adds a translation for each entry whose mask is fully set in
        /// statusBytes[ByteIndex]. For example, byte 2 = 0x0A sets 0x08 and 0x02, so GetStatuses
        /// yields the open fiscal receipt and low paper entries. An array too short for the highest
        /// ByteIndex throws IndexOutOfRangeException.
        /// </summary>
        protected System.Collections.Generic.List<string> GetStatusStrings(byte[] statusBytes, System.Collections.Generic.List<ProtocolStatusInfo> infos)
        {

            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();

            foreach (ProtocolStatusInfo info in infos)
            {
                if (IsSet(statusBytes[info.ByteIndex], info.Code))
                {
                    // A culture is built anew for each set flag; a locale name the runtime does
                    // not know throws CultureNotFoundException here.
                    var culture = new System.Globalization.CultureInfo(locale);
                    var translation = DorterelPrinter.Resources.GetString(info.Text, this.Name, culture);
                    list.Add(translation);
                }
            }

            return list;
        }


        /// <summary>
        /// True only when every bit of errorCode is on. For example, 0x44 &amp; 0x40 gives 0x40, so
        /// the flag is set.
        /// </summary>
        private bool IsSet(byte statusBits, byte errorCode)
        {
            return ((statusBits & errorCode) == errorCode);
        }

        /// <summary>
        /// This is a hook for subclasses to adjust a command before it is serialized; here it does
        /// nothing.
        /// </summary>
        protected virtual void PrepareCommand(PrinterCommand command)
        {

        }

        /// <summary>
        /// Sends one command and reads its reply synchronously on the calling thread, returning the
        /// bytes read whether or not they were parsed.
        /// </summary>
        public virtual byte[] SendCommand(PrinterCommand commandObject)
        {
            PrepareCommand(commandObject);
            commandObject.Locale = locale;

            var command = commandObject.Serialize();
            var result = new System.Collections.Generic.List<byte>();

            // ReadByte blocks until a byte arrives, and throws TimeoutException if the port's read
            // timeout elapses first.
            port.Write(command,0, command.Length);
            byte b = (byte)port.ReadByte();

            // Collects bytes until END, skipping CONTINUE and stopping at ERROR. END can therefore
            // never appear inside the collected bytes.
            while (b != END)
            {
                if (b == CONTINUE)
                {
                    b = (byte)port.ReadByte();
                    continue;
                }

                if (b == ERROR)
                {
                    break;
                }

                result.Add(b);
                b = (byte)port.ReadByte();
            }

            // After ERROR no END is appended, so the partial reply fails the framing check below
            // and is never deserialized.
            if (b == ERROR)
            {
                Logger.LogEvent(string.Format("{0} protocol: printer {1} returned error response byte for command {2}.", this.Name, this.PrinterInfo?.SerialNumber, commandObject.CommandText));
            }
            else
            {
                result.Add(b);
            }

            // Parsing needs a reply framed by START and END whose bytes 2 and 3 equal those of the
            // sent frame. A framed reply shorter than four bytes throws
            // ArgumentOutOfRangeException on those indexes.
            if (result.Count > 0 && result[0] == START && result[result.Count - 1] == END && result[2] == command[2] && result[3] == command[3])
            {
                commandObject.DeserializeResponse(result.ToArray());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Opens a fiscal receipt with a unp from CreateUnp, passing operatorPlaceId as the till
        /// number. operatorId must parse as an int, or int.Parse throws FormatException.
        /// </summary>
        public virtual PrinterCommand OpenFiscalReceipt(System.Collections.Generic.Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();
            string operatorPlaceId = args["operatorPlaceId"].ToString();

            string unp = CreateUnp(args);
            var cmd = new Commands.DatecsOpenFiscalReceiptCommand(this, int.Parse(operatorId), operatorPassword, unp, operatorPlaceId);
            SendCommand(cmd);

            return cmd; 
        }

        /// <summary>
        /// Builds serial-operator-counter, with the serial upper-cased, the operator padded to four
        /// digits and the counter to seven. For example, serial dt123456, operator 3 and counter 42
        /// give DT123456-0003-0000042. PrinterInfo must already be set.
        /// </summary>
        protected string CreateUnp(System.Collections.Generic.Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string unpCounter = args["unpCounter"].ToString().PadLeft(7, '0');
            return string.Format("{0}-{1}-{2}", this.PrinterInfo.SerialNumber.ToUpper(), operatorId.PadLeft(4, '0'), unpCounter.PadLeft(7, '0'));
        }

        public virtual void Sale(Receipt receipt)
        {
            Commands.DatecsRecordSaleCommand cmd = new Commands.DatecsRecordSaleCommand(this, receipt);
            SendCommand(cmd);
        }

        /// <summary>
        /// Maps the payment type to its code character and sends calculate-total without an amount.
        /// </summary>
        public virtual void CalculateTotal(string paymentType, double totalReceiptAmount = 0)
        {
            var paymentCodeChar = TranslatePaymentType(paymentType, this.Name);
            var calcTotalCommand = new Commands.DatecsCalculateTotalCommand(this, paymentCodeChar);
            SendCommand(calcTotalCommand);
        }

        /// <summary>
        /// cash and cash_on_delivery map to 'P', and card and online map to 'C'. check and voucher
        /// map to 'I' and 'J', or both to 'N' when protocolName is "Daisy". Any other value, null
        /// included, throws InvalidOperationException.
        /// </summary>
        protected virtual char TranslatePaymentType(string paymentType, string protocolName)
        {
            switch (paymentType)
            {
                case "cash":
                case "cash_on_delivery":
                    return 'P';
                case "card":
                case "online":
                    return 'C';
                case "check":
                    if (protocolName == "Daisy")
                    {
                        return 'N';
                    }
                    return 'I';
                case "voucher":
                    if (protocolName == "Daisy")
                    {
                        return 'N';
                    }
                    return 'J';
                default:
                    throw new System.InvalidOperationException("Unsupported payment type");
            }
        }


        public virtual PrinterCommand CloseFiscalReceipt()
        {
            var cmd = new Commands.DatecsCloseFiscalReceiptCommand(this);
            SendCommand(cmd);

            return cmd;
        }

        protected virtual string GetSerialNumberPrefix()
        {
            return "dt";
        }

        /// <summary>
        /// Accepts the device only if the lower-cased Ser starts with GetSerialNumberPrefix. On a
        /// mismatch, or when no reply was parsed, it returns null and leaves PrinterInfo unchanged.
        /// </summary>
        public virtual PrinterInfo Probe(bool publishResults = false)
        {
            var cmd = new Commands.DatecsDiagnosticsCommand(this);
            cmd.ShouldPublishResults = publishResults;
            SendCommand(cmd);

            if(cmd.Result != null)
            {
                if(!cmd.Result.Ser.ToLower().StartsWith(GetSerialNumberPrefix()))
                {
                    return null;
                }

                var printerInfo = new PrinterInfo();
                // An existing PrinterInfo is updated in place, so other holders of that object see
                // the new values.
                if(this.PrinterInfo != null)
                {
                    printerInfo = this.PrinterInfo;
                }

                printerInfo.PortName = this.port.PortName;
                printerInfo.Protocol = this.Name;
                printerInfo.SerialNumber = cmd.Result.Ser;
                printerInfo.FmNumber = cmd.Result.FM;
                printerInfo.Name = cmd.Result.Name;
                // Reads mask 0x08 of status byte 2 from the diagnostics command's RawStatus.
                printerInfo.IsFiscalReceiptOpen = this.isByteOn(cmd.RawStatus, 2, ERROR_2_OPEN_FISCAL_RECEIPT);

                this.PrinterInfo = printerInfo;

                return printerInfo;
            }

            return null;
        }

        /// <summary>
        /// Tells whether all bits of errorCode are set in the status byte at byteIndex.
        /// </summary>
        public bool isByteOn(byte[] status, int byteIndex, byte errorCode)
        {
            // Throws IndexOutOfRangeException when byteIndex lies beyond the array, and
            // NullReferenceException when status is null.
            byte statusByte = status[byteIndex];
            return (statusByte & errorCode) == errorCode;
        }

        public virtual void ImportExport(double sum, string operatorId, string operatorPassword, string note)
        {
            // The sum becomes the command's amount, written with two decimals.
            var cmd = new Commands.DatecsCashImportExportCommand(this, sum);
            SendCommand(cmd);
        }

        public virtual void CloseNonFiscalReceipt()
        {
            SendCommand(new Commands.DatecsCloseNonfiscalReceiptCommand(this));
        }

        public virtual void OpenNonFiscalReceipt(string operatorId, string operatorPassword)
        {
            SendCommand(new Commands.DatecsOpenNonfiscalReceiptCommand(this));
        }

        public virtual void ZReport()
        {
            try
            {
                // A failure to sync the clock is only logged, so the Z report is still sent.
                SetDateTime(System.DateTime.Now);
            }catch(System.Exception e)
            {
                Logger.LogError(e);
            }
            SendCommand(new Commands.DatecsDailyFinancialReportCommand(this, Commands.DatecsDailyFinancialReportCommand.ReportType.Z));
        }

        public virtual void XReport()
        {
            SendCommand(new Commands.DatecsDailyFinancialReportCommand(this, Commands.DatecsDailyFinancialReportCommand.ReportType.X));
        }

        public virtual void DuplicateReceipt()
        {
            SendCommand(new Commands.DatecsDuplicateFiscalReceipt(this));
        }

        public virtual void SetDateTime(System.DateTime dateTime)
        {
            SendCommand(new Commands.DatecsSetDateTimeCommand(this, dateTime));
        }

        public virtual string GetLastDocumentName()
        {
            var cmd = new Commands.DatecsLastDocumentNameCommand(this);
            SendCommand(cmd);

            return cmd.TextResponse;
        }

        public virtual void ShortMonthlyReport(System.DateTime start, System.DateTime? end)
        {
            // The short and detailed, monthly and yearly reports differ only in command class and
            // FinancialReportType.
            SendCommand(new Commands.DatecsShortFinancialReportCommand(this, start, null, Commands.DatecsPeriodicFinancialReportCommand.FinancialReportType.Monthly));
        }

        public virtual void ShortYearlyReport(System.DateTime start, System.DateTime? end)
        {
            SendCommand(new Commands.DatecsShortFinancialReportCommand(this, start, null, Commands.DatecsPeriodicFinancialReportCommand.FinancialReportType.Yearly));
        }

        public virtual void DetailedMonthlyReport(System.DateTime start, System.DateTime? end)
        {
            SendCommand(new Commands.DatecsDetailedFinancialReportCommand(this, start, null, Commands.DatecsPeriodicFinancialReportCommand.FinancialReportType.Monthly));
        }

        public virtual void DetailedYearlyReport(System.DateTime start, System.DateTime? end)
        {
            SendCommand(new Commands.DatecsDetailedFinancialReportCommand(this, start, null, Commands.DatecsPeriodicFinancialReportCommand.FinancialReportType.Yearly));
        }

        public virtual System.DateTime GetDateTime()
        {
            var cmd = new Commands.DatecsGetDateTimeCommand(this);

            SendCommand(cmd);

            // The dash form is tried first and the dot form second. If neither matches, the second
            // ParseExact's FormatException reaches the caller.
            System.DateTime? result = null;
            try
            {
                result = System.DateTime.ParseExact(cmd.TextResponse, "dd-MM-yy HH:mm:ss", new System.Globalization.DateTimeFormatInfo());
            }catch(System.Exception)
            {
                result = System.DateTime.ParseExact(cmd.TextResponse, "dd.MM.yy HH:mm:ss", new System.Globalization.DateTimeFormatInfo());
            }

            return result.Value;
        }

        public virtual void CancelReceipt()
        {
            SendCommand(new Commands.DatecsCancelFiscalReceipt(this));
        }

        public virtual PrinterCommand OpenRefundFiscalReceipt(System.Collections.Generic.Dictionary<string, object> args)
        {
            var cmd = new Commands.DatecsOpenRefundReceiptCommand(this, args);
            this.SendCommand(cmd);

            return cmd;
        }

        public virtual void PrintText(string text, bool isFiscalText)
        {
            var cmd = new Commands.DatecsPrintTextCommand(this, text, isFiscalText);
            SendCommand(cmd);
        }

        public virtual PrinterCommand OpenOldFiscalReceipt(System.Collections.Generic.Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();
            string operatorPlaceId = args["operatorPlaceId"].ToString();

            // This matches OpenFiscalReceipt but with an empty unp. On a fiscal printer that still
            // sends an empty last field, and on other printers the field is dropped.
            var cmd = new Commands.DatecsOpenFiscalReceiptCommand(this, int.Parse(operatorId), operatorPassword, "", operatorPlaceId);
            SendCommand(cmd);

            return cmd;
        }

        public virtual PrinterCommand CreateRawCommand(RawCommandData data)
        {
            // The command is only built here; nothing is sent until it reaches SendCommand.
            return new DatecsRawCommand(this, data.Code, data.Text);
        }

        public string GetPortName()
        {
            return port.PortName;
        }

        /// <summary>
        /// Probe assigns this, and CreateUnp and the commands that read IsFiscalPrinter depend on
        /// it.
        /// </summary>
        public PrinterInfo PrinterInfo{ get; set;}

        public string GetErrorMessage(string errCode)
        {
            // Returns the element at index 1 of the entry stored under errCode in the error table.
            return err.Errors[errCode][1];
        }
    }
} 
