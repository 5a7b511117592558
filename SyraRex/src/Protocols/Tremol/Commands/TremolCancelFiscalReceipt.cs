/*
 * Tremol command with code 0x39 for cancelling a fiscal receipt; it adds no data of its own and
 * keeps the default response handling.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolCancelFiscalReceipt : TremolCommand
    {
        public TremolCancelFiscalReceipt(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-cancel-receipt"; }
        }

        public override byte GetCode()
        {
            return 0x39;
        }
    }
}
