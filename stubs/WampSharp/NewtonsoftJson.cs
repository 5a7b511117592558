// Stand-in for the WampSharp client library (only the members this project uses).
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WampSharp.Core.Serialization;

namespace WampSharp.NewtonsoftJson
{
    /// <summary>
    /// The JSON side of the wamp.2.json subprotocol: parses and writes messages and converts their
    /// parts with one Newtonsoft serializer, so [JsonProperty] names hold both ways.
    /// </summary>
    public sealed class JTokenFormatter : IWampFormatter<JToken>
    {
        private readonly JsonSerializer serializer = JsonSerializer.Create();

        public TTarget Deserialize<TTarget>(JToken message)
        {
            return message.ToObject<TTarget>(serializer);
        }

        public JToken Serialize(object value)
        {
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        }

        public JToken Parse(string text)
        {
            // Strings stay strings: a text that looks like a date is not turned into a DateTime.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        public string Format(JToken message)
        {
            return message.ToString(Formatting.None);
        }
    }
}
