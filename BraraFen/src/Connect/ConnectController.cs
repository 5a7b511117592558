using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Login;
using Timer = System.Timers.Timer;
using static BraraFen.ControlerMaper;
using static BraraFen.Connect.IntegrationHelpers.ErrorLogger;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;
using BraraFen.UserControlls;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.ComponentModel;
using System.Windows.Threading;

namespace BraraFen.Connect
{
    public class ConnectController : IControler, IDisposable
    {
        public string PlatformName { get; } = "CONNECT";
        public string Debug
        {
            get { return CounterDebug + "\n" + TimerDebug + "\n" + DeviceRetrievalTimerDebug + "\n" + CallHandlingDebug; }
        }

        #region DEBUGVARIABLES
        private int _counter = 1; // FOR DEBUGGING
        private int _reconnectionTimerCounter = 1;
        private int _deviceTimerCounter = 1;
        public string CounterDebug { get; set; } = "Counter count: ";
        public string TimerDebug { get; set; } = "Timer set count: ";
        public string DeviceRetrievalTimerDebug { get; set; } = "Device Timed method invoked count: ";
        public string CallHandlingDebug { get; set; } = "";
        #endregion

        #region LOCKVARIABLES
        // LOCKS
        private readonly object _lockReconnectObject = new object(); 
        private readonly object _lockReconnectionTimerObject = new object();
        private readonly object _lockAddToQueuedCallsObject = new object();
        private readonly object _lockAddToActiveCallsObject = new object();
        private readonly object _lockDeleteAllCallObject = new object();
        private readonly object _lockDeleteCallObject = new object();
        private readonly object _lockPostCall = new object();
        #endregion

        #region OTHERVARIABLES
        private static ConnectController _connectController; // This variable stores the ConnectController instance. This way we do not need to make a new component everytime the operator changes pages

        private readonly Window _popupWindow = new Window(); // The new window that pops-up when a call notification should be shown

        private string _operatorDirNo = ""; //This varaible is the field of OperatorDirNo
        public string SelectedDirNo { get; set; } = ""; // This variable is the dirno of the selected User in the Users Tab 
        public string SelectedActiveCall { get; set; } = "";  //This variable is the dirno of the selected ActiveCall in the Call Tab

        //Bools to manage triggering timers and executing methods
        private bool _isTimerSet = false;
        private bool _isExecuting = false;
        private bool _isReconnecting = false;
        private bool _isRegisteredDeviceTimerSet = false;
        private bool _isHandlingCallStatusChange = false;
        #endregion

        #region Debug
        private bool _displayErrorMessage = false;
        #endregion

        #region Properties 

        // The database managment properties
        public Database DatabaseController {
            get
            {
                if (_databaseController == null)
                    _databaseController = new Database();
                return _databaseController;
            }
        }
        public IContext DbContext
        {
            get
            {
                if (_connectContext == null)
                {
                    _connectContext = new ConnectContext
                    {
                        DisplayErrorMessage = this.DisplayErrorMessages
                    };
                }
                return _connectContext;
            }

            set
            {
                _connectContext = value as ConnectContext;
            }
        }
        public LoginSettings LoginSettings
        {
            get
            {
                if (_loginSettings == null)
                    _loginSettings = LoginSettingsCache.GetLoginSettings(EnvironmentManager.Instance.MasterSite);
                return _loginSettings;
            }
            set
            {
                _loginSettings = value;

            }
        }
        public Operator Operator
        {
            get
            {
                if (_operator == null)
                {
                    try
                    {
                        // Load failures are swallowed so that a missing or broken database falls
                        // through to creating a new operator row.
                        _operator = DbContext.Operators.Where(x => x.MachineName == Environment.MachineName).Include(e => e.Confguration).FirstOrDefault();
                    }
                    catch
                    {

                    }

                    if (_operator == null)
                    {

                        _operator = new Operator(Environment.MachineName);
                        DbContext.Operators.Add(_operator);
                        DbContext.SaveChanges();
                    }

                    ResetConfiguration();
                    // Reloaded without Include, so Confguration depends on how the context loads
                    // it; ResetConfiguration above reads the operator through the Wamp getter
                    // before this assignment completes.
                    _operator = DbContext.Operators.Where(x => x.MachineName == Environment.MachineName).FirstOrDefault();
                }
                return _operator;
            }
            set
            {
                _operator = value;
                ResetConfiguration();
            }
        }
        //Logging
        public ErrorLogger ErrorLogger
        {
            get
            {
                if (_errorLogger == null)
                {
                    string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    string appName = "Selrevel Call Handler";
                    string logFolder = Path.Combine(appDataFolder, appName);
                    // logFolder is already absolute, so Path.Combine returns it unchanged and the
                    // logs go to a folder under local application data.
                    _errorLogger = new ErrorLogger(Path.Combine(appDataFolder, logFolder));
                }
                return _errorLogger;
            }
            set
            {
                _errorLogger = value;
            }
        }

