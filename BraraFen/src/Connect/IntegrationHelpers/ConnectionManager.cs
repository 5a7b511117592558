using System;
using System.Threading.Tasks;
using Wamp.Client;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Opens and closes the CONNECT client's session. The client reports its own connects and
    /// disconnects; OnConnectChanged adds a false for every connect attempt that fails.
    /// </summary>
    public class ConnectionManager
    {
        private readonly WampClient _wamp;

        public event EventHandler<bool> OnConnectChanged;

        public ConnectionManager(WampClient wamp)
        {
            _wamp = wamp;
        }

        public void Connect()
        {
            if (_wamp.IsConnected)
                return;
            try
            {
                _wamp.Connect();
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                OnConnectChanged?.Invoke(this, false);
            }
        }

        public void Disconnect()
        {
            _wamp.Disconnect();
        }
    }
}
