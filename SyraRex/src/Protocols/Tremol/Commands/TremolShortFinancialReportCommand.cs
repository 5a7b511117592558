/*
 * Tremol command 0x7B that prints a short financial report between two dates; the detailed report
 * inherits it.
 */
using System;
using System.Globalization;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolShortFinancialReportCommand : TremolCommand
    {
        private DateTime start;
        private DateTime? end;

        public TremolShortFinancialReportCommand(TremolProtocol protocol, DateTime start, DateTime? end) : base(protocol)
        {
            this.start = start;

            if (end != null)
            {
                this.end = end;
            }
            else
            {
                // A null end becomes today's date at construction, so end.Value in GetData always
                // has a value.
                this.end = DateTime.Today;
            }
        }

        public override string Name
        {
            get { return "tremol-short-financial-report"; }
        }

        public override string GetData()
        {
            // Both dates are sent as ddMMyy separated by a semicolon; the time of day is dropped.
            return string.Format("{0};{1}", start.ToString("ddMMyy", CultureInfo.InvariantCulture), end.Value.ToString("ddMMyy", CultureInfo.InvariantCulture));
        }


        public override byte GetCode()
        {
            return 0x7B;
        }
    }
}
