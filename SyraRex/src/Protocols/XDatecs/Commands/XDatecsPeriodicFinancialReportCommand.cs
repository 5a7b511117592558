/*
 * Shared serialization for the period reports: a detail flag, a start date and an end date, with
 * the dates as dd-MM-yy and each field tab-terminated. Subclasses add the name and the code.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public abstract class XDatecsPeriodicFinancialReportCommand : XDatecsCommand
	{
		

		public enum FinancialReportType { Short, Detailed}

		protected DateTime start;
		protected DateTime? end;
		FinancialReportType type;

		public XDatecsPeriodicFinancialReportCommand(XDatecsProtocol protocol, DateTime start, DateTime? end, FinancialReportType type) : base(protocol)
		{
			this.start = start;
			this.end = end;
			this.type = type;
		}

		public override string Name => "xdatecs-short-financial-report";

		public override string GetData()
		{
			string detailed = "1";
			// Short gives flag 0 and Detailed gives 1. The end date must be set, since end.Value
			// throws InvalidOperationException when it is null.
			if(type == FinancialReportType.Short)
			{
				detailed = "0";
			}
			return detailed + "\t" +  start.ToString("dd-MM-yy", CultureInfo.InvariantCulture) + "\t" + end.Value.ToString("dd-MM-yy", CultureInfo.InvariantCulture) + "\t";
			
		}
	}
}
