/*
 * Tremol command 0x38 that closes the open fiscal receipt.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolCloseFiscalReceiptCommand : TremolCommand
    {
        public TremolCloseFiscalReceiptCommand(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-close-fiscal-receipt"; }
        }

        public override byte GetCode()
        {
            return 0x38;
        }

        protected override string DeserializeMessageCore(string textResponse)
        {
            // Whatever text the printer returns is replaced with OK, so TextResponse never carries
            // the reply payload.
            return "OK";
        }
    }
}
