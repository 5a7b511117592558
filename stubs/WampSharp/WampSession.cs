// Stand-in for the WampSharp client library (only the members this project uses).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SystemEx;
using WampSharp.NewtonsoftJson;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;
using WampSharp.WebSocket4Net;

namespace WampSharp.V2
{
    /// <summary>
    /// One WAMP v2 session over one WebSocket: HELLO, WAMP-CRA, WELCOME or ABORT, then
    /// subscribe/publish until GOODBYE or the connection drops. Events are handed to subscribers
    /// in order on a background task; a subscriber that throws does not end the session.
    /// </summary>
    internal sealed class WampSession
    {
        private readonly WampWebSocketConnection connection = new WampWebSocketConnection();
        private readonly JTokenFormatter formatter = new JTokenFormatter();
        private readonly TaskCompletionSource<bool> welcomed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ConcurrentDictionary<long, PendingRequest> pending = new ConcurrentDictionary<long, PendingRequest>();
        private readonly Dictionary<long, List<Subscription>> subscriptions = new Dictionary<long, List<Subscription>>();
        private readonly object gate = new object();
        private readonly Action onBroken;
        private Task dispatchTail = Task.CompletedTask;
        private long lastRequestId;
        private volatile bool connected;
        private volatile bool closing;

        public WampSession(Action onBroken)
        {
            this.onBroken = onBroken;
        }

        public bool IsConnected => connected;

