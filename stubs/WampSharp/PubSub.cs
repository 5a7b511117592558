// Stand-in for the WampSharp client library (only the members this project uses).
using System.Collections.Generic;
using WampSharp.Core.Serialization;
using WampSharp.V2.Core.Contracts;

namespace WampSharp.V2.PubSub
{
    /// <summary>
    /// Receives a topic's events undecoded; the overload called depends on whether the EVENT
    /// carried positional arguments, keyword arguments, or neither.
    /// </summary>
    public interface IWampRawTopicClientSubscriber
    {
        void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details);

        void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details, TMessage[] arguments);

        void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details, TMessage[] arguments, IDictionary<string, TMessage> argumentsKeywords);
    }
}
