using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Stentofon.AlphaCom.AlphaNet.Client;
using Stentofon.AlphaCom.AlphaNet.Config;
using Stentofon.AlphaCom.AlphaNet.Messages;
using VideoOS.Platform.Login;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;

namespace BraraFen.AlphaCom
{
    /// <summary>
    /// Controller for the ALPHA COM platform, talking to the server through the AlphaNet client.
    /// Only its surface is declared so far; the members that act on the server are not written
    /// yet and throw NotImplementedException.
    /// </summary>
    public class AlphaComControler : IControler, IDisposable
    {
        private static AlphaComControler _instance;

        public static AlphaComControler Instance
        {
            get
            {
                if (_instance == null) _instance = new AlphaComControler();
                return _instance;
            }
            set { _instance = value; }
        }

        public string PlatformName => "ALPHA COM";

        public AlphaNetClientConfig Config { get; set; } = new AlphaNetClientConfig();
        public AlphaNetClient Client { get; set; }
        public bool IsReconnecting { get; set; }

        public string OperatorDirNo { get; set; }
        public string SelectedDirNo { get; set; }
        public string CallHandlingDebug { get; set; }
        public bool IsConnected => Client != null && Client.IsConnected;
        public bool DisplayErrorMessages { get; set; }
        public Operator Operator { get; set; }
        public IContext DbContext { get; set; }
        public LoginSettings LoginSettings { get; set; }
        public ErrorLogger ErrorLogger { get; set; }
        public List<Device> RegisteredDevices { get; set; } = new List<Device>();
        public List<Device> ActiveCalls { get; set; } = new List<Device>();
        public List<CallLegElement> CallQueue { get; set; } = new List<CallLegElement>();
        public List<Group> Groups { get; set; } = new List<Group>();

        public EventHandler OnActiveCallListValueChange { get; set; }
        public EventHandler OnCallQueueListValueChange { get; set; }
        public EventHandler OnDeviceListChange { get; set; }
        public EventHandler OnOperatorDirNoChange { get; set; }
        public EventHandler OnActiveVideoFeedChange { get; set; }
        public EventHandler OnOutgoingPrivateCall { get; set; }
        public EventHandler<object> OnManualVideoFeedChange { get; set; }
        public EventHandler<CallLog> OnLogEntry { get; set; }
        public EventHandler<bool> OnConnectChanged { get; set; }
        public EventHandler<string> OnError { get; set; }
        public EventHandler OnGroupsListChange { get; set; }
        public EventHandler<object> OnGroupsMsgUpdate { get; set; }

        /// <summary>
        /// Raised for a group call event: the two directory numbers and whether the call started
        /// (Parameter1 1) or ended (0).
        /// </summary>
        public EventHandler<CustomParameter> OnGroupCallChange { get; set; }

        public void OpenConnection() => throw new NotImplementedException();
        public void ResetConfiguration() => throw new NotImplementedException();
        public void Recconect() => throw new NotImplementedException();
        public void AnswerQueuedCall(CallLegElement queuedDevice) => throw new NotImplementedException();
        public void DeleteCall(string dirno) => throw new NotImplementedException();
        public void OpenDoor(Device device) => throw new NotImplementedException();
        public void DeleteAllCall() => throw new NotImplementedException();
        public void M_Key_Press(string dirno, bool isPressed) => throw new NotImplementedException();
        public void C_Key_Press(string dirno, bool isPressed) => throw new NotImplementedException();
        public Task CallGroup(Group group) => throw new NotImplementedException();
        public Task MessageToGroup(Group group, GroupMessage msg, bool play, bool repeat = false, int repeatAmmount = 0) => throw new NotImplementedException();
        public Task PostCall(string from_dir, string to_dir, string action, bool hangUpCurrent = true) => throw new NotImplementedException();
        public void AddGroupMessage(GroupMessage groupMessage) => throw new NotImplementedException();
        public void UpdateGroupMessage(GroupMessage groupMessage) => throw new NotImplementedException();
        public void RemoveGroupMessage(GroupMessage groupMessage) => throw new NotImplementedException();

        public void LogCall(object sender, string overrideReason, string overrideState) => throw new NotImplementedException();
        public Task LoadGroupsFromCsv(string filePath) => throw new NotImplementedException();
        public void OpenGroupPopupWindow(Group group) => throw new NotImplementedException();

        /// <summary>
        /// Closes the open group call popup and returns the group it showed, or null.
        /// </summary>
        public Group CloseGroupPopupWindow() => throw new NotImplementedException();
        public void OpenGroupMessageWindow(Group group) => throw new NotImplementedException();

        public void Dispose() => throw new NotImplementedException();
    }
}
