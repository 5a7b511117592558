// Stand-in for the IC-EDGE intercom controller: a plain TCP server on 127.0.0.1 speaking JSON
// objects each ended by a form feed. It keeps its own table of registered devices and calls,
// acknowledges subscriptions, answers "get" of /sip_servers, call_setup and call_ctrl hang-ups, and
// notifies subscribers of call state and registration changes. Frames it sends end with "\f\n".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace IcEdgeController
{
    public class ControllerServer : IDisposable
    {
        private const string PathActiveCall = "/active_call";
        private const string PathSipServers = "/sip_servers";

        private class Device
        {
            public string User, Ip, Display;
        }

        private class CallInfo
        {
            public string Id, Source, Destination;
        }

        private class Session
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public readonly HashSet<string> Subscriptions = new HashSet<string>();
        }

        private readonly TcpListener _listener;
        private readonly object _lock = new object();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>();
        private readonly Dictionary<string, CallInfo> _calls = new Dictionary<string, CallInfo>();
        private int _nextCallId = 1000;
        private int _nextSubId = 0;

        public int Port { get; }

        /// <summary>Starts listening at once; port 0 takes a free port, read back from Port.</summary>
        public ControllerServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "IC-EDGE stand-in accept" }.Start();
        }

        public void Register(string user, string ip, string display)
        {
            Device device = new Device { User = user, Ip = ip, Display = display };
            lock (_lock)
                _devices[user] = device;
            NotifyRegistration(device, "add");
        }

        public void Unregister(string user)
        {
            Device device;
            lock (_lock)
            {
                if (!_devices.Remove(user, out device))
                    return;
            }
            NotifyRegistration(device, "delete");
        }

        /// <summary>A call from a device to another number; rings (trying, alerting) and returns its id.</summary>
        public string Incoming(string source, string destination)
        {
            CallInfo call = NewCall(source, destination);
            NotifyCall(call, "trying");
            NotifyCall(call, "alerting");
            return call.Id;
        }

        public bool Answer(string callId)
        {
            CallInfo call;
            lock (_lock)
                _calls.TryGetValue(callId, out call);
            if (call != null)
                NotifyCall(call, "in_call");
            return call != null;
        }

        /// <summary>Closes every client connection, as a controller restart would.</summary>
        public void Drop()
        {
            lock (_lock)
            {
                foreach (Session session in _sessions)
                    session.Tcp.Close();
                _sessions.Clear();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            Drop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = _listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // Stopped, possibly before this loop first got to accept.
                    return;
                }
                Session session = new Session { Tcp = tcp, Stream = tcp.GetStream() };
                lock (_lock)
                    _sessions.Add(session);
                new Thread(() => ReadLoop(session)) { IsBackground = true, Name = "IC-EDGE stand-in session" }.Start();
            }
        }

        private void ReadLoop(Session session)
        {
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[4096];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            StringBuilder pending = new StringBuilder();
            try
            {
                int read;
                while ((read = session.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                    string text = pending.ToString();
                    int end;
                    while ((end = text.IndexOf('\f')) >= 0)
                    {
                        string frame = text.Substring(0, end).Trim();
                        text = text.Substring(end + 1);
                        if (frame.Length > 0)
                            HandleRequest(session, frame);
                    }
                    pending.Clear().Append(text);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_lock)
                _sessions.Remove(session);
            session.Tcp.Close();
        }

        private void HandleRequest(Session session, string frame)
        {
            Console.WriteLine("<- " + frame);
            JsonObject request;
            try
            {
                request = JsonNode.Parse(frame) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                request = null;
            }
            if (request == null)
                return;

            string reference = (string)request["ref"];
            if (request["subscribe"] is JsonObject subscribe)
            {
                lock (_lock)
                    session.Subscriptions.Add((string)subscribe["path"]);
                Reply(session, reference, "subscribe", new JsonObject { ["ok"] = true, ["subId"] = Interlocked.Increment(ref _nextSubId).ToString() });
            }
            else if (request["get"] is JsonObject get)
            {
                string path = (string)get["path"];
                JsonObject data = new JsonObject();
                if (path == PathSipServers)
                {
                    lock (_lock)
                        data["reg"] = new JsonArray(_devices.Values.Select(RegJson).ToArray<JsonNode>());
                }
                Reply(session, reference, "get", new JsonObject { ["ok"] = path == PathSipServers, ["path"] = path, ["data"] = data });
            }
            else if (request["call_setup"] is JsonObject setup)
            {
                string destination = setup["destination"] is JsonArray to ? (string)to.FirstOrDefault() : (string)setup["destination"];
                CallInfo call = NewCall((string)setup["source"], destination);
                Reply(session, reference, "call_setup", new JsonObject { ["ok"] = new JsonObject { ["call_id"] = call.Id }, ["call_id"] = call.Id });
                NotifyCall(call, "trying");
                NotifyCall(call, "alerting");
            }
            else if (request["call_ctrl"] is JsonObject ctrl)
            {
                string callId = (string)ctrl["call_id"];
                CallInfo call = null;
                if ((string)ctrl["action"] == "hangup")
                {
                    lock (_lock)
                        _calls.Remove(callId ?? "", out call);
                }
                Reply(session, reference, "call_ctrl", call == null ? new JsonObject() : new JsonObject { ["ok"] = new JsonObject { ["call_id"] = callId } });
                if (call != null)
                    NotifyCall(call, "call_ended");
            }
        }

        private CallInfo NewCall(string source, string destination)
        {
            lock (_lock)
            {
                CallInfo call = new CallInfo { Id = (_nextCallId++).ToString(), Source = source, Destination = destination };
                _calls[call.Id] = call;
                return call;
            }
        }

        private static JsonNode RegJson(Device device)
        {
            return new JsonObject
            {
                ["username"] = device.User,
                ["contact"] = "sip:" + device.User + "@" + device.Ip + ":5060",
                ["display"] = device.Display
            };
        }

        private void Reply(Session session, string reference, string command, JsonObject result)
        {
            JsonObject reply = new JsonObject
            {
                ["ref"] = reference,
                ["out"] = new JsonArray(new JsonObject { [command] = result })
            };
            Send(session, new JsonObject { ["reply"] = reply });
        }

        private void NotifyCall(CallInfo call, string state)
        {
            JsonObject activeCall = new JsonObject
            {
                ["call_id"] = call.Id,
                ["call_state"] = state,
                ["source"] = call.Source,
                ["destination"] = new JsonArray(call.Destination)
            };
            Notify(PathActiveCall, "update", new JsonObject { ["active_call"] = new JsonArray(activeCall) });
        }

        private void NotifyRegistration(Device device, string op)
        {
            Notify(PathSipServers, op, new JsonObject { ["reg"] = new JsonArray(RegJson(device)) });
        }

        private void Notify(string path, string op, JsonObject data)
        {
            List<Session> subscribers;
            lock (_lock)
                subscribers = _sessions.Where(s => s.Subscriptions.Contains(path)).ToList();
            foreach (Session session in subscribers)
            {
                JsonObject change = new JsonObject { ["spath"] = path, ["op"] = op, ["data"] = data.DeepClone() };
                JsonObject notify = new JsonObject
                {
                    ["ref"] = path,
                    ["event"] = new JsonArray(new JsonObject { ["change"] = change })
                };
                Send(session, new JsonObject { ["notify"] = notify });
            }
        }

        private void Send(Session session, JsonObject message)
        {
            string frame = message.ToJsonString();
            Console.WriteLine("-> " + frame);
            byte[] bytes = Encoding.UTF8.GetBytes(frame + "\f\n");
            lock (session)
            {
                try
                {
                    session.Stream.Write(bytes, 0, bytes.Length);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
