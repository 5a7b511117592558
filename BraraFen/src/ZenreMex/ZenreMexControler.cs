/*
 * Connects the call-handling front end to an IC-EDGE intercom server over a ZAP_NetClient TCP
 * link, and turns its SIP registration and call events into device, queue and active-call lists
 * that the UI reads and is notified about through delegate properties. OpenConnection,
 * ResetConfiguration and the reconnect timer each build a fresh client, wire the same ten handlers
 * and connect. Once the link is up, the controller subscribes to call and server changes and
 * requests the server list. Call updates are matched by call id into _callElementList under the
 * static _publicData lock, and their list events are raised after that lock is released. Call
 * outcomes are stored as CallLog rows through the Entity Framework context, and one WPF window is
 * shown or hidden as calls appear and end, while door, key and group features throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using ZenreMex.Zap.Client;
using Microsoft.EntityFrameworkCore;
using BraraFen.Connect;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;
using BraraFen.Tools;
using BraraFen.UserControlls;

namespace BraraFen.ZenreMex
{
    public class ZenreMexControler : IControler, IDisposable
    {
        /// <summary>
        /// These strings are compared with the state field of SIP call updates. reachable is also
        /// written as a device state, and UpdateDeviceState turns call_ended into reachable so that
        /// a device leaves its call state when the call finishes.
        /// </summary>
        private const string reachable = "reachable";
        private const string not_reachable = "not reachable";
        private const string state_trying = "trying";
        private const string state_alerting = "alerting";
        private const string state_in_call = "in_call";
        private const string state_call_ended = "call_ended";
        private const string state_queued = "queued";
        private const string state_on_hold = "on_hold";
        /// <summary>
        /// When true, TraceCallEvent appends each call-update trace line to a text file. When
        /// false, every trace call returns at once.
        /// </summary>
        private bool TraceSIP_UpdateCallInformationEnabled = false;

        /// <summary>
        /// Backing field for the lazily built Instance. Dispose sets it back to null, so the next
        /// Instance read builds a new controller.
        /// </summary>
        private static ZenreMexControler _instance;

        private VideoOS.Platform.Login.LoginSettings _loginSettings;

        /// <summary>
        /// Default directory number, replaced in the constructor by the value stored in the
        /// operator's configuration.
        /// </summary>
        private string _operatorDirNo = "101";

        /// <summary>
        /// Serializes the duplicate check and insert in LogCall. It belongs to each instance,
        /// unlike the static _publicData.
        /// </summary>
        private readonly object threadSafetyLock = new object();

        /// <summary>
        /// The one live connection. It is replaced, not reused, each time the link is opened, reset
        /// or retried after a drop, and the call-control methods check it for null before sending.
        /// </summary>
        private ZAP_NetClient _client = null;
        /// <summary>
        /// Non-null while a reconnect is pending. It fires once after 5 s and
        /// Handle_OnTCPConnectionDownTimeout re-arms it, so while it exists
        /// Handle_OnTCPConnectionDown does not start a second one.
        /// </summary>
        private System.Threading.Timer tmr_HandleTCPConnectionDown = null;

        /// <summary>
        /// Every call the server has reported and not yet ended, found by call_id.
        /// HandleNewCallElement adds entries, LogCallChange changes them and LogCallEnd removes
        /// them, each while _publicData is held.
        /// </summary>
        private List<CallElement> _callElementList = new List<CallElement>();

        #region Controler Variables
        /// <summary>
        /// Cache of the operator row; the Operator getter overwrites it from the database on each
        /// read.
        /// </summary>
        Operator _operator;
        ConnectContext _connectContext;
        ErrorLogger _errorLogger;
        Database _databaseController;

        /// <summary>
        /// Copied into the context when DbContext is first built, and checked before each
        /// MessageBox in the error paths.
        /// </summary>
        public bool DisplayErrorMessages { get; set; } = false;

        //List of groups
        public List<Group> Groups { get; set; } = new List<Group>();
        #endregion


        public ZenreMexControler()
        {
            // Reading Operator queries the database, and for a machine with no operator row yet it
            // creates one and opens the connection; the setter then writes the number back into
            // that configuration. No handlers are assigned at this point, so the change events the
            // setter would raise are skipped.
            OperatorDirNo = Operator.Confguration.OperatorDirNo;
        }

        private string createNewCallId()
        {
            // Local time of day to the millisecond; for example, 14:03:07.042 gives "140307042".
            return $"{DateTime.Now:HHmmssfff}";
        }
        
        /// <summary>
        /// Sends a ZAP call setup from from_dir to to_dir under a fresh time-based id and returns
        /// without waiting for any reply; the call itself later appears through
        /// Handle_OnSIP_UpdateCallInformation. With no client nothing is sent, and send errors are
        /// only logged.
        /// </summary>
        public async Task PostCall(string from_dir, string to_dir, string action, bool hangUpCurrent = true)
        {
            try
            {
                if (_client != null)
                {
                    string id = createNewCallId();
                    var zapMessage = _client.ZAP_CallSetup(from_dir, to_dir, id);
                    _client.SendMessage(zapMessage);
                }
            }
            catch (Exception ex)
            {
                LogManager.LogMan.Instance.Log("Exception in AlphaComControler::PostCall: " + ex.ToString());
            }
        }

        public void AnswerQueuedCall(CallLegElement queuedDevice)
        {
            // Fire-and-forget: the answer is a new call set up from the queued device's from_dirno
            // to the operator, started on the thread pool so the caller does not wait for it.
            Task.Run(async () => { await PostCall(queuedDevice.from_dirno, OperatorDirNo, "answer"); });
        }

        public void DeleteAllCall()
        {
            try
            {
                lock (_publicData)
                {
                    // Only the first call from the operator to "84" is hung up. The list itself
                    // stays unchanged until the server reports call_ended for that id.
                    var activeCall = _callElementList.Find(x => x.from_dirno.Equals(OperatorDirNo) && x.to_dirno.Equals("84"));
                    if (_client != null && activeCall != null)
                    {
                        var zapMessage = _client.ZAP_HangUp(activeCall.call_id);
                        _client.SendMessage(zapMessage);
                    }
                }
            }
            catch (Exception e) 
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::DeleteAllCall: " + e.ToString());
            }
        }

        public void DeleteCall(string dirno)
        {
            try
            {
                lock (_publicData)
                {
                    // Matches the first call with dirno on either side, so a device in several
                    // calls loses only one call per invocation. The element stays in the list
                    // until the call_ended update arrives.
                    var activeCall = _callElementList.Find(x => x.from_dirno.Equals(dirno) || x.to_dirno.Equals(dirno));
                    if (_client != null && activeCall != null)
                    {
                        var zapMessage = _client.ZAP_HangUp(activeCall.call_id);
                        _client.SendMessage(zapMessage);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::DeleteCall: " + e.ToString());
            }
        }

        /// <summary>
        /// Returns true only when a hang-up was sent for a call from caller to the operator. No
        /// such call, no client or a thrown exception all give false.
        /// </summary>
        public bool DeleteCallRequest(string caller)
        {
            bool requestDeleted = false;
            try
            {
                CallElement incomingCall; 
                lock (_publicData)
                {
                    incomingCall = _callElementList.Find(x => x.from_dirno.Equals(caller) && x.to_dirno.Equals(OperatorDirNo));
                    if (_client != null && incomingCall != null)
                    {
                        var zapMessage = _client.ZAP_HangUp(incomingCall.call_id);
                        _client.SendMessage(zapMessage);
                        requestDeleted = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::DeleteCallRequest(): " + e.ToString());
            }

            return requestDeleted;
        }

        public string PlatformName => "IC-EDGE";

        /// <summary>
        /// Setting the number also stores it in the operator's configuration. OnDeviceListChange is
        /// raised only when OnOperatorDirNoChange has a handler, and it runs after that handler.
        /// </summary>
        public string OperatorDirNo
        {
            get { return _operatorDirNo; }
            set
            {
                _operatorDirNo = value;
                Operator.Confguration.OperatorDirNo = _operatorDirNo;

                if (OnOperatorDirNoChange != null)
                {
                    OnOperatorDirNoChange.Invoke(this, EventArgs.Empty);

                    if (OnDeviceListChange != null)
                        OnDeviceListChange.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public string SelectedDirNo 
        {
            get; set; 
        }

        public void ResetWampConfiguration()
        {
            throw new NotSupportedException("IC-EDGE doen't support wamp!");
        }

        /// <summary>
        /// Rebuilds the client from the stored server address and port. The port is parsed before
        /// the old client is touched, so a non-numeric port throws into the catch, is logged and
        /// leaves the current client running.
        /// </summary>
        public void ResetConfiguration()
        {
            try
            {
                string server = Operator.Confguration.ServerAddr;
                int port = int.Parse(Operator.Confguration.Port);

                // The old client is disposed rather than unsubscribed. The new one gets all ten
                // handlers wired before Connect is called.
                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }
                _client = new ZAP_NetClient(server, port);
                if (_client != null)
                {
                    _client.OnTCPConnecting += Handle_OnTCPConnecting;
                    _client.OnTCPConnectionDown += Handle_OnTCPConnectionDown;
                    _client.OnTCPConnectionUp += Handle_OnTCPConnectionUp;
                    _client.OnSubscribeRegistrationInfoAckHandler += Handle_OnSubscribeRegistrationInfoAck;
                    _client.OnSubscribeCallInfoAckHandler += Handle_OnSubscribeCallInfoAck;
                    _client.OnSIP_UpdateRegistrationHandler += Handle_OnSIP_UpdateRegistration;
                    _client.OnSIP_UpdateCallInformationHandler += Handle_OnSIP_UpdateCallInformation;
                    _client.OnSIP_RegistrationListReceived += Handle_OnSIP_RegistrationListReceived;
                    _client.OnKeepAliveReplyHandler += Handle_OnKeepAliveReply;
                    _client.OnDialDigitsHandler += Handle_OnDialDigits;

                    _client.Connect();
                }
                else
                {
                    LogManager.LogMan.Instance.Log("*** Error: Creating ZAP_NetClient failed.");
                }

            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::OpenConnection: " + e.ToString());
            }
        }

        /// <summary>
        /// False when there is no client; otherwise the client's own flag.
        /// </summary>
        public bool IsConnected
        {
            get { 
                bool isConnected = false;
                if (_client != null)
                    if (_client.IsConnected)
                        isConnected = true;

                return isConnected;
            }
            set => throw new NotSupportedException("Seting the IsContected property value is disabled!");
        }

        /// <summary>
        /// Same sequence as ResetConfiguration: parse the port, dispose any old client, build a new
        /// one, wire the handlers and connect.
        /// </summary>
        public void OpenConnection()
        {
            try
            {
                string server = Operator.Confguration.ServerAddr;
                int port = int.Parse(Operator.Confguration.Port);

                if (_client != null)
                {
                    _client.Dispose();
                }
                _client = new ZAP_NetClient(server, port);
                if (_client != null)
                {
                    _client.OnTCPConnecting += Handle_OnTCPConnecting;
                    _client.OnTCPConnectionDown += Handle_OnTCPConnectionDown;
                    _client.OnTCPConnectionUp += Handle_OnTCPConnectionUp;
                    _client.OnSubscribeRegistrationInfoAckHandler += Handle_OnSubscribeRegistrationInfoAck;
                    _client.OnSubscribeCallInfoAckHandler += Handle_OnSubscribeCallInfoAck;
                    _client.OnSIP_UpdateRegistrationHandler += Handle_OnSIP_UpdateRegistration;
                    _client.OnSIP_UpdateCallInformationHandler += Handle_OnSIP_UpdateCallInformation;
                    _client.OnSIP_RegistrationListReceived += Handle_OnSIP_RegistrationListReceived;
                    _client.OnKeepAliveReplyHandler += Handle_OnKeepAliveReply;
                    _client.OnDialDigitsHandler += Handle_OnDialDigits;

                    _client.Connect();
                }
                else
                {
                    LogManager.LogMan.Instance.Log("*** Error: Creating ZAP_NetClient failed.");
                }

            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::OpenConnection: " + e.ToString());
            }
        }

        /// <summary>
        /// Drops the old client and waits 100 ms before OpenConnection builds the next one. With no
        /// client it connects at once.
        /// </summary>
        public void Recconect()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
                System.Threading.Thread.Sleep(100);
            }

            OpenConnection();
        }

        /// <summary>
        /// These are plain delegate properties rather than events, so assigning one replaces every
        /// earlier handler. Each is invoked through ?. or a null check, so an unassigned one is
        /// skipped.
        /// </summary>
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

        // vvvvvvvvvvvvvvvvvvvvvvvvvvvvvv ZAP event handler vvvvvvvvvvvvvvvvvvvvvvvvvvvvvv
        private void Handle_OnTCPConnecting(int attemptCount)
        {
            LogManager.LogMan.Instance.Log("ZenreMexControler::Handle_OnTCPConnecting(). Attempt: " + attemptCount.ToString());
        }

        /// <summary>
        /// Starts the 5 s retry timer only if none is pending, so repeated drop events do not stack
        /// timers. It then reports the client's current state to OnConnectChanged.
        /// </summary>
        private void Handle_OnTCPConnectionDown(string message)
        {
            if (tmr_HandleTCPConnectionDown == null)
            {
                LogManager.LogMan.Instance.Log("ZenreMexControler::TCP Connection is down - start timer");
                // Due time 5000 ms and period -1, so the timer fires once; its callback re-arms
                // it.
                tmr_HandleTCPConnectionDown = new System.Threading.Timer(new System.Threading.TimerCallback(Handle_OnTCPConnectionDownTimeout), true, 5000, -1);
            }
            OnConnectChanged?.Invoke(this, _client.IsConnected);
        }

        /// <summary>
        /// Runs when the link comes up. It cancels any pending retry, then subscribes to
        /// active-call changes and SIP server changes and requests the current server list, pausing
        /// 300 ms after each of the first two sends.
        /// </summary>
        private void Handle_OnTCPConnectionUp()
        {
            try
            {
                if (tmr_HandleTCPConnectionDown != null)
                {
                    tmr_HandleTCPConnectionDown.Dispose();
                    tmr_HandleTCPConnectionDown = null;
                }

                string eventSubMsg = _client.ZAP_SubscribeChangeActiveCalls();
                _client.SendMessage(eventSubMsg);

                // Blocks the calling thread for 300 ms between sends, so this handler takes at
                // least 600 ms before OnConnectChanged is raised.
                System.Threading.Thread.Sleep(300);

                eventSubMsg = _client.ZAP_SubscribeChange_SIP_Servers();
                _client.SendMessage(eventSubMsg);
                System.Threading.Thread.Sleep(300);

                eventSubMsg = _client.ZAP_Request_SIP_Servers();
                _client.SendMessage(eventSubMsg);

                OnConnectChanged?.Invoke(this, _client.IsConnected);
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::Handle_OnTCPConnectionUp: " + e.ToString());
            }
        }

        private void Handle_OnSubscribeRegistrationInfoAck()
        {
            LogManager.LogMan.Instance.Log("ZenreMexControler::Handle_OnSubscribeRegistrationInfoAck()");
        }

        private void Handle_OnSubscribeCallInfoAck()
        {
            LogManager.LogMan.Instance.Log("ZenreMexControler::Handle_OnSubscribeCallInfoAck()");
        }

        /// <summary>
        /// Keeps one device per SIP user name. A deregistration marks a known device offline and is
        /// ignored for an unknown one. A registration marks a known device reachable, or adds a new
        /// reachable entry with the display name and an empty location.
        /// </summary>
        private void Handle_OnSIP_UpdateRegistration(string userName, string ipAddr, string displayName, bool dereg)
        {
            try
            {
                bool dataChanged = false;
                lock (_publicData)
                {
                    Device sipDevice = RegisteredDevices.Find(dev => dev.dirno.Equals(userName));
                    if (sipDevice != null)
                    {
                        if (dereg)
                        {
                            UpdateDeviceState(sipDevice.dirno, "offline");
                            dataChanged = true;
                        }
                        else
                        {
                            // No dataChanged here, because UpdateDeviceState raises
                            // OnDeviceListChange on ControlerMaper.Controler itself whenever the
                            // number is found.
                            UpdateDeviceState(sipDevice.dirno, reachable);
                        }
                    }
                    else
                    {
                        if(!dereg)//we only add devices that are registered, dereg should not alter the list.
                        {
                            Device newDevice = new Device();
                            newDevice.dirno = userName;
                            newDevice.location = "";
                            newDevice.state = reachable;
                            newDevice.name = displayName;
                            RegisteredDevices.Add(newDevice);
                            dataChanged = true;
                        }
                    }
                }
                // Raised after the lock is released, and only for the offline and new-device
                // cases.
                if (dataChanged)
                    OnDeviceListChange?.Invoke(this, EventArgs.Empty);
                    
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::Handle_OnSIP_UpdateRegistration: " + e.ToString());
            }
        }

        /// <summary>
        /// Replaces the whole device list with the server's list. Every device comes back reachable
        /// with an empty location, so call states set earlier are overwritten until the next call
        /// update changes them.
        /// </summary>
        private void Handle_OnSIP_RegistrationListReceived(CSIP_RegistrationListEvent sip_reg_list)
        {
            try
            {
                lock (_publicData)
                {
                    RegisteredDevices.Clear();
                    foreach (CSIP_Device sipDevice in sip_reg_list._SIP_DeviceList)
                    {
                        //add new device
                        Device newDevice = new Device();
                        newDevice.dirno = sipDevice.dirNo;
                        newDevice.location = "";
                        newDevice.state = reachable;
                        newDevice.name = sipDevice.display;
                        RegisteredDevices.Add(newDevice);
                    }

                    // SyncData and the device-list event both run while _publicData is still held.
                    DatabaseController.SyncData();

                    //Update UI
                    OnDeviceListChange?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::Handle_OnSIP_RegistrationListReceived: " + e.ToString());
            }
        }

        private void Handle_OnKeepAliveReply()
        {
            LogManager.LogMan.Instance.Log("ZenreMexControler::Handle_OnKeepAliveReply()");
        }

        private void Handle_OnDialDigits(string callId, bool sourceDigits, string digits)
        {
            LogManager.LogMan.Instance.Log("ZenreMexControler::Handle_OnDialDigits()");
        }

        /// <summary>
        /// The state argument is not used. The timer is re-armed before the reconnect attempt, so a
        /// failed or silent attempt is retried every 5 s until Handle_OnTCPConnectionUp or Dispose
        /// disposes the timer.
        /// </summary>
        private void Handle_OnTCPConnectionDownTimeout(Object state)
        {
            try
            {
                if (tmr_HandleTCPConnectionDown != null)
                {
                    tmr_HandleTCPConnectionDown.Dispose();
                    tmr_HandleTCPConnectionDown = null;
                }

                //Activate timer again
                tmr_HandleTCPConnectionDown = new System.Threading.Timer(new System.Threading.TimerCallback(Handle_OnTCPConnectionDownTimeout), true, 5000, -1);

                // Only the message of a failure is logged here, without the stack trace that the
                // other handlers keep.
                string server = Operator.Confguration.ServerAddr;
                int port = int.Parse(Operator.Confguration.Port);

                if (_client != null)
                {
                    _client.Dispose();
                    _client = null;
                }
                _client = new ZAP_NetClient(server, port);
                if (_client != null)
                {
                    _client.OnTCPConnecting += Handle_OnTCPConnecting;
                    _client.OnTCPConnectionDown += Handle_OnTCPConnectionDown;
                    _client.OnTCPConnectionUp += Handle_OnTCPConnectionUp;
                    _client.OnSubscribeRegistrationInfoAckHandler += Handle_OnSubscribeRegistrationInfoAck;
                    _client.OnSubscribeCallInfoAckHandler += Handle_OnSubscribeCallInfoAck;
                    _client.OnSIP_UpdateRegistrationHandler += Handle_OnSIP_UpdateRegistration;
                    _client.OnSIP_UpdateCallInformationHandler += Handle_OnSIP_UpdateCallInformation;
                    _client.OnSIP_RegistrationListReceived += Handle_OnSIP_RegistrationListReceived;
                    _client.OnKeepAliveReplyHandler += Handle_OnKeepAliveReply;
                    _client.OnDialDigitsHandler += Handle_OnDialDigits;

                    _client.Connect();
                }
                else
                {
                    LogManager.LogMan.Instance.Log("*** Error: Creating ZAP_NetClient failed.");
                }

            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::OnTCPConnectionDownTimeout: " + e.Message.ToString());
            }
        }

        /// <summary>
        /// Central path for call updates, matched by call id. Example: id X from 205 to operator
        /// 101 in state trying is new, so it is added, queued and 205 is marked trying. Then
        /// in_call for X updates the element, and UpdateActiveCalls moves 205 from the queue into
        /// ActiveCalls with an answer log. Then call_ended for X removes the element, logs the end
        /// and sets 205 back to reachable.
        /// </summary>
        private void Handle_OnSIP_UpdateCallInformation(string src, string dst, string state, string id)
        {
            TraceCallEvent("SIP_UpdateCallInformation event data: src:[" + src + "], dst:[" + dst + "], state:[" + state + "], id:[" + id + "]");
            try
            {
                bool dataChanged = false;
                lock (_publicData)
                {
                    CallElement callElement = _callElementList.Find(ce => ce.call_id.Equals(id));
                    if (callElement != null)
                    {
                        dataChanged = HandleExistingCallElement(callElement, state);
                    }
                    else
                    {
                        dataChanged = HandleNewCallElement(src, dst, state, id);
                    }

                    // ActiveCalls is rebuilt under the same lock as the element change.
                    // TriggerEvents runs after the lock is released, so the UI handlers run
                    // without it held.
                    if (dataChanged == true)
                    {
                        UpdateActiveCalls();
                    }
                }

                if (dataChanged == true)
                {
                    TriggerEvents();
                }
            }
            catch (Exception e)
            {
                LogManager.LogMan.Instance.Log("Exception in ZenreMexControler::Handle_OnOnSIP_UpdateCallInformation: " + e.ToString());
            }
        }

        /// <summary>
        /// Always reports a change. An end goes through LogCallEnd; any other state is stored on
        /// the element. The device state is then set on the non-operator side, or on both sides
        /// when neither is the operator. Example with operator 101: a 101→205 call updates 205
        /// once, 205→206 updates both devices, and 101→101 updates 101.
        /// </summary>
        private bool HandleExistingCallElement(CallElement callElement, string state)
        {
            bool dataChanged = false;

            if (state.Equals(state_call_ended))
            {
                //Remove call element from _callElementList
                LogCallEnd(callElement);

                dataChanged = true;
            }
            else
            {
                LogCallChange(callElement, state);
                dataChanged = true;
            }

            // Uses the operator number of ControlerMaper.Controler and runs after LogCallEnd, so
            // the ended log row carries the device state from before it is reset to reachable.
            var sipDeviceDirno_1 = callElement.from_dirno != ControlerMaper.Controler.OperatorDirNo ? callElement.from_dirno : callElement.to_dirno;
            UpdateDeviceState(sipDeviceDirno_1, state);

            var sipDeviceDirno_2 = callElement.to_dirno != ControlerMaper.Controler.OperatorDirNo ? callElement.to_dirno : callElement.from_dirno;
            if (sipDeviceDirno_2 != sipDeviceDirno_1)
                UpdateDeviceState(sipDeviceDirno_2, state);

            return dataChanged;
        }

        /// <summary>
        /// A first-seen call in any state other than call_ended is stored, but only trying and
        /// alerting also queue the call and update device states. It returns true for every stored
        /// call so the caller rebuilds ActiveCalls; that rebuild is how a call first seen as
        /// in_call becomes active.
        /// </summary>
        private bool HandleNewCallElement(string src, string dst, string state, string id)
        {
            //Ignore call ended events if this call is not part of the _callElementList
            if (state.Equals(state_call_ended))
                return false;

            TraceCallEvent("Insert new call element. Data: src:[" + src + "], dst:[" + dst + "], state:[" + state + "], id:[" + id + "]");

            CallElement newCallElement = new CallElement()
            {
                from_dirno = src,
                to_dirno = dst,
                state = state,
                call_id = id
            };
            _callElementList.Add(newCallElement);

            //Handle SIP entries
            if (state == state_trying || state == state_alerting)
            {
                UpdateCallQueue(newCallElement);

                var sipDeviceDirno_1 = newCallElement.from_dirno != ControlerMaper.Controler.OperatorDirNo ? newCallElement.from_dirno : newCallElement.to_dirno;
                UpdateDeviceState(sipDeviceDirno_1, state);

                var sipDeviceDirno_2 = newCallElement.to_dirno != ControlerMaper.Controler.OperatorDirNo ? newCallElement.to_dirno : newCallElement.from_dirno;
                if (sipDeviceDirno_2 != sipDeviceDirno_1)
                    UpdateDeviceState(sipDeviceDirno_2, state);

            }

            // An in_call call first seen here is not yet in ActiveCalls; it only counts toward
            // showing the window once the rebuild that follows has run.
            OpenPopupWindow();

            return true;
        }

        /// <summary>
        /// Removes the call and drops the queue entry whose dirno is the caller. It then asks the
        /// UI to clear the video feed and queues a hide, and writes an ended row that credits the
        /// operator as the answerer.
        /// </summary>
        private void LogCallEnd(CallElement callElement)
        {
            TraceCallEvent("Call has ended");
            _callElementList.Remove(callElement);

            //Remove call from queue
            CallQueue.Remove(CallQueue.FirstOrDefault(x => x.dirno == callElement.from_dirno));

            //Set UI ActiveFeed should clear; queued on the window's dispatcher, since the feed
            // handler waits on the UI thread and this runs under _publicData.
            _popupWindow.Dispatcher.BeginInvoke(new Action(() => OnActiveVideoFeedChange?.Invoke(this, EventArgs.Empty)));

            //Close the popup window
            ClosePopupWindow();
            TraceCallEvent("Close popup");
            // Device name, state and location are looked up by the caller's number, so a caller
            // missing from RegisteredDevices gives null fields rather than an error.
            LogCall(new CallLog()
            {
                Time = DateTime.Now,
                DeviceName = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.name,
                FromDirno = callElement.from_dirno,
                ToDirno = callElement.to_dirno,
                AnsweredByDirno = OperatorDirNo, //Log operator as if the operator answered the call.
                CallType = "call",
                State = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.state,
                Reason = "ended",
                sender = this,
                Location = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.location
            });
        }

        private void LogCallChange(CallElement callElement, string state)
        {
            TraceCallEvent("Call has changed");
            // The element is found again by call_id; -1 means it is no longer in the list, and
            // nothing is changed.
            int i = _callElementList.FindIndex(c => c.call_id == callElement.call_id);
            if (i != -1)
            {
                _callElementList[i].state = state;
                TraceCallEvent("Call element " + _callElementList[i].call_id + " state set to " + state);
            }
        }

        /// <summary>
        /// One queue entry per calling number: if from_dirno is already queued, nothing happens.
        /// Otherwise the call is added only when the operator is one side of it, while the queued
        /// log row is written in both cases.
        /// </summary>
        private void UpdateCallQueue(CallElement callElement)
        {
            if (CallQueue.FirstOrDefault(x => x.dirno == callElement.from_dirno) == null)
            {
                if (callElement.from_dirno == OperatorDirNo || callElement.to_dirno == OperatorDirNo)
                {
                    CallQueue.Add(new CallLegElement()
                    {
                        dirno = callElement.from_dirno,
                        call_id = callElement.call_id,
                        state = callElement.state,
                        from_dirno = callElement.from_dirno,
                        to_dirno = callElement.to_dirno
                    });
                }
                LogCall(new CallLog()
                {
                    Time = DateTime.Now,
                    DeviceName = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.name,
                    FromDirno = callElement.from_dirno,
                    ToDirno = callElement.to_dirno,
                    AnsweredByDirno = "",
                    CallType = "call",
                    State = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.state,
                    Reason = state_queued,
                    sender = this,
                    Location = RegisteredDevices.FirstOrDefault(x => x.dirno == callElement.from_dirno)?.location
                });
            }
        }

        /// <summary>
        /// Rebuilds ActiveCalls from scratch on each change. Every in_call element with the
        /// operator on either side contributes both of its devices, and AddToActiveCalls drops the
        /// operator's own number. The previous list is copied first, so only newly active devices
        /// get an answer log row.
        /// </summary>
        private void UpdateActiveCalls()
        {
            var previousActiveCalls = ActiveCalls.ToList();
            ActiveCalls.Clear();
            foreach (var call in _callElementList)
            {
                if (call.state.Equals(state_in_call))
                {
                    if (call.from_dirno == OperatorDirNo || call.to_dirno == OperatorDirNo)
                    {
                        AddToActiveCalls(call.from_dirno, previousActiveCalls);
                        AddToActiveCalls(call.to_dirno, previousActiveCalls);
                    }
                }
            }

            // Opening and then closing brings visibility in line with the lists: the first shows
            // the window if anything is active or queued, and the second hides it if both lists
            // are empty.
            OpenPopupWindow();
            ClosePopupWindow();
        }

        /// <summary>
        /// Adds a new Device built from a registered one, with state reachable and an empty
        /// location, so changes to ActiveCalls entries do not touch RegisteredDevices. A number
        /// that is not registered is skipped.
        /// </summary>
        private void AddToActiveCalls(string dirno, List<Device> previousActiveCalls)
        {
            var ele = RegisteredDevices.Find(dev => dev.dirno.Equals(dirno));
            if (ele != null)
            {
                Device callEle = new Device()
                {
                    dirno = ele.dirno,
                    location = "",
                    state = reachable,
                    name = ele.name,
                    Cameras = ele.Cameras
                };

                if (callEle.dirno != OperatorDirNo)
                {
                    // Removes the queue entry matched by from_dirno, the field UpdateCallQueue
                    // fills with the caller, so the caller leaves the queue once its call is in
                    // progress.
                    CallQueue.Remove(CallQueue.FirstOrDefault(x => x.from_dirno == callEle.dirno));
                    ActiveCalls.Add(callEle);

                    // Only a device that was not active before this rebuild was just answered; one
                    // already in a call gets no further answer row.
                    if (!previousActiveCalls.Any(x => x.dirno == callEle.dirno))
                        LogCall(new CallLog()
                        {
                            Time = DateTime.Now,
                            DeviceName = callEle.name,
                            FromDirno = callEle.dirno,
                            ToDirno = OperatorDirNo,
                            AnsweredByDirno = OperatorDirNo,
                            CallType = "call",
                            State = callEle.state,
                            Reason = "answer",
                            sender = this,
                            Location = callEle.location
                        });

                }
            }
        }

        /// <summary>
        /// Same pairing as at the end of UpdateActiveCalls.
        /// </summary>
        private void OpenAndClosePopup()
        {
            //OpenPopup conditions
            OpenPopupWindow();
            ClosePopupWindow();
        }

        /// <summary>
        /// Order is video feed, then active list, then queue. It is called only after a call update
        /// changed data.
        /// </summary>
        private void TriggerEvents()
        {
            OnActiveVideoFeedChange?.Invoke(this, EventArgs.Empty);
            OnActiveCallListValueChange?.Invoke(this, EventArgs.Empty);
            OnCallQueueListValueChange?.Invoke(this, EventArgs.Empty);
        }

        private void TraceCallEvent(string text)
        {
            if (TraceSIP_UpdateCallInformationEnabled)
            {
                using (IO io = new IO())
                {
                    io.WriteToFile("SIP Update Call Information.txt", text);
                }
            }
        }

        /// <summary>
        /// Acts on the device list and event of ControlerMaper.Controler, not on this instance's
        /// fields. An unknown number is ignored with no event. call_ended is stored as reachable
        /// and any other state string as given; for example, alerting stays alerting.
        /// </summary>
        private void UpdateDeviceState(string dirno, string state)
        {
            if (ControlerMaper.Controler.RegisteredDevices.Any(x => x.dirno == dirno))
            {
                state = state == state_call_ended ? reachable : state;
                ControlerMaper.Controler.RegisteredDevices.FirstOrDefault(x => x.dirno == dirno).state = state;
                ControlerMaper.Controler.OnDeviceListChange?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Built on first read without a lock. The setter, which Dispose also uses, replaces or
        /// clears the shared instance.
        /// </summary>
        public static ZenreMexControler Instance
        {
            get
            {
                if (_instance == null) _instance = new ZenreMexControler();
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public VideoOS.Platform.Login.LoginSettings LoginSettings
        {
            get
            {
                // Fetched once from the master site's cached login settings and kept until set
                // again.
                if (_loginSettings == null) _loginSettings = VideoOS.Platform.Login.LoginSettingsCache.GetLoginSettings(VideoOS.Platform.EnvironmentManager.Instance.MasterSite);
                return _loginSettings;
            }
            set { _loginSettings = value; }
        }

        /// <summary>
        /// Each read queries the operator row for this machine's name with its configuration
        /// included, and overwrites _operator. A failed query keeps the previous value. If no row
        /// is found, the database is initialized, a row is created and saved, and
        /// ResetConfiguration connects with the new configuration. Errors on that path are
        /// swallowed, and whatever _operator holds is returned.
        /// </summary>
        public BraraFen.Connect.Models.Operator Operator
        {
            get
            {
                try
                {
                    try
                    {
                        _operator = DbContext.Operators.Where(x => x.MachineName == Environment.MachineName).Include(e => e.Confguration).FirstOrDefault();
                    }
                    catch { }

                    if (_operator == null)
                    {
                        if (_operator == null)
                        {
                            DbContext.InitializeDatabase();
                            _operator = new BraraFen.Connect.Models.Operator(Environment.MachineName);
                            DbContext.Operators.Add(_operator);
                            DbContext.SaveChanges();

                            ResetConfiguration();
                        }
                    }
                }
                catch
                {
                    //Is never setup
                }
                return _operator;
            }
            // Assigning reconnects through ResetConfiguration; the next read queries the database
            // again.
            set
            {
                _operator = value;
                ResetConfiguration();
            }
        }

        /// <summary>
        /// Built once with the current DisplayErrorMessages. A value that is not a ConnectContext
        /// is stored as null, so the next read builds a fresh one.
        /// </summary>
        public IContext DbContext
        {
            get
            {
                if (_connectContext == null)
                {
                    _connectContext = new ConnectContext();
                    _connectContext.DisplayErrorMessage = DisplayErrorMessages;
                }
                return _connectContext;
            }
            set { _connectContext = value as ConnectContext; }
        }

        public ErrorLogger ErrorLogger
        {
            get
            {
                if (_errorLogger == null)
                {
                    var localApplicationData = Environment.SpecialFolder.LocalApplicationData;
                    var localApplicationDataPath = Environment.GetFolderPath(localApplicationData);

                    var errorLoggerDirectory = "Selrevel Call Handler";
                    var errorLoggerDirectoryPath = System.IO.Path.Combine(localApplicationDataPath, errorLoggerDirectory);

                    // errorLoggerDirectoryPath is already rooted, so Path.Combine returns it unchanged.
                    // The log goes to that folder directly under LocalApplicationData.
                    _errorLogger = new ErrorLogger(System.IO.Path.Combine(localApplicationDataPath, errorLoggerDirectoryPath));
                }
                return _errorLogger;
            }
            set { _errorLogger = value; }
        }

        /// <summary>
        /// _publicData is static, so every controller instance shares one lock around device,
        /// queue, active-call and call-element changes.
        /// </summary>
        private List<Device> _registeredDevices = new List<Device>();
        private static readonly object _publicData = new object();

        /// <summary>
        /// The getter hands out the live list without locking; the code in this class that changes
        /// its contents takes _publicData first.
        /// </summary>
        public List<Device> RegisteredDevices
        {
            get { return _registeredDevices; }
            set
            {
                lock (_publicData)
                {
                    if (_registeredDevices == null)
                    {
                        _registeredDevices = new List<Device>();
                    }
                    _registeredDevices = value;
                }
            }
        }

        private List<Device> _activeCalls = new List<Device>();

        public List<Device> ActiveCalls
        {
            get { return _activeCalls; }
            set
            {
                lock (_publicData)
                {
                    if (_activeCalls == null)
                    {
                        _activeCalls = new List<Device>();
                    }
                    _activeCalls = value;
                }
            }
        }

        /// <summary>
        /// Queued calls found by dirno, which UpdateCallQueue sets to the caller's number. Entries
        /// leave through AddToActiveCalls or LogCallEnd.
        /// </summary>
        private List<CallLegElement> _callQueue = new List<CallLegElement>();

        public List<CallLegElement> CallQueue
        {
            get { return _callQueue; }
            set
            {
                lock (_publicData)
                {
                    if (_callQueue == null)
                    {
                        _callQueue = new List<CallLegElement>();
                    }
                    _callQueue = value;
                }
            }
        }

        /// <summary>
        /// Created on first read and kept.
        /// </summary>
        public Database DatabaseController
        {
            get { if (_databaseController == null) _databaseController = new Database(); return _databaseController; }
        }

        /// <summary>
        /// Builds or takes a CallLog based on the exact runtime type of sender: a CallLegElement, a
        /// device number string logged as an operator hang-up, or a ready CallLog. Any other type
        /// produces no row. A non-empty overrideReason replaces the reason, and for a
        /// CallLegElement the value "Answer" also records the operator as the answerer.
        /// </summary>
        private void LogCall(object sender, string overrideReason = "")
        {
            try
            {
                CallLog logEntry = null;

                if (sender.GetType() == typeof(CallLegElement))
                {
                    var callData = sender as CallLegElement;

                    logEntry = new CallLog()
                    {
                        Time = DateTime.Now,
                        DeviceName = RegisteredDevices.Where(x => x.dirno == callData.dirno).First().name,
                        FromDirno = callData.from_dirno,
                        ToDirno = callData.to_dirno,
                        AnsweredByDirno = overrideReason == "Answer" ? OperatorDirNo : "",
                        CallType = "call",
                        State = callData.state,
                        Reason = callData.reason,
                        sender = callData,
                        Location = RegisteredDevices.Where(x => x.dirno == callData.dirno).First().location
                    };
                }
                else if (sender.GetType() == typeof(string))
                {
                    var foundDevice = RegisteredDevices.Find(x => x.dirno == sender.ToString());
                    if (foundDevice != null)
                    {
                        logEntry = new CallLog()
                        {
                            Time = DateTime.Now,
                            DeviceName = foundDevice.name,
                            FromDirno = foundDevice.dirno,
                            ToDirno = OperatorDirNo,
                            AnsweredByDirno = "",
                            CallType = "call",
                            State = foundDevice.state,
                            Reason = "Hangup",
                            sender = "Operator",
                            Location = foundDevice.location
                        };
                    }
                }
                else if (sender.GetType() == typeof(CallLog))
                {
                    logEntry = sender as CallLog;
                }

                if (overrideReason != "")
                {
                    logEntry.Reason = overrideReason;
                }

                if (logEntry != null)
                {
                    lock (threadSafetyLock ?? new object())
                    {
                        // Loads every stored row and treats a row as a duplicate when From, To,
                        // type, state, reason and answerer all match and its time is within 1 s.
                        // Example: two answer rows for 205→101 written 0.7 s apart match, so only
                        // the first is saved.
                        List<CallLog> callLogs = DbContext.CallLogs.ToList();
                        bool alreadyInDatabase = callLogs.Any(x => x.FromDirno == logEntry.FromDirno && x.ToDirno == logEntry.ToDirno && x.CallType == logEntry.CallType &&
                                                     x.State == logEntry.State && x.Reason == logEntry.Reason && x.AnsweredByDirno == logEntry.AnsweredByDirno &&
                                                     Math.Abs((x.Time - logEntry.Time).TotalSeconds) < 1.0);


                        if (!alreadyInDatabase)
                        {
                            DbContext.CallLogs.Add(logEntry);
                            DbContext.SaveChanges();
                        }

                    }
                }
                // Raised even when the row was a duplicate or when no entry was built, with the
                // entry as sender and null as the argument.
                OnLogEntry?.Invoke(logEntry, null);
            }
            catch (Exception exe)
            {
                // Error logging runs on the thread pool without being awaited, through
                // ControlerMaper.Controler's logger.
                Task.Run(async () =>
                {
                    await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe);
                });

                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }
            }
        }

        /// <summary>
        /// Tears down in order: window, retry timer, client, then the shared Instance. Once
        /// OpenPopupWindow has attached OverridePopupClosingMethod, the Close call is cancelled and
        /// the window is only hidden. Stopping the listener and disposing the client sit in
        /// separate try blocks, so a failure in the first still lets the second run.
        /// </summary>
        public void Dispose()
        {

            try
            {
                // dismiss window
                _popupWindow.Close();

                // A pending reconnect would build and connect a new client every 5 s.
                if (tmr_HandleTCPConnectionDown != null)
                {
                    tmr_HandleTCPConnectionDown.Dispose();
                    tmr_HandleTCPConnectionDown = null;
                }

                if (_client != null)
                {
                    try
                    {
                        _client.SafeStopListen();
                    }
                    catch (Exception e)
                    {
                        if (DisplayErrorMessages)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }

                    try
                    {
                        _client.Dispose();
                    }
                    catch (Exception e)
                    {
                        if (DisplayErrorMessages)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                }
                // Clears the static instance, so the next Instance read builds a new controller.
                Instance = null;
            }
            catch (Exception exe)
            {
                Task.Run(async () =>
                {
                    await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe);
                });

                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }
            }
        }

        public string CallHandlingDebug { get; set; }

        /// <summary>
        /// Shows the pop-up only when it is enabled and at least one call is active or queued. The
        /// work is queued on the window's dispatcher thread without waiting, since callers hold
        /// _publicData, which the UI thread takes to hang up.
        /// </summary>
        public void OpenPopupWindow()
        {
            try
            {
                // Reads Operator, which queries the database on every call. A failure there lands
                // in the catch, and nothing is shown.
                if (Operator.Confguration.EnablePopupWindow)
                {
                    if ((ActiveCalls.Count > 0) || (CallQueue.Count > 0))
                    {
                        _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Size and title are set on every show. The icon comes from a fixed
                            // install path, and if it fails to load the window is left without
                            // one.
                            _popupWindow.Width = 400;
                            _popupWindow.Title = "Selrevel Call Handler";

                            try
                            {
                                Uri iconUri = new Uri("C:\\Program Files\\Milestone\\MIPPlugins\\Selrevel Audio\\Resources\\Images\\SelrevelLogo.ico", UriKind.RelativeOrAbsolute);
                                _popupWindow.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(iconUri);
                            }
                            catch { }

                            // Content is null only before the first show, so the view, the close
                            // override and Topmost are set up once and the Closing handler is
                            // attached only once.
                            if (_popupWindow.Content == null)
                            {
                                _popupWindow.Content = new PopupView();
                                _popupWindow.Closing += (new System.ComponentModel.CancelEventHandler(OverridePopupClosingMethod));
                                _popupWindow.Topmost = true;
                            }

                            if (!_popupWindow.IsVisible)
                            {
                                _popupWindow.Show();
                            }
                        }));
                    }
                }
            }
            catch (Exception exe)
            {
                Task.Run(async () =>
                {
                    await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe);
                });

                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }
            }
        }

        /// <summary>
        /// Hides the window only when both lists are empty, checked when the queued work runs on
        /// the window's dispatcher; the caller does not wait for it, as in OpenPopupWindow.
        /// </summary>
        public void ClosePopupWindow()
        {
            _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ActiveCalls.Count == 0 && CallQueue.Count == 0)
                {
                    if (_popupWindow.IsVisible)
                    {
                        _popupWindow.Hide();
                    }
                }
            }));
        }

        /// <summary>
        /// WPF cannot show a Window again after Close, so cancelling and hiding keeps the single
        /// _popupWindow usable for later calls.
        /// </summary>
        private void OverridePopupClosingMethod(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Cancel closing
            e.Cancel = true;

            //Call hide instead
            ((Window)sender).Visibility = Visibility.Hidden;
        }

        #region PopupWindow
        /// <summary>
        /// Created with the controller, so it belongs to the dispatcher of the thread that
        /// constructed it; every show and hide in this class goes through that dispatcher.
        /// </summary>
        private readonly Window _popupWindow = new Window();
        #endregion PopupWindow

        #region Not offered
        // The IC-EDGE client has no door, key or group requests and the view drops the Broadcast
        // tab on this platform, so these are refused like ResetWampConfiguration.
        public void OpenDoor(Device device)
        {
            throw new NotSupportedException("IC-EDGE doesn't support door opening!");
        }

        public void M_Key_Press(string dirno, bool isPressed)
        {
            throw new NotSupportedException("IC-EDGE doesn't support the M key!");
        }

        public void C_Key_Press(string dirno, bool isPressed)
        {
            throw new NotSupportedException("IC-EDGE doesn't support the C key!");
        }

        public Task CallGroup(Group group)
        {
            throw new NotSupportedException("IC-EDGE doesn't support group calls!");
        }

        public Task MessageToGroup(Group group, GroupMessage msg, bool play, bool repeat = false, int repeatAmmount = 0)
        {
            throw new NotSupportedException("IC-EDGE doesn't support group messages!");
        }

        public void AddGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("IC-EDGE doesn't support group messages!");
        }

        public void UpdateGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("IC-EDGE doesn't support group messages!");
        }

        public void RemoveGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("IC-EDGE doesn't support group messages!");
        }
        #endregion
    }
}
