/*
 * Printer job that moves cash into or out of the register by forwarding the stored sum, operator
 * credentials and note to the protocol's ImportExport call.
 */
using SyraRex.Protocols;
using System.Collections.Generic;


namespace SyraRex.Jobs
{
    public class ImportExportJob : BasePrinterJob
    {
        private double sum;
        private string operatorId;
        private string operatorPassword;
        private string note;
        private bool openRegister;


        public ImportExportJob(PrinterInfo info, double sum, bool openRegister, string operatorId, string operatorPassword, string note)
            : base(info)
        {
            this.sum = sum;
            this.operatorId = operatorId;
            this.operatorPassword = operatorPassword;
            this.note = note;
            this.openRegister = openRegister;
        }


        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            printerImpl.ImportExport(sum, operatorId, operatorPassword, note);
        }

        public override void PublishResults(Dictionary<string, object> result)
        {
            // Only the sign picks the label: a sum of -20 is reported as export, while 0 or 15
            // count as import.
            result["action"] = this.sum < 0 ? "export" : "import";
            result["sum"] = this.sum;
        }
    }
}
