/*
 * Defines the get-date-time command, code 62; DatecsProtocol.GetDateTime parses its TextResponse
 * into a DateTime.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsGetDateTimeCommand : PrinterCommand
    {
        public DatecsGetDateTimeCommand(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "get-date-time";

        public override byte GetCode()
        {
            return 62;
        }
    }
}
