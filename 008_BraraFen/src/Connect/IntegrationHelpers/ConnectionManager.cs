using System;
using System.Threading.Tasks;
using Wamp.Client;

namespace BraraFen.Connect.IntegrationHelpers
{
    /// <summary>
    /// Opens and closes the CONNECT client's session. The client reports its own connects and
    /// disconnects; OnConnectChanged adds a false for a connect attempt that fails, once until the
    /// client connects again, so a handler that reconnects on false does not loop.
    /// </summary>
    public class ConnectionManager
    {
        private readonly WampClient _wamp;
        private bool _failureReported;

        public event EventHandler<bool> OnConnectChanged;

        public ConnectionManager(WampClient wamp)
        {
            _wamp = wamp;
            _wamp.OnConnectChanged += (sender, isConnected) => { if (isConnected) _failureReported = false; };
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
                if (!_failureReported)
                {
                    _failureReported = true;
                    OnConnectChanged?.Invoke(this, false);
                }
            }
        }

        public void Disconnect()
        {
            _wamp.Disconnect();
        }
    }
}
