/*
 * Runs a diagnostic probe on one known printer, and separately scans serial ports for printers.
 * For a job instance, the base class opens the port and passes in a protocol; ExecuteCore keeps
 * that protocol's Probe result for PublishResults. The static FindPrinters lists port names, skips
 * ports not in the allowed list, and opens each remaining port with retries. On each open port it
 * tries every allowed protocol that GetSupportedProtocols builds on that port, and it collects
 * every non-null probe result.
 */
using SyraRex.Protocols;
using SyraRex.Protocols.Daisy;
using SyraRex.Protocols.Datecs;
using SyraRex.Protocols.Datecs.Commands;
using SyraRex.Protocols.Eltrade;
using SyraRex.Protocols.Tremol;
using SyraRex.Protocols.XDatecs;
using System;
using System.Collections.Generic;

namespace SyraRex.Jobs
{
    /// <summary>
    /// Re-probes a known printer, and also offers static discovery across serial ports.
    /// </summary>
    public class DiagnosticsJob : BasePrinterJob
    {
        /// <summary>
        /// Null until ExecuteCore has run; PublishResults writes whatever value it holds.
        /// </summary>
        private PrinterInfo newInfo;

        public DiagnosticsJob(PrinterInfo info)
            : base(info)
        {

        }

        protected override void ExecuteCore(IPrinterProtocol printerImpl)
        {
            newInfo = printerImpl.Probe(false);
        }

        public override void PublishResults(Dictionary<string, object> results)
        {
            results["action"] = "printer-diagnostics";
            results["diagnostics"] = newInfo;
            // Comes from the job's own PrinterInfo, not from the probe result, so it matches the
            // channel GetChannel returns.
            results["serialNumber"] = PrinterInfo.SerialNumber;
        }

        /// <summary>
        /// An empty allowed list means all protocols are tried. Unknown names in the list throw
        /// KeyNotFoundException.
        /// </summary>
        private static IEnumerable<IPrinterProtocol> GetSupportedProtocols(System.IO.Ports.SerialPort port)
        {
            List<IPrinterProtocol> result = new List<IPrinterProtocol>();
            // All five protocols are built on every call, each on the same open port, even when
            // only some are allowed.
            var all = new Dictionary<string, IPrinterProtocol>()
            {
                { "datecs", new DatecsProtocol(port) },
                { "daisy", new DaisyProtocol(port) },
                { "eltrade", new EltradeProtocol(port) },
                { "tremol", new TremolProtocol(port) },
                { "xdatecs", new XDatecsProtocol(port) },
            };
            var allowedProtocols = PrintConfig.CurrentConfig.AllowedProtocols;
            if (allowedProtocols.Count == 0)
            {
                return all.Values;
            }
            foreach (var protocol in allowedProtocols)
            {
                // Follows the order of the allowed list. A name listed twice adds the same
                // instance twice, so that protocol probes twice.
                result.Add(all[protocol]);
            }
            return result;
        }

        /// <summary>
        /// Probes every allowed port with every allowed protocol and collects each non-null result.
        /// Errors are logged and whatever was found so far is returned.
        /// </summary>
        public static List<PrinterInfo> FindPrinters()
        {
            var result = new List<PrinterInfo>();

            string[] ports;
            try
            {
                ports = System.IO.Ports.SerialPort.GetPortNames();
                foreach (var port in ports)
                {
                    var allowedComPorts = PrintConfig.CurrentConfig.AllowedComPorts;
                    // The match is exact. With an empty allowed list, every port the system
                    // reports is scanned.
                    if (allowedComPorts.Count > 0 && !allowedComPorts.Contains(port))
                    {
                        continue;
                    }
                    // Reset for each port, so every port gets its own five attempts.
                    int tryCount = 5;
                    const int sleepTime = 250;

                    string error = string.Empty;

                    using (var serialPort = CreatePort(port))
                    {
                        bool opened = false;
                        // Up to five open attempts, 250 ms apart; only the first failure is
                        // logged.
                        while (tryCount > 0 && !opened)
                        {
                            try
                            {
                                serialPort.Open();
                                opened = true;

                                var supportedProtocols = GetSupportedProtocols(serialPort);

                                // Several protocols may answer on one port, so one port can add
                                // more than one entry.
                                foreach (var protocol in supportedProtocols)
                                {
                                    try
                                    {
                                        // A timeout is expected when the device does not speak
                                        // this protocol, so it is skipped without logging.
                                        var info = protocol.Probe(false);
                                        if (info != null)
                                        {
                                            result.Add(info);
                                        }
                                    }
                                    catch (TimeoutException)
                                    {

                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogError(ex);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (tryCount == 5)
                                {
                                    Logger.LogEvent("Port " + port + " is busy. Diagnostic Job Retrying..." + "\n" + ex.ToString());
                                }
                                // This catch also sees exceptions raised after Open succeeded,
                                // such as an unknown protocol name. opened is already true then,
                                // so the loop ends after this sleep and does not retry.
                                tryCount--;
                                System.Threading.Thread.Sleep(sleepTime);
                            }
                            finally
                            {
                                // The port is closed after every attempt, whether it succeeded or
                                // not.
                                if (opened || serialPort.IsOpen)
                                {
                                    serialPort.Close();
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception here, such as from GetPortNames, skips all remaining ports.
                // Printers found before it are still returned.
                Logger.LogError(ex);
            }

            return result;
        }
    }
}
