// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using WampSharp.V2.Realm;

namespace WampSharp.V2
{
    /// <summary>
    /// Runs the connect action at Start, and again after a pause whenever the attempt left the
    /// channel unconnected or the connection later dropped, until disposed.
    /// </summary>
    public sealed class WampChannelReconnector : IDisposable
    {
        private static readonly TimeSpan Pause = TimeSpan.FromSeconds(1);

        private readonly IWampClientConnectionMonitor monitor;
        private readonly Func<Task> connect;
        private readonly TaskCompletionSource<bool> disposed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public WampChannelReconnector(IWampChannel channel, Func<Task> connect)
        {
            monitor = channel.RealmProxy.Monitor;
            this.connect = connect;
        }

        public void Start()
        {
            Task.Run(Run);
        }

        public void Dispose()
        {
            disposed.TrySetResult(true);
        }

        private async Task Run()
        {
            while (!disposed.Task.IsCompleted)
            {
                var broken = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler onBroken = (sender, e) => broken.TrySetResult(true);
                monitor.ConnectionBroken += onBroken;
                try
                {
                    try
                    {
                        await connect();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("WAMP connect attempt failed: " + ex.Message);
                    }

                    if (monitor.IsConnected)
                    {
                        await Task.WhenAny(broken.Task, disposed.Task);
                    }
                }
                finally
                {
                    monitor.ConnectionBroken -= onBroken;
                }

                await Task.WhenAny(Task.Delay(Pause), disposed.Task);
            }
        }
    }
}
