/*
 * Defines the operator-password command, giving only its name and code 101; everything else comes
 * from PrinterCommand.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsOperatorPasswordCommand : PrinterCommand
    {
        public DatecsOperatorPasswordCommand(IPrinterProtocol protocol, string opCode, string oldPwd, string newPwd) : base(protocol)
        {
        }

        public override string Name => "operator-password";

        public override byte GetCode()
        {
            return 101;
        }
    }
}
