/*
 * A short report variant sending code 0x5E, the same code as the detailed one. The flag in the
 * data comes from the type argument given to the base.
 */
using System;
using Newtonsoft.Json;

namespace SyraRex.Protocols.XDatecs.Commands
{
	public class XDatecsShortFinancialReportCommand : XDatecsPeriodicFinancialReportCommand
	{
		public XDatecsShortFinancialReportCommand(XDatecsProtocol protocol, DateTime start, DateTime? end, FinancialReportType type) : base(protocol, start, end, type)
		{
		}

		public override string Name => "xdatecs-short-financial-report";


		public override byte GetCode()
		{
			return 0x5E;
		}
	}
}
