/*
 * Defines the operator-info command (code 112). It checks its arguments on construction and sends
 * the operator number, adding the type only when the type is 1. A reply whose data starts with 'F'
 * raises an exception.
 */
using System;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsOperatorInfoCommand : PrinterCommand
    {
        private byte operatorNumber;
        private byte operatorType;

        public DatecsOperatorInfoCommand(IPrinterProtocol protocol, byte operatorNumber = 1, byte operatorType = 0) : base(protocol)
        {
            // Numbers outside 1..30 throw ArgumentOutOfRangeException, and types above 1 throw
            // NotSupportedException, so only types 0 and 1 get through.
            if(operatorNumber < 1 || operatorNumber > 30)
            {
                throw new ArgumentOutOfRangeException("Operator number must be between 1 and 30");
            }

            if(operatorType > 1)
            {
                throw new NotSupportedException("Only operator type 1 is supported.");
            }

            this.operatorNumber = operatorNumber;
            this.operatorType = operatorType;
        }

        public override string Name => "operator-info";

        protected override void OnDataDeserialized(string data)
        {
            // Indexing data[0] needs a non-empty reply; an empty string throws
            // IndexOutOfRangeException.
            if(data[0] == 'F')
            {
                throw new InvalidOperationException("Operator info command returned error.");
            }
        }

        public override string GetData()
        {
            string data = this.operatorNumber.ToString();
            // Type 0 is left implicit: operator 5 with type 0 sends "5", and with type 1 sends
            // "5,1".
            if(operatorType == 1)
            {
                data += "," + operatorType.ToString();
            }
            return data;
        }

        public override byte GetCode()
        {
            return 112;
        }
    }
}
