/*
 * Printer job that turns each RawCommandData into a protocol command and sends it, one after
 * another in array order.
 */
using SyraRex.Protocols;


namespace SyraRex.Jobs
{
    public class RawCommandJob : BasePrinterJob
    {
        private RawCommandData[] commands;


        public RawCommandJob(PrinterInfo info, RawCommandData[] commands)
            : base(info)
        {
            this.commands = commands;
        }


        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            foreach (RawCommandData command in this.commands)
            {
                // Each command is built and sent before the next one is built.
                PrinterCommand printerCommand = printerImpl.CreateRawCommand(command);
                printerImpl.SendCommand(printerCommand);
            }
        }
    }
}
