// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using WampSharp.V2.Client;

namespace WampSharp.V2.Realm
{
    public interface IWampRealmProxy
    {
        IWampTopicContainerProxy TopicContainer { get; }

        IWampClientConnectionMonitor Monitor { get; }
    }

    public interface IWampClientConnectionMonitor
    {
        /// <summary>
        /// True from WELCOME until the session ends.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Raised when a session that was welcomed ends, whoever ended it.
        /// </summary>
        event EventHandler ConnectionBroken;
    }
}
