/*
 * Runs a caller-supplied action on the protocol object once BasePrinterJob has opened the port; a
 * null action does nothing.
 */
using System;

namespace SyraRex.Jobs
{
    public class GenericPrinterJob : BasePrinterJob
    {
        private Action<IPrinterProtocol> job;

        public GenericPrinterJob(PrinterInfo info, Action<IPrinterProtocol> job)
            : base(info)
        {
            this.job = job;
        }

        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            job?.Invoke(printerImpl);
        }

    }
}
