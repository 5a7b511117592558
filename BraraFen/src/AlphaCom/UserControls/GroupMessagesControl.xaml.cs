/*
 * Panel that broadcasts a stored prerecorded message to one group, with repeat options, and opens
 * the window where messages are configured. A nested view model loads the message list from the
 * database and reloads it whenever the controller raises its group message update event; the
 * control follows that event only while it is loaded. Play and stop are queued on the dispatcher
 * and act only when a group was given and the platform name is "ALPHA COM", casting the controller
 * to reach MessageToGroup. Play also writes a call log entry.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BraraFen.Connect;
using BraraFen.Connect.Models;
using BraraFen.Connect.IntegrationHelpers;

namespace BraraFen.AlphaCom.UserControls
{
    public partial class GroupMessagesControl : UserControl
    {
        /// <summary>
        /// Bound as the DataContext; the combo box, repeat check boxes and repeat count take their
        /// values from these properties.
        /// </summary>
        public class GroupMessageViewModel : INotifyPropertyChanged
        {

            public string GroupName
            {
                get { return _groupName; }
                set
                {
                    if (_groupName != value)
                    {
                        _groupName = value;
                        OnPropertyChanged(nameof(GroupName));
                    }
                }
            }
            public string GroupNo
            {
                get { return _groupNo; }
                set
                {
                    if (_groupNo != value)
                    {
                        _groupNo = value;
                        OnPropertyChanged(nameof(GroupNo));
                    }
                }
            }
            private string _groupName;
            private string _groupNo;
            /// <summary>
            /// Filled from the database when the view model is created, before any update event
            /// arrives.
            /// </summary>
            private ObservableCollection<GroupMessage> messageList = new ObservableCollection<GroupMessage>(ControlerMaper.Controler.DbContext.GroupMessages.ToList());


            public ObservableCollection<GroupMessage> MessageList
            {
                get => messageList;
                set
                {
                    if (messageList != value)
                    {
                        messageList = value;
                        OnPropertyChanged(nameof(MessageList));
                    }
                }
            }
            bool repeat = false;

            public bool Repeat
            {
                get => repeat;
                set
                {
                    if (repeat != value)
                    {
                        repeat = value;
                        OnPropertyChanged(nameof(Repeat));
                    }
                }
            }

            bool infiniteRepeat = true;

            /// <summary>
            /// Starts true, but this initializer does not run the setter, so RepeatNumber starts at
            /// 0 rather than 255.
            /// </summary>
            public bool InfiniteRepeat
            {
                get => infiniteRepeat;
                set
                {
                    if (infiniteRepeat != value)
                    {
                        infiniteRepeat = value;
                        // Toggling sets the count as well: on gives 255, the value play also sends
                        // for infinite repeat; off gives 2.
                        RepeatNumber = value? 255 : 2; 
                        OnPropertyChanged(nameof(InfiniteRepeat));
                    }
                }
            }

            int repeatNumber = 0;

            public int RepeatNumber
            {
                get => repeatNumber;
                set
                {
                    if (repeatNumber != value)
                    {
                        repeatNumber = value;
                        OnPropertyChanged(nameof(RepeatNumber));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public GroupMessageViewModel()
            {
                Interfaces.IControler controler = ControlerMaper.Controler;
                // Subscribes to a controller event; the control unsubscribes while it is unloaded
                // (Follow), so a closed panel is not kept by the controller.
                controler.OnGroupsMsgUpdate += HandleGroupMsgUpdate;
            }

            /// <summary>
            /// The group must not be null, since its name and number are read at once.
            /// </summary>
            public GroupMessageViewModel(Group group)
            {
                GroupName = group.Name;
                GroupNo = group.GroupNo;

                Interfaces.IControler controler = ControlerMaper.Controler;
                controler.OnGroupsMsgUpdate += HandleGroupMsgUpdate;
            }

            /// <summary>
            /// Hooks HandleGroupMsgUpdate once (true) or unhooks it (false).
            /// </summary>
            public void Follow(bool follow)
            {
                // Removing first means Follow(true) leaves a single subscription even though the
                // constructor already subscribed and Loaded may fire more than once; a removal
                // with no matching handler changes nothing.
                ControlerMaper.Controler.OnGroupsMsgUpdate -= HandleGroupMsgUpdate;
                if (follow) ControlerMaper.Controler.OnGroupsMsgUpdate += HandleGroupMsgUpdate;
            }
            /// <summary>
            /// Sender and payload are ignored: every update reloads the whole list and replaces
            /// MessageList, which raises a change so the bound combo box picks up the new
            /// collection.
            /// </summary>
            private void HandleGroupMsgUpdate(object sender, object msg)
            {
                try
                {
                    MessageList = new ObservableCollection<GroupMessage>(ControlerMaper.Controler.DbContext.GroupMessages.ToList());
                }
                catch (Exception e)
                {
                    // The log write is not awaited; the dialog depends on the controller's
                    // DisplayErrorMessages setting.
                    Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, e.Message, e));
                    if (ControlerMaper.Controler.DisplayErrorMessages)
                    {
                        MessageBox.Show(e.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// With this constructor _group stays null, so the play and stop buttons do nothing.
        /// </summary>
        public GroupMessagesControl()
        {
            // This constructor does not attach the Loaded and Unloaded handlers, so the first-item
            // selection and the Follow calls happen only with the other constructor. A call with
            // no arguments reaches this one, because overload resolution prefers it to the
            // optional parameter.
            InitializeComponent();
            DataContext = new GroupMessageViewModel();
        }

        Group _group;
        /// <summary>
        /// With a null group no DataContext is set here, so the Follow lambdas find no view model
        /// and do nothing.
        /// </summary>
        public GroupMessagesControl(Group group = null)
        {
            InitializeComponent();
            if (group != null)
            {
                _group = group;
                DataContext = new GroupMessageViewModel(_group);
            }

            // Loaded handlers run in the order added: the first message is selected, then the
            // update event is followed.
            Loaded += GroupMessagesControl_Loaded;
            Loaded += (s, e) => (DataContext as GroupMessageViewModel)?.Follow(true);
            Unloaded += (s, e) => (DataContext as GroupMessageViewModel)?.Follow(false);
        }

        private void GroupMessagesControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With an empty list nothing is selected, and play and stop then send nothing.
            if (MessageComboBox.Items.Count > 0)
                MessageComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Sends the selected message with both flags false and a count of 0; the repeat settings
        /// read below only gate the send, since the count text must parse as an integer or nothing
        /// happens.
        /// </summary>
        private void btn_StopMessage_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only acts on the ALPHA COM platform, because the controller is then cast to
                // AlphaComControler, and only for a group.
                if (_group != null && ControlerMaper.Controler.PlatformName == "ALPHA COM")
                {
                    bool repeat = (bool)RepeatCheckBox.IsChecked;
                    int repeatCount = 0;
                    if (int.TryParse(RepeatNumberTextBox.Text, out repeatCount))
                    {
                        if (MessageComboBox.SelectedItem != null && MessageComboBox.SelectedItem is GroupMessage gm)
                        {
                            // A copy is sent so the renamed "Prerecorded Msg" does not change the
                            // Name of the item shown in the combo box.
                            GroupMessage clone = new GroupMessage()
                            {
                                Id = gm.Id,
                                AlphaNetID = gm.AlphaNetID,
                                GroupNo = gm.GroupNo,
                                Name = "Prerecorded Msg"
                            };
                            ((AlphaComControler)ControlerMaper.Controler).MessageToGroup(_group, clone, false, false, 0);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Sends the selected message with the repeat flag from its check box and the typed count,
        /// for example "3" sends 3. If infinite repeat is checked, the count becomes 255 whatever
        /// was typed, but the text must still parse; "abc" sends nothing and logs nothing.
        /// </summary>
        private void btn_PlayMessage_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_group != null && ControlerMaper.Controler.PlatformName == "ALPHA COM")
                {
                    bool repeat = (bool)RepeatCheckBox.IsChecked;
                    int repeatCount = 0;
                    if (int.TryParse(RepeatNumberTextBox.Text, out repeatCount))
                    {
                        if (MessageComboBox.SelectedItem != null && MessageComboBox.SelectedItem is GroupMessage gm)
                        {
                            bool infChecked = (bool)InfiniteRepeatCheckBox.IsChecked;
                            if (infChecked == true)
                                repeatCount = 255;
                            ((AlphaComControler)ControlerMaper.Controler).MessageToGroup(_group, gm, true, repeat, repeatCount);
                            //log
                            ((AlphaComControler)ControlerMaper.Controler).LogCall(
                                    new CallLog()
                                    {
                                        Time = DateTime.Now,
                                        DeviceName = _group.Name,
                                        FromDirno = ((AlphaComControler)ControlerMaper.Controler).OperatorDirNo,
                                        ToDirno = _group.GroupNo,
                                        AnsweredByDirno = "",
                                        CallType = "Prerecorded msg",
                                        State = "Broadcast",
                                        Reason = "Broadcasted " + gm.Name,
                                        sender = this,
                                        Location = "",
                                    }, "", "");
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Opens a fixed-size 625 by 330 window beside the right edge of the work area, holding a
        /// new configuration view each time it is clicked.
        /// </summary>
        private void btn_Configure_Click(object sender, RoutedEventArgs e)
        {
            // Placed at the right edge of the work area, offset by the new window's width.
            Window GroupMessagesConfigurationWindow = new Window
            {
                Content = new GroupMessagesConfigurationView(),
                Height = 330,
                Width = 625,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.WorkArea.Right - 625,
                ResizeMode = ResizeMode.NoResize,
                Title = "Selrevel Group Message Configuration",
                BorderThickness = new Thickness(1, 0, 1, 1),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD600"))
            };

            // The icon is looked up under the parent of the application's base directory; if
            // loading fails the error is shown and the window still opens without it.
            try
            {
                // Get the current exe o dll directory.
                string currentpath = AppDomain.CurrentDomain.BaseDirectory;
                // Get the parent directory.
                string parrent = System.IO.Path.Combine(currentpath, "..");
                // Concat MIPPlugins.
                string mipPlugins = System.IO.Path.Combine(parrent, "MIPPlugins");
                // Concat Resources/Images/SelrevelLogo.ico.
                string logoPath = System.IO.Path.Combine(mipPlugins, "Selrevel Audio\\Resources\\Images\\SelrevelLogo.ico");
                // Generate URI path.
                var iconUri = new Uri(logoPath, UriKind.RelativeOrAbsolute);

                GroupMessagesConfigurationWindow.Icon = BitmapFrame.Create(iconUri);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            GroupMessagesConfigurationWindow.Show();
        }
    }
}
