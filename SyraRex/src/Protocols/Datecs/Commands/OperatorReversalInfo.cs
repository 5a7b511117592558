/*
 * A property bag of five string properties for operator reversal data; it has no behaviour and
 * parses nothing.
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class OperatorReversalInfo
    {
        public String STRReceipts { get; set; }
        public String STRTotal { get; set; }
        public String STRReturn { get; set; }
        public String STRError { get; set; }
        public String STRTaxbase { get; set; }
    }
}
