/*
 * The detailed financial report for Daisy printers. It keeps the short report's date-range payload
 * but has its own name and sends command code 0x5E.
 */
using System;

namespace SyraRex.Protocols.Daisy.Commands
{
    public class DaisyDetailedFinancialReportCommand : DaisyShortFinancialReportCommand
    {
        public DaisyDetailedFinancialReportCommand(IPrinterProtocol protocol, DateTime start, DateTime? end) 
            : base(protocol, start, end)
        {
        }

        public override string Name => "detailed-financial-report";

        public override byte GetCode()
        {
            return 0x5E;
        }
    }
}
