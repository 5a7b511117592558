/*
 * Defines the detailed financial report command, which takes the same constructor arguments as
 * DatecsPeriodicFinancialReportCommand and overrides only its name and code (0x5E).
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsDetailedFinancialReportCommand : DatecsPeriodicFinancialReportCommand
    {
        public DatecsDetailedFinancialReportCommand(IPrinterProtocol protocol, DateTime start, DateTime? end, FinancialReportType type) : base(protocol, start, end, type)
        {
        }

        public override string Name => "detailed-financial-report";

        public override byte GetCode()
        {
            return 0x5E;
        }
    }
}
