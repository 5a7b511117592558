/*
 * Tremol command 0x35 that totals the open receipt using a single payment-type character.
 */
using System.Globalization;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolCalculateTotalCommand : TremolCommand
    {
        private char paymentType;

        public TremolCalculateTotalCommand(TremolProtocol protocol, char paymentType) : base(protocol)
        {
            this.paymentType = paymentType;
        }

        public override string Name
        {
            get { return "tremol-calculate-total"; }
        }

        public override string GetData()
        {
            // The data is the payment character, a 0 and a double quote, separated by semicolons;
            // payment '7' gives 7;0;".
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", paymentType, 0, "\"");
        }

        public override byte GetCode()
        {
            return 0x35;
        }
    }
}
