/*
 * Tremol command whose code and data come straight from the caller through
 * TremolProtocol.CreateRawCommand; it always publishes its results.
 */
using System.Collections.Generic;

namespace SyraRex.Protocols.Tremol.Commands
{
    public class TremolRawCommand :TremolCommand
    {
        private byte code;
        private string data;

        public TremolRawCommand(TremolProtocol protocol, byte code, string data) : base(protocol)
        {
            this.code = code;
            this.data = data;

            ShouldPublishResults = true;
        }

        public override string Name
        {
            get { return "tremol-raw-command"; }
        }

        public override string GetData()
        {
            return data;
        }

        public override byte GetCode()
        {
            return code;
        }

        protected override void GetPublishDataCore(Dictionary<string, object> data)
        {
            base.GetPublishDataCore(data);

            // Written after the base entries, so these two keys replace any same-named values the
            // base added.
            data["rawCode"] = code;
            data["rawResponse"] = TextResponse;
        }
    }
}