        public async Task Open(Uri address, string realm, WampCraClientAuthenticator authenticator)
        {
            try
            {
                await connection.ConnectAsync(address);
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            _ = Receive(authenticator);
            var details = new JObject
            {
                ["roles"] = new JObject { ["subscriber"] = new JObject(), ["publisher"] = new JObject() },
                ["authmethods"] = new JArray("wampcra"),
                ["authid"] = authenticator.AuthenticationId
            };
            try
            {
                await Send(new JArray(Code.Hello, realm, details));
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            await welcomed.Task;
        }

        public void Close()
        {
            if (!closing)
            {
                closing = true;
                try
                {
                    Send(new JArray(Code.Goodbye, new JObject(), "wamp.close.close_realm")).Wait(TimeSpan.FromSeconds(2));
                }
                catch (Exception)
                {
                    // The connection is already gone; nothing to say goodbye to.
                }
            }

            // The router's GOODBYE ends the receive loop, which closes the socket.
            ended.Task.Wait(TimeSpan.FromSeconds(2));
            connection.Dispose();
        }

        public async Task<IAsyncDisposable> Subscribe(string topic, IWampRawTopicClientSubscriber subscriber)
        {
            var subscription = new Subscription(subscriber);
            long requestId = NextRequestId();
            // Registered while SUBSCRIBED is handled, so no EVENT that follows it is missed.
            await Request(requestId, new JArray(Code.Subscribe, requestId, new JObject(), topic), reply =>
            {
                subscription.Id = (long)reply[2];
                lock (gate)
                {
                    if (!subscriptions.TryGetValue(subscription.Id, out List<Subscription> list))
                    {
                        subscriptions[subscription.Id] = list = new List<Subscription>();
                    }

                    list.Add(subscription);
                }
            });
            return AsyncDisposable.Create(() => Unsubscribe(subscription));
        }

        public async Task<long?> Publish(string topic, PublishOptions options, object[] arguments, IDictionary<string, object> argumentsKeywords)
        {
            long requestId = NextRequestId();
            bool acknowledge = options?.Acknowledge == true;
            var message = new JArray(Code.Publish, requestId, acknowledge ? new JObject { ["acknowledge"] = true } : new JObject(), topic);
            if (arguments != null || argumentsKeywords != null)
            {
                message.Add(formatter.Serialize(arguments ?? new object[0]));
            }

            if (argumentsKeywords != null)
            {
                message.Add(formatter.Serialize(argumentsKeywords));
            }

            if (!acknowledge)
            {
                await Send(message);
                return null;
            }

            JArray reply = await Request(requestId, message, null);
            return (long)reply[2];
        }

        private async Task Unsubscribe(Subscription subscription)
        {
            lock (gate)
            {
                // Several local subscribers may share one router subscription; the last one out
                // unsubscribes.
                if (!subscriptions.TryGetValue(subscription.Id, out List<Subscription> list) || !list.Remove(subscription) || list.Count > 0)
                {
                    return;
                }

                subscriptions.Remove(subscription.Id);
            }

            if (!connected)
            {
                return;
            }

            long requestId = NextRequestId();
            await Request(requestId, new JArray(Code.Unsubscribe, requestId, subscription.Id), null);
        }

        private async Task Receive(WampCraClientAuthenticator authenticator)
        {
            Exception reason = null;
            try
            {
                string text;
                while ((text = await connection.ReceiveAsync()) != null)
                {
                    if (formatter.Parse(text) is JArray message && message.Count > 0 && !Handle(message, authenticator))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                reason = ex;
            }

            bool wasConnected = connected;
            connected = false;
            Exception lost = reason as WampException ?? new WampException("wamp.error.connection_lost", reason?.Message);
            welcomed.TrySetException(lost);
            foreach (long requestId in pending.Keys)
            {
                if (pending.TryRemove(requestId, out PendingRequest request))
                {
                    request.Reply.TrySetException(lost);
                }
            }

            lock (gate)
            {
                subscriptions.Clear();
            }

            try
            {
                await connection.CloseOutputAsync();
            }
            catch (Exception)
            {
                // Already broken.
            }

            connection.Dispose();
            ended.TrySetResult(true);
            if (wasConnected)
            {
                onBroken();
            }
        }

        /// <summary>
        /// Handles one message from the router; false ends the session.
        /// </summary>
        private bool Handle(JArray message, WampCraClientAuthenticator authenticator)
        {
            switch ((int)message[0])
            {
                case Code.Welcome:
                    connected = true;
                    welcomed.TrySetResult(true);
                    return true;
                case Code.Abort:
                    welcomed.TrySetException(ToException((string)message[2], message[1]));
                    return false;
                case Code.Challenge:
                    string signature = authenticator.Authenticate((string)message[1], message[2] as JObject ?? new JObject());
                    Send(new JArray(Code.Authenticate, signature, new JObject()));
                    return true;
                case Code.Goodbye:
                    if (!closing)
                    {
                        closing = true;
                        Send(new JArray(Code.Goodbye, new JObject(), "wamp.close.goodbye_and_out"));
                    }

                    return false;
                case Code.Subscribed:
                case Code.Unsubscribed:
                case Code.Published:
                    if (pending.TryRemove((long)message[1], out PendingRequest done))
                    {
                        done.OnReply?.Invoke(message);
                        done.Reply.TrySetResult(message);
                    }

                    return true;
                case Code.Error:
                    if (pending.TryRemove((long)message[2], out PendingRequest failed))
                    {
                        failed.Reply.TrySetException(ToException((string)message[4], message[3]));
                    }

                    return true;
                case Code.Event:
                    Dispatch(message);
                    return true;
                default:
                    return true;
            }
        }

        private void Dispatch(JArray message)
        {
            long subscriptionId = (long)message[1];
            long publicationId = (long)message[2];
            JToken[] arguments = message.Count > 4 ? ((JArray)message[4]).ToArray() : null;
            IDictionary<string, JToken> keywords = message.Count > 5
                ? ((JObject)message[5]).Properties().ToDictionary(property => property.Name, property => property.Value)
                : null;
            lock (gate)
            {
                if (!subscriptions.TryGetValue(subscriptionId, out List<Subscription> list))
                {
                    return;
                }

                Subscription[] targets = list.ToArray();
                dispatchTail = dispatchTail.ContinueWith(_ => Deliver(targets, publicationId, arguments, keywords), TaskScheduler.Default);
            }
        }

        private void Deliver(Subscription[] targets, long publicationId, JToken[] arguments, IDictionary<string, JToken> keywords)
        {
            // Subscribers always get an empty EventDetails in this stub. WampSharp instead fills
            // it from the EVENT's details dictionary, which is message[3] and is never read here.
            var details = new EventDetails();
            foreach (Subscription target in targets)
            {
                try
                {
                    if (keywords != null)
                    {
                        target.Subscriber.Event(formatter, publicationId, details, arguments ?? new JToken[0], keywords);
                    }
                    else if (arguments != null)
                    {
                        target.Subscriber.Event(formatter, publicationId, details, arguments);
                    }
                    else
                    {
                        target.Subscriber.Event(formatter, publicationId, details);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("WAMP subscriber failed on publication " + publicationId + ": " + ex);
                }
            }
        }

        private async Task<JArray> Request(long requestId, JArray message, Action<JArray> onReply)
        {
            var request = new PendingRequest(onReply);
            pending[requestId] = request;
            // The session may have ended before the request was registered.
            if (!connected && pending.TryRemove(requestId, out _))
            {
                throw new WampException("wamp.error.connection_lost", null);
            }

            try
            {
                await Send(message);
            }
            catch
            {
                pending.TryRemove(requestId, out _);
                throw;
            }

            return await request.Reply.Task;
        }

        private Task Send(JArray message)
        {
            return connection.SendAsync(formatter.Format(message));
        }

        private long NextRequestId()
        {
            return Interlocked.Increment(ref lastRequestId);
        }

        private static WampException ToException(string errorUri, JToken details)
        {
            return new WampException(errorUri, (string)(details as JObject)?["message"]);
        }

        private static class Code
        {
            public const int Hello = 1, Welcome = 2, Abort = 3, Challenge = 4, Authenticate = 5, Goodbye = 6, Error = 8,
                Publish = 16, Published = 17, Subscribe = 32, Subscribed = 33, Unsubscribe = 34, Unsubscribed = 35, Event = 36;
        }

        private sealed class PendingRequest
        {
            public PendingRequest(Action<JArray> onReply)
            {
                OnReply = onReply;
            }

            public Action<JArray> OnReply { get; }

            public TaskCompletionSource<JArray> Reply { get; } = new TaskCompletionSource<JArray>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private sealed class Subscription
        {
            public Subscription(IWampRawTopicClientSubscriber subscriber)
            {
                Subscriber = subscriber;
            }

            public IWampRawTopicClientSubscriber Subscriber { get; }

            public long Id { get; set; }
        }
    }
}
