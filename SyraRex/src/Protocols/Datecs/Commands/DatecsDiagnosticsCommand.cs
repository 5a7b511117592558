/*
 * Sends the diagnostics command (code 90) with status verification turned off and parses its reply
 * into a DatecsDiagnostics object. DeserializeResponse first calls the base method with publishing
 * switched off, then cuts the returned bytes into fixed-width ASCII fields. It stores them in
 * Result and restores the publish flag before raising progress, so GetPublishDataCore hands out
 * the filled Result. DatecsProtocol.Probe reads Result after SendCommand returns.
 */
using System.Collections.Generic;
using System.Text;

namespace SyraRex.Protocols.Datecs.Commands
{
    public class DatecsDiagnosticsCommand : PrinterCommand
    {

        public DatecsDiagnosticsCommand(IPrinterProtocol protocol) : base(protocol)
        {
            // Status verification is disabled for this command; what that skips is defined in
            // PrinterCommand.
            this.ShouldVerifyStatus = false;
        }

        public override string Name => "datecs-diagnostics";
        public DatecsDiagnostics Result { get; set; }

        protected override bool ShouldFail()
        {
            return false;
        }
        public override byte[] DeserializeResponse(byte[] response)
        {
            // Published once the reply is parsed, so the progress carries the diagnostics.
            bool publish = ShouldPublishResults;
            ShouldPublishResults = false;
            response = base.DeserializeResponse(response);

            // The fields after the name take 6+7+4+4+8+8+8 = 45 bytes plus 7 spaces, so 52 bytes.
            // Subtracting 59 therefore leaves 7 bytes after FM unread. For a 75-byte reply the
            // name is 16 bytes and fwRev starts at index 17. A reply shorter than 59 bytes makes
            // the length negative, and GetString throws ArgumentOutOfRangeException.
            int nameLength = (response.Length - 59);
            int index = 0;
            string name = Encoding.ASCII.GetString(response, index, nameLength);
            index += nameLength;
            index++; //space

            string fwRev = Encoding.ASCII.GetString(response, index, 6);
            index += 6;
            index++; //space

            string fwDate = Encoding.ASCII.GetString(response, index, 7);
            index += 7;
            index++; //space

            string fwTime = Encoding.ASCII.GetString(response, index, 4);
            index += 4;
            index++; //space

            string chk = Encoding.ASCII.GetString(response, index, 4);
            index += 4;
            index++; //space

            string sw = Encoding.ASCII.GetString(response, index, 8);
            index += 8;
            index++; //space

            string ser = Encoding.ASCII.GetString(response, index, 8);
            index += 8;
            index++; //space

            string fm = Encoding.ASCII.GetString(response, index, 8);

            Result = new DatecsDiagnostics(name, fwRev, fwDate, fwTime, chk, sw, fm, ser, Encoding.ASCII.GetString(response));
            // If parsing throws above, this line is never reached and ShouldPublishResults stays
            // false.
            ShouldPublishResults = publish;
            OnProgress(this);



            return response;
        }


        /// <summary>
        /// Publishes Result under the "diagnostics" key; it is null until DeserializeResponse has
        /// parsed a reply.
        /// </summary>
        protected override void GetPublishDataCore(Dictionary<string, object> data)
        {
            data["diagnostics"] = this.Result;
        }

        public override byte GetCode()
        {
            return 90;
        }
    }
}
