/*
 * Tremol command 0x7C that prints a daily report, reusing the Datecs report-type enum to choose
 * between a Z and an X report.
 */
using SyraRex.Protocols.Datecs.Commands;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolDailyFinancialReportCommand : TremolCommand
    {
        private DatecsDailyFinancialReportCommand.ReportType type;

        public TremolDailyFinancialReportCommand(TremolProtocol protocol, DatecsDailyFinancialReportCommand.ReportType type) : base(protocol)
        {
            this.type = type;
        }

        public override string Name
        {
            get { return "tremol-daily-financial-report"; }
        }

        public override string GetData()
        {
            // Only ReportType.Z sends Z; every other enum value sends X.
            if (type == DatecsDailyFinancialReportCommand.ReportType.Z)
            {
                return "Z";
            }
            else
                return "X";
        }

        public override byte GetCode()
        {
            return 0x7C;
        }
    }
}
