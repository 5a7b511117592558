using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BraraFen.Connect.IntegrationHelpers;

/// <summary>
/// Handles connection and reconnection to the Connect Server.
/// This class manages the logic for establishing and restoring connections,
/// including retry attempts and cancellation of reconnection attempts.
/// </summary>
namespace BraraFen.AlphaCom
{
    public class AlphaComConnectionHandler : IDisposable
    {
        private readonly object threadSafetyLock = new object();

        private CancellationTokenSource _cancellationTokenSource;
        private int _retryCount = 0;
        private readonly int _maxRetries = 5;
        private readonly int _maxRetryDelay = 10000;

        private AlphaComControler Controler
        {
            get { return AlphaComControler.Instance; }
        }

        /// <summary>
        /// Opens a connection using the current Connect settings.
        /// </summary>
        public void OpenConnection()
        {
            lock (threadSafetyLock)
            {
                Controler.ResetConfiguration(); // Reset the configuration
                Controler.Client.Connect(); // Open the connection
            }
        }

        /// <summary>
        /// Starts a reconnection process for the Connect Server.
        /// </summary>
        public void StartReconnection()
        {
            // Cancels and disposes any previous token source before a new one replaces it, so an
            // earlier loop still waiting between attempts ends; the new loop gets all five attempts.
            Dispose();

            lock (threadSafetyLock)
            {
                _cancellationTokenSource = new CancellationTokenSource();
                _retryCount = 0;

                Controler.IsReconnecting = true;
                bool wasConnected = Controler.Client.IsConnected;
                
                // Not awaited, so the first attempt runs synchronously inside this lock. The lock
                // is re-entrant, so OpenConnection can take it again on the same thread.
                ReconnectAsync(_cancellationTokenSource.Token, wasConnected);
            }
        }

        /// <summary>
        /// Asynchronously monitors the connection and handles reconnection attempts.
        /// </summary>
        /// <param name="cancellationToken">Token to cancel the reconnection process.</param>
        /// <param name="wasConnected">Act upon this</param>
        private async void ReconnectAsync(CancellationToken cancellationToken, bool wasConnected)
        {
            // The loop also ends if another caller clears IsReconnecting, after five attempts, or
            // when it is cancelled while waiting between attempts.
            while (Controler.IsReconnecting && _retryCount < _maxRetries)
            {
                try
                {
                    _retryCount++;

                    OpenConnection();

                    // Reconnecting is cleared once OpenConnection returns without throwing, even
                    // if the client still reports disconnected, so no further attempts follow.
                    Controler.IsReconnecting = false;

                    if (Controler.Client.IsConnected)
                    {
                        _retryCount = 0;
                        
                        Controler.OnConnectChanged?.Invoke(this, true);
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Logging runs on a separate task so it does not hold up the retry loop.
                    Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, ex.Message, ex));
                    
                    if (Controler.DisplayErrorMessages)
                        MessageBox.Show($"Reconnection attempt {_retryCount} failed: {ex.Message}");
                }

                // _maxRetryDelay caps the pause in milliseconds. Attempt 1 waits
                // 2000 ms, 2 waits 4000, 3 waits 8000, and 4 onward are capped at 10000 instead of
                // 16000.
                int delay = Math.Min(_maxRetryDelay, (int)Math.Pow(2, _retryCount) * 1000); // Exponential backoff
                try
                {
                    await Task.Delay(delay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Stopped, or replaced by a new reconnection that now owns the state.
                    return;
                }
            }

            // Once the attempts are used up reconnection gives up, so a later connect or lost link
            // is handled again; disconnection is reported if the client was down at start.
            Controler.IsReconnecting = false;
            if (!wasConnected && _retryCount >= _maxRetries)
            {
                Controler.OnConnectChanged?.Invoke(this, false); // Notify disconnection
            }

            // Resets the counter so the next StartReconnection gets the full five attempts.
            _retryCount = 0;
        }

        /// <summary>
        /// Stops the reconnection process for the Connect Server.
        /// </summary>
        public void StopReconnection()
        {
            Controler.IsReconnecting = false;
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Cancels any reconnection still waiting between attempts and disposes its token source.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
