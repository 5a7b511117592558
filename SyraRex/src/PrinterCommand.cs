/*
 * Base for every printer command: a subclass supplies a byte code and a text payload, Serialize
 * encodes the text as windows-1251 and wraps it in a frame with a sequence number and checksum,
 * and DeserializeResponse unpacks the printer's reply, decodes its text and checks its six status
 * bytes. The status check asks the protocol to fill Errors and Statuses, raises the static
 * CommandExecuted event for commands that opt in, and throws PrinterCommandException when
 * ShouldFail says so. The sequence counter and the event lock are static, so all command instances
 * share them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SyraRex
{
    public abstract class PrinterCommand : IPrinterCommand
    {
        protected IPrinterProtocol protocol;

        private static object commandLock = new object();
        /// <summary>
        /// Shared by every command instance; GetSequenceNumber hands out values from 32 up to
        /// GetMaxSequenceNumber and then wraps back to 32.
        /// </summary>
        private static uint sequenceCounter = 32;

        public const string TAB = "\t";

        public IPrinterProtocol Protocol { get => protocol; }

        public abstract string Name { get; }
        public bool ShouldVerifyStatus { get; set; }
        public string Locale { get; set; }
        public string TextResponse { get; protected set; }
        public string CommandText { get; private set; }

        public List<string> Errors { get; private set; }
        public List<string> Statuses { get; private set; }
        public byte[] RawStatus { get; private set; }

        static public event EventHandler<CommandExecutedEventArgs> CommandExecuted;

        /// <summary>
        /// Raises CommandExecuted only for commands with ShouldPublishResults set; the lock keeps
        /// handler calls from different commands from running at the same time.
        /// </summary>
        protected static void OnProgress(PrinterCommand command)
        {
            if (!command.ShouldPublishResults)
            {
                return;
            }

            lock (commandLock)
            {
                if (CommandExecuted != null)
                {
                    CommandExecuted(command, new CommandExecutedEventArgs(command));
                }
            }
        }

        /// <summary>
        /// Example with the default maximum of 127: a counter at 127 returns 127 and moves to 128,
        /// so the next call resets it and returns 32.
        /// </summary>
        protected uint GetSequenceNumber()
        {
            if (sequenceCounter > GetMaxSequenceNumber())
            {
                sequenceCounter = 32;
            }

            uint sequence = sequenceCounter;
            sequenceCounter += 1;

            return sequence;
        }

        protected virtual uint GetMaxSequenceNumber()
        {
            return 127;
        }

        public bool ShouldPublishResults { get; set;}

        /// <summary>
        /// Errors and Statuses stay null until a response has gone through VerifyStatus, so data
        /// gathered before that holds null values.
        /// </summary>
        public Dictionary<string, object> GetPublishData()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();

            GetPublishDataCore(data);

            return data;
        }

        protected virtual void GetPublishDataCore(Dictionary<string, object> data)
        {
            data["errors"] = Errors;
            data["statuses"] = Statuses;
        }

        /// <summary>
        /// ShouldPublishResults is left false here; subclasses that want CommandExecuted raised set
        /// it themselves.
        /// </summary>
        public PrinterCommand(IPrinterProtocol protocol)
        {
            this.protocol = protocol;

            Locale = "en";

            ShouldVerifyStatus = true;
        }

        public byte[] Serialize()
        {
            // CommandText is set before logging so the logger sees the text being sent.
            CommandText = GetData();

            Logger.LogCommand(this);

            var data = GetEncoding().GetBytes(CommandText);

            return BuildCommandFrame(data);
        }

        /// <summary>
        /// For n data bytes the frame is 10 + n bytes: 1, the length byte, sequence, code, the
        /// data, delimiter 5, four checksum bytes and a final 3. For n = 3, commandLength is 39,
        /// the array is 13 bytes, data sits at 4 to 6, the delimiter at 7, the checksum at 8 to 11
        /// and the 3 at 12.
        /// </summary>
        protected virtual byte[] BuildCommandFrame(byte[] data)
        {
            uint dataLength = (uint)data.Length;
            uint commandLength = 36 + dataLength;
            uint seq = GetSequenceNumber();
            byte command = GetCode();
            byte delimeter = 5;
            var checksumBytes = CalculateChecksum(commandLength, seq, command, data, delimeter);

            uint commandFrameTrailingZerosLen = 5;
            uint frameLength = 1 + commandLength + commandFrameTrailingZerosLen;
            byte[] commandBytes = new byte[frameLength - 32];

            commandBytes[0] = 1;
            commandBytes[1] = (byte)commandLength;
            commandBytes[2] = (byte)seq;
            commandBytes[3] = command;

            uint dataIdx = 4;
            uint delimeterIdx = dataIdx + dataLength;

            Array.Copy(data, 0, commandBytes, dataIdx, dataLength);
            commandBytes[delimeterIdx] = delimeter;
            delimeterIdx++;

            Array.Copy(checksumBytes, 0, commandBytes, delimeterIdx, checksumBytes.Length);
            commandBytes[frameLength - 33] = 3;

            return commandBytes;
        }

        protected Encoding GetEncoding()
        {
            return Encoding.GetEncoding("windows-1251");
        }

        public abstract byte GetCode();

        /// <summary>
        /// Reads the length byte at index 1 and copies that value minus 36 bytes starting at index
        /// 4; the last seven of them are left out of the text, and the six status bytes are taken
        /// right after the first byte equal to 4 in the whole reply. For a length byte of 50, 14
        /// bytes are copied and the first 7 become TextResponse. The returned array still holds all
        /// 14.
        /// </summary>
        public virtual byte[] DeserializeResponse(byte[] rawResponse)
        {
            byte dataLength = rawResponse[1];
            int dataStartIdx = 0;
            int actualDataLength = dataLength - 36;

            byte[] responseData = new byte[actualDataLength];

            dataStartIdx = 4;
            Array.Copy(rawResponse, dataStartIdx, responseData, 0, actualDataLength);

            byte[] rawStatus = new byte[6];
            int delimeterIdx = Array.IndexOf(rawResponse, (byte)4) + 1;
            Array.Copy(rawResponse, delimeterIdx, rawStatus, 0, rawStatus.Length);

            var actualResponseLength = actualDataLength - 7;
            byte[] actualResponse = new byte[actualResponseLength];
            Array.Copy(responseData, actualResponse, actualResponseLength);

            TextResponse = GetEncoding().GetString(actualResponse);

            Logger.LogCommandResponse(this);

            // VerifyStatus may throw, in which case OnDataDeserialized is not reached.
            VerifyStatus(rawStatus);

            OnDataDeserialized(TextResponse);

            return responseData;
        }

        protected virtual void OnDataDeserialized(string data)
        {
        }

        /// <summary>
        /// The event is raised before the failure check, so subscribers also see commands that end
        /// in PrinterCommandException; with ShouldVerifyStatus off nothing is thrown.
        /// </summary>
        protected void VerifyStatus(byte[] statusBytes)
        {
            Errors = protocol.GetHumanReadableErrors(statusBytes);
            Statuses = protocol.GetStatusInfo(statusBytes);
            RawStatus = statusBytes;

            OnProgress(this);

            if (!ShouldVerifyStatus)
            {
                return;
            }

            if (ShouldFail())
            {
                throw new PrinterCommandException(this);
            }
        }

        protected virtual bool ShouldFail()
        {
            return Errors.Count > 0;
        }

        /// <summary>
        /// Adds length, sequence, code, delimiter and every data byte, writes the sum as uppercase
        /// hex padded to four digits, and turns each hex digit d into byte 48 + d. For length 38,
        /// sequence 32, code 45, delimiter 5 and data bytes 65 and 66 the sum is 251, hex 00FB,
        /// giving bytes 48, 48, 63, 59.
        /// </summary>
        protected virtual byte[] CalculateChecksum(uint len, uint seq, byte command, byte[] data, byte delimiter)
        {
            const byte zeroChar = 48;

            uint sum = len + seq + command + delimiter;
            byte[] checksumBytes;

            for (int i = 0; i < data.Length; i++)
            {
                sum += data[i];
            }

            checksumBytes = new byte[4];

            string hexStr = String.Format("{0:X}", sum).PadLeft(4, '0');
            for (int i = 0; i < hexStr.Length; i++)
            {
                byte b = Convert.ToByte(hexStr[i].ToString(), 16);
                b += zeroChar;
                checksumBytes[i] = b;
            }

            return checksumBytes;
        }

        /// <summary>
        /// The default payload is empty, so a subclass that sends no text need not override this.
        /// </summary>
        public virtual string GetData()
        {
            return "";
        }
    }
}
