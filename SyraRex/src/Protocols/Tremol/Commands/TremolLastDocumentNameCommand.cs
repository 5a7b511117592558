/*
 * Tremol command 0x71 with no data of its own; TremolProtocol.GetLastDocumentName returns its text
 * reply unchanged.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolLastDocumentNameCommand : TremolCommand
    {
        public TremolLastDocumentNameCommand(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-get-last-document-name"; }
        }

        public override byte GetCode()
        {
            return 0x71;
        }
    }
}
