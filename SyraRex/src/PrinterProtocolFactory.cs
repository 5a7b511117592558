/*
 * Builds the protocol object for a serial port from the protocol name in PrinterInfo, compared in
 * lower case, and attaches that info to it. Each name check is separate, but the names differ so
 * at most one matches; an unknown name throws InvalidOperationException that names it.
 */
using System;
using System.IO.Ports;



namespace SyraRex
{
    public sealed class PrinterProtocolFactory
    {
        public static IPrinterProtocol Create(SerialPort port, String locale, PrinterInfo info)
        {
            var code = info.Protocol.ToLower();
            IPrinterProtocol printer = null;

            if (code == "datecs")
            {
                printer = new Protocols.Datecs.DatecsProtocol(port, locale);
            }

            if (code == "daisy")
            {
                printer = new Protocols.Daisy.DaisyProtocol(port, locale);
            }

            if (code == "eltrade")
            {
                printer = new Protocols.Eltrade.EltradeProtocol(port, locale);
            }

            if (code == "tremol")
            {
                printer = new Protocols.Tremol.TremolProtocol(port, locale);
            }

            if (code == "xdatecs")
            {
                printer = new Protocols.XDatecs.XDatecsProtocol(port, locale);
            }
            if (printer == null)
            {
                throw new InvalidOperationException(string.Format("The {0} protocol is not supported.", code));
            }

            // Set after construction, so the protocol constructors run without PrinterInfo.
            printer.PrinterInfo = info;

            return printer;
        }
    }
}
