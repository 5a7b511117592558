/*
 * JSON shape with a code and a text, the same two values DatecsRawCommand takes.
 */
using Newtonsoft.Json;

namespace SyraRex.Protocols
{
    public class RawCommandData
    {
        [JsonProperty("code")]
        public byte Code { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
