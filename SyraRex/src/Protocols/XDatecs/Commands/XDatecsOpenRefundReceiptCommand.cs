/*
 * Serializes the opening of a refund receipt (code 0x2B) from a caller's dictionary. It converts
 * the document time and the reason, may rewrite the operator password in that same dictionary, and
 * joins eleven tab-terminated fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsOpenRefundReceiptCommand : XDatecsCommand
	{
		protected Dictionary<string, object> args;

		public XDatecsOpenRefundReceiptCommand(XDatecsProtocol protocol, Dictionary<string, object> args) : base(protocol)
		{
			this.args = args;
		}

		public override string Name => "xdatecs-open-refund-receipt";

		public override string GetData()
		{
			// docDateTime must be "yyyy-MM-dd HH:mm:ss", or ParseExact throws. The DST suffix
			// follows the document time in the host's time zone.
			DateTime docDateTime = DateTime.ParseExact(args["docDateTime"].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			string formattedDateTime;

			var isDst = TimeZoneInfo.Local.IsDaylightSavingTime(docDateTime);

			if (isDst)
			{
				formattedDateTime = docDateTime.ToString("dd-MM-yy HH:mm:ss DST", CultureInfo.InvariantCulture);
			}
			else
			{
				formattedDateTime = docDateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
			}

			// Only accident, cancel and discount are accepted, mapped to 0, 1 and 2. Any other
			// reason, including a different letter case, throws.
			string reason = args["reason"].ToString();
			string[] reasonLookup = { "0", "1", "2" };

			if (reason == "accident")
			{
				reason = reasonLookup[0];
			}
			else if (reason == "cancel")
			{
				reason = reasonLookup[1];
			}
			else if (reason == "discount")
			{
				reason = reasonLookup[2];
			}
			else
			{
				throw new InvalidOperationException("Invalid refund reason: " + reason);
			}

			string serializedData = "";

			// On a fiscal printer a password of 1 becomes 0000, and the change is written back
			// into args, so the caller sees it after this call.
			if (protocol.PrinterInfo.IsFiscalPrinter && args["operatorPassword"].ToString() == "1")
			{
				args["operatorPassword"] = "0000";
			}

			// Fields in order: operator id, password, place id, reason, document number, time, fm
			// number, three empty fields, then unp. A missing key throws KeyNotFoundException.
			serializedData = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t",
				args["operatorId"], args["operatorPassword"], args["operatorPlaceId"], reason, args["docNumber"], formattedDateTime, args["fmNumber"], "", "", "", args["unp"]);

			return serializedData;
		}

		public override byte GetCode()
		{
			return 0x2B;
		}
	}
}
