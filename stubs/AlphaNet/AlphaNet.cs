// Stand-in for the ALPHA COM client SDK (Stentofon.AlphaCom.AlphaNet, not served by any package
// registry): plain types holding only the members the plug-in uses. No ALPHA COM server is
// reachable here, so a link is open once an address has been given and keeps what was sent.
using System;
using System.Collections.Generic;
using Stentofon.AlphaCom.AlphaNet.Config;

namespace Stentofon.AlphaCom.AlphaNet
{
    /// <summary>
    /// The SLL link: a line-based command channel to the server.
    /// </summary>
    public class SLLCom
    {
        private readonly AlphaNetClientConfig _config;
        private readonly List<string> _sent = new List<string>();
        private string _remoteAddress;

        public SLLCom(AlphaNetClientConfig config)
        {
            _config = config;
        }

        public void ConnectRemote(string ipAddress, int port)
        {
            _remoteAddress = string.IsNullOrEmpty(ipAddress) || port <= 0 ? null : ipAddress + ":" + port;
        }

        public bool IsConnected()
        {
            return _remoteAddress != null;
        }

        public void SendAlphaSLLMessage(string message)
        {
            if (!IsConnected())
                throw new InvalidOperationException("The SLL link is not connected.");
            _sent.Add(message);
        }
    }
}

namespace Stentofon.AlphaCom.AlphaNet.Config
{
    public class AlphaNetClientConfig
    {
        public string ServerIPAddress { get; set; }
    }
}

namespace Stentofon.AlphaCom.AlphaNet.Client
{
    /// <summary>
    /// The AlphaNet client: connected once it has a server address to talk to.
    /// </summary>
    public class AlphaNetClient
    {
        private readonly AlphaNetClientConfig _config;

        public AlphaNetClient(AlphaNetClientConfig config)
        {
            _config = config;
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (string.IsNullOrEmpty(_config?.ServerIPAddress))
                throw new InvalidOperationException("No ALPHA COM server address is configured.");
            IsConnected = true;
        }
    }
}

namespace Stentofon.AlphaCom.AlphaNet.Messages
{
    public class DirectoryNumber
    {
        private readonly string _dirNo;

        public DirectoryNumber(string dirNo)
        {
            _dirNo = dirNo;
        }

        public string GetDirNo()
        {
            return _dirNo;
        }
    }

    /// <summary>
    /// An event between two directory numbers; Parameter1 carries the event's value (for a group
    /// call, 1 when it starts and 0 when it ends).
    /// </summary>
    public class CustomParameter
    {
        public DirectoryNumber DirectoryNumberA { get; set; }
        public DirectoryNumber DirectoryNumberB { get; set; }
        public int Parameter1 { get; set; }
    }
}
