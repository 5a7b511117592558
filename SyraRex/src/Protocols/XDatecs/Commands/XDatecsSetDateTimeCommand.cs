/*
 * Sets the device clock with code 0x3D, sending the given time as one tab-ended field.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsSetDateTimeCommand : XDatecsCommand
	{
		DateTime dateTime;

		public XDatecsSetDateTimeCommand(XDatecsProtocol protocol, DateTime dateTime) : base(protocol)
		{
			this.dateTime = dateTime;
		}

		public override string Name => "xdatecs-set-datetime";

		public override byte GetCode()
		{
			return 0x3D;
		}

		public override string GetData()
		{
			// The invariant culture keeps the host locale from changing the separators. The
			// pattern fixes a two-digit year and a 24-hour clock.
			return dateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture) + "\t";
		}
	}
}
