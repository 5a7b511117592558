/*
 * Sets the printer clock with command code 0x3D. It sends the time as dd-MM-yy HH:mm:ss in
 * invariant culture, so the year goes out as two digits.
 */
using System;
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsSetDateTimeCommand : PrinterCommand
    {
        private DateTime dateTime;

        public DatecsSetDateTimeCommand(IPrinterProtocol protocol, DateTime dateTime)
            :base(protocol)
        {
            this.dateTime = dateTime;
        }

        public override string Name => "set-datetime";

        public override byte GetCode() => 0x3D;

        public override string GetData()
        {
            return dateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
        }

    }
}
