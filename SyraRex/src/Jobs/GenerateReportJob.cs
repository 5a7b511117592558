/*
 * Prints one report, chosen by ReportInfo.Type, on a port that BasePrinterJob has already opened
 * and wrapped in a protocol object.
 */
using SyraRex.Protocols.Datecs;
using System;

namespace SyraRex.Jobs
{
    public class GenerateReportJob : BasePrinterJob
    {
        private ReportInfo info;

        public GenerateReportJob(PrinterInfo printerInfo, ReportInfo info)
            : base(printerInfo)
        {
            this.info = info;
        }

        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            // daily_no_zero maps to XReport and daily_zero to ZReport. The monthly and yearly
            // types pass Date and EndDate to the matching protocol call. Any other type string
            // throws InvalidOperationException, and BasePrinterJob.Execute still closes the port.
            switch (info.Type)
            {
                case "daily_no_zero":
                    printerImpl.XReport();
                    break;
                case "daily_zero":
                    printerImpl.ZReport();
                    break;
                case "monthly_short":
                    printerImpl.ShortMonthlyReport(info.Date, info.EndDate);
                    break;
                case "monthly_detailed":
                    printerImpl.DetailedMonthlyReport(info.Date, info.EndDate);
                    break;
                case "yearly_short":
                    printerImpl.ShortYearlyReport(info.Date, info.EndDate);
                    break;
                case "yearly_detailed":
                    printerImpl.DetailedYearlyReport(info.Date, info.EndDate);
                    break;
                default:
                    throw new InvalidOperationException($"Report {info.Type} not supported.");
            }
        }
    }
}
