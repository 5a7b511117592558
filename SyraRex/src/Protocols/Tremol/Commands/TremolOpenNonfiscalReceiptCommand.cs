/*
 * Tremol command 0x2E that opens a non-fiscal receipt for an operator.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolOpenNonfiscalReceiptCommand : TremolCommand
    {
        private string operatorId;
        private string operatorPassword;

        public TremolOpenNonfiscalReceiptCommand(TremolProtocol protocol, string operatorId, string operatorPassword) : base(protocol)
        {
            this.operatorId = operatorId;
            this.operatorPassword = operatorPassword;
        }

        public override string Name
        {
            get { return "tremol-open-nonfiscal-receipt"; }
        }

        public override string GetData()
        {
            // string.Join yields id;password;0;0, with both trailing flags fixed at zero.
            return string.Join(";", operatorId, operatorPassword, 0, 0); // no value, no electronic copy
        }

        public override byte GetCode()
        {
            return 0x2E;
        }
    }
}
