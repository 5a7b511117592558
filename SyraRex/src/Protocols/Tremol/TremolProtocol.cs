/*
 * Drives Tremol fiscal printers over a serial port, reusing the Datecs protocol base but sending
 * Tremol command objects. Each high-level method creates one Tremol command and passes it to
 * SendCommand. SendCommand polls the port until the device answers 0x40, writes the frame and
 * collects the reply up to 0x0A, honouring resend and NACK bytes. It then trims leading noise and
 * hands the bytes to the command to deserialize. GetStatusInfo and GetHumanReadableErrors turn the
 * two status bytes into text, and Probe runs diagnostics and stores the resulting PrinterInfo.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using SyraRex.Protocols.Datecs;
using SyraRex.Protocols.Datecs.Commands;
using SyraRex.Protocols.Tremol.Commands;

namespace SyraRex.Protocols.Tremol
{
    /// <summary>
    /// Implements the tremol protocol on top of datecs v3.
    /// The differences are:
    /// 1. No ETX byte
    /// 2. Response has the following format - STX LEN SEQ CMD DATA ETB ETX
    /// 
    /// </summary>
    public class TremolProtocol : DatecsProtocol
    {
        /// <summary>
        /// Byte that, when read during the reply loop, makes SendCommand write the request frame
        /// again.
        /// </summary>
        readonly byte RETRY = 0x0E;
        /// <summary>
        /// Reply terminator: the reply loop stops at this byte, which has the same value as the END
        /// byte TremolCommand frames with.
        /// </summary>
        readonly byte END = 0x0A;

        public TremolProtocol(SerialPort port, string locale = "en") : base(port, locale)
        {
        }

        public override string Name
        {
            get { return "Tremol"; }
        }

        public override List<string> GetStatusInfo(byte[] statusBytes)
        {
            string statusStr = "OK";

            // Only the first of exactly two status bytes is decoded; any other length, or an
            // unlisted value, yields OK.
            if (statusBytes.Length == 2)
            {
                var b = statusBytes[0];
                // Values 0x31 to 0x3F each map to one message, and the returned list always has
                // exactly one entry.
                switch (b)
                {
                    case 0x31:
                        statusStr = "Out of paper or printer failure.";
                        break;
                    case 0x32:
                        statusStr = "Registers overflow.";
                        break;
                    case 0x33:
                        statusStr = "Clock failure or incorrect date & time.";
                        break;
                    case 0x34:
                        statusStr = "Opened fiscal receipt.";
                        break;
                    case 0x35:
                        statusStr = "Payment residue account.";
                        break;
                    case 0x36:
                        statusStr = "Opened non-fiscal receipt.";
                        break;
                    case 0x37:
                        statusStr = "Register payment but receipt is not closed.";
                        break;
                    case 0x38:
                        statusStr = "Fiscal memory failure.";
                        break;
                    case 0x39:
                        statusStr = "Incorrect password.";
                        break;
                    case 0x3A:
                        statusStr = "Missing external display.";
                        break;
                    case 0x3B:
                        statusStr = "24 hours block - missing Z report.";
                        break;
                    case 0x3C:
                        statusStr = "Overheated printer thermal head.";
                        break;
                    case 0x3D:
                        statusStr = "Interrupted power supply in fiscal receipt (one time until status is read).";
                        break;
                    case 0x3E:
                        statusStr = "Overflow EJ.";
                        break;
                    case 0x3F:
                        statusStr = "Insufficient conditions.";
                        break;
                }
            }

            return new List<string> {statusStr};
        }

        public override List<string> GetHumanReadableErrors(byte[] statusBytes)
        {
            List<string> errors = new List<string>();

            // Reads the second status byte; an unlisted value or a length other than two returns
            // an empty list.
            if (statusBytes.Length == 2)
            {
                var b = statusBytes[1];
                switch (b)
                {
                    case 0x31:
                        errors.Add("Invalid command."); //error code 1 - unsupported command for fp
                        break;
                    case 0x32:
                        errors.Add("Illegal command."); //error code 2 - illegal command (for current conditions)
                        break;
                    case 0x33:
                        errors.Add("Z daily report is not zero.");
                        break;
                    case 0x34:
                        errors.Add("Syntax error.");
                        break;
                    case 0x35:
                        errors.Add("Input registers overflow.");
                        break;
                    case 0x36:
                        errors.Add("Zero input registers.");
                        break;
                    case 0x37:
                        errors.Add("Unavailable transaction for correction.");
                        break;
                    case 0x38:
                        errors.Add("Insufficient amount of cash.");
                        break;
                }
            }

            return errors;
        }

        public override byte[] SendCommand(PrinterCommand commandObject) 
        {
            // Throws InvalidCastException for a non-Tremol command before anything is written.
            TremolCommand command = (TremolCommand)commandObject;
            PrepareCommand(commandObject);
            commandObject.Locale = locale;


            // The frame is built once, and the same bytes are reused for every resend below.
            byte[] requestFrame = commandObject.Serialize();

            List<byte> response = new List<byte>();
            byte status = 0;

            // Readiness loop: it repeats until the first byte read is 0x40, and this start time
            // feeds its 30-second cap.
            long millis = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            long timeout_millis = 30000;

            //wait for ACK
            do
            {
                // Each pass waits in 100 ms steps and writes 0x09 after each sleep until any byte
                // arrives; with no reply it throws after the 31st sleep, having sent 30 probes.
                int waited = 0;
                int timeout = 100;
                while (port.BytesToRead == 0)
                {
                    Thread.Sleep(timeout);
                    waited += timeout;
                    if (waited > 3000)
                    {
                        throw new Exception("Tremol protocol: no response from device on " + port.PortName);
                    }
                    port.Write(new byte[] { 0x09 }, 0, 1);
                }
                // All pending bytes are read, but only the first counts as the status; extras are
                // logged and dropped.
                byte[] bytes = new byte[port.BytesToRead];
                port.Read(bytes, 0, bytes.Length);
                status = bytes[0];
                if (bytes.Length > 1)
                {
                    Logger.Log("Tremol protocol: unframed response contains more than 1 byte.");
                }

                //timeout
                if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - millis > timeout_millis)
                {
                    // The 30-second cap is checked only after a byte arrives, so a device that
                    // keeps answering something other than 0x40 ends here, with that byte in hex.
                    throw new Exception("Tremol protocol: permanently returns status " + string.Format("{0:X}", status));
                }
            } while (status != 0x40);

            //Send frame and get Tremol response
            port.Write(requestFrame, 0, requestFrame.Length);
            byte readByte = 0x00;

            do
            {
                // The loop ends only when 0x0A is read or an exception is thrown;
                // SerialPort.ReadByte waits up to the port's ReadTimeout.
                readByte = (byte) port.ReadByte();
                
                if (readByte == RETRY)
                {
                    // A 0x0E byte resends the whole frame and is not stored; bytes already
                    // collected stay in the response.
                    port.Write(requestFrame, 0, requestFrame.Length);
                    Thread.Sleep(100);
                }
                else if (readByte == 0x15)
                {
                    // 0x15 aborts the call at once, and nothing received so far is deserialized.
                    throw new Exception("Got NACK response from tremol printer.");
                }
                else
                {
                    // The terminating 0x0A is stored too before the loop exits, so the buffer ends
                    // with the END byte TremolCommand checks for.
                    response.Add(readByte);
                }
            } while (readByte != END);

            // Drops bytes before the frame: a full reply starts at the first 0x02, and when none
            // exists the short status reply starts at 0x06; index 0 needs no trimming.
            int stxIndex = response.IndexOf(0x02);
            if (stxIndex > 0)
            {
                response = response.Skip(stxIndex).ToList();
            }
            else if (stxIndex == -1)
            {
                //handle cover and out of paper status
                stxIndex = response.IndexOf(0x06);
                if (stxIndex > 0)
                {
                    response = response.Skip(stxIndex).ToList();
                }
            }
            
            // The command deserializes the trimmed bytes and fills TextResponse, and the same
            // bytes go back to the caller.
            command.DeserializeResponse(response.ToArray());
            return response.ToArray();
        }

        public override void SetDateTime(DateTime dateTime)
        {
            SendCommand(new TremolSetDateTimeCommand(this, dateTime));
        }

        public override DateTime GetDateTime()
        {
            var cmd = new TremolGetDateTimeCommand(this);
            SendCommand(cmd);

            // The clock text must match dd-MM-yyyy HH:mm exactly, or FormatException is thrown;
            // the parameterless DateTimeFormatInfo gives culture-independent parsing.
            return DateTime.ParseExact(cmd.TextResponse, "dd-MM-yyyy HH:mm", new System.Globalization.DateTimeFormatInfo());
        }

        public override void PrintText(string text, bool isFiscalText)
        {
            var cmd = new TremolPrintTextCommand(this, text);
            SendCommand(cmd);
        }

        public override void Sale(Receipt receipt)
        {
            var cmd = new TremolRecordSaleCommand(this, receipt);
            SendCommand(cmd);
        }

        public override void ImportExport(double sum, string operatorId, string operatorPassword, string note)
        {
            var cmd = new TremolCashImportExportCommand(this, sum, operatorId, operatorPassword, note);
            SendCommand(cmd);
        }

        public override void OpenNonFiscalReceipt(string operatorId, string operatorPassword)
        {
            var cmd = new TremolOpenNonfiscalReceiptCommand(this, operatorId, operatorPassword);
            SendCommand(cmd);
        }

        protected override char TranslatePaymentType(string paymentType, string protocolName)
        {
            // cash and cash_on_delivery share code 0; unlike the Eltrade table there is no
            // fallback to Datecs, so any other type throws.
            if (paymentType == "cash" || paymentType == "cash_on_delivery")
            {
                return '0';
            }

            if (paymentType == "card")
            {
                return '7';
            }

            if (paymentType == "check")
            {
                return '1';
            }

            if (paymentType == "voucher")
            {
                return '2';
            }

            throw new InvalidOperationException("Unsupported payment type");
        }

        public override void CalculateTotal(string paymentType, double totalReceiptAmount)
        {
            // The payment character is translated first, so an unsupported type throws before
            // anything is sent.
            var cmd = new TremolCalculateTotalCommand(this, TranslatePaymentType(paymentType, Name));
            SendCommand(cmd);
        }

        public override PrinterCommand OpenFiscalReceipt(Dictionary<string, object> args)
        {
            // Both keys are required, and operatorId must be integer text for Int32.Parse.
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();

            string unp = CreateUnp(args);
            var command = new TremolOpenFiscalReceiptCommand(this, Int32.Parse(operatorId), operatorPassword, unp);

            SendCommand(command);

            return command;
        }

        /// <summary>
        /// Opens a receipt for an old sale, with an empty unique sale number instead of a new one.
        /// </summary>
        public override PrinterCommand OpenOldFiscalReceipt(Dictionary<string, object> args)
        {
            string operatorId = args["operatorId"].ToString();
            string operatorPassword = args["operatorPassword"].ToString();

            // An empty unp leaves nothing after the $ in the command data.
            var command = new TremolOpenFiscalReceiptCommand(this, Int32.Parse(operatorId), operatorPassword, "");

            SendCommand(command);

            return command;
        }

        public override void CancelReceipt()
        {
            var cmd = new TremolCancelFiscalReceipt(this);
            SendCommand(cmd);
        }

        public override string GetLastDocumentName()
        {
            var cmd = new TremolLastDocumentNameCommand(this);
            SendCommand(cmd);
            // Returns the printer's text unparsed.
            return cmd.TextResponse;
        }

        public override void ZReport()
        {
            // Z and X reports share one command; only the enum value decides which letter is sent.
            var cmd = new TremolDailyFinancialReportCommand(this, DatecsDailyFinancialReportCommand.ReportType.Z);
            SendCommand(cmd);
        }

        public override void XReport()
        {
            var cmd = new TremolDailyFinancialReportCommand(this, DatecsDailyFinancialReportCommand.ReportType.X);
            SendCommand(cmd);
        }

        public override PrinterCommand CloseFiscalReceipt()
        {
            // After a successful send the returned command's TextResponse is always OK, because it
            // discards the reply text.
            TremolCloseFiscalReceiptCommand cmd = new TremolCloseFiscalReceiptCommand(this);
            SendCommand(cmd);
            return cmd;
        }

        public override PrinterCommand OpenRefundFiscalReceipt(Dictionary<string, object> args)
        {
            // Unlike OpenFiscalReceipt, no unp is created here; the refund reads unp and every
            // other field straight from args.
            var cmd = new TremolOpenRefundReceiptCommand(this, args);
            SendCommand(cmd);
            return cmd;
        }

        public override void CloseNonFiscalReceipt()
        {
            var cmd = new TremolCloseNonfiscalReceiptCommand(this);
            SendCommand(cmd);
        }

        public override void DuplicateReceipt()
        {
            var cmd = new TremolDuplicateFiscalReceipt(this);
            SendCommand(cmd);
        }

        public override void ShortMonthlyReport(DateTime start, DateTime? end)
        {
            // Monthly and yearly short reports send the identical command; only the date range
            // sets the period.
            var cmd = new TremolShortFinancialReportCommand(this, start, end);
            SendCommand(cmd);
        }

        public override void ShortYearlyReport(DateTime start, DateTime? end)
        {
            var cmd = new TremolShortFinancialReportCommand(this, start, end);
            SendCommand(cmd);
        }

        public override void DetailedMonthlyReport(DateTime start, DateTime? end)
        {
            // The detailed monthly and yearly reports likewise send the same 0x7A command over the
            // given range.
            var cmd = new TremolDetailedFinancialReportCommand(this, start, end);
            SendCommand(cmd);
        }

        public override void DetailedYearlyReport(DateTime start, DateTime? end)
        {
            var cmd = new TremolDetailedFinancialReportCommand(this, start, end);
            SendCommand(cmd);
        }

        public override PrinterCommand CreateRawCommand(RawCommandData data)
        {
            // The raw command is only created, not sent; the caller must pass it to SendCommand.
            return new TremolRawCommand(this, data.Code, data.Text);
        }

        public override PrinterInfo Probe(bool publishResults = false)
        {
            TremolDiagnosticsCommand diag = new TremolDiagnosticsCommand(this);
            diag.ShouldPublishResults = publishResults;

            SendCommand(diag);

            // A null or empty reply returns null and leaves the stored PrinterInfo unchanged.
            if (String.IsNullOrEmpty(diag.TextResponse))
            {
                return null;
            }

            // The reply must hold at least two semicolon-separated fields, serial number then
            // FmNumber, or the indexing throws IndexOutOfRangeException.
            string[] parts = diag.TextResponse.Split(';');

            PrinterInfo info = new PrinterInfo();
            info.PortName = port.PortName;
            info.Protocol = Name;
            info.SerialNumber = parts[0];
            info.FmNumber = parts[1];
            // No separate name is read, so the serial number is also used as Name.
            info.Name = info.SerialNumber;

            if (diag.RawStatus.Length == 2)
            {
                // With a two-byte status, a first byte of 0x34 marks an open fiscal receipt, the
                // same code GetStatusInfo reports.
                info.IsFiscalReceiptOpen = (diag.RawStatus[0] == 0x34);
            }
            

            // The result is stored on the protocol only after a successful parse.
            PrinterInfo = info;

            return info;
        }
    }
}
