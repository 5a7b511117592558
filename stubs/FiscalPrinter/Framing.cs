// Stand-in for a fiscal printer's serial line framing: takes well-formed request frames out of
// the received bytes and frames replies, for the Datecs framing (Datecs, Daisy, Eltrade), the
// XDatecs framing and the Tremol framing. Bytes that start no well-formed frame are dropped
// unanswered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FiscalPrinter
{
    /// <summary>One request frame: sequence number, command code and data bytes.</summary>
    public class Frame
    {
        public byte Seq;
        public int Code;
        public byte[] Data;
    }

    public enum Refusal { None, NotAllowed, Syntax }

    /// <summary>What the device answers: the reply data (null: nothing but status) and its state.</summary>
    public class Answer
    {
        public string Data;
        public Refusal Refusal;
        public bool FiscalOpen;
        public bool NonFiscalOpen;
    }

    public abstract class Framing
    {
        /// <summary>Bytes dropped outside frames (zero padding not counted).</summary>
        public int Ignored;
        /// <summary>Status requests (Tremol 0x09) seen outside frames.</summary>
        public int Pings;

        protected abstract byte Start { get; }

        /// <summary>Length of the frame that starts at buffer[0]; 0 when more bytes are needed, -1 when it is no frame.</summary>
        protected abstract int FrameLength(List<byte> buffer);

        /// <summary>The frame, or null when its trailer or checksum is wrong.</summary>
        protected abstract Frame Parse(byte[] bytes);

        public abstract byte[] Reply(Frame request, Answer answer);

        /// <summary>Takes the next well-formed frame out of buffer, or returns null when none is complete yet.</summary>
        public Frame Take(List<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                if (buffer[0] == Start)
                {
                    int length = FrameLength(buffer);
                    if (length == 0 || length > buffer.Count)
                    {
                        return null;
                    }
                    if (length > 0)
                    {
                        Frame frame = Parse(buffer.GetRange(0, length).ToArray());
                        if (frame != null)
                        {
                            buffer.RemoveRange(0, length);
                            return frame;
                        }
                    }
                }
                Skip(buffer[0]);
                buffer.RemoveAt(0);
            }
            return null;
        }

        protected virtual void Skip(byte b)
        {
            if (b != 0)
            {
                Ignored++;
            }
        }

        /// <summary>The status bytes of a Datecs-style reply (each 0x80 plus its flags).</summary>
        protected static byte[] Status(Answer answer, int length)
        {
            byte[] status = Enumerable.Repeat((byte)0x80, length).ToArray();
            if (answer.Refusal == Refusal.Syntax) status[0] |= 0x01;
            if (answer.Refusal == Refusal.NotAllowed) status[1] |= 0x02;
            if (answer.FiscalOpen) status[2] |= 0x08;
            if (answer.NonFiscalOpen) status[2] |= 0x20;
            return status;
        }

        /// <summary>A Datecs-style reply: 01, the body (which ends in 05), its byte sum as nibbles, 03.</summary>
        protected static byte[] Enclose(List<byte> body)
        {
            var frame = new List<byte> { 0x01 };
            frame.AddRange(body);
            frame.AddRange(Nibbles(body.Sum(b => b)));
            frame.Add(0x03);
            return frame.ToArray();
        }

        /// <summary>Four characters 0x30 + nibble, most significant first.</summary>
        protected static byte[] Nibbles(int value)
        {
            return new[] { 12, 8, 4, 0 }.Select(shift => (byte)(0x30 + ((value >> shift) & 0x0F))).ToArray();
        }

        protected static int FromNibbles(List<byte> bytes, int index, int count)
        {
            int value = 0;
            for (int i = index; i < index + count; i++)
            {
                if (bytes[i] < 0x30 || bytes[i] > 0x3F)
                {
                    return -1;
                }
                value = (value << 4) | (bytes[i] - 0x30);
            }
            return value;
        }

        public static Framing For(string family)
        {
            switch (family)
            {
                case "datecs":
                case "daisy":
                case "eltrade":
                    return new DatecsFraming();
                case "xdatecs":
                    return new XDatecsFraming();
                case "tremol":
                    return new TremolFraming();
                default:
                    throw new ArgumentException("unknown protocol family: " + family);
            }
        }
    }

    /// <summary>
    /// Request: 01 LEN SEQ CMD data 05 SUM(4) 03, LEN = 0x20 + 4 + data length.
    /// Reply: 01 LEN SEQ CMD data 04 STATUS(6) 05 SUM(4) 03, LEN = 0x20 + 11 + data length.
    /// SUM is the byte sum from LEN to 05 as four characters 0x30 + nibble.
    /// </summary>
    public class DatecsFraming : Framing
    {
        protected override byte Start => 0x01;

        protected override int FrameLength(List<byte> buffer)
        {
            if (buffer.Count < 2)
            {
                return 0;
            }
            return buffer[1] < 0x24 ? -1 : buffer[1] - 0x24 + 10;
        }

        protected override Frame Parse(byte[] bytes)
        {
            int end = bytes.Length - 6;
            if (bytes[end] != 0x05 || bytes[bytes.Length - 1] != 0x03)
            {
                return null;
            }
            int sum = bytes.Skip(1).Take(end).Sum(b => b);
            if (!Nibbles(sum).SequenceEqual(bytes.Skip(end + 1).Take(4)))
            {
                return null;
            }
            return new Frame { Seq = bytes[2], Code = bytes[3], Data = bytes.Skip(4).Take(end - 4).ToArray() };
        }

        public override byte[] Reply(Frame request, Answer answer)
        {
            byte[] data = Printer.Encoding.GetBytes(answer.Data ?? "");
            byte[] status = Status(answer, 6);

            var body = new List<byte> { (byte)(0x20 + 11 + data.Length), request.Seq, (byte)request.Code };
            body.AddRange(data);
            body.Add(0x04);
            body.AddRange(status);
            body.Add(0x05);
            return Enclose(body);
        }
    }

    /// <summary>
    /// Request: 01 LEN(4) SEQ CMD(4) data 05 SUM(4) 03, LEN = 0x20 + 10 + data length; the sender may
    /// pad the frame with zero bytes. Reply: 01 LEN(4) SEQ CMD(4) data 04 STATUS(8) 05 SUM(4) 03,
    /// LEN = 0x20 + 19 + data length, data = error code, then the fields, tab-separated. LEN, CMD
    /// and SUM are four characters 0x30 + nibble; SUM is the byte sum from LEN to 05.
    /// </summary>
    public class XDatecsFraming : Framing
    {
        protected override byte Start => 0x01;

        protected override int FrameLength(List<byte> buffer)
        {
            if (buffer.Count < 5)
            {
                return 0;
            }
            int length = FromNibbles(buffer, 1, 4);
            return length < 0x2A || length > 0x2A + 218 ? -1 : length - 0x2A + 16;
        }

        protected override Frame Parse(byte[] bytes)
        {
            var list = bytes.ToList();
            int end = bytes.Length - 6;
            int code = FromNibbles(list, 6, 4);
            if (code < 0 || bytes[end] != 0x05 || bytes[bytes.Length - 1] != 0x03)
            {
                return null;
            }
            int sum = bytes.Skip(1).Take(end).Sum(b => b);
            if (FromNibbles(list, end + 1, 4) != sum)
            {
                return null;
            }
            return new Frame { Seq = bytes[5], Code = code, Data = bytes.Skip(10).Take(end - 10).ToArray() };
        }

        public override byte[] Reply(Frame request, Answer answer)
        {
            string error = answer.Refusal == Refusal.None ? "0" : answer.Refusal == Refusal.Syntax ? "-111001" : "-111002";
            byte[] data = Printer.Encoding.GetBytes(string.IsNullOrEmpty(answer.Data) ? error : error + "\t" + answer.Data);
            byte[] status = Status(answer, 8);

            var body = new List<byte>();
            body.AddRange(Nibbles(0x20 + 19 + data.Length));
            body.Add(request.Seq);
            body.AddRange(Nibbles(request.Code));
            body.AddRange(data);
            body.Add(0x04);
            body.AddRange(status);
            body.Add(0x05);
            return Enclose(body);
        }
    }

    /// <summary>
    /// Status request: 09, answered 40 (ready). Request: 02 LEN SEQ CMD data CS(2) 0A,
    /// LEN = 0x20 + 3 + data length, SEQ 0x20..0x7E, CS = XOR of LEN, SEQ, CMD and data as two
    /// characters 0x30 + nibble. Data reply: same layout. Status reply: 06 SEQ STE1 STE2 CS(2) 0A,
    /// STE1 '0' or '4' (fiscal receipt open) or '6' (non-fiscal receipt open), STE2 '0' or an error
    /// ('2' illegal command, '4' syntax error).
    /// </summary>
    public class TremolFraming : Framing
    {
        protected override byte Start => 0x02;

        protected override void Skip(byte b)
        {
            if (b == 0x09)
            {
                Pings++;
                return;
            }
            base.Skip(b);
        }

        protected override int FrameLength(List<byte> buffer)
        {
            if (buffer.Count < 2)
            {
                return 0;
            }
            return buffer[1] < 0x23 ? -1 : buffer[1] - 0x23 + 7;
        }

        protected override Frame Parse(byte[] bytes)
        {
            int end = bytes.Length - 3;
            if (bytes[bytes.Length - 1] != 0x0A || bytes[2] < 0x20 || bytes[2] > 0x7E || !Checksum(bytes.Skip(1).Take(end - 1)).SequenceEqual(bytes.Skip(end).Take(2)))
            {
                return null;
            }
            return new Frame { Seq = bytes[2], Code = bytes[3], Data = bytes.Skip(4).Take(end - 4).ToArray() };
        }

        public override byte[] Reply(Frame request, Answer answer)
        {
            var body = new List<byte>();
            byte start;
            if (answer.Data != null && answer.Refusal == Refusal.None)
            {
                byte[] data = Printer.Encoding.GetBytes(answer.Data);
                start = 0x02;
                body.AddRange(new[] { (byte)(0x20 + 3 + data.Length), request.Seq, (byte)request.Code });
                body.AddRange(data);
            }
            else
            {
                start = 0x06;
                byte ste1 = (byte)(answer.FiscalOpen ? '4' : answer.NonFiscalOpen ? '6' : '0');
                byte ste2 = (byte)(answer.Refusal == Refusal.NotAllowed ? '2' : answer.Refusal == Refusal.Syntax ? '4' : '0');
                body.AddRange(new[] { request.Seq, ste1, ste2 });
            }

            var frame = new List<byte> { start };
            frame.AddRange(body);
            frame.AddRange(Checksum(body));
            frame.Add(0x0A);
            return frame.ToArray();
        }

        private static byte[] Checksum(IEnumerable<byte> bytes)
        {
            int xor = bytes.Aggregate(0, (acc, b) => acc ^ b);
            return new[] { (byte)(0x30 + ((xor >> 4) & 0x0F)), (byte)(0x30 + (xor & 0x0F)) };
        }
    }
}
