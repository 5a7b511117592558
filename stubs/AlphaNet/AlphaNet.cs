// Stand-in for the ALPHA COM client SDK (Stentofon.AlphaCom.AlphaNet, not served by any package
// registry): plain types holding only the members the plug-in uses. No ALPHA COM server is
// reachable here, so a link is open once an address has been given and keeps what was sent, and
// the client plays the server's call table itself: calls it sets up ring, are answered and
// cleared, and group calls start and end, in memory, and their events are raised as they change.
// No station registers with it, so no station status is reported.
using System;
using System.Collections.Generic;
using System.Linq;
using Stentofon.AlphaCom.AlphaNet.Config;
using Stentofon.AlphaCom.AlphaNet.Messages;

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
        private readonly object _lock = new object();
        private readonly List<CallStatus> _calls = new List<CallStatus>();
        private readonly List<CustomParameter> _groupCalls = new List<CustomParameter>();

        public AlphaNetClient(AlphaNetClientConfig config)
        {
            _config = config;
        }

        public bool IsConnected { get; private set; }

        public event EventHandler<bool> ConnectionChanged;
#pragma warning disable CS0067 // raised by stations registering, and none is attached here
        public event EventHandler<StationStatus> StationStatusChanged;
#pragma warning restore CS0067
        public event EventHandler<CallStatus> CallStatusChanged;
        public event EventHandler<CustomParameter> GroupCallChanged;

        public void Connect()
        {
            if (string.IsNullOrEmpty(_config?.ServerIPAddress))
                throw new InvalidOperationException("No ALPHA COM server address is configured.");
            if (IsConnected)
                return;
            IsConnected = true;
            ConnectionChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Closes the link; the calls it knew of are forgotten with it.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected)
                return;
            IsConnected = false;
            lock (_lock)
            {
                _calls.Clear();
                _groupCalls.Clear();
            }
            ConnectionChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Starts a call from one station to another; it rings until answered or cleared.
        /// </summary>
        public void SetupCall(string fromDirNo, string toDirNo)
        {
            EnsureConnected();
            var call = new CallStatus { FromDirNo = fromDirNo, ToDirNo = toDirNo, State = CallStatus.Ringing };
            lock (_lock)
                _calls.Add(call);
            CallStatusChanged?.Invoke(this, Copy(call));
        }

        /// <summary>
        /// Answers at atDirNo the ringing call from fromDirNo.
        /// </summary>
        public void AnswerCall(string fromDirNo, string atDirNo)
        {
            EnsureConnected();
            CallStatus call;
            lock (_lock)
            {
                call = _calls.FirstOrDefault(c => c.FromDirNo == fromDirNo && c.State == CallStatus.Ringing);
                if (call == null)
                    throw new InvalidOperationException("No ringing call from " + fromDirNo + ".");
                call.ToDirNo = atDirNo;
                call.State = CallStatus.Connected;
            }
            CallStatusChanged?.Invoke(this, Copy(call));
        }

        /// <summary>
        /// Clears every call and group call the station is part of.
        /// </summary>
        public void ClearCall(string dirNo)
        {
            EnsureConnected();
            List<CallStatus> calls;
            List<CustomParameter> groupCalls;
            lock (_lock)
            {
                calls = _calls.Where(c => c.FromDirNo == dirNo || c.ToDirNo == dirNo).ToList();
                groupCalls = _groupCalls.Where(g => g.DirectoryNumberA.GetDirNo() == dirNo || g.DirectoryNumberB.GetDirNo() == dirNo).ToList();
                _calls.RemoveAll(calls.Contains);
                _groupCalls.RemoveAll(groupCalls.Contains);
            }
            foreach (var call in calls)
            {
                call.State = CallStatus.Cleared;
                CallStatusChanged?.Invoke(this, Copy(call));
            }
            foreach (var groupCall in groupCalls)
                GroupCallChanged?.Invoke(this, new CustomParameter { DirectoryNumberA = groupCall.DirectoryNumberA, DirectoryNumberB = groupCall.DirectoryNumberB, Parameter1 = 0 });
        }

        /// <summary>
        /// Opens the door relay of the station.
        /// </summary>
        public void OpenDoor(string dirNo)
        {
            EnsureConnected();
        }

        /// <summary>
        /// Starts a call from the station to every member of the group; Parameter1 of the event
        /// is 1.
        /// </summary>
        public void SetupGroupCall(string fromDirNo, string groupNo)
        {
            EnsureConnected();
            var groupCall = new CustomParameter { DirectoryNumberA = new DirectoryNumber(fromDirNo), DirectoryNumberB = new DirectoryNumber(groupNo), Parameter1 = 1 };
            lock (_lock)
                _groupCalls.Add(groupCall);
            GroupCallChanged?.Invoke(this, groupCall);
        }

        /// <summary>
        /// Presses or releases a key of the station. The C key clears the station's calls; the
        /// other keys (M talks in a group call while held) change nothing the calls show.
        /// </summary>
        public void KeyPress(string dirNo, string key, bool pressed)
        {
            EnsureConnected();
            if (key == "C" && pressed)
                ClearCall(dirNo);
        }

        /// <summary>
        /// Plays (or stops) the message stored on the server under messageId to the group,
        /// repeated the given number of times.
        /// </summary>
        public void SendGroupMessage(string messageId, string groupNo, bool play, int repeat)
        {
            EnsureConnected();
        }

        private void EnsureConnected()
        {
            if (!IsConnected)
                throw new InvalidOperationException("Not connected to the ALPHA COM server.");
        }

        private static CallStatus Copy(CallStatus c)
        {
            return new CallStatus { FromDirNo = c.FromDirNo, ToDirNo = c.ToDirNo, State = c.State };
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

    /// <summary>
    /// A station as the server reports it.
    /// </summary>
    public class StationStatus
    {
        public string DirNo { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public int Node { get; set; }
        public bool Reachable { get; set; }
    }

    /// <summary>
    /// A call between two stations and its state: ringing, connected or cleared.
    /// </summary>
    public class CallStatus
    {
        public const string Ringing = "Ringing";
        public const string Connected = "Connected";
        public const string Cleared = "Cleared";

        public string FromDirNo { get; set; }
        public string ToDirNo { get; set; }
        public string State { get; set; }
    }
}