        // Operatior DirNo (Used to filter out the operator device when requesting data from KPGS) & ActiveCalls
        public string OperatorDirNo
        {
            get
            {
                return _operatorDirNo;
            }
            set
            {
                _operatorDirNo = value;
                // Setting OperatorDirNo touches the Operator property, which can run the database
                // load and create a row on first use.
                Operator.Confguration.OperatorDirNo = _operatorDirNo;
                // Both events are raised only when OnOperatorDirNoChange has a subscriber; with
                // none, OnDeviceListChange is skipped too.
                if (OnOperatorDirNoChange != null) // When the OperatorDirNo is set Invoke the OnOperatorDirNoChange
                {
                    OnOperatorDirNoChange?.Invoke(this, EventArgs.Empty);
                    OnDeviceListChange?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        public bool DisplayErrorMessages
        {
            get { return _displayErrorMessage; }
            set
            {
                _displayErrorMessage = value;
                DbContext.DisplayErrorMessage = value;
            }
        }

        //Controller fields
        private ConnectionManager _connectionManager;
        private Database _databaseController;
        private IContext _connectContext;
        private LoginSettings _loginSettings;
        private Operator _operator;
        private ErrorLogger _errorLogger;
        // Timers to retrieve data and to attempt reconnection
        private Timer DeviceRetrievalTimer; 
        private Timer ReconnectionTimer;

        // Lists of devices
        private List<Device> _registeredDevices; // All registered devices. Updated Server Side periodicly. Is Filtered and loaded in from the DB
        private List<Device> _activeCalls; //Client side keeps track of Device State. DB only contains a history of Server-side Call State
        private List<CallLegElement> _callQueue; //Client side keeps track of Call Queue. DB only contains a history of Server-side Call Queue
        private List<Group> _groups; // All registered groups 

        public bool IsConnected { get; set; } = false; //The boolean value dedicated to indicating if the client is connected to the server
        public List<Device> RegisteredDevices // Property for RegisteredDevices. When it is set Invoke the OnDeviceListChange
        {
            get
            {
                if (_registeredDevices == null)
                {
                    _registeredDevices = new List<Device>();
                }
                return _registeredDevices;
            }
            set { 
                _registeredDevices = value;
                OnDeviceListChange?.Invoke(this, EventArgs.Empty);
            }
        }
        public List<Device> ActiveCalls
        {
            get
            {
                if (_activeCalls == null) _activeCalls = new List<Device>();
                return _activeCalls;
            }
            set { _activeCalls = value; }
        }
        public List<CallLegElement> CallQueue
        {
            get
            {
                if (_callQueue == null) _callQueue = new List<CallLegElement>();
                return _callQueue;
            }
            set { _callQueue = value; }
        }
        public List<Group> Groups
        {
            get
            {
                if (_groups == null) _groups = new List<Group>();
                return _groups;
            }
            set { _groups = value; }
        }


        #endregion
        #region Events
        // Events specified in interface such as OnConnectChanged,OnError, and ResetConfiguration
        public EventHandler<object> OnManualVideoFeedChange { get; set; }
        public EventHandler OnActiveVideoFeedChange { get; set; }
        public EventHandler OnOperatorDirNoChange { get; set; }
        public EventHandler OnDeviceListChange { get; set; }
        public EventHandler OnActiveCallListValueChange { get; set; }
        public EventHandler OnCallQueueListValueChange { get; set; }
        public EventHandler OnOutgoingPrivateCall { get; set; }
        public EventHandler<(string, object)> OnDebugChanged { get; set; }
        public EventHandler<CallLog> OnLogEntry { get; set; }
        public EventHandler OnGroupsListChange { get; set; }
        public EventHandler<object> OnGroupsMsgUpdate { get; set; }
        #endregion
        public static ConnectController GetInstance()
        {
            try
            {
                // Lazy creation without a lock; two threads calling this at once can each build a
                // controller, and the last one stored wins.
                if (_connectController == null)
                    _connectController = new ConnectController();
                return _connectController;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Replaces the shared instance without disposing the previous one, whose timers and client
        /// subscriptions stay active.
        /// </summary>
        public static ConnectController GetNewInstance()
        {
            _connectController = new ConnectController();
            return _connectController;
        }

        #region ConnectController()
        public ConnectController()
        {
            try
            {
                DbContext.InitializeDatabase();
                _connectionManager = new ConnectionManager(Wamp);
                _connectionManager.OnConnectChanged += HandleConnectionChangeEvent_Internal;
                CreatePopupWindow();
            }
            catch (Exception exe)
            {
                // Construction failures are logged and otherwise absorbed, so a caller can get an
                // instance with no connection manager.
                Task.Run(async () =>
                {
                    await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe);
                });
                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.ToString());
                }
            }
        }

        // WAMP Property, on first call is initilized
        private Wamp.Client.WampClient _wamp;
        public Wamp.Client.WampClient Wamp
        {
            get
            {
                   
                try
                {
                    if (_wamp == null)
                    {
                        _wamp = new Wamp.Client.WampClient
                        {
                            WampServerAddr = Operator.Confguration.ServerAddr,
                            UserName = Operator.Confguration.UserName,
                            Password = Cryptography.Decrypt(Operator.Confguration.Password),
                            WampPort = Operator.Confguration.Port,
                            WampRealm = Operator.Confguration.Realm
                        };
                        _wamp.OnConnectChanged += HandleConnectionChangeEvent_Internal;
                        _wamp.OnError += HandleErrorEvent;
                        _wamp.OnWampDeviceRegistrationEvent += HandleDeviceRegistration;
                        _wamp.OnWampCallStatusEvent += HandleCallStatusChangedEvent;
                        _wamp.OnWampCallLegStatusEvent += HandleCallQueueChange;
                        _wamp.OnChildLogString += HandleChildLogStringEvent;
                        _wamp.OnWampOpenDoorEvent += HandleWampOpenDoorEvent;    
                        _wamp.OnWampDeviceGPIStatusEvent += HandleWampDeviceGPIStatusEvent;
                        _wamp.OnWampDeviceGPOStatusEvent += HandleWampDeviceGPOStatusEvent;
                    }  

                    // The null-coalescing fills only settings the client does not have yet;
                    // changed configuration values are applied by ResetConfiguration instead.
                    _wamp.WampServerAddr = _wamp.WampServerAddr ?? Operator.Confguration.ServerAddr;
                    _wamp.UserName = _wamp.UserName ?? Operator.Confguration.UserName;
                    _wamp.Password = _wamp.Password ?? Cryptography.Decrypt(Operator.Confguration.Password);
                    _wamp.WampPort = _wamp.WampPort ?? Operator.Confguration.Port;
                    _wamp.WampRealm = _wamp.WampRealm ?? Operator.Confguration.Realm;
                }
                catch (Exception exe)
                {
                    Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                    if (DisplayErrorMessages) MessageBox.Show(exe.ToString());
                    // After a failure an unconfigured client is returned, and it has none of the
                    // event handlers wired up above.
                    _wamp = new Wamp.Client.WampClient();
                }
                return _wamp;
            }
            set { this._wamp = value; }
        }

        //OnConnectChanged Property set to Wamp and Operator.Configuration
        public EventHandler<bool> OnConnectChanged { get; set; }
        public EventHandler<String> OnError { set { this.Wamp.OnError += value; } }

        public void ResetConfiguration()
        {
            this.Wamp.WampServerAddr = Operator.Confguration.ServerAddr;
            this.Wamp.UserName = Operator.Confguration.UserName;
            this.Wamp.Password = Cryptography.Decrypt(Operator.Confguration.Password);
            this.Wamp.WampPort = Operator.Confguration.Port;
            this.Wamp.WampRealm = Operator.Confguration.Realm;
        }
        #endregion

        #region Connection Events
        //Event handler for wamp related events related to GPOs and GPIs
        private void HandleWampDeviceGPOStatusEvent(object sender, Wamp.Client.WampClient.wamp_device_gpio_element e)
        {
            return;
        }
        private void HandleWampDeviceGPIStatusEvent(object sender, Wamp.Client.WampClient.wamp_device_gpio_element e)
        {
            return;
        }
        //This event handler handles messages child logging messages given by wamp client side
        private void HandleChildLogStringEvent(object sender, string e)
        {
            return;
        }
        // This event handler handles wamp error events
        private void HandleErrorEvent(object sender, string e)
        {
            return;
        }
        //Connection Methods, Calls and Methods related to connection
        private void HandleConnectionChangeEvent_Internal(object sender, bool e) // what should happen if a connection is made and what should happen if a connection is unmade
        {
            try { 
            // Reads the client state instead of the event argument, so the branch follows the
            // current connection state even when events arrive out of order.
            bool isConnected = Wamp.IsConnected;

            if (!isConnected) // is connection unmade
            {
                IsConnected = false; // Set property is connected to false because connection is unmade
                // While the reconnection timer runs, a failed attempt only lets its next tick try again.
                if (_isTimerSet) { _isReconnecting = false; return; }
                OnConnectChanged?.BeginInvoke(this, false, null, null); // Invoke the OnConnectChanged to false
                // The timer is set first, so when Recconect fails, the handler it raises again on
                // this thread returns above.
                SetReconnectionTimer();
                Recconect(); 
            }
            else // is connection made
            {
                IsConnected = true; // Set property is connected to true because connection is made
                OnConnectChanged?.BeginInvoke(this, true, null, null); // Invoke the OnConnectChanged to true
                _isReconnecting = false;
                    Wamp.TraceCallEvent(); //Setup client to trace registrered server-side call state
                    Wamp.TraceCallLegEvent(); // SetUp client to trace registrered server-side call queue state
                    OperatorDirNo = DbContext?.Configuration?.FirstOrDefault()?.OperatorDirNo;

                // The flag keeps repeated connect events from starting the device timer again.
                if (!_isRegisteredDeviceTimerSet) // Check to see if the registered device timer has been activated (this prevents initalization of 2 timers for retrieving devices)
                {
                    SetDeviceRetrievalTimer(); // Set the device retrieval timer because client has just connected for the first time
                    _isRegisteredDeviceTimerSet = true; // Set the retieval bool to true
                }
            }
            }catch(Exception exe)
            {
                Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }
            }
        }
        // Opens the wamp client to the desired server and retrieves devices and call states
        public void OpenConnection()
        {
            _connectionManager.Connect(); // Connects Wamp Client to desired server
        }
        //In the case that the initial connection is not successful or the program losses connection to the server in any other way this method is called upon to recconect
        public void Recconect()
        {
                lock (_lockReconnectObject) // CRITCAL CODE SECTION, only one thread can reconnect at one time
                {
                    // Disconnect before Connect so that the connection manager does not end up
                    // with two live connections.
                    _connectionManager.Disconnect(); //First disconnect the client from the that it is connected to (aka reset timers and events and etc.)
                    _connectionManager.Connect(); //Make another connection to the desired wamp server
                    SetDeviceRetrievalTimer(); //Set the device retrieval timer because client has just connected for the first time
                }
        }

        // In the case that wamp is not getting a connection upon connection or loss of connection this method is used to attempt to recconect after a certain time interval
        public void SetReconnectionTimer()
        {
            // A new timer does not dispose the previous one, so it is set only while _isTimerSet is
            // false; CheckConnection clears it when it stops the timer.
            lock (_lockReconnectionTimerObject) // CRITCAL CODE SECTION, only one thread can set timers because of the shared thread timer object between server and client
            {
                _isTimerSet = true;
                _isReconnecting = false; // Set bool to false so that other upadate client events can not invoke a reconnect before timer is completed
                TimerDebug = "Timer set count: " + _reconnectionTimerCounter++; OnDebugChanged?.Invoke(this, (Debug, null)); //DEBUGGING
                // Ticks every 1000 ms until CheckConnection sees a live connection and stops the
                // timer.
                ReconnectionTimer = new Timer(1000); // Set to 1 second because no other background operations dependant on this timer
                ReconnectionTimer.Elapsed += CheckConnection; // The method to invoke when the timer has elapsed
                ReconnectionTimer.AutoReset = true; // Timer should restart after itself 
                ReconnectionTimer.Enabled = true; // Restart timer
            }
        }

        //Method ran when ReconnectionTimer goes off: When Reconnection timer goes off the client should either check if is connected or attempt to make another connection
        private void CheckConnection(object sender, ElapsedEventArgs e)
        {
            try { 
            // The shared lock makes ticks from several timers run one after another, so only one
            // check or reconnect attempt runs at a time.
            lock (_lockReconnectionTimerObject) // CRITCAL CODE SECTION, only one thread can reconnect at one time because of shared timer object between client and server. Only want to Recconect and check connections during their allocated time
            {
                CounterDebug = "Counter count: " + _counter++; OnDebugChanged?.Invoke(this, (Debug, null)); // DEBUGGING 
                if (Wamp.IsConnected) // if Is Connected
                {
                    _isTimerSet = false; //At the beginning of every reconnect attempt set property to false to prevent premature triggering
                    _isReconnecting = false;
                    if (ReconnectionTimer != null)
                    {
                        ReconnectionTimer.Stop(); // When client is connected to wamp server stop reconnect attempt timer
                        ReconnectionTimer.Dispose(); // Destory timer
                    }

                    IsConnected = true; //Set property to true
                    if (!_isRegisteredDeviceTimerSet) // Check to see if the registered device timer has been activated (this prevents initalization of 2 timers for retrieving devices)
                    {
                        SetDeviceRetrievalTimer(); // Set the device retrieval timer because client has just connected for the first time
                        _isRegisteredDeviceTimerSet = true; // Set the retieval bool to true
                    }

                    //Setup wamp client to continously monitor call
                    Wamp.TraceCallEvent();
                    Wamp.TraceCallLegEvent();
                    Wamp.TraceDeviceRegistrationEvent();
                }
                else // if is NOT connected 
                {
                    try
                    {
                        // Only try to connect when the host answers a ping, so a down server does
                        // not get a connect attempt every second.
                        if (PingHost(Wamp.WampServerAddr))
                        {
                            // Once an attempt is started, later ticks do not start another until a
                            // connection is seen or the attempt fails (the handler clears the flag).
                            if (!_isReconnecting)
                            {
                                _isReconnecting = true;
                                OpenConnection();
                            }
                        }
                    }
                    catch (Exception exe)
                    {
                        Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                        if (DisplayErrorMessages)
                        {
                            MessageBox.Show(exe.ToString());
                        }
                    }
                }
            }
            }catch(Exception exe)
            {
                Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                    if (DisplayErrorMessages)
                    {
                        MessageBox.Show(exe.Message);
                        MessageBox.Show(exe.InnerException?.ToString());
                    }

            }
        }
        #endregion

        #region Devices
        //Device Registration Event: will update the registered device on entry or notification of relvant change
        private void HandleDeviceRegistration(object sender, Wamp.Client.WampClient.wamp_device_registration_element ele)
        {
            // Update device state client side
            Device device = new Device(ele); // Converting the wamp device element into a device
            // A known dirno is replaced rather than updated in place, so references held elsewhere
            // to the old Device no longer track its state.
            if (!RegisteredDevices.Any(x => x.dirno == ele.dirno)){ // If device does not exist yet in the registered device list add it
                RegisteredDevices.Add(device); // Insert device into the registered device list
                DbContext.Devices.Update(device); // Update device in the DB
            }
            else
            {
                var replacedDevice = RegisteredDevices.Find(x => x.dirno == ele.dirno); // Remove the redundant device
                RegisteredDevices.Remove(replacedDevice);
                RegisteredDevices.Add(device); // Insert device into the registered device list
                DbContext.Devices.Update(device); // Update device in the DB
                // Only the replace path raises the event, and without a null check, so it throws
                // if no handler is attached; a newly added device raises nothing.
                OnDeviceListChange.Invoke(this, EventArgs.Empty);
            }
            
        }
        public void SetDeviceRetrievalTimer()
        {
            if (DeviceRetrievalTimer != null)
            {
                DeviceRetrievalTimer.Stop();
                // Clearing the flag here lets a pass that was cut off by an exception run again
                // once the timer restarts.
                _isExecuting = false;
            }
            else
                DeviceRetrievalTimer = new Timer(3000); // Timer to get the registered devices from the server
            // The handler is added again on every call while the same timer object is reused, so
            // after N calls each tick runs GetRegisteredDevices N times; the _isExecuting check is
            // what keeps those runs from overlapping work.
            DeviceRetrievalTimer.Elapsed += GetRegisteredDevices; // Set the callback method when DeviceReterivalTimer elapses
            DeviceRetrievalTimer.AutoReset = true;
            DeviceRetrievalTimer.Enabled = true; // Start timer
        }

        // Called by DevieRetrievalTimer
        public void GetRegisteredDevices(object sender, ElapsedEventArgs e) // This method retrieves the list of registered devices from the wamp server
        {           
            try { 
            // The flag only skips overlapping ticks while a pass is running; it is not a lock, so
            // two timer threads can still both read false before either sets it.
            if(!_isExecuting){ 
            _isExecuting = true; 

            DeviceRetrievalTimerDebug = "Device Timed method invoked count: " + _deviceTimerCounter++;OnDebugChanged?.Invoke(this, (Debug,null)); // DEBUGGING

            if (Wamp.IsConnected)
            { 
                    // Runs on a timer thread and goes through the static instance rather than this
                    // one, so it relies on GetInstance having stored this object; the list is
                    // replaced wholesale, which also raises OnDeviceListChange through the
                    // property setter.
                    RegisteredDevices = _connectController.GetRegisteredDevices().ToList().ConvertSdkDeviceElementList();
                    GetAllCalsAndQueues();
                    DatabaseController.SyncData(); // Check to see if device info has changed. If it has update record in database.
                    // RegisteredDevices is never null here because the getter creates an empty
                    // list, so the timer stops after the first connected pass even when the server
                    // returned no devices.
                    if (RegisteredDevices != null) DeviceRetrievalTimer?.Stop(); // Stop the timer method to get devices if Device are successfully retrieved
                    OnDeviceListChange?.Invoke(this, new EventArgs()); // Invoke the OnDeviceListChange event to update user tab
             }
             _isExecuting = false; 

             }
             }catch(Exception exe)
             {
                _isExecuting = false; // A failed pass lets the next tick try again
                DeviceRetrievalTimerDebug = exe.ToString();OnDebugChanged?.Invoke(this, (Debug, null)); // DEBUGGING
                Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                if (DisplayErrorMessages)
                {
                     MessageBox.Show(exe.ToString());
                }
             }
        }
        #endregion
        #region Devices Calls
        //Simply retrieves and returns the list of registered device from Wamp server
        public IEnumerable<Wamp.Client.WampClient.wamp_device_registration_element> GetRegisteredDevices()
        {
                return Wamp.requestRegisteredDevices();
        }
        #endregion


        #region CallEvents
        //Device Call Event: will update the control panle elements when a call status changes on registered device
        private void HandleCallStatusChangedEvent(object sender, Wamp.Client.WampClient.wamp_call_element call_Element) // These are call events from Wamp (Server Side Events)
        {
            // The flag drops any call event that arrives while another is still being handled,
            // rather than queuing it; the finally clears it on every exit, an exception included.
            if(!_isHandlingCallStatusChange)
            { 
            _isHandlingCallStatusChange = true; // While handling there could be a queued call event change waiting, so when this thread continues this returns to default false and the queued call event change can be handled
            try {

                if (RegisteredDevices.Count == 0) //If there are no registered devices end method
                {
                    _isHandlingCallStatusChange = false;
                    return;
                }

                Device device; //Device List : We want to not have this be sensitive to any call event service interactions that canc be made from the client side by some other process, we want this to be sensitve to calls made from the wamp server
                // When the operator placed the call the device of interest is the callee,
                // otherwise it is the caller; a device missing from RegisteredDevices ends
                // handling without any state change or log entry.
                if (call_Element.from_dirno == OperatorDirNo)
                     device = RegisteredDevices.Where(rd => rd.dirno == call_Element.to_dirno).FirstOrDefault();
                else
                     device = RegisteredDevices.Where(rd => rd.dirno == call_Element.from_dirno).FirstOrDefault();

                if (device == null) //If the registered device that is being called is NOT in the list of retrieved devices end method
                {
                    _isHandlingCallStatusChange = false;
                    return;
                }

            switch (call_Element.state)
            {
                case "in_call":
                    // Only calls that involve the operator either as caller or as current callee
                    // open the popup; calls between other devices only change device state and are
                    // logged.
                    if (call_Element.to_dirno_current == OperatorDirNo || call_Element.from_dirno == OperatorDirNo) AddToActiveCalls(device); // Add the device to the active call list so user receives popup or adds to OpenPopupWindow;
                    UpdateDeviceState(call_Element); // Update the device state in the device list
                    LogCall(call_Element); // Log the call
                    _isHandlingCallStatusChange = false;
                    break;

                case "ended":
                    // Matches on either end of the call, so a call that ends on whichever side is
                    // in ActiveCalls clears that entry.
                    var callEnded = ActiveCalls.Find(ac => ac.dirno == call_Element.from_dirno || ac.dirno == call_Element.to_dirno); // Find the call that ended as a device
                        if(callEnded != null) 
                        { 
                        RemoveFromActiveCall(callEnded); // Remove the device from the active call list and close popupWindow if there are no active calls
                        }
                    UpdateDeviceState(call_Element); // Update the device state in the device list
                    LogCall(call_Element); // Log the call
                    _isHandlingCallStatusChange = false;
                    break;

                case "queued":
                case "ringing":
                    UpdateDeviceState(call_Element); // Update the device state in the device list
                    _isHandlingCallStatusChange = false;
                    break;

                default:
                    _isHandlingCallStatusChange = false;
                    UpdateDeviceState(call_Element);
                    break;

            }

            // The video feed event is raised 500 ms later, without holding up this event thread.
            Task.Delay(500).ContinueWith(t => OnActiveVideoFeedChange?.Invoke(this, EventArgs.Empty));

            } finally { _isHandlingCallStatusChange = false; }
        }

        }

        //Device Queue Event: will update the control panel elements when a queue event happens
        private void HandleCallQueueChange(object sender, Wamp.Client.WampClient.wamp_call_leg_element callQueueElement)
        {
            try { 
            switch (callQueueElement.state)
            {
                case "init":
                    break;
                case "ringing":
                    // A caller already queued is matched by from_dirno alone, so a second leg from
                    // the same device is neither added nor logged.
                    if(CallQueue.Find(x => x.from_dirno == callQueueElement.from_dirno) == null)
                    {
                        AddToQueuedCalls(CallLegElement.NewCallLegElementFromSdkElement(callQueueElement));
                        LogCall(callQueueElement);
                    }
                        
                    
                    break;
                case "waiting":
                    if (CallQueue.Find(x => x.from_dirno == callQueueElement.from_dirno) == null)
                    {
                        AddToQueuedCalls(CallLegElement.NewCallLegElementFromSdkElement(callQueueElement));
                        LogCall(callQueueElement);
                    }
                    break;
                case "ended":
                case "in_call":
                    // Abandoned legs are logged; every leg is removed, and the removal closes the
                    // popup once both lists are empty.
                    switch (callQueueElement.reason)
                    {
                        case "abandoned":
                                LogCall(callQueueElement);
                                RemoveFromQueuedCalls(callQueueElement);
                            break;
                            default:
                                RemoveFromQueuedCalls(callQueueElement);
                            break;
                    }
                    break;
            }
            }catch(Exception exe)
            {
                Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.ToString());
                }
            }
        }

