/*
 * Runs one job against a single printer over its serial port. Execute opens the port named in
 * PrinterInfo, with speed and timeouts taken from PrintConfig.CurrentConfig. When opening throws
 * UnauthorizedAccessException or InvalidOperationException, it retries up to five times with a
 * one-second pause. Once the port is open, it builds a protocol object through
 * PrinterProtocolFactory and hands it to the subclass's ExecuteCore. Jobs are grouped by the
 * printer's serial number, which serves as their channel.
 */
using SyraRex.Protocols.Datecs;
using System;
using System.IO.Ports;
using System.Threading;

namespace SyraRex.Jobs
{
    public abstract class BasePrinterJob : Job
    {
        /// <summary>
        /// Set once in the constructor. Its SerialNumber is the job channel and its PortName is the
        /// port that Execute opens.
        /// </summary>
        public PrinterInfo PrinterInfo { get; private set; }

        protected abstract void ExecuteCore(IPrinterProtocol printerImpl);

        public override string GetChannel()
        {
            return PrinterInfo.SerialNumber;
        }

        public BasePrinterJob(PrinterInfo info)
        {
            this.PrinterInfo = info;
        }

        protected static SerialPort CreatePort(string name)
        {
            // Uses the configured speed with 8 data bits, no parity and one stop bit.
            var port = new SerialPort(name, PrintConfig.CurrentConfig.PortSpeed, Parity.None, 8, StopBits.One);
            // The same PortTimeout applies to both reads and writes.
            port.ReadTimeout = port.WriteTimeout = PrintConfig.CurrentConfig.PortTimeout;
            return port;
        }

        public override void Execute()
        {
            using (var port = CreatePort(PrinterInfo.PortName))
            {
                bool opened = false;
                try
                {
                    int tryCount = 0;
                    Exception ex = null;
                    const int sleepTime = 1000;

                    while (!opened && tryCount < 5)
                    {
                        try
                        {
                            port.Open();
                            opened = true;
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            ex = e;
                            Logger.LogEvent("Port busy. Retrying...");
                        }
                        catch (InvalidOperationException e)
                        {
                            ex = e;
                            Logger.LogEvent("Port busy. Retrying...");
                        }
                        finally
                        {
                            // A failed attempt waits one second before the next, including after
                            // the fifth, so five failures take about five seconds. Other exception
                            // types leave the loop at once and propagate.
                            if (!opened)
                            {
                                Thread.Sleep(sleepTime);
                                tryCount++;
                            }
                        }
                    }

                    // tryCount reaches 5 only when every attempt failed, so ex holds the last
                    // failure.
                    if (tryCount == 5)
                    {
                        throw ex;
                    }

                    var printerImpl = PrinterProtocolFactory.Create(port, Locale, PrinterInfo);
                    ExecuteCore(printerImpl);
                }
                finally
                {
                    // The port is closed only if Open succeeded; the using block still disposes it
                    // either way.
                    if (opened)
                    {
                        port.Close();
                    }
                }
            }
        }
    }
}
