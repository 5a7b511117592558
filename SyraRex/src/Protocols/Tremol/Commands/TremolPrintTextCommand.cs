/*
 * Tremol command 0x37 that sends the given text as its data unchanged; no trimming, padding or
 * length check happens here.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolPrintTextCommand : TremolCommand
    {
        private string text;

        public TremolPrintTextCommand(TremolProtocol protocol, string text) : base(protocol)
        {
            this.text = text;
        }


        public override string Name
        {
            get { return "tremol-print-text"; }
        }

        public override byte GetCode()
        {
            return 0x37;
        }

        public override string GetData()
        {
            return text;
        }
    }
}
