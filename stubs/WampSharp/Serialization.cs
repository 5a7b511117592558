// Stand-in for the WampSharp client library (only the members this project uses).

namespace WampSharp.Core.Serialization
{
    /// <summary>
    /// Turns a message part, as it came over the wire, into the type a subscriber asks for.
    /// </summary>
    public interface IWampFormatter<TMessage>
    {
        TTarget Deserialize<TTarget>(TMessage message);
    }
}
