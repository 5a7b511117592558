using System;
using System.Text;

namespace SyraRex.Protocols.Tremol.Commands
{
    /// <summary>
    /// Base class for Tremol commands. It handles framing, the XOR checksum and parsing the reply.
    /// </summary>
    public abstract class TremolCommand : PrinterCommand
    {
        private const byte START = 0x02;
        private const byte END = 0x0A;

        public TremolCommand(TremolProtocol protocol) : base(protocol)
        {

        }

        /// <summary>
        /// Formatted as   
        ///
        ///  DL=Len+32 - in range of 32 to 159 (20h..9Fh)
        ///
        ///  |STX= 0x02 |DL=Len+32 | Seq = 32..126 |Cmd | ... Data ... |[ETB] | One,Two [ETX] |
        /// 1. STX- 0x02
        /// 2. DL- Data length, (0x20 - 0x9F) = 32 + number of characters between <STX> and <ETX>
        /// 3. Seq- Sequence number, ASCII codes 0x20 - 0x7E, incremented by 1 after each performed command. 
        /// When the peak value is reached the counter is reset to the corresponding low value.
        /// 4. Cmd- Command code
        /// 5. Data- message bytes
        /// 6. Not Used
        /// 7. One,Two(Checksum) - 4-hexadecimal bytes, report is done in upper case letters
        /// 8. ETX- 0x0A
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        protected override byte[] BuildCommandFrame(byte[] data)
        {
            uint dataLength = (uint)data.Length;

            //Len + Data + AL + ETB
            uint len = 32 + dataLength + 2 + 1;

            uint seq = GetSequenceNumber();
            byte cmd = GetCode();

            byte[] checksum = CalculateChecksum(len, seq, cmd, data, 0);

            //STX, LEN, SEQ, CMD
            uint totalFrameLength = 1 + len + 2 + 1; //AL is not calculated in len
            // Subtracting 32 gives the real byte count: STX, LEN, SEQ, CMD, the data, 2 checksum
            // bytes and END. For example, 5 data bytes give 11.
            byte[] frame = new byte[totalFrameLength - 32];

            frame[0] = START; //STX

            //the rest of the 32 is a constant, so we count only the length and sum it up
            frame[1] = (byte)len; //len
            frame[2] = (byte)seq; //seq
            frame[3] = cmd; //cmd

            //Data
            uint dataStart = 4;
            uint dataEnd = dataStart + dataLength;

            Array.Copy(data, 0, frame, dataStart, dataLength);

            Array.Copy(checksum, 0, frame, dataEnd, checksum.Length);
            // END goes in the last slot, which is totalFrameLength - 33, the frame length minus
            // one.
            frame[totalFrameLength - 33] = END; //END

            return frame;
        }
        
        public override byte[] DeserializeResponse(byte[] rawResponse)
        {
            byte[] error = new byte[0];

            // A 7-byte reply that starts with 0x06 is a status/error reply. Its status bytes are
            // at index 2 and 3.
            if (rawResponse.Length == 7 && rawResponse[0] == 0x06 && rawResponse[rawResponse.Length - 1] == END)
            {
                //it's a status response - STX STAT ERR ETX --error response
                VerifyStatus(new [] { rawResponse[2], rawResponse[3] });
                
                DeserializeError(rawResponse);
            }
            else if (rawResponse[0] == START && rawResponse[rawResponse.Length - 1] == END)
            {
                TextResponse = DeserializeMessage(rawResponse);
                
                // A data reply is checked with an empty status, so GetStatusInfo and
                // GetHumanReadableErrors report nothing for it.
                VerifyStatus(new byte[0]);
            }
            else
            {
                throw new Exception("Unknown tremol response.");
            }

            OnDataDeserialized(TextResponse);
            Logger.LogCommandResponse(this);
            return error;
        }

        private void DeserializeError(byte[] response)
        {
            if (Statuses != null && Statuses.Count > 0)
            {
                TextResponse = Statuses[0];
            }
            else
            {
                TextResponse = "";
            }
        }
        
        /// <summary>
        /// Invokes DeserializeMessageCore() and returns the result.
        /// </summary>
        /// <param name="response">the full response frame</param>
        /// <returns></returns>
        protected virtual string DeserializeMessage(byte[] response)
        {
            // The data lies between the 4 header bytes and the 3 trailing bytes (checksum and
            // END). A frame shorter than 7 bytes makes this length negative and throws.
            byte[] message = new byte[response.Length - 7];
            Array.Copy(response, 4, message, 0, message.Length);

            return DeserializeMessageCore(GetEncoding().GetString(message));
        }
        
        /// <summary>
        /// Result deserialization. Should be overridden in inherited commands
        /// </summary>
        /// <param name="textResponse">the text response</param>
        /// <returns></returns>
        protected virtual string DeserializeMessageCore(string textResponse)
        {
            return textResponse;
        }
        
        protected override byte[] CalculateChecksum(uint len, uint seq, byte command, byte[] data, byte delimiter)
        {
            //delimiter is not used in tremol
            uint xorResult = len ^ seq ^ command;

            for (int i = 0; i < data.Length; i++)
            {
                xorResult ^= data[i];
            }

            uint msb = ((xorResult & 0xF0) >> 4) + 0x30;
            uint lsb = (xorResult & 0x0F) + 0x30;

            return new byte[] { (byte)msb, (byte)lsb };
        }

        protected override uint GetMaxSequenceNumber()
        {
            // Sequence numbers run 0x20..0x7E.
            return 0x7E;
        }
    }
}
