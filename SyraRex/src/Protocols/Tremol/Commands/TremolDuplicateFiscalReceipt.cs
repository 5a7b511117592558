/*
 * Tremol command with code 0x3A that asks for a duplicate of a fiscal receipt; it adds no data of
 * its own.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolDuplicateFiscalReceipt : TremolCommand
    {
        public TremolDuplicateFiscalReceipt(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-duplicate-fiscal-receipt"; }
        }

        public override byte GetCode()
        {
            return 0x3A;
        }
    }
}
