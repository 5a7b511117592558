// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using System.Threading.Tasks;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;
using WampSharp.V2.Realm;

namespace WampSharp.V2
{
    /// <summary>
    /// A connection to one realm of a router. Open may be called again after the session ended;
    /// each call starts a new session.
    /// </summary>
    public interface IWampChannel
    {
        IWampRealmProxy RealmProxy { get; }

        /// <summary>
        /// Completes on WELCOME; fails with a WampException on ABORT or a lost connection.
        /// </summary>
        Task Open();

        /// <summary>
        /// Says GOODBYE and closes the connection, waiting for it a short while.
        /// </summary>
        void Close();
    }

    public interface IWampChannelFactory
    {
        IWampChannel CreateChannel(string realm, string address, WampCraClientAuthenticator authenticator);
    }

    public class WampChannelFactory : IWampChannelFactory
    {
        public IWampChannel CreateChannel(string realm, string address, WampCraClientAuthenticator authenticator)
        {
            return new WampChannel(realm, new Uri(address), authenticator);
        }
    }

    internal sealed class WampChannel : IWampChannel, IWampRealmProxy, IWampClientConnectionMonitor, IWampTopicContainerProxy
    {
        private readonly string realm;
        private readonly Uri address;
        private readonly WampCraClientAuthenticator authenticator;
        private volatile WampSession session;

        public WampChannel(string realm, Uri address, WampCraClientAuthenticator authenticator)
        {
            this.realm = realm;
            this.address = address;
            this.authenticator = authenticator;
        }

        public event EventHandler ConnectionBroken;

        public IWampRealmProxy RealmProxy => this;

        public IWampTopicContainerProxy TopicContainer => this;

        public IWampClientConnectionMonitor Monitor => this;

        public bool IsConnected => session?.IsConnected == true;

        public Task Open()
        {
            if (IsConnected)
            {
                return Task.CompletedTask;
            }

            var opened = new WampSession(() => ConnectionBroken?.Invoke(this, EventArgs.Empty));
            session = opened;
            return opened.Open(address, realm, authenticator);
        }

        public void Close()
        {
            WampSession closed = session;
            session = null;
            closed?.Close();
        }

        public IWampTopicProxy GetTopicByUri(string topicUri)
        {
            return new TopicProxy(this, topicUri);
        }

        private WampSession ConnectedSession()
        {
            WampSession current = session;
            if (current == null || !current.IsConnected)
            {
                throw new WampException("wamp.error.not_connected", "The channel is not connected.");
            }

            return current;
        }

        private sealed class TopicProxy : IWampTopicProxy
        {
            private readonly WampChannel channel;

            public TopicProxy(WampChannel channel, string topicUri)
            {
                this.channel = channel;
                TopicUri = topicUri;
            }

            public string TopicUri { get; }

            public async Task<IAsyncDisposable> Subscribe(IWampRawTopicClientSubscriber subscriber, SubscribeOptions options)
            {
                // The options argument is ignored in this stub. SUBSCRIBE always goes out with an
                // empty options dictionary, so a match policy such as prefix or wildcard never
                // reaches the router. WampSharp instead sends the SubscribeOptions as the
                // message's options.
                return await channel.ConnectedSession().Subscribe(TopicUri, subscriber);
            }

            public async Task<long?> Publish(PublishOptions options, object[] arguments, System.Collections.Generic.IDictionary<string, object> argumentsKeywords)
            {
                return await channel.ConnectedSession().Publish(TopicUri, options, arguments, argumentsKeywords);
            }
        }
    }
}
