/*
 * A property bag of seven string properties for one operator. It has no behaviour, and values are
 * kept as text with no parsing or validation.
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class OperatorInfo
    {
        public String Receipts { get; set; }
        public String Total { get; set; }
        public String Discount { get; set; }
        public String Surcharge { get; set; }
        public String Void { get; set; }
        public String Name { get; set; }
        public String Password { get; set; }


    }
}
