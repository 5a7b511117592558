/*
 * Tremol detailed financial report for a date range. It inherits the short report's start and end
 * handling and data format, changing only the command code to 0x7A.
 */
using System;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolDetailedFinancialReportCommand : TremolShortFinancialReportCommand
    {
        public TremolDetailedFinancialReportCommand(TremolProtocol protocol, DateTime start, DateTime? end) : base(protocol, start, end)
        {
        }

        public override string Name
        {
            get { return "tremol-detailed-financial-report"; }
        }

        public override byte GetCode()
        {
            return 0x7A;
        }
    }
}
