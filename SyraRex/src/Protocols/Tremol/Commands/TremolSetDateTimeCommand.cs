/*
 * Sets the device clock by sending the given date and time as text under command code 0x48.
 */
using System;
using System.Globalization;

namespace SyraRex.Protocols.Tremol.Commands
{
    /// <summary>
    /// Sets the device clock.
    /// </summary>
    public class TremolSetDateTimeCommand : TremolCommand
    {
        private DateTime dateTime;

        public TremolSetDateTimeCommand(TremolProtocol protocol, DateTime dateTime) : base(protocol)
        {
            this.dateTime = dateTime;
        }

        public override string Name
        {
            get { return "tremol-set-date-time"; }
        }

        /// <summary>
        /// The year goes out with two digits, so 5 March 2024 14:30:00 is sent as "05-03-24
        /// 14:30:00". InvariantCulture keeps the ':' separator the same on any machine.
        /// </summary>
        public override string GetData()
        {
            //format date and time as dd-MM-yy HH:mm:ss;
            return dateTime.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public override byte GetCode()
        {
            return 0x48;
        }
    }
}
