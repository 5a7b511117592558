/*
 * Defines the last-document-name command, code 113, whose text reply
 * DatecsProtocol.GetLastDocumentName returns.
 */
namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsLastDocumentNameCommand : PrinterCommand
    {
        public DatecsLastDocumentNameCommand(IPrinterProtocol protocol) : base(protocol)
        {
        }

        public override string Name => "last-document-name";

        public override byte GetCode()
        {
            return 113;
        }

        /// <summary>
        /// Returns false in place of the base failure check for this command.
        /// </summary>
        protected override bool ShouldFail()
        {
            return false;
        }
    }
}
