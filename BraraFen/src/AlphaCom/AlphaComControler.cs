using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Stentofon.AlphaCom.AlphaNet.Client;
using Stentofon.AlphaCom.AlphaNet.Config;
using Stentofon.AlphaCom.AlphaNet.Messages;
using VideoOS.Platform.Login;
using BraraFen.AlphaCom.UserControls;
using BraraFen.Connect;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;
using BraraFen.UserControlls;

namespace BraraFen.AlphaCom
{
    /// <summary>
    /// Controller for the ALPHA COM platform, talking to the server through the AlphaNet client.
    /// Stations and calls come from the client's events and change under the _publicData lock; a
    /// lost link is restored through AlphaComConnectionHandler.
    /// </summary>
    public class AlphaComControler : IControler, IDisposable
    {
        // Station states as the device list reads them: a station in a call is Ringing or Busy.
        private const string reachable = "reachable";
        private const string not_reachable = "Not reachable";
        private const string ringing = "Ringing";
        private const string busy = "Busy";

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

        private readonly object _publicData = new object();
        private readonly AlphaComConnectionHandler _connectionHandler = new AlphaComConnectionHandler();
        private readonly Window _popupWindow = new Window();
        private Window _groupPopupWindow;
        private string _operatorDirNo;
        private Operator _operator;
        private ConnectContext _connectContext;
        private LoginSettings _loginSettings;
        private ErrorLogger _errorLogger;
        private Database _databaseController;

        /// <summary>
        /// Loads the stored groups and builds the client from the configuration; the connection is
        /// opened by OpenConnection.
        /// </summary>
        public AlphaComControler()
        {
            DbContext.InitializeDatabase();
            _operatorDirNo = Operator.Confguration.OperatorDirNo;
            Groups = DbContext.Groups.ToList();
            ResetConfiguration();
        }

        public string PlatformName => "ALPHA COM";

        public AlphaNetClientConfig Config { get; set; } = new AlphaNetClientConfig();
        public AlphaNetClient Client { get; set; }
        public bool IsReconnecting { get; set; }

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
                    OnDeviceListChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public string SelectedDirNo { get; set; }
        public string CallHandlingDebug { get; set; }
        public bool IsConnected => Client != null && Client.IsConnected;
        public bool DisplayErrorMessages { get; set; }

        public Operator Operator
        {
            get
            {
                if (_operator == null)
                {
                    _operator = DbContext.Operators.Where(x => x.MachineName == Environment.MachineName).Include(e => e.Confguration).FirstOrDefault();
                    if (_operator == null)
                    {
                        _operator = new Operator(Environment.MachineName);
                        DbContext.Operators.Add(_operator);
                        DbContext.SaveChanges();
                    }
                }
                return _operator;
            }
            set
            {
                _operator = value;
                ResetConfiguration();
            }
        }

        public IContext DbContext
        {
            get
            {
                if (_connectContext == null)
                    _connectContext = new ConnectContext { DisplayErrorMessage = DisplayErrorMessages };
                return _connectContext;
            }
            set { _connectContext = value as ConnectContext; }
        }

        public LoginSettings LoginSettings
        {
            get
            {
                if (_loginSettings == null) _loginSettings = LoginSettingsCache.GetLoginSettings(VideoOS.Platform.EnvironmentManager.Instance.MasterSite);
                return _loginSettings;
            }
            set { _loginSettings = value; }
        }

