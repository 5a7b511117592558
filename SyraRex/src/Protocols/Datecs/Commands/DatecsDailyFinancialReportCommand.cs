/*
 * Defines the daily financial report command, whose payload is the report type's numeric value as
 * text: "0" for Z and "2" for X.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsDailyFinancialReportCommand : PrinterCommand
    {
        public DatecsDailyFinancialReportCommand(IPrinterProtocol protocol, ReportType type) : base(protocol)
        {
            // The enum is stored as its int, so GetData prints the number rather than the member
            // name.
            this.reportType = (int)type;
        }

        public override string Name => "display-financial-report";

        public int reportType;

        public override string GetData()
        {
            return reportType.ToString(); 
        }

        public override byte GetCode()
        {
            return 69;
        }

        public enum ReportType
        {
            Z = 0,
            X = 2
        }
    }
    
}
