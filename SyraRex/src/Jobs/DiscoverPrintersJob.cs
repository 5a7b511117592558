/*
 * Reconnects all printers and reports the outcome once on the service channel. It fills a result
 * dictionary with channel, request id, action and defaults, then blocks on
 * DorterelPrinter.ReconnectPrinters. On success it swaps in DorterelPrinter.currentPrinters; on
 * any exception it marks the job failed with the exception's message. Either way it passes the
 * dictionary to OnProgress.
 */
using System;
using System.Collections.Generic;

namespace SyraRex.Jobs
{
    public class DiscoverPrintersJob : Job
    {
        public override void Execute()
        {
            var result = new Dictionary<string, object>();

            result["channel"] = GetChannel();
            result["requestId"] = this.Id;
            // The status stays "progress" on success; only a failure changes it.
            result["jobStatus"] = "progress";
            result["error"] = "";
            result["printers"] = new List<PrinterInfo>();
            result["action"] = this.Action;
            try
            {
                DorterelPrinter.ReconnectPrinters().GetAwaiter().GetResult();
                result["printers"] = DorterelPrinter.currentPrinters;
            }
            catch (Exception ex)
            {
                result["jobStatus"] = "failed";
                result["error"] = ex.Message;
                Logger.LogError(ex);
            }

            OnProgress(result);
        }

        public override string GetChannel()
        {
            return "service";
        }
    }
}
