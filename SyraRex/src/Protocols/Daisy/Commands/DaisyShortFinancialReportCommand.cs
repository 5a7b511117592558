/*
 * The Daisy short financial report. It always sends a start and an end date as ddMMyy, separated
 * by a comma.
 */
using System;
using System.Globalization;
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyShortFinancialReportCommand : DatecsShortFinancialReportCommand
    {
        public DaisyShortFinancialReportCommand(IPrinterProtocol protocol, DateTime start, DateTime? end) : base(protocol, start, end, FinancialReportType.Monthly)
        {
            // When no end is given, it uses one month after start, so the payload never takes the
            // base's single-date form.
            if (!end.HasValue)
            {
                this.end = start.AddMonths(1);
            }
        }

        public override string GetData()
        {
            var format = "ddMMyy";
            return $"{start.ToString(format, CultureInfo.InvariantCulture)},{end?.ToString(format, CultureInfo.InvariantCulture)}";
        }
    }
}
