/*
 * Maps each action name arriving on this printer's topic to a job for the printer. The base
 * listener supplies the action, formatter and arguments to CreateJobCore. Every job is built with
 * the current Info. PrinterChanged swaps Info when the printer moves port, so later jobs follow
 * the printer without a new subscription.
 */
using System.Collections.Generic;
using CyroZa;
using SyraRex.Jobs;
using SyraRex.Protocols;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Library;
using WampSharp.V2.Client;
using WampSharp.Core.Serialization;

namespace SyraRex
{
    /// <summary>
    /// Turns messages on a printer's topic into jobs bound to that printer's current info.
    /// </summary>
    public class PrinterListener : WebsocketListener
    {
        /// <summary>
        /// This is the same list object DorterelPrinter passes as currentPrinters, not a snapshot,
        /// so it shows later clears and refreshes.
        /// </summary>
        private List<PrinterInfo> printers;

        public PrinterListener(IWampTopicProxy topicProxy, PrinterInfo info, List<PrinterInfo> printers) : base(topicProxy)
        {
            Info = info;
            this.printers = printers;
        }

        /// <summary>
        /// Called when the same printer reappears on another port; the subscription is kept.
        /// </summary>
        public void PrinterChanged(PrinterInfo newInfo)
        {
            // Jobs created before this call keep the info they were given; only jobs built
            // afterwards use the new port.
            Info = newInfo;
        }

        public PrinterInfo Info { get; private set; }

        protected override Job CreateJobCore<TMessage>(string action, IWampFormatter<TMessage> formatter, IDictionary<string, TMessage> args)
        {
            // Result is not used by any case below.
            bool discovered = printers.Find(printer => Info.PortName == printer.PortName) != null;
            // This stays false for the actions that never read it; both purchase actions overwrite
            // it from the "skipLastStep" argument.
            bool skipLastStep = false;

            // Declared outside the switch because the record and cancel purchase cases both assign
            // it.
            ReceiptInfo[] receipts = null;


            switch (action)
            {
                case "printer-diagnostics":
                    return new DiagnosticsJob(Info);
                case "raw-command":
                    // Each case reads its arguments by key; a missing key throws instead of
                    // defaulting.
                    RawCommandData[] commands = formatter.Deserialize<RawCommandData[]>(args["commands"]);
                    return new RawCommandJob(Info, commands);
                case "record-purchase":
                    receipts = formatter.Deserialize< ReceiptInfo[]>(args["receipts"]);
                    skipLastStep = formatter.Deserialize<bool>(args["skipLastStep"]);
                    return new RecordPurchaseJob(Info, receipts, skipLastStep);
                case "cancel-purchase":
                    receipts = formatter.Deserialize<ReceiptInfo[]>(args["receipts"]);
                    // The cancel details stay an untyped dictionary and are handed unchanged to
                    // the job.
                    Dictionary<string, object> cancelInfo = formatter.Deserialize<Dictionary<string, object>>(args["info"]);
                    skipLastStep = formatter.Deserialize<bool>(args["skipLastStep"]);
                    return new CancelPurchaseJob(Info, receipts, cancelInfo, skipLastStep);
                case "import-export":
                    double sum = formatter.Deserialize<double>(args["sum"]);
                    string operatorId = formatter.Deserialize<string>(args["operatorId"]);
                    string operatorPassword = formatter.Deserialize<string>(args["operatorPassword"]);
                    string note = formatter.Deserialize<string>(args["note"]);
                    bool openRegister = formatter.Deserialize<bool>(args["openRegister"]);
                    // The job takes openRegister second, so its argument order differs from the
                    // order the values are read above.
                    return new ImportExportJob(Info, sum, openRegister, operatorId, operatorPassword, note);
                case "generate-report":
                    ReportInfo reportInfo = formatter.Deserialize<ReportInfo>(args["reportInfo"]);
                    return new GenerateReportJob(Info, reportInfo);
                case "diagnostics":
                    // "printer-diagnostics" builds a full DiagnosticsJob, while this action only
                    // runs a probe through the generic job.
                    return new GenericPrinterJob(Info, protocol => protocol.Probe(true));
                case "cancel-receipt":
                    return new GenericPrinterJob(Info, protocol => protocol.CancelReceipt());
                case "duplicate-receipt":
                    return new GenericPrinterJob(Info, protocol => protocol.DuplicateReceipt());
                // Unknown actions yield null.
                default:
                    return null;
            }
        }
    }
}
