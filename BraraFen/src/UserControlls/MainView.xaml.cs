/*
 * Shows the operator number and connection state of the shared controller, speaks aloud when the
 * connection is made or lost, and offers buttons to post a call, drop all calls and open a
 * settings window. Each controller event handler passes its UI work to Dispatcher.BeginInvoke, so
 * that work runs on the control's thread whatever thread raised the event. The settings window is
 * created on first use and kept in _configurationWindow, and once it has content,
 * OnConnectionChange forwards connection changes to it. Errors from button actions are logged
 * through the controller's ErrorLogger without waiting, and are shown in a message box only when
 * DisplayErrorMessages is set.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using BraraFen.Interfaces;
using BraraFen.Connect;
using BraraFen.Connect.IntegrationHelpers;
using System.Speech.Synthesis;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for MainView.xaml
    /// </summary>
    public partial class MainView : UserControl
    {
        #region Members

        /// <summary>
        /// Speaks the connection announcements made in HandleConnectionChange_Client.
        /// </summary>
        private TextToSpeech tts = new TextToSpeech();
        /// <summary>
        /// Read from ControlerMaper.Controler when the control is built.
        /// </summary>
        private IControler controler = ControlerMaper.Controler;
        /// <summary>
        /// Null until the settings button is first clicked; later clicks reuse the same Window.
        /// </summary>
        private Window? _configurationWindow;
        /// <summary>
        /// Holds the latest error text from the controller's OnError event, and each new error
        /// replaces the one before.
        /// </summary>
        private string debug = "";

        /// <summary>
        /// Raised on the UI thread for each connection change. btnOpenConfig_Click replaces any
        /// handler here with the settings view's HandleConnectionChange.
        /// </summary>
        public EventHandler<bool> OnConnectionChange;

        #endregion members

        #region Constructor

        /// <summary>
        /// Fills the header from the shared controller and hooks its events. When it is not
        /// connected yet, it then opens the connection, so the first connect is reported through
        /// HandleConnectionChange_Client.
        /// </summary>
        public MainView()
        {
            InitializeComponent();

            // These are plain assignments, not +=, so each new MainView replaces the handlers of
            // any earlier one.
            controler.OnOperatorDirNoChange = new EventHandler(HandleOperatorDirNoChange);
            controler.OnConnectChanged = new EventHandler<bool>(HandleConnectionChange_Client);
            controler.OnError = new EventHandler<string>(HandleOnErrorEvent);

            // The labels are set before OpenConnection is called, so the red status shows until
            // the connect event updates it.
            if (controler.IsConnected)
            {
                lblOperator.Content = "Operator: " + controler.Operator.Confguration.OperatorDirNo;
                lblConnectionStatus.Text = "Connected to " + controler.Operator.Confguration.ServerAddr;
                lblConnectionStatus.Foreground = Brushes.LightGray;
            }
            else
            {
                lblOperator.Content = "Operator: " + controler.Operator.Confguration.OperatorDirNo;
                lblConnectionStatus.Text = "Not Connected!";
                lblConnectionStatus.Foreground = Brushes.Red;

                controler.OpenConnection();
            }

            // The settings button stays disabled unless the operator configuration allows showing
            // it.
            btnOpenConfig.IsEnabled = controler.Operator.Confguration.DisplayConfigurationInSmartClient;

            // Remove BC tab on IC-EDGE platforms
            if (controler.PlatformName == "IC-EDGE")
                tabControl.Items.RemoveAt(0);
        }

        #endregion constructor

        #region Event Handles

        /// <summary>
        /// Reads controler.OperatorDirNo when the queued action runs, not when the event fires.
        /// </summary>
        private void HandleOperatorDirNoChange(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                lblOperator.Content = "Operator: " + controler.OperatorDirNo;
            }));
        }

        /// <summary>
        /// isConnected chooses both the status label and the spoken line. OnConnectionChange is
        /// raised first, so an open settings view sees the change as well.
        /// </summary>
        private void HandleConnectionChange_Client(object sender, bool isConnected)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OnConnectionChange?.Invoke(this, isConnected);

                if (isConnected)
                {
                    lblConnectionStatus.Text = "Connected to " + controler.Operator.Confguration.ServerAddr;
                    lblConnectionStatus.Foreground = Brushes.LightGray;
                    tts.SpeakLine("Connection  to selrevel " + controler.PlatformName + " established.");
                }
                else
                {
                    lblConnectionStatus.Text = "Not Connected!";
                    lblConnectionStatus.Foreground = Brushes.Red;
                    tts.SpeakLine("Connection to selrevel " + controler.PlatformName + "  lost.");
                }
            }));
        }

        private void HandleOnErrorEvent(object sender, string e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                debug = e;
            }));
        }

        #endregion Event Handles

        /// <summary>
        /// The dirNos are read inside the queued action, and PostCall then runs on the thread pool
        /// without being awaited. CallHandlingDebug is therefore set as soon as the post starts,
        /// whether or not the post succeeds.
        /// </summary>
        private void btnPostCall_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                string? _from = controler.OperatorDirNo;
                string? _to = controler.SelectedDirNo;

                Task.Run(async () => await controler.PostCall(_from, _to, "setup", true));

                controler.CallHandlingDebug = "Call estableshed from dirNo: " + _from + " to dirNo: " + _to;
            }));
        }

        private void btnDropCall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is sent while disconnected. An exception from DeleteAllCall is logged
                // and, if DisplayErrorMessages is set, shown in full.
                if (controler.IsConnected)
                    controler.DeleteAllCall();
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (controler.DisplayErrorMessages)
                    MessageBox.Show(exe.ToString());
            }
        }

        private void btnOpenConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_configurationWindow == null)
                {
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var parentDirectory = Path.Combine(baseDirectory, "..");
                    var pluginsDirectory = Path.Combine(parentDirectory, "MIPPlugins");
                    // The icon path starts at the folder above the application base directory,
                    // then goes into MIPPlugins and follows the relative image path.
                    var iconPath = Path.Combine(pluginsDirectory, @"Selrevel Audio\Resources\Images\SelrevelLogo.ico");

                    var iconUri = new Uri(iconPath, UriKind.RelativeOrAbsolute);

                    _configurationWindow = new Window
                    {
                        Width = 400,
                        Height = 370,
                        Padding = new Thickness(10),
                        Title = "Call Handler Settings",
                        Icon = BitmapFrame.Create(iconUri),
                        BorderThickness = new Thickness(1, 0, 1, 1),
                        BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD600")),
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                }

                // Content is only empty on the first click. Building it also wires the window's
                // Closing event to the view and points OnConnectionChange at it, replacing any
                // earlier handler.
                if (_configurationWindow.Content == null)
                {
                    ConfigurationWindow configurationWindow = new ConfigurationWindow(_configurationWindow);
                    _configurationWindow.Content = configurationWindow;
                    _configurationWindow.Closing += new System.ComponentModel.CancelEventHandler(configurationWindow.HandleClosing);
                    OnConnectionChange = new EventHandler<bool>(configurationWindow.HandleConnectionChange);
                }

                // Show is called only when the window is hidden, and Activate brings it to the
                // front in either case.
                if (_configurationWindow.IsVisible == false)
                    _configurationWindow.Show();

                _configurationWindow.Activate();
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (controler.DisplayErrorMessages)
                    MessageBox.Show(exe.ToString());
            }
        }
    }
}
