/*
 * Command that sends a caller-chosen code and text to a Datecs printer as given; its publish data
 * adds the code and the decoded reply text to the base errors and statuses.
 */
using System.Collections.Generic;

namespace SyraRex.Protocols
{
    using Datecs;

    public class DatecsRawCommand : PrinterCommand
    {
        private byte code;
        private string data;

        public DatecsRawCommand(DatecsProtocol protocol, byte code, string text) : base(protocol)
        {
            this.code = code;
            this.data = text;

            // Opts in to CommandExecuted, unlike the base default.
            ShouldPublishResults = true;
        }

        public override string Name
        {
            get => "raw-command";
        }

        public override byte GetCode()
        {
            return code;
        }

        public override string GetData()
        {
            return data;
        }

        protected override void GetPublishDataCore(Dictionary<string, object> data)
        {
            base.GetPublishDataCore(data);

            data["rawCode"] = code;
            data["rawResponse"] = TextResponse;
        }
    }
}
