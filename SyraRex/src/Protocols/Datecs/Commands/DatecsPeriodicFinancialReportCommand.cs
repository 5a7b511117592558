/*
 * The base for Datecs periodic financial reports: subclasses supply the command code and this
 * class formats the period. With an end date it sends start and end as ddMMyy, joined by a comma.
 * Without one it sends only the start, as MMyy for monthly reports and as yy for yearly ones.
 */
using System;
using System.Globalization;

namespace SyraRex.Protocols.Datecs.Commands
{
    public abstract class DatecsPeriodicFinancialReportCommand : PrinterCommand
    {
        public enum FinancialReportType
        {
            Monthly,
            Yearly
        }

        protected DateTime start;
        protected DateTime? end;
        /// <summary>
        /// Read only when end is null.
        /// </summary>
        FinancialReportType type;

        public DatecsPeriodicFinancialReportCommand(IPrinterProtocol protocol, DateTime start, DateTime? end, FinancialReportType type)
            :base(protocol)
        {
            this.start = start;
            this.end = end;

            this.type = type;
        }

        /// <summary>
        /// Subclasses keep this name unless they override it, as the Daisy detailed report does.
        /// </summary>
        public override string Name => "short-financial-report";

        public override string GetData()
        {
            var format = "ddMMyy";
            if (!end.HasValue)
            {
                if (type == FinancialReportType.Monthly)
                {
                    format = "MMyy";
                }
                else
                {
                    format = "yy";
                }

                return start.ToString(format, CultureInfo.InvariantCulture);
            }
            return $"{start.ToString(format, CultureInfo.InvariantCulture)},{end.Value.ToString(format, CultureInfo.InvariantCulture)}";
        }
    }
}