        public async Task PostCall(string from_dir, string to_dir, string action, bool hangUpCurrent = true)
        {
           await Task.Run(() =>
            { 
              lock (_lockPostCall)
                {
                    try
                    {
                        // Only the first active call is hung up, on the assumption that the
                        // operator has at most one call at a time; pass hangUpCurrent false to
                        // keep it.
                        if (ActiveCalls.Count > 0)
                        {
                            if (hangUpCurrent)
                            {
                                    DeleteCall(ActiveCalls[0].dirno); // Hangup current call if there is one if hangupCurrent parameter is true
                            }
                        }
                            
                        // Exceptions from the hangup or the post update CallHandlingDebug and are
                        // logged.
                        Wamp.PostCalls(from_dir, to_dir, action);
                    }
                    catch (Exception e)
                    {
                        CallHandlingDebug = e.ToString();OnDebugChanged?.Invoke(this, (Debug,null)); // Debugging    
                        Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, e.Message, e); });
                    }
                }

            });
             
        }

        public void DeleteAllCall()
        {
            lock (_lockDeleteAllCallObject)
            {
                // Hangups go to the server for each dirno before the local list is cleared; a
                // failing DeleteCalls leaves the list uncleared.
                foreach (var activeCall in ActiveCalls)
                    Wamp.DeleteCalls(activeCall.dirno);

                ActiveCalls.Clear();
                OnActiveCallListValueChange?.Invoke(this, EventArgs.Empty);
            }
        }

        // Delete a call using the call id. Given a dirno, this method finds the call_id regestered under the given dirno and hangs up that call_id.
        public void DeleteCall(string dirno)
        {
            lock (_lockDeleteCallObject)
            {
                    try
                    {
                        // Both lookups run on every hangup because a dirno can be in an active
                        // call, a queue leg, or both.
                        List<Wamp.Client.WampClient.wamp_call_element> callList = Wamp.requestCallList(dirno, "", "");
                        List<Wamp.Client.WampClient.wamp_call_leg_element> queuedCalls = Wamp.requestCallLegs("", "", "", "", "", "", "");

                        if (callList != null)
                        {
                            Wamp.Client.WampClient.wamp_call_element activeCall = FindMatchingCall(callList, dirno);
                            // Deletion is fire-and-forget, and only for a call that matches.
                            if (activeCall != null) Task.Run(() => Wamp.DeleteCallId(activeCall.call_id));
                        }
                        if (queuedCalls != null)
                        {
                            Wamp.Client.WampClient.wamp_call_leg_element queuedCall = FindMatchingQueuedCall(queuedCalls, dirno);
                            if (queuedCall != null) Task.Run(() => Wamp.DeleteCallId(queuedCall.call_id));
                        }

                    }
                    catch (Exception exe)
                    {
                        Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                        if (DisplayErrorMessages)
                        {
                            MessageBox.Show(exe.Message);
                        }
                    }
            }
        }

        public void AnswerQueuedCall(CallLegElement queuedDevice)
        {
             Task.Run(async () => { await PostCall(queuedDevice.from_dirno, OperatorDirNo, "answer"); });
        }
        private void GetAllCalsAndQueues()
        {
           try{
            List<Wamp.Client.WampClient.wamp_call_element> callList = Wamp.requestCallList("", "", ""); //retrieve active calls from server
             foreach (var call in callList)
             { 
                if (call.state == "in_call") // IS EITHER this logic where cleints are hidden when they are called or by getting callFrom and callTo from server
                { 
                    // If the operator is the callee the caller is added, otherwise the current
                    // callee is; a dirno with no registered device yields null, which
                    // AddToActiveCalls ignores.
                    if (call.to_dirno_current == OperatorDirNo || call.to_dirno == OperatorDirNo) AddToActiveCalls(RegisteredDevices.FirstOrDefault(rd => rd.dirno == call.from_dirno)); //if device in call is an operator add the caller to the active calls
                    else AddToActiveCalls(RegisteredDevices.FirstOrDefault(rd => rd.dirno == call.to_dirno_current)); //else assume that the user profile that is logged in is the one in the call and add the operator to the active calls
                }

                //for when there is an application restart, Get the device states in the call and update their state
                try
                {
                    // A call endpoint missing from RegisteredDevices throws NullReferenceException
                    // here; it is caught per call so the remaining calls are still processed.
                    RegisteredDevices.Where(x => x.dirno == call.from_dirno).FirstOrDefault().state =  call.state;
                    RegisteredDevices.Where(x => x.dirno == call.to_dirno_current).FirstOrDefault().state = call.state;
                }
                catch (Exception exe)
                {
                    Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                    if (DisplayErrorMessages)
                    {
                        MessageBox.Show(exe.Message);
                    }
                }
            }
            List<Wamp.Client.WampClient.wamp_call_leg_element> queuedCalls = Wamp.requestCallLegs("", "", "", "", "", "", ""); //retrieve queued calls from server

            foreach (var call in queuedCalls)
            {
                // Legs in other states only update the caller's device state and are not queued.
                if (call.state == "ringing" || call.state == "queued") AddToQueuedCalls(CallLegElement.NewCallLegElementFromSdkElement(call));

                //for when there is an application restart, Get the device states in the queue and update their state
                try
                {
                    RegisteredDevices.Where(x => x.dirno == call.from_dirno).FirstOrDefault().state =  call.state;
                }
                catch (Exception exe)
                {
                    Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                    if (DisplayErrorMessages)
                    {
                        MessageBox.Show(exe.Message);
                    }
                }
            }
            OnDeviceListChange?.Invoke(this, EventArgs.Empty);

            }
            catch(Exception exe)
            {
                Task.Run(async () => { await Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }

            }
        }
        public void AddToActiveCalls(Device device)
        {
            lock (_lockAddToActiveCallsObject)
            {
                //duplicate check
                if (device != null)
                {
                    // Duplicates are detected by dirno, so a fresh Device for an already active
                    // dirno is not added and no popup or event is raised.
                    if (ActiveCalls.Find((x) => x.dirno == device.dirno) == null)
                    {
                        ActiveCalls.Add(device);
                        OnActiveCallListValueChange?.Invoke(this, new EventArgs());
                        OpenPopupWindow();
                    }
                }
            }
        }
        public void RemoveFromActiveCall(Device device)
        {
           // Remove compares references, so the argument must be the instance held in ActiveCalls,
           // as the ended case passes it.
           ActiveCalls.Remove(device);
            OnActiveCallListValueChange?.Invoke(this, EventArgs.Empty);
            ClosePopupWindow();
        }

        public void AddToQueuedCalls(CallLegElement callLeg)
        {
            lock (_lockAddToQueuedCallsObject)
            {
                if (callLeg != null)
                {
                    // Same dirno duplicate rule as for active calls, keyed on the caller's
                    // from_dirno.
                    if (CallQueue.Where(x => x.from_dirno == callLeg.from_dirno).FirstOrDefault() == null)
                    {
                        CallQueue.Add(callLeg);
                        OnCallQueueListValueChange?.Invoke(this, new EventArgs());
                        OpenPopupWindow();
                    }
                }
            }
        }

        public void RemoveFromQueuedCalls(Wamp.Client.WampClient.wamp_call_leg_element callLeg)
        {
            // Throws if neither dirno is registered, since device is then null; the exception is
            // caught by HandleCallQueueChange.
            Device device = RegisteredDevices.Where(x => x.dirno == callLeg.from_dirno || x.dirno == callLeg.to_dirno).FirstOrDefault();
            CallQueue.Remove(CallQueue.Where(cq => cq.from_dirno == device.dirno || cq.to_dirno == device.dirno).FirstOrDefault());
            OnCallQueueListValueChange?.Invoke(this, EventArgs.Empty);
            ClosePopupWindow();
        }
        #endregion

        #region Operator Dir No OpenDoor
        private void HandleWampOpenDoorEvent(object sender, Wamp.Client.WampClient.wamp_open_door_event doorOpenEvent)
        {
        }
        public void OpenDoor(Device ele)
        {
            Wamp.PostOpenDoor(OperatorDirNo); 
        }
        #endregion

        #region Common windows popup

        // Ping host method to check to see if the Wamp server ip address given is reachable
        public static bool PingHost(string nameOrAddress)
        {
            bool pingable = false;
            Ping pinger = null;

            try
            {
                pinger = new Ping();
                // A host that blocks ICMP returns false here even when the WAMP service is up,
                // which stops CheckConnection from reconnecting.
                PingReply reply = pinger.Send(nameOrAddress);
                pingable = reply.Status == IPStatus.Success;
            }
            catch (PingException )
            {
                return false;
                // Discard PingExceptions and return false;
            }
            finally
            {
                pinger?.Dispose();
            }

            return pingable;
        }

        //Pops up a new pop window when a call is received or a call is in queue
        private void CreatePopupWindow()
        {
            // The window is configured on its own dispatcher; the controller can be built on a
            // thread other than the UI thread.
            _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
            {
                _popupWindow.Width = 400;
                _popupWindow.Title = "Selrevel Call Handler";
                try
                {
                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string parentDirectory = Path.Combine(baseDirectory, "..");

                    string mipPluginsFolder = Path.Combine(parentDirectory, "MIPPlugins");

                    string filePath = Path.Combine(mipPluginsFolder, @"Selrevel Audio\Resources\Images\SelrevelLogo.ico");
                    // The icon path is built relative to the host base directory; if the file is
                    // missing the exception is swallowed and the default icon is used.
                    var uri = new Uri(filePath, UriKind.RelativeOrAbsolute);
                    _popupWindow.Icon = BitmapFrame.Create(uri);
                }
                catch { }
                // Content and handlers are set only once so that Closing is not subscribed twice.
                if (_popupWindow.Content == null)
                {
                    _popupWindow.Content = new BraraFen.UserControlls.PopupView();
                    _popupWindow.Closing += OverridePopupClosingMethod;
                    _popupWindow.Topmost = true;
                }
            }));
        }
        public void OpenPopupWindow()
        {
            // When popups are disabled in the operator configuration, calls are still tracked but
            // no window appears.
            if (Operator.Confguration.EnablePopupWindow)
            {
                _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_popupWindow.IsVisible)
                    {
                        _popupWindow.Show();
                    }
                }));
            }
        }

        // Method to close popupWindow when no calls are left
        public void ClosePopupWindow()
        {
           _popupWindow.Dispatcher.BeginInvoke(new Action(() =>
            {

                // The check runs on the dispatcher thread, so it sees the lists as they are when
                // the callback runs, not when the close was requested; Send priority keeps that
                // gap short.
                if (ActiveCalls.Count == 0 && CallQueue.Count == 0)
                {
                    if (_popupWindow.IsVisible)
                    {
                        _popupWindow.Hide(); 
                    }
                }
                
            }),DispatcherPriority.Send);
        }

        // Method to keep this instance of popupWindow open and visible upon pressing the exit button host window. The window will close and become hidden
        private void OverridePopupClosingMethod(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the single window instance alive for reuse; it is only
            // hidden and shown again by OpenPopupWindow.
            e.Cancel = true;
            ((Window)sender).Visibility = Visibility.Hidden;
        }
        #endregion

        #region Other
        private void LogCall(object sender)
        {
            try
            {
                EventHandler<CallLog> logEvent = OnLogEntry;
                ConnectContext context = _connectContext as ConnectContext;
                // Uses the field directly, so logging is skipped inside RecordCallLog if DbContext
                // has never been read and the context is still null; failures are shown only when
                // error messages are enabled.
                Log.RecordCallLog(sender, ref _registeredDevices, ref context, ref logEvent, null);
            }
            catch (Exception exe)
            {
                if (DisplayErrorMessages)
                {
                    MessageBox.Show(exe.Message);
                }
            }
        }

        //Update device list via WampElements
        private void UpdateDeviceState(Wamp.Client.WampClient.wamp_call_element call_Element)
        {
            Device toDevice = RegisteredDevices.Where(x => x.dirno == call_Element.to_dirno).FirstOrDefault();
            Device toDeviceCurrent = RegisteredDevices.Where(x => x.dirno == call_Element.to_dirno_current).FirstOrDefault();
            Device fromDevice = RegisteredDevices.Where(x => x.dirno == call_Element.from_dirno).FirstOrDefault();

            // An ended call returns the device to "reachable"; any other state is copied as it is,
            // e.g. "ringing" or "in_call".
            if (toDevice != null) RegisteredDevices.Where(x => x.dirno == call_Element.to_dirno).First().state = call_Element.state == "ended" ? "reachable" : call_Element.state;
            if (toDeviceCurrent != null) RegisteredDevices.Where(x => x.dirno == call_Element.to_dirno_current).First().state = call_Element.state == "ended" ? "reachable" : call_Element.state;
            if (fromDevice != null) RegisteredDevices.Where(x => x.dirno == call_Element.from_dirno).First().state = call_Element.state == "ended" ? "reachable" : call_Element.state;
            //Check if they are not null cause there is a posibility that a call can be initialized from a terminal thats not part of the device list and the device state wont update
            OnDeviceListChange?.Invoke(this, EventArgs.Empty);
        } // Updates the registered devices and updates graph


        //Helper methods to remove calls
        private Wamp.Client.WampClient.wamp_call_element FindMatchingCall(List<Wamp.Client.WampClient.wamp_call_element> callList, string dirno)
        {
            for (int j = 0; j < callList.Count; j++)
            {
                if (callList[j].from_dirno == dirno || callList[j].to_dirno == dirno || callList[j].to_dirno_current == dirno)
                {
                    return callList[j];
                }
            }
            return null;
        }

        private Wamp.Client.WampClient.wamp_call_leg_element FindMatchingQueuedCall(List<Wamp.Client.WampClient.wamp_call_leg_element> queuedCalls, string dirno)
        {
            for (int j = 0; j < queuedCalls.Count; j++)
            {
                if (queuedCalls[j].from_dirno == dirno || queuedCalls[j].to_dirno == dirno)
                {
                    return queuedCalls[j];
                }
            }
            return null;
        }
        #endregion


        #region Others
        public void Dispose() // This dispose method resets the timer, reconnecting and executing bools and releases the Wamp client
        {
            // The timers are released; the cleared flags let the next connection events set new ones.
            ReconnectionTimer?.Dispose();
            DeviceRetrievalTimer?.Dispose();
            DeviceRetrievalTimer = null;
            _isTimerSet = false;
            _isReconnecting = false;
            _isRegisteredDeviceTimerSet = false;
            _isExecuting = false;
            // Clearing the field makes the next Wamp access build a fresh client with handlers
            // attached again; the old client is not disconnected here.
            Wamp = null;
        }
        #endregion

        #region Groups
        // The CONNECT client has no key or message requests, so push-to-talk and prerecorded
        // messages are refused; a group is called through its number like any device.
        public void M_Key_Press(string dirno, bool isPressed)
        {
            throw new NotSupportedException("CONNECT doesn't support the M key!");
        }

        // The C key clears the station's calls.
        public void C_Key_Press(string dirno, bool isPressed)
        {
            if (isPressed) Wamp.DeleteCalls(dirno);
        }

        public async Task CallGroup(Group group)
        {
            await PostCall(OperatorDirNo, group.GroupNo, "setup");
        }

        public Task MessageToGroup(Group group, GroupMessage msg, bool play, bool repeat = false, int repeatAmmount = 0)
        {
            throw new NotSupportedException("CONNECT doesn't support group messages!");
        }

        // The message list is only opened on ALPHA COM (Groups casts to AlphaComControler).
        public void AddGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("CONNECT doesn't support group messages!");
        }

        public void UpdateGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("CONNECT doesn't support group messages!");
        }

        public void RemoveGroupMessage(GroupMessage groupMessage)
        {
            throw new NotSupportedException("CONNECT doesn't support group messages!");
        }
        #endregion
    }
}
