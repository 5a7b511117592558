/*
 * Tremol command with code 0x2F that closes a non-fiscal receipt, adding no data of its own and
 * keeping the default text response.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolCloseNonfiscalReceiptCommand : TremolCommand
    {
        public TremolCloseNonfiscalReceiptCommand(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-close-nonfiscal-receipt"; }
        }

        public override byte GetCode()
        {
            return 0x2F;
        }
    }
}
