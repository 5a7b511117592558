/*
 * Tests ZAP_NetClient against a ControllerServer, and in the framing tests against raw TCP
 * listeners that write preset text. Open attaches handlers that turn each client event into a
 * short string in one blocking queue, then connects. Tests take events with Next in the order they
 * were added and compare the strings, so each test also checks event order. Unless subscribe is
 * false, the connection-up handler sends the two subscriptions and the SIP server request, and
 * OpenSubscribed consumes the four events that follow.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IcEdgeController;
using Xunit;
using ZenreMex.Zap.Client;

namespace ZenreMex.Tests
{
    /// <summary>
    /// Drives ZAP_NetClient as ZenreMexControler does: handlers attached before Connect, the two
    /// subscriptions and the SIP server request sent from the connection-up handler.
    /// </summary>
    public class ZapNetClientTests : IDisposable
    {
        /// <summary>
        /// Created with 0 and read back through Port. Connect_Refused disposes it early so that
        /// nothing listens on that port.
        /// </summary>
        private readonly ControllerServer _controller = new ControllerServer(0);
        /// <summary>
        /// One queue for every handler, so Next sees events in the order they were added, whichever
        /// handler added them.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private ZAP_NetClient _client;

        public ZapNetClientTests()
        {
            // Points LogManager.LogMan's log file into the temporary folder before any client is
            // created.
            LogManager.LogMan.Instance.FilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZenreMex.Tests.log");
        }

        public void Dispose()
        {
            _client?.Dispose();
            _controller.Dispose();
        }

        private ZAP_NetClient Open(int port, bool subscribe = true)
        {
            _client = new ZAP_NetClient("127.0.0.1", port);
            _client.OnTCPConnectionUp += () =>
            {
                // IsConnected is read inside the handler, so "up True" shows the flag is already
                // set when the event is raised.
                _events.Add("up " + _client.IsConnected);
                if (subscribe)
                {
                    // Sent from within the handler. The tests expect call ack, registration ack
                    // and then the list as the next three events.
                    _client.SendMessage(_client.ZAP_SubscribeChangeActiveCalls());
                    _client.SendMessage(_client.ZAP_SubscribeChange_SIP_Servers());
                    _client.SendMessage(_client.ZAP_Request_SIP_Servers());
                }
            };
            _client.OnTCPConnectionDown += message => _events.Add("down " + message);
            _client.OnSubscribeCallInfoAckHandler += () => _events.Add("call ack");
            _client.OnSubscribeRegistrationInfoAckHandler += () => _events.Add("registration ack");
            _client.OnSIP_RegistrationListReceived += list =>
                _events.Add("list " + string.Join(";", list._SIP_DeviceList.Select(d => d.dirNo + "," + d.IP_Addr + "," + d.display)));
            _client.OnSIP_UpdateRegistrationHandler += (user, ip, display, dereg) => _events.Add($"registration {user},{ip},{display},{dereg}");
            _client.OnSIP_UpdateCallInformationHandler += (src, dst, state, id) => _events.Add($"call {src},{dst},{state},{id}");
            _client.Connect();
            return _client;
        }

        private string Next()
        {
            // A missing event fails the test after 5000 ms instead of blocking it.
            Assert.True(_events.TryTake(out string next, 5000), "no event within 5 s");
            return next;
        }

        private void OpenSubscribed()
        {
            Open(_controller.Port);
            Assert.Equal("up True", Next());
            Assert.Equal("call ack", Next());
            Assert.Equal("registration ack", Next());
            // The list's contents depend on what was registered, so only its prefix is checked.
            Assert.StartsWith("list", Next());
        }

        [Fact]
        public void Connect_RaisesUpWhileConnected()
        {
            Open(_controller.Port, subscribe: false);
            Assert.Equal("up True", Next());
            Assert.True(_client.IsConnected);
        }

        [Fact]
        public void Connect_Refused_RaisesDownWithReason()
        {
            // With the controller disposed, Connect is refused, and the down reason must name the
            // refusal.
            _controller.Dispose();
            Open(_controller.Port);
            string down = Next();
            Assert.StartsWith("down Error: Exeption while Trying to connect to the Server", down);
            Assert.Contains("refused", down);
            Assert.False(_client.IsConnected);
        }

        [Fact]
        public void Subscribe_RaisesAcksAndRegistrationList()
        {
            _controller.Register("201", "127.0.0.5", "Door");
            _controller.Register("202", "127.0.0.6", "Gate");
            Open(_controller.Port);
            Assert.Equal("up True", Next());
            Assert.Equal("call ack", Next());
            Assert.Equal("registration ack", Next());
            Assert.Equal("list 201,127.0.0.5,Door;202,127.0.0.6,Gate", Next());
        }

        [Fact]
        public void CallSetup_RaisesStatesInOrder()
        {
            OpenSubscribed();
            _client.SendMessage(_client.ZAP_CallSetup("101", "201", "140307042"));
            string trying = Next();
            // The controller assigns the call id, so it is read from the end of the first call
            // event and expected unchanged in the later ones.
            string callId = trying.Split(',').Last();
            Assert.Equal("call 101,201,trying," + callId, trying);
            Assert.Equal("call 101,201,alerting," + callId, Next());
            Assert.True(_controller.Answer(callId));
            Assert.Equal("call 101,201,in_call," + callId, Next());
        }

        [Fact]
        public void HangUp_RaisesCallEnded()
        {
            OpenSubscribed();
            // The call is started from the controller side, so 201 is the source and 101 the
            // destination.
            string callId = _controller.Incoming("201", "101");
            Assert.Equal("call 201,101,trying," + callId, Next());
            Assert.Equal("call 201,101,alerting," + callId, Next());
            _client.SendMessage(_client.ZAP_HangUp(callId));
            Assert.Equal("call 201,101,call_ended," + callId, Next());
        }

        [Fact]
        public void RegistrationChange_RaisesRegisterThenDeregister()
        {
            OpenSubscribed();
            _controller.Register("203", "127.0.0.7", "Lobby");
            // The last field is the deregistration flag: False on register and True on unregister,
            // each with the same number, address and display.
            Assert.Equal("registration 203,127.0.0.7,Lobby,False", Next());
            _controller.Unregister("203");
            Assert.Equal("registration 203,127.0.0.7,Lobby,True", Next());
        }

        [Fact]
        public void ControllerDrop_RaisesDownWithReason()
        {
            OpenSubscribed();
            _controller.Drop();
            // Closing the connection from the controller side must give exactly this down reason.
            Assert.Equal("down System Error: NULL string from stream", Next());
            Assert.False(_client.IsConnected);
        }

        /// <summary>A raw controller that writes the given chunks, pausing between them.</summary>
        private static TcpListener ServeChunks(params string[] chunks)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using TcpClient peer = listener.AcceptTcpClient();
                NetworkStream stream = peer.GetStream();
                foreach (string chunk in chunks)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(chunk);
                    stream.Write(bytes, 0, bytes.Length);
                    // The 200 ms pause between chunks makes it likely that each chunk arrives in a
                    // separate read.
                    Thread.Sleep(200);
                }
                // Holding the connection open for a second after the last chunk gives the test
                // time to read its events before the peer closes.
                Thread.Sleep(1000);
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void FrameSplitAcrossTwoReads_RaisesOneAck()
        {
            // The first chunk has a newline but no form feed, and it ends mid-key. The test
            // expects one ack, and only once both parts have arrived and the form feed ends the
            // frame.
            TcpListener listener = ServeChunks(
                "{\"reply\":{\"ref\":\"subscribe_active_call\",\n\"out\":[{\"subscri",
                "be\":{\"ok\":true,\"subId\":\"1\"}}]}}\f\n");
            Open(((IPEndPoint)listener.LocalEndpoint).Port, subscribe: false);
            Assert.Equal("up True", Next());
            Assert.Equal("call ack", Next());
            // Stops accepting; the serving thread may still hold its accepted connection for its
            // final second.
            listener.Stop();
        }

        [Fact]
        public void TwoFramesInOneRead_RaisesBoth()
        {
            // Both frames come in one write, split by a form feed. They must give two acks in
            // order: call ack for subscribe_active_call, then registration ack for
            // subscribe_sip_servers.
            TcpListener listener = ServeChunks(
                "{\"reply\":{\"ref\":\"subscribe_active_call\",\"out\":[{\"subscribe\":{\"ok\":true}}]}}\f" +
                "{\"reply\":{\"ref\":\"subscribe_sip_servers\",\"out\":[{\"subscribe\":{\"ok\":true}}]}}\f\n");
            Open(((IPEndPoint)listener.LocalEndpoint).Port, subscribe: false);
            Assert.Equal("up True", Next());
            Assert.Equal("call ack", Next());
            Assert.Equal("registration ack", Next());
            listener.Stop();
        }
    }
}
