/*
 * Base for the XDatecs commands. It wraps a subclass's code and data into a frame with a sequence
 * byte and an additive checksum. Each number in the frame is written as four characters, one per
 * nibble ORed into 0x30. On reply it checks framing and checksum, decodes the body through the
 * 1251 table, adjusts the status bytes from the reply's first field and passes the text on.
 * Subclasses supply Name, GetCode and usually GetData. DeserializeResponse returns the raw body
 * bytes, so overrides can parse fields after calling it.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public abstract class XDatecsCommand : PrinterCommand
	{
		/// <summary>
		/// Pairs laid out as a Unicode code point followed by its single-byte value. Lookups scan
		/// the table linearly, stepping by two.
		/// </summary>
		private static int[] cp_1251 =
			{
				0x0402, 0x80, 0x0403, 0x81, 0x201A, 0x82, 0x0453, 0x83, 0x201E, 0x84, 0x2026, 0x85, 0x2020, 0x86,
				0x2021, 0x87, 0x20AC, 0x88, 0x2030, 0x89, 0x0409, 0x8A, 0x2039, 0x8B, 0x040A, 0x8C, 0x040C, 0x8D,
				0x040B, 0x8E, 0x040F, 0x8F, 0x0452, 0x90, 0x2018, 0x91, 0x2019, 0x92, 0x201C, 0x93, 0x201D, 0x94,
				0x2022, 0x95, 0x2013, 0x96, 0x2014, 0x97, 0x2122, 0x99, 0x0459, 0x9A, 0x203A, 0x9B, 0x045A, 0x9C,
				0x045C, 0x9D, 0x045B, 0x9E, 0x045F, 0x9F, 0x00A0, 0xA0, 0x040E, 0xA1, 0x045E, 0xA2, 0x0408, 0xA3,
				0x00A4, 0xA4, 0x0490, 0xA5, 0x00A6, 0xA6, 0x00A7, 0xA7, 0x0401, 0xA8, 0x00A9, 0xA9, 0x0404, 0xAA,
				0x00AB, 0xAB, 0x00AC, 0xAC, 0x00AD, 0xAD, 0x00AE, 0xAE, 0x0407, 0xAF, 0x00B0, 0xB0, 0x00B1, 0xB1,
				0x0406, 0xB2, 0x0456, 0xB3, 0x0491, 0xB4, 0x00B5, 0xB5, 0x00B6, 0xB6, 0x00B7, 0xB7, 0x0451, 0xB8,
				0x2116, 0xB9, 0x0454, 0xBA, 0x00BB, 0xBB, 0x0458, 0xBC, 0x0405, 0xBD, 0x0455, 0xBE, 0x0457, 0xBF,
				0x0410, 0xC0, 0x0411, 0xC1, 0x0412, 0xC2, 0x0413, 0xC3, 0x0414, 0xC4, 0x0415, 0xC5, 0x0416, 0xC6,
				0x0417, 0xC7, 0x0418, 0xC8, 0x0419, 0xC9, 0x041A, 0xCA, 0x041B, 0xCB, 0x041C, 0xCC, 0x041D, 0xCD,
				0x041E, 0xCE, 0x041F, 0xCF, 0x0420, 0xD0, 0x0421, 0xD1, 0x0422, 0xD2, 0x0423, 0xD3, 0x0424, 0xD4,
				0x0425, 0xD5, 0x0426, 0xD6, 0x0427, 0xD7, 0x0428, 0xD8, 0x0429, 0xD9, 0x042A, 0xDA, 0x042B, 0xDB,
				0x042C, 0xDC, 0x042D, 0xDD, 0x042E, 0xDE, 0x042F, 0XDF, 0x0430, 0xE0, 0x0431, 0xE1, 0x0432, 0xE2,
				0x0433, 0xE3, 0x0434, 0xE4, 0x0435, 0xE5, 0x0436, 0xE6, 0x0437, 0xE7, 0x0438, 0xE8, 0x0439, 0xE9,
				0x043A, 0xEA, 0x043B, 0xEB, 0x043C, 0xEC, 0x043D, 0xED, 0x043E, 0xEE, 0x043F, 0xEF, 0x0440, 0xF0,
				0x0441, 0xF1, 0x0442, 0xF2, 0x0443, 0xF3, 0x0444, 0xF4, 0x0445, 0xF5, 0x0446, 0xF6, 0x0447, 0xF7,
				0x0448, 0xF8, 0x0449, 0xF9, 0x044A, 0xFA, 0x044B, 0xFB, 0x044C, 0xFC, 0x044D, 0xFD, 0x044E, 0xFE,
				0x044F, 0xFF
			};

		private const int MAX_RETRIES = 3;
		/// <summary>
		/// Largest data length BuildCommandFrame accepts, counted in characters of the decoded
		/// data.
		/// </summary>
		private const int MAX_DATA_SIZE = 218;
		/// <summary>
		/// Windows-1251, as GetEncoding(); bytes of 0x80 and above go through the table.
		/// </summary>
		private int codePage = 1251;


		public XDatecsCommand(XDatecsProtocol protocol) : base(protocol)
		{

		}

		/// <summary>
		/// Frame layout: SOH, four length characters, sequence byte, four code characters, data,
		/// 0x05, four checksum characters, 0x03. Each four-character field holds one 16-bit value,
		/// most significant nibble first.
		/// </summary>
		protected override byte[] BuildCommandFrame(byte[] data)
		{
			// The length comes from the data decoded with GetEncoding, so it counts characters.
			// Anything over 218 throws before a byte is written.
			var command = GetEncoding().GetString(data);
			var len = (uint)(command?.Length ?? 0);

			var seq = GetSequenceNumber();
			var code = GetCode();

			// Room for the largest data plus the 16 framing bytes; the frame is cut to its length
			// before it is returned.
			byte[] buf = new byte[MAX_DATA_SIZE + 16];
			uint count = 0;
			int crc = 0;

			if (len > MAX_DATA_SIZE)
				throw new ArgumentException("Lenght of the packet exceeds the limits!");

			buf[count++] = 0x01; // 1 Byte SOH

			// The length field carries the data length plus 42, and len is then set back so the
			// data copy uses the real length. For example, 10 data characters give 52 (0x34), sent
			// as 0x30 0x30 0x33 0x34.
			len += 42;
			buf[count++] = (byte)(0x30 | ((len >> 12) & 0x0F)); // 4 Bytes Length
			buf[count++] = (byte)(0x30 | ((len >> 8) & 0x0F));
			buf[count++] = (byte)(0x30 | ((len >> 4) & 0x0F));
			buf[count++] = (byte)(0x30 | (len & 0x0F));
			len -= 42;

			// The sequence byte is sent as is, not split into nibbles.
			buf[count++] = (byte)seq; // 1 Byte Sequence Number

			// The code is a byte, so its top nibble is always 0. For example, code 0x35 goes out
			// as 0x30 0x30 0x33 0x35.
			buf[count++] = (byte)(0x30 | ((code >> 12) & 0x0F)); // 4 Bytes Query Code
			buf[count++] = (byte)(0x30 | ((code >> 8) & 0x0F));
			buf[count++] = (byte)(0x30 | ((code >> 4) & 0x0F));
			buf[count++] = (byte)(0x30 | ((code) & 0x0F));

			if (len != 0)
				Array.Copy(data, 0, buf, count, len); // N Bytes Data

			count += len;

			buf[count++] = 0x05; // 1 Byte Closing Character

			// The checksum sums every byte after SOH up to and including 0x05. Only its low 16
			// bits reach the four checksum characters.
			for (int i = 1; i < count; i++)
				crc += buf[i] & 0xFF;

			buf[count++] = (byte)(0x30 | ((crc >> 12) & 0x0F)); // 4 Bytes Control Sum
			buf[count++] = (byte)(0x30 | ((crc >> 8) & 0x0F));
			buf[count++] = (byte)(0x30 | ((crc >> 4) & 0x0F));
			buf[count++] = (byte)(0x30 | ((crc) & 0x0F));

			buf[count++] = 0x03; // 1 Byte EOT

			// Trims the buffer to the bytes actually written.
			Array.Resize(ref buf, (int)count);
			return buf;
		}

		/// <summary>
		/// Expects SOH at index 0, length at 1 to 4, sequence at 5, code at 6 to 9, a body up to
		/// the first 0x04, eight status bytes, 0x05, four checksum characters, then 0x03. Any
		/// mismatch throws, and the checks run in this order, so a bad checksum is reported before
		/// a bad end byte or a bad length.
		/// </summary>
		public override byte[] DeserializeResponse(byte[] rawResponse)
		{
			int frameSoh = 0; /* Received start character (1 byte SOH) */
			int frameLen = 0; /* Dlugosc otrzymanej ramki */
			int frameCrc = 0; /* Otrzymana wartosc kontrolna */
			int n;
			byte[] rawResponseBody = null;
			byte[] statusBytes = null;

			// Validate the response and interpret the status bytes
			frameSoh = rawResponse[0]; /* Sprawdzenie znaku 1 bajt SOH */
			if (frameSoh != 0x01)
				throw new Exception("Invalid data received, expected 0x01, got 0x" + frameSoh.ToString("X2"));

			/* Odczyt kontrolne dlugosci linii danych */
			n = rawResponse[1];
			frameCrc += n;
			// Each length character minus 0x30 is one nibble. The decoded value is used only for
			// the final non-negative check, after 51 is subtracted.
			frameLen |= (n - 0x30) << 12; /* Bajt dlugosc linii danych 4 bajty */
			n = rawResponse[2];
			frameCrc += n;
			frameLen |= (n - 0x30) << 8;
			n = rawResponse[3];
			frameCrc += n;
			frameLen |= (n - 0x30) << 4;
			n = rawResponse[4];
			frameCrc += n;
			frameLen |= (n - 0x30);

			// Remove the bytes which are used for framing the message
			frameLen = frameLen - 51;

			/* Odczyt kontrolne kodu odpowiedzi */
			n = rawResponse[5]; /* Numer porzadkowy odpowiedzi 1 bajt */
			frameCrc += n;
			n = rawResponse[6]; /* 4 bajty kodu odpowiedzi */
			frameCrc += n;
			n = rawResponse[7];
			frameCrc += n;
			n = rawResponse[8];
			frameCrc += n;
			n = rawResponse[9];
			frameCrc += n;

			// Determine where is the end
			var bodyLength = Array.IndexOf(rawResponse, (byte)0x04) - 10;

			// Read the message itself
			rawResponseBody = new byte[bodyLength];
			Array.Copy(rawResponse, 10, rawResponseBody, 0, bodyLength);

			// Add the message bytes to the checksum
			for (int i = 10; i < (10 + bodyLength); i++)
			{
				n = rawResponse[i];
				frameCrc += n;
			}

			var indexOfEnd = 10 + bodyLength;

			/* Sprawdzenie znaku klucza eot */
			n = rawResponse[indexOfEnd]; // bajt klucza eot
			if (n != 0x04)
				throw new Exception("Invalid data received, expected 0x04, got 0x" + n.ToString("X2"));

			frameCrc += n;

			var indexOfStatusBeginning = indexOfEnd + 1;

			// Parse the status bytes
			statusBytes = new byte[8];
			Array.Copy(rawResponse, indexOfStatusBeginning, statusBytes, 0, statusBytes.Length);
			for (int i = indexOfStatusBeginning; i < (indexOfStatusBeginning + 8); i++)
			{
				n = rawResponse[i];
				frameCrc += n;
			}

			var indexOfStatusCode = indexOfStatusBeginning + statusBytes.Length;

			/* Sprawdzenie znaku klucza eot */
			n = rawResponse[indexOfStatusCode];
			if (n != 0x05)
				throw new Exception("Invalid data received, expected 0x05, got 0x" + n.ToString("X2"));

			frameCrc += n;

			/* Sprawdzanie Sumy kontrolnej (4 bajty) */
			n = rawResponse[indexOfStatusCode + 1];
			// The received checksum is subtracted nibble by nibble from the running sum of bytes 1
			// through 0x05, so a match leaves exactly zero.
			frameCrc -= (n - 0x30) << 12;
			n = rawResponse[indexOfStatusCode + 2];
			frameCrc -= (n - 0x30) << 8;
			n = rawResponse[indexOfStatusCode + 3];
			frameCrc -= (n - 0x30) << 4;
			n = rawResponse[indexOfStatusCode + 4];
			frameCrc -= (n - 0x30);

			// Verify incoming CRC
			if (frameCrc != 0)
				throw new Exception("Invalid CRC!");

			// End character validation
			n = rawResponse[indexOfStatusCode + 5];
			if (n != 0x03)
				throw new Exception("Invalid data received, expected 0x03, got 0x" + n.ToString("X2"));

			if (frameLen < 0)
			{
				throw new Exception("Invalid data received, length is " + frameLen.ToString());
			}

			// Only the body is decoded. The status bytes stay raw, and the value returned is the
			// undecoded body.
			TextResponse = ToUnicode(rawResponseBody);

			// Log the result
			Logger.LogCommandResponse(this);

			// Status is adjusted from the reply text before VerifyStatus sees it, and
			// OnDataDeserialized runs only after that step.
			statusBytes = ReadResponse(TextResponse, statusBytes);
			// Internal error handling
			VerifyStatus(statusBytes);


			// Notify callers that our data is ready and give them the chance to analyse it
			OnDataDeserialized(TextResponse);

			return rawResponseBody;
		}

		/// <summary>
		/// If the first tab-separated field is a nonzero integer, 0xA1 is ORed into the eight
		/// status bytes, read as one 64-bit value through BitConverter. A zero or non-numeric field
		/// leaves them unchanged.
		/// </summary>
		private byte[] ReadResponse(string textResponse, byte[] statusBytes)
		{
			var split =  textResponse.Split('\t');
			if (int.TryParse(split[0], out int result))
			{
				if (result != 0)
				{
					long resultLong = BitConverter.ToInt64(statusBytes, 0);
					resultLong |= 0xA1;
					statusBytes = BitConverter.GetBytes(resultLong);
				}
			}
			return statusBytes;
		}

		private void DeserializeError(byte[] response)
		{
			if(Statuses != null && Statuses.Count > 0)
			{
				TextResponse = Statuses[0];
			}
			else
			{
				TextResponse = "";
			}
			
		}

		/// <summary>
		/// Drops the first four and last three bytes and decodes the rest, so a 10-byte input
		/// yields bytes 4 to 6. Fewer than seven bytes throws.
		/// </summary>
		protected virtual string DeserializeMessage(byte[] response)
		{
			byte[] dataResponse = new byte[response.Length - 7];
			Array.Copy(response, 4, dataResponse, 0, dataResponse.Length);
			return DeserializeMessageCore(GetEncoding().GetString(dataResponse));
		}

		protected virtual string DeserializeMessageCore(string textResponse)
		{
			return textResponse;
		}

		/// <summary>
		/// XORs the length, sequence, command and every data byte. The low byte becomes two
		/// characters, the high nibble plus 0x30 and then the low nibble plus 0x30; for example,
		/// 0x5A becomes 0x35 then 0x3A.
		/// </summary>
		protected override byte[] CalculateChecksum(uint len, uint seq, byte command, byte[] data, byte delimiter)
		{
			uint bcc = len ^ seq ^ command;

			for (int i = 0; i < data.Length; i++)
			{
				bcc ^= data[i];
			}

			uint msb = ((bcc & 0xF0) >> 4) + 0x30;
			uint lsb = (bcc & 0x0F) + 0x30;

			return new byte[] { (byte)msb, (byte)lsb };
		}

		/// <summary>
		/// Largest sequence number reported for this protocol.
		/// </summary>
		protected override uint GetMaxSequenceNumber()
		{
			return 159;
		}

		/// <summary>
		/// Bytes below 0x80 map straight to chars, and higher bytes are looked up in the table. A
		/// byte with no table entry is dropped, so the text can be shorter than the input.
		/// </summary>
		public string ToUnicode(byte[] data)
		{
			var sb = new StringBuilder(data.Length);

			for (int i = 0; i < data.Length; i++)
			{
				var c = (char)(data[i] & 0xFF);

				if (c < 0x80)
					sb.Append(c);
				else if (codePage == 1251)
				{
					for (int j = 0; j < cp_1251.Length; j+=2)
						if (cp_1251[j + 1] == c)
						{
							sb.Append((char)cp_1251[j]);
							break;
						}
				}
				else
				{
					sb.Append(c);
				}
			}

			return sb.ToString();
		}
		private byte[] ToAnsi(string str)
		{
			if (str == null)
				return null;

			var output = new byte[str.Length];

			for (int i = 0; i < str.Length; i++)
			{
				var c = str[i];
				output[i] = (byte)c;

				if (c < 0x80)
				{
					// ASCII
				}
				else if (codePage == 1251)
				{
					for (int j =0; j < cp_1251.Length; j+=2)
						if (cp_1251[j] == c)
						{
							output[i] = (byte)cp_1251[j+1];
							break;
						}
				}
				else
				{
					output[i] = (byte)c;
				}
			}

			return output;
		}

	}
}
