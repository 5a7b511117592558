// Stand-in for the CONNECT server's client SDK (Wamp.Client, not served by any package registry):
// only the members the plug-in uses. No CONNECT server is reachable here, so the client plays the
// server's call table itself: calls it posts ring, are answered and end in memory, and the traced
// call and call-leg events are raised as they change. No station registers with it, so the
// registered device list stays empty.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wamp.Client
{
    public class WampClient
    {
        public class wamp_device_registration_element
        {
            public string dirno;
            public string name;
            public string location;
            public string state;
            public int node;
        }

        public class wamp_call_element
        {
            public string call_id;
            public string from_dirno;
            public string to_dirno;
            public string to_dirno_current;
            public string state;
        }

        /// <summary>
        /// One leg of a call that is not answered yet: caller to callee.
        /// </summary>
        public class wamp_call_leg_element
        {
            public string call_id;
            public string from_dirno;
            public string to_dirno;
            public string state;
            public string reason;
        }

        public class wamp_open_door_event
        {
            public string dirno;
        }

        public class wamp_device_gpio_element
        {
            public string dirno;
            public int gpio;
            public bool value;
        }

        // Connection settings.
        public string WampServerAddr;
        public string WampPort;
        public string WampRealm;
        public string UserName;
        public string Password;

        public event EventHandler<bool> OnConnectChanged;
        public event EventHandler<string> OnError;
        public event EventHandler<string> OnChildLogString;
        public event EventHandler<wamp_call_element> OnWampCallStatusEvent;
        public event EventHandler<wamp_call_leg_element> OnWampCallLegStatusEvent;
        public event EventHandler<wamp_open_door_event> OnWampOpenDoorEvent;
#pragma warning disable CS0067 // raised by stations and their inputs, and none is attached here
        public event EventHandler<wamp_device_registration_element> OnWampDeviceRegistrationEvent;
        public event EventHandler<wamp_device_gpio_element> OnWampDeviceGPIStatusEvent;
        public event EventHandler<wamp_device_gpio_element> OnWampDeviceGPOStatusEvent;
#pragma warning restore CS0067

        private readonly object _lock = new object();
        private readonly List<wamp_call_element> _calls = new List<wamp_call_element>();
        private int _nextCallId = 1;
        private bool _traceCalls;
        private bool _traceCallLegs;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Opens the session with the settings above; it fails when the address, a numeric port or
        /// the realm is missing.
        /// </summary>
        public void Connect()
        {
            int port;
            if (string.IsNullOrEmpty(WampServerAddr) || !int.TryParse(WampPort, out port) || port <= 0 || string.IsNullOrEmpty(WampRealm))
            {
                string message = "Cannot connect: server address, port and realm must be set.";
                OnError?.Invoke(this, message);
                throw new InvalidOperationException(message);
            }
            if (IsConnected)
                return;
            IsConnected = true;
            OnChildLogString?.Invoke(this, "Connected to " + WampServerAddr + ":" + WampPort + " realm " + WampRealm);
            OnConnectChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Closes the session; the traces end with it.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected)
                return;
            IsConnected = false;
            _traceCalls = _traceCallLegs = false;
            OnConnectChanged?.Invoke(this, false);
        }

        public void TraceCallEvent()
        {
            EnsureConnected();
            _traceCalls = true;
        }

        public void TraceCallLegEvent()
        {
            EnsureConnected();
            _traceCallLegs = true;
        }

        /// <summary>
        /// No station registers with this stand-in, so there is nothing to trace.
        /// </summary>
        public void TraceDeviceRegistrationEvent()
        {
            EnsureConnected();
        }

        public List<wamp_device_registration_element> requestRegisteredDevices()
        {
            EnsureConnected();
            return new List<wamp_device_registration_element>();
        }

        /// <summary>
        /// Calls matching every filter that is not empty; dirno matches either end of the call.
        /// </summary>
        public List<wamp_call_element> requestCallList(string dirno, string from_dirno, string to_dirno)
        {
            EnsureConnected();
            lock (_lock)
            {
                return _calls.Where(c => (Matches(dirno, c.from_dirno) || Matches(dirno, c.to_dirno) || Matches(dirno, c.to_dirno_current) || string.IsNullOrEmpty(dirno))
                                         && Matches(from_dirno, c.from_dirno) && Matches(to_dirno, c.to_dirno))
                             .Select(Copy).ToList();
            }
        }

        /// <summary>
        /// Legs of the calls not answered yet, matching every filter that is not empty; dirno
        /// matches either end of the leg.
        /// </summary>
        public List<wamp_call_leg_element> requestCallLegs(string call_id, string dirno, string from_dirno, string to_dirno, string state, string reason, string queue)
        {
            EnsureConnected();
            lock (_lock)
            {
                return _calls.Where(c => c.state == "ringing")
                             .Select(c => LegOf(c, ""))
                             .Where(l => Matches(call_id, l.call_id) && (string.IsNullOrEmpty(dirno) || l.from_dirno == dirno || l.to_dirno == dirno)
                                         && Matches(from_dirno, l.from_dirno) && Matches(to_dirno, l.to_dirno)
                                         && Matches(state, l.state) && Matches(reason, l.reason) && string.IsNullOrEmpty(queue))
                             .ToList();
            }
        }

        /// <summary>
        /// "setup" starts a call from from_dirno to to_dirno that rings; "answer" answers the
        /// ringing call from from_dirno at to_dirno.
        /// </summary>
        public void PostCalls(string from_dirno, string to_dirno, string action)
        {
            EnsureConnected();
            wamp_call_element call;
            lock (_lock)
            {
                if (action == "setup")
                {
                    call = new wamp_call_element { call_id = (_nextCallId++).ToString(), from_dirno = from_dirno, to_dirno = to_dirno, to_dirno_current = to_dirno, state = "ringing" };
                    _calls.Add(call);
                }
                else if (action == "answer")
                {
                    call = _calls.FirstOrDefault(c => c.from_dirno == from_dirno && c.state == "ringing");
                    if (call == null)
                        throw new InvalidOperationException("No ringing call from " + from_dirno + ".");
                    call.to_dirno_current = to_dirno;
                    call.state = "in_call";
                }
                else
                {
                    throw new ArgumentException("Unknown call action: " + action, nameof(action));
                }
            }
            RaiseCallEvents(call, call.state == "in_call" ? "answered" : "");
        }

        public void DeleteCalls(string dirno)
        {
            EnsureConnected();
            List<wamp_call_element> ended;
            lock (_lock)
                ended = _calls.Where(c => c.from_dirno == dirno || c.to_dirno == dirno || c.to_dirno_current == dirno).ToList();
            foreach (var call in ended)
                EndCall(call);
        }

        public void DeleteCallId(string call_id)
        {
            EnsureConnected();
            wamp_call_element call;
            lock (_lock)
                call = _calls.FirstOrDefault(c => c.call_id == call_id);
            if (call == null)
                throw new InvalidOperationException("No call with id " + call_id + ".");
            EndCall(call);
        }

        public void PostOpenDoor(string dirno)
        {
            EnsureConnected();
            OnWampOpenDoorEvent?.Invoke(this, new wamp_open_door_event { dirno = dirno });
        }

        private void EndCall(wamp_call_element call)
        {
            bool wasRinging;
            lock (_lock)
            {
                if (!_calls.Remove(call))
                    return;
                wasRinging = call.state == "ringing";
                call.state = "ended";
            }
            // Calls end here only on this client's request, so a ringing leg ends as rejected.
            RaiseCallEvents(call, wasRinging ? "rejected" : "");
        }

        /// <summary>
        /// A ringing call is also a leg; a leg that is answered or ends is reported once more with
        /// the reason given.
        /// </summary>
        private void RaiseCallEvents(wamp_call_element call, string legReason)
        {
            if (_traceCalls)
                OnWampCallStatusEvent?.Invoke(this, Copy(call));
            if (_traceCallLegs && (call.state == "ringing" || legReason != ""))
                OnWampCallLegStatusEvent?.Invoke(this, LegOf(call, legReason));
        }

        private void EnsureConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to the CONNECT server.");
        }

        private static bool Matches(string filter, string value)
        {
            return string.IsNullOrEmpty(filter) || filter == value;
        }

        private static wamp_call_element Copy(wamp_call_element c)
        {
            return new wamp_call_element { call_id = c.call_id, from_dirno = c.from_dirno, to_dirno = c.to_dirno, to_dirno_current = c.to_dirno_current, state = c.state };
        }

        private static wamp_call_leg_element LegOf(wamp_call_element c, string reason)
        {
            return new wamp_call_leg_element { call_id = c.call_id, from_dirno = c.from_dirno, to_dirno = c.to_dirno, state = c.state, reason = reason };
        }
    }
}
