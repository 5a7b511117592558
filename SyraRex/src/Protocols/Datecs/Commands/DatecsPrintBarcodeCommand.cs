/*
 * Prints a barcode with command code 0x54, sending the type code and the data joined by a
 * semicolon; QR data goes out as "Q;" followed by the data.
 */
using System.Collections.Generic;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsPrintBarcodeCommand : PrinterCommand
    {
        /// <summary>
        /// The type must match a key exactly, including "EAN13k" and "Code 128"; any other value
        /// makes GetData throw KeyNotFoundException.
        /// </summary>
        Dictionary<string, string> datecsBarcodeTypes = new Dictionary<string, string>()
        {
            { "EAN8", "1" }, { "EAN13k", "2" }, { "Code 128", "3" }, { "QR", "Q" }
        };

        public DatecsPrintBarcodeCommand(IPrinterProtocol protocol, string type, string data)
            :base(protocol)
        {
            this.type = type;
            this.data = data;
        }

        public string type;
        public string data;

        public override string Name => "print-barcode";

        public override string GetData()
        {
            return string.Format("{0};{1}", datecsBarcodeTypes[this.type], data);
        }

        public override byte GetCode() => 0x54;
    }
}
