/*
 * Plain data holder describing one printer: its identifiers, protocol, port name and two boolean
 * flags, with no behavior.
 */
namespace SyraRex
{
    public class PrinterInfo
    {
        public string SerialNumber { get; set; }

        public string Name { get; set; }

        public string FmNumber { get; set; }

        public string Protocol { get; set; }

        public string PortName { get; set; }

        public bool IsFiscalPrinter { get; set; }

        public bool IsFiscalReceiptOpen { get; set; }
    }
}
