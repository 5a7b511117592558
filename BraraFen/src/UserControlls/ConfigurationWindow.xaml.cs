using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BraraFen.Interfaces;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml: the operator's settings, shown in the
    /// settings window it is given.
    /// </summary>
    public partial class ConfigurationWindow : UserControl
    {
        private readonly Window _window;

        public ConfigurationWindow(Window window)
        {
            InitializeComponent();
            _window = window;
            cbControllerName.ItemsSource = ControlerMaper.ControlerList;
            LoadConfiguration();
            HandleConnectionChange(this, ControlerMaper.Controler.IsConnected);
            // The group upload and the SLL link belong to ALPHA COM and open its connections, so
            // they are placed only on that platform.
            if (ControlerMaper.Controler.PlatformName == "ALPHA COM")
            {
                spAlphaCom.Children.Add(new AlphaCom.UserControls.UploadConfigurationControl());
                spAlphaCom.Children.Add(new AlphaCom.SLL.SLL_Status());
            }
        }

        /// <summary>
        /// A closed window cannot be shown again, so closing only hides it; edits that were not
        /// saved are dropped.
        /// </summary>
        public void HandleClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            _window.Hide();
            LoadConfiguration();
        }

        public void HandleConnectionChange(object sender, bool isConnected)
        {
            lblConnectionStatus.Text = isConnected ? "Connected" : "Not Connected!";
            lblConnectionStatus.Foreground = isConnected ? Brushes.Green : Brushes.Red;
        }

        private void LoadConfiguration()
        {
            try
            {
                IControler controler = ControlerMaper.Controler;
                Configuration config = controler.Operator.Confguration;

                tbServerAddr.Text = config.ServerAddr;
                tbPort.Text = config.Port;
                tbRealm.Text = config.Realm;
                tbUserName.Text = config.UserName;
                pbPassword.Password = Cryptography.Decrypt(config.Password) ?? "";
                tbOperatorDirNo.Text = config.OperatorDirNo;
                cbControllerName.SelectedItem = config.ControllerName ?? controler.PlatformName;
                cbEnablePopupWindow.IsChecked = config.EnablePopupWindow;
                cbDisplayConfiguration.IsChecked = config.DisplayConfigurationInSmartClient;
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (ControlerMaper.Controler.DisplayErrorMessages)
                    MessageBox.Show(exe.ToString());
            }
        }

        /// <summary>
        /// Writes the form into the controller's configuration and saves it through the
        /// controller's context.
        /// </summary>
        private void SaveConfiguration(IControler controler)
        {
            Configuration config = controler.Operator.Confguration;

            config.ServerAddr = tbServerAddr.Text;
            config.Port = tbPort.Text;
            config.Realm = tbRealm.Text;
            config.UserName = tbUserName.Text;
            config.Password = Cryptography.Encrypt(pbPassword.Password);
            config.OperatorDirNo = tbOperatorDirNo.Text;
            config.ControllerName = cbControllerName.SelectedItem as string;
            config.EnablePopupWindow = cbEnablePopupWindow.IsChecked == true;
            config.DisplayConfigurationInSmartClient = cbDisplayConfiguration.IsChecked == true;

            // AttachConfiguration saves the changes at once.
            controler.DbContext.AttachConfiguration(config);
        }

        /// <summary>
        /// Saves the settings, then applies them: the chosen platform is stored, so its controller
        /// is the one created at the next start, and a change swaps it in now with the same
        /// settings; the controller in use then reconnects with them. The operator number goes
        /// through the controller so the header follows it.
        /// </summary>
        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IControler controler = ControlerMaper.Controler;
                string controllerName = cbControllerName.SelectedItem as string;

                SaveConfiguration(controler);
                controler.OperatorDirNo = tbOperatorDirNo.Text;

                if (controllerName != controler.PlatformName)
                {
                    IControler newControler = ControlerMaper.GetControler(controllerName);
                    SaveConfiguration(newControler);
                    await ControlerMaper.SetControler(newControler);
                }

                await Task.Run(() =>
                {
                    ControlerMaper.Controler.ResetConfiguration();
                    ControlerMaper.Controler.Recconect();
                });

                _window.Hide();
            }
            catch (Exception exe)
            {
                _ = Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (ControlerMaper.Controler.DisplayErrorMessages)
                    MessageBox.Show(exe.ToString());
            }
        }
    }
}
