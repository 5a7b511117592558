/*
 * The Datecs short financial report. It keeps the periodic base's date formatting, including the
 * single-date monthly or yearly form, and sends command code 0x4F.
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsShortFinancialReportCommand : DatecsPeriodicFinancialReportCommand
    {
        public DatecsShortFinancialReportCommand(IPrinterProtocol protocol, DateTime start, DateTime? end, FinancialReportType type) : base(protocol, start, end, type)
        {
        }

        public override byte GetCode()
        {
            return 0x4F;
        }
    }
}
