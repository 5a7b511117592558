// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WampSharp.WebSocket4Net
{
    /// <summary>
    /// The WebSocket transport: one text message per WAMP message, subprotocol wamp.2.json. Sends
    /// and the closing handshake go out one at a time, in the order they were asked for.
    /// </summary>
    public sealed class WampWebSocketConnection : IDisposable
    {
        public const string SubProtocol = "wamp.2.json";

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly object sendGate = new object();
        private Task sendTail = Task.CompletedTask;
        private int disposed;

        public Task ConnectAsync(Uri address)
        {
            socket.Options.AddSubProtocol(SubProtocol);
            return socket.ConnectAsync(address, CancellationToken.None);
        }

        public Task SendAsync(string text)
        {
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            return Enqueue(() => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None));
        }

        /// <summary>
        /// Returns the next text message, or null once the other side has closed.
        /// </summary>
        public async Task<string> ReceiveAsync()
        {
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return Encoding.UTF8.GetString(message.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Sends the close frame if it has not been sent yet; the other side's close frame ends
        /// ReceiveAsync.
        /// </summary>
        public Task CloseOutputAsync()
        {
            return Enqueue(() =>
            {
                WebSocketState state = socket.State;
                return state == WebSocketState.Open || state == WebSocketState.CloseReceived
                    ? socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                    : Task.CompletedTask;
            });
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                socket.Abort();
                socket.Dispose();
            }
        }

        private Task Enqueue(Func<Task> send)
        {
            lock (sendGate)
            {
                Task task = sendTail.ContinueWith(_ => send(), TaskScheduler.Default).Unwrap();
                // A failed send fails its own caller only; the next one still goes out in turn.
                sendTail = task.ContinueWith(_ => { }, TaskScheduler.Default);
                return task;
            }
        }
    }
}
