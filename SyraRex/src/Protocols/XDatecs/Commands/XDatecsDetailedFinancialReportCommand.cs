/*
 * A detailed report variant that uses the base date serialization under its own name, with code
 * 0x5E. The detail flag itself comes from the type argument.
 */
using System;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsDetailedFinancialReportCommand : XDatecsPeriodicFinancialReportCommand
	{
		public XDatecsDetailedFinancialReportCommand(XDatecsProtocol protocol, DateTime start, DateTime? end, XDatecsPeriodicFinancialReportCommand.FinancialReportType type) : base(protocol, start, end, type)
		{
		}

		public override string Name => "xdatecs-detailed-financial-report";

		public override byte GetCode()
		{
			return 0x5E;
		}
	}
}
