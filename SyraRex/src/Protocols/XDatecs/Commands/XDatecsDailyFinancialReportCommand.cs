/*
 * Builds the data for command 0x45, which asks for a daily report. The payload is a single letter,
 * Z or X, taken from the Datecs report-type enum and ended by a tab.
 */
using System;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsDailyFinancialReportCommand : XDatecsCommand
	{
		private SyraRex.Protocols.Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType type;

		public XDatecsDailyFinancialReportCommand(XDatecsProtocol protocol, SyraRex.Protocols.Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType type) : base(protocol)
		{
			this.type = type;
		}

		public override string Name => "xdatecs-display-financial-report";

		/// <summary>
		/// The report letter is the only field sent, so the data is always two characters long.
		/// </summary>
		public override string GetData()
		{
			// Build parameter
			if (type == SyraRex.Protocols.Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType.Z)
			{
				return "Z\t"; // Z - report with reset of the counters
			}
			else if (type == SyraRex.Protocols.Datecs.Commands.DatecsDailyFinancialReportCommand.ReportType.X)
			{
				return "X\t"; // X - report without reset of the counters
			}
			else
			{
				// GetData throws for every report type other than Z and X.
				throw new InvalidOperationException(String.Format("Report {0} not supported.", type));
			}
		}

	
		public override byte GetCode()
		{
			return 0x45;
		}
	}
}