        public ErrorLogger ErrorLogger
        {
            get
            {
                if (_errorLogger == null)
                    _errorLogger = new ErrorLogger(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selrevel Call Handler"));
                return _errorLogger;
            }
            set { _errorLogger = value; }
        }

        public Database DatabaseController
        {
            get { if (_databaseController == null) _databaseController = new Database(); return _databaseController; }
        }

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

        #region Connection
        /// <summary>
        /// A first attempt that fails hands over to the reconnection, which retries with back-off.
        /// </summary>
        public void OpenConnection()
        {
            try
            {
                _connectionHandler.OpenConnection();
            }
            catch (Exception exe)
            {
                ReportError(exe);
                _connectionHandler.StartReconnection();
            }
        }

        /// <summary>
        /// Builds a new client for the configured server. The old one is detached before it is
        /// closed, so its closing is not taken for a lost link.
        /// </summary>
        public void ResetConfiguration()
        {
            Config.ServerIPAddress = Operator.Confguration.ServerAddr;
            if (Client != null)
            {
                DetachClient(Client);
                Client.Disconnect();
            }
            Client = new AlphaNetClient(Config);
            Client.ConnectionChanged += HandleConnectionChanged;
            Client.StationStatusChanged += HandleStationStatus;
            Client.CallStatusChanged += HandleCallStatus;
            Client.GroupCallChanged += HandleGroupCallChanged;
        }

        public void Recconect()
        {
            _connectionHandler.StartReconnection();
        }

        private void DetachClient(AlphaNetClient client)
        {
            client.ConnectionChanged -= HandleConnectionChanged;
            client.StationStatusChanged -= HandleStationStatus;
            client.CallStatusChanged -= HandleCallStatus;
            client.GroupCallChanged -= HandleGroupCallChanged;
        }

        /// <summary>
        /// While the handler reconnects it reports the connect itself; a lost link starts it.
        /// </summary>
        private void HandleConnectionChanged(object sender, bool isConnected)
        {
            if (isConnected)
            {
                if (!IsReconnecting) OnConnectChanged?.Invoke(this, true);
            }
            else
            {
                OnConnectChanged?.Invoke(this, false);
                if (!IsReconnecting) _connectionHandler.StartReconnection();
            }
        }
        #endregion

        #region Stations and calls
        private void HandleStationStatus(object sender, StationStatus station)
        {
            try
            {
                lock (_publicData)
                {
                    Device device = RegisteredDevices.Find(x => x.dirno == station.DirNo);
                    if (device == null)
                    {
                        device = new Device { dirno = station.DirNo };
                        RegisteredDevices.Add(device);
                    }
                    device.name = station.Name;
                    device.location = station.Location;
                    device.NodeNumber = station.Node;
                    device.state = station.Reachable ? reachable : not_reachable;

                    // Stores new stations and gives each its linked cameras.
                    DatabaseController.SyncData();
                }
                OnDeviceListChange?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        /// <summary>
        /// Both stations take the call's state. A call with the operator at one end puts the other
        /// station in the queue while it rings at the operator, in the active calls once connected,
        /// and out of both when cleared.
        /// </summary>
        private void HandleCallStatus(object sender, CallStatus call)
        {
            try
            {
                string state = call.State == CallStatus.Ringing ? ringing : call.State == CallStatus.Connected ? busy : reachable;
                lock (_publicData)
                {
                    foreach (Device station in RegisteredDevices.Where(x => x.dirno == call.FromDirNo || x.dirno == call.ToDirNo))
                        station.state = state;

                    if (call.FromDirNo == OperatorDirNo || call.ToDirNo == OperatorDirNo)
                    {
                        string dirno = call.FromDirNo == OperatorDirNo ? call.ToDirNo : call.FromDirNo;
                        Device device = RegisteredDevices.Find(x => x.dirno == dirno);

                        CallQueue.RemoveAll(x => x.dirno == dirno);
                        ActiveCalls.RemoveAll(x => x.dirno == dirno);
                        if (call.State == CallStatus.Ringing && call.ToDirNo == OperatorDirNo)
                            CallQueue.Add(new CallLegElement { dirno = dirno, state = state, from_dirno = call.FromDirNo, to_dirno = call.ToDirNo });
                        else if (call.State == CallStatus.Connected && device != null)
                            ActiveCalls.Add(device);

                        LogCall(new CallLog()
                        {
                            Time = DateTime.Now,
                            DeviceName = device?.name,
                            FromDirno = call.FromDirNo,
                            ToDirno = call.ToDirNo,
                            AnsweredByDirno = call.State == CallStatus.Connected ? call.ToDirNo : "",
                            CallType = "call",
                            State = state,
                            Reason = call.State == CallStatus.Connected ? "answer" : call.State == CallStatus.Cleared ? "ended" : call.FromDirNo == OperatorDirNo ? "setup" : "queued",
                            sender = call,
                            Location = device?.location
                        }, "", "");
                    }
                }

                OpenPopupWindow(); // first, so the popup's lists exist to get the events below
                OnDeviceListChange?.Invoke(this, EventArgs.Empty);
                OnCallQueueListValueChange?.Invoke(this, EventArgs.Empty);
                OnActiveCallListValueChange?.Invoke(this, EventArgs.Empty);
                OnActiveVideoFeedChange?.Invoke(this, EventArgs.Empty);
                ClosePopupWindow();
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        /// <summary>
        /// Hangs up the current call first unless told not to; "answer" answers the call ringing
        /// from from_dir at to_dir, any other action sets up a call.
        /// </summary>
        public async Task PostCall(string from_dir, string to_dir, string action, bool hangUpCurrent = true)
        {
            await Task.Run(() =>
            {
                try
                {
                    if (hangUpCurrent && ActiveCalls.Count > 0)
                        DeleteCall(ActiveCalls[0].dirno);

                    if (action == "answer")
                        Client.AnswerCall(from_dir, to_dir);
                    else
                        Client.SetupCall(from_dir, to_dir);
                }
                catch (Exception exe)
                {
                    ReportError(exe);
                }
            });
        }

        public void AnswerQueuedCall(CallLegElement queuedDevice)
        {
            Task.Run(async () => { await PostCall(queuedDevice.from_dirno, OperatorDirNo, "answer"); });
        }

        public void DeleteCall(string dirno)
        {
            try
            {
                Client.ClearCall(dirno);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        public void DeleteAllCall()
        {
            foreach (Device device in ActiveCalls.ToList())
                DeleteCall(device.dirno);

            ActiveCalls.Clear();
            OnActiveCallListValueChange?.Invoke(this, EventArgs.Empty);
        }

        public void OpenDoor(Device device)
        {
            try
            {
                Client.OpenDoor(device.dirno);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }
        #endregion

        #region Groups
        public void M_Key_Press(string dirno, bool isPressed)
        {
            try
            {
                Client.KeyPress(dirno, "M", isPressed);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        public void C_Key_Press(string dirno, bool isPressed)
        {
            try
            {
                Client.KeyPress(dirno, "C", isPressed);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        public Task CallGroup(Group group)
        {
            try
            {
                Client.SetupGroupCall(OperatorDirNo, group.GroupNo);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
            return Task.CompletedTask;
        }

        private void HandleGroupCallChanged(object sender, CustomParameter parameter)
        {
            OnGroupCallChange?.Invoke(this, parameter);
        }

        /// <summary>
        /// Plays or stops the message stored on the server under its AlphaNetID; the group then
        /// shows the message playing, or none once stopped.
        /// </summary>
        public Task MessageToGroup(Group group, GroupMessage msg, bool play, bool repeat = false, int repeatAmmount = 0)
        {
            try
            {
                Client.SendGroupMessage(msg.AlphaNetID, group.GroupNo, play, repeat ? repeatAmmount : 0);
                OnGroupsMsgUpdate?.Invoke(this, new GroupMessage { Id = msg.Id, Name = play ? msg.Name : "", AlphaNetID = msg.AlphaNetID, GroupNo = group.GroupNo });
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
            return Task.CompletedTask;
        }

        // Group messages are rows of the database; OnGroupsMsgUpdate tells the views to reload them.
        public void AddGroupMessage(GroupMessage groupMessage)
        {
            try
            {
                DbContext.GroupMessages.Add(groupMessage);
                DbContext.SaveChanges();
                OnGroupsMsgUpdate?.Invoke(this, groupMessage);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        public void UpdateGroupMessage(GroupMessage groupMessage)
        {
            try
            {
                DbContext.GroupMessages.Update(groupMessage);
                DbContext.SaveChanges();
                OnGroupsMsgUpdate?.Invoke(this, groupMessage);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        public void RemoveGroupMessage(GroupMessage groupMessage)
        {
            try
            {
                DbContext.GroupMessages.Remove(groupMessage);
                DbContext.SaveChanges();
                OnGroupsMsgUpdate?.Invoke(this, groupMessage);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        /// <summary>
        /// Reads one group a line, its number then its name, separated by a comma or semicolon;
        /// a line that does not start with a number, such as a header, is skipped. The groups
        /// replace the stored ones, so they are there on the next start.
        /// </summary>
        public async Task LoadGroupsFromCsv(string filePath)
        {
            try
            {
                List<Group> groups = new List<Group>();
                using (StreamReader reader = new StreamReader(filePath))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        string[] fields = line.Split(',', ';').Select(x => x.Trim().Trim('"')).ToArray();
                        if (fields.Length >= 2 && fields[0].Length > 0 && fields[0].All(char.IsDigit))
                            groups.Add(new Group { GroupNo = fields[0], Name = fields[1] });
                    }
                }

                lock (_publicData)
                {
                    DbContext.Groups.RemoveRange(DbContext.Groups.ToList());
                    DbContext.Groups.AddRange(groups);
                    DbContext.SaveChanges();
                    Groups = groups;
                }
                OnGroupsListChange?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        /// <summary>
        /// One group call popup at a time; a popup already showing the group is brought to the
        /// front. Called on the UI thread.
        /// </summary>
        public void OpenGroupPopupWindow(Group group)
        {
            if ((_groupPopupWindow?.Content as GroupCallPopupView)?.Group?.GroupNo == group.GroupNo)
            {
                _groupPopupWindow.Activate();
                return;
            }
            CloseGroupPopupWindow();

            Window window = new Window
            {
                Title = "Selrevel Group Call",
                Content = new GroupCallPopupView(group),
                SizeToContent = SizeToContent.WidthAndHeight,
                Topmost = true
            };
            window.Closed += (sender, e) => { if (_groupPopupWindow == window) _groupPopupWindow = null; };
            _groupPopupWindow = window;
            window.Show();
        }

        /// <summary>
        /// Closes the open group call popup and returns the group it showed, or null.
        /// </summary>
        public Group CloseGroupPopupWindow()
        {
            Window window = _groupPopupWindow;
            if (window == null)
                return null;

            _groupPopupWindow = null;
            window.Close();
            return (window.Content as GroupCallPopupView)?.Group;
        }

        public void OpenGroupMessageWindow(Group group)
        {
            new Window
            {
                Title = "Selrevel Group Message",
                Content = new GroupMessagesControl(group),
                SizeToContent = SizeToContent.WidthAndHeight
            }.Show();
        }
        #endregion

        #region Call log and popup
        /// <summary>
        /// Stores the entry, with the reason and state replaced when given, and raises OnLogEntry.
        /// </summary>
        public void LogCall(CallLog callLog, string overrideReason, string overrideState)
        {
            try
            {
                if (overrideReason != "") callLog.Reason = overrideReason;
                if (overrideState != "") callLog.State = overrideState;

                lock (_publicData)
                {
                    DbContext.CallLogs.Add(callLog);
                    DbContext.SaveChanges();
                }
                OnLogEntry?.Invoke(this, callLog);
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }

        /// <summary>
        /// Shows the call popup when it is enabled; the content is made on the first show, before
        /// this returns.
        /// </summary>
        public void OpenPopupWindow()
        {
            if (!Operator.Confguration.EnablePopupWindow || (ActiveCalls.Count == 0 && CallQueue.Count == 0))
                return;

            _popupWindow.Dispatcher.Invoke(() =>
            {
                if (_popupWindow.Content == null)
                {
                    _popupWindow.Width = 400;
                    _popupWindow.Title = "Selrevel Call Handler";
                    _popupWindow.Topmost = true;
                    _popupWindow.Content = new PopupView();
                    _popupWindow.Closing += OverridePopupClosingMethod;
                }
                if (!_popupWindow.IsVisible)
                    _popupWindow.Show();
            });
        }

        /// <summary>
        /// Hides the call popup once no call is active or queued.
        /// </summary>
        public void ClosePopupWindow()
        {
            _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ActiveCalls.Count == 0 && CallQueue.Count == 0 && _popupWindow.IsVisible)
                    _popupWindow.Hide();
            }));
        }

        // The single popup is hidden instead of closed, so it can be shown again.
        private void OverridePopupClosingMethod(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            ((Window)sender).Visibility = Visibility.Hidden;
        }

        private void ReportError(Exception exe)
        {
            Task.Run(async () => await ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
            if (DisplayErrorMessages)
                MessageBox.Show(exe.Message);
        }
        #endregion

        /// <summary>
        /// Ends any reconnection, closes the link and the popups, and clears Instance so the next
        /// read builds a fresh controller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                IsReconnecting = false;
                _connectionHandler.Dispose();
                if (Client != null)
                {
                    DetachClient(Client);
                    Client.Disconnect();
                }
                _popupWindow.Close();
                CloseGroupPopupWindow();
                Instance = null;
            }
            catch (Exception exe)
            {
                ReportError(exe);
            }
        }
    }
}
