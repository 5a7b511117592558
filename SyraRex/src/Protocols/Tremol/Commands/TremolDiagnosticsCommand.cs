/*
 * Tremol diagnostics command, code 96 decimal (0x60), whose text reply TremolProtocol.Probe splits
 * into SerialNumber and FmNumber.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolDiagnosticsCommand : TremolCommand
    {
        public TremolDiagnosticsCommand(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-diagnostics"; }
        }

        public override byte GetCode()
        {
            return 96;
        }
    }
}
