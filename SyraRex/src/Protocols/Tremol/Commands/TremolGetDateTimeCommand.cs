/*
 * Tremol command 0x68 that reads the printer clock; TremolProtocol.GetDateTime parses its text
 * reply as dd-MM-yyyy HH:mm.
 */
namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolGetDateTimeCommand : TremolCommand
    {
        public TremolGetDateTimeCommand(TremolProtocol protocol) : base(protocol)
        {
        }

        public override string Name
        {
            get { return "tremol-get-date-time"; }
        }

        public override byte GetCode()
        {
            return 0x68;
        }
    }
}
