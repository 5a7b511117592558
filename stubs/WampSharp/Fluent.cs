// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using SuperSocket.ClientEngine;
using WampSharp.V2.Client;

namespace WampSharp.V2.Fluent
{
    public static class WampChannelFactoryExtensions
    {
        /// <summary>
        /// Starts describing a channel: factory.ConnectToRealm(realm).WebSocketTransport(url)
        /// [.SetSecurityOptions(...)].JsonSerialization().Authenticator(authenticator).Build().
        /// </summary>
        public static ChannelFactorySyntax ConnectToRealm(this IWampChannelFactory factory, string realm)
        {
            return new ChannelFactorySyntax(factory, realm);
        }
    }

    public sealed class ChannelFactorySyntax
    {
        private readonly IWampChannelFactory factory;
        private readonly string realm;
        private readonly SecurityOption securityOptions = new SecurityOption();
        private string address;
        private WampCraClientAuthenticator authenticator;

        internal ChannelFactorySyntax(IWampChannelFactory factory, string realm)
        {
            this.factory = factory;
            this.realm = realm;
        }

        public ChannelFactorySyntax WebSocketTransport(string address)
        {
            this.address = address;
            return this;
        }

        /// <summary>
        /// For wss:// addresses. The transport validates certificates the platform's strict way,
        /// which is what the callers ask for (no untrusted certificates, no name mismatch).
        /// </summary>
        public ChannelFactorySyntax SetSecurityOptions(Action<SecurityOption> configure)
        {
            configure(securityOptions);
            return this;
        }

        /// <summary>
        /// JSON (wamp.2.json) is the only serialization there is.
        /// </summary>
        public ChannelFactorySyntax JsonSerialization()
        {
            return this;
        }

        public ChannelFactorySyntax Authenticator(WampCraClientAuthenticator authenticator)
        {
            this.authenticator = authenticator;
            return this;
        }

        public IWampChannel Build()
        {
            return factory.CreateChannel(realm, address, authenticator);
        }
    }
}
