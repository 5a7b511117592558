/*
 * Defines a controller that opens, resets and re-establishes a platform connection. It keeps lists
 * of registered devices, active calls, queued calls and groups, and raises events when those
 * lists, the operator number, video feeds or the connection state change. It carries the data
 * context, login settings and error logger it works with. Call handling goes through methods for
 * answering queued calls, deleting calls, opening doors, key presses, group calls and group
 * messages.
 */
using System;
using System.Threading.Tasks;
using VideoOS.Platform.Login;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;

namespace BraraFen.Interfaces
{
    public interface IControler : IDisposable
    {

        string PlatformName { get; }
        string OperatorDirNo { get; set; }
        string SelectedDirNo { get; set; }

        string CallHandlingDebug { get; set; }

        bool IsConnected { get; }

        bool DisplayErrorMessages { get; set; }

        Operator Operator { get; set; }

        IContext DbContext { get; set; }

        LoginSettings LoginSettings { get; set; }

        ErrorLogger ErrorLogger { get; set; }
        System.Collections.Generic.List<Device> RegisteredDevices { get; set; }
        System.Collections.Generic.List<Device> ActiveCalls { get; set; }

        System.Collections.Generic.List<CallLegElement> CallQueue { get; set; }

        System.Collections.Generic.List<Group> Groups { get; set; }

        System.EventHandler OnActiveCallListValueChange { get; set; }
        System.EventHandler OnCallQueueListValueChange { get; set; }
        System.EventHandler OnDeviceListChange { get; set; }

        System.EventHandler OnOperatorDirNoChange { get; set; }
        System.EventHandler OnActiveVideoFeedChange { get; set; }
        System.EventHandler OnOutgoingPrivateCall { get; set; }
        /// <summary>
        /// Unlike the plain EventHandler members, this passes an untyped object with the
        /// notification.
        /// </summary>
        System.EventHandler<object> OnManualVideoFeedChange { get; set; }

        System.EventHandler<CallLog> OnLogEntry { get; set; }
        System.EventHandler<bool> OnConnectChanged { get; set; }

        /// <summary>
        /// Write-only: a handler can be assigned but not read back through this interface.
        /// </summary>
        System.EventHandler<string> OnError { set; }

        System.EventHandler OnGroupsListChange { get; set; }
        System.EventHandler<object> OnGroupsMsgUpdate { get; set; }

        void OpenConnection();
        void ResetConfiguration();
        void Recconect();
        void AnswerQueuedCall(CallLegElement queuedDevice);

        void DeleteCall(string dirno);

        void OpenDoor(Device device);

        void DeleteAllCall();

        void M_Key_Press(string dirno, bool isPressed);

        void C_Key_Press(string dirno, bool isPressed);

        Task CallGroup(Group group);

        /// <summary>
        /// repeat defaults to false and repeatAmmount to zero when omitted.
        /// </summary>
        Task MessageToGroup(Group group, GroupMessage msg, bool play, bool repeat = false, int repeatAmmount = 0);

        /// <summary>
        /// hangUpCurrent defaults to true when omitted.
        /// </summary>
        Task PostCall(string from_dir, string to_dir, string action, bool hangUpCurrent = true);
        void AddGroupMessage(GroupMessage groupMessage);
        void UpdateGroupMessage(GroupMessage groupMessage);
        void RemoveGroupMessage(GroupMessage groupMessage);
    }
}
