/*
 * Popup for a group call that shows the group's number and name and lets the operator mute or
 * unmute. Opening it with a group sends an M key press with false for the operator's directory
 * number, each mute click sends another with the new state, and the close button sends a C key
 * press. A nested view model, built on Group, holds the mute flag and derives the button text and
 * icon from it.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BraraFen.Connect.Models;

namespace BraraFen.AlphaCom.UserControls
{
    public partial class GroupCallPopupView : UserControl
    {
         public Group Group
        {
            get
            {
                return _group;
            }
        }
        private ViewModel _viewModel = new ViewModel();
        Group _group;


        public GroupCallPopupView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        public GroupCallPopupView(Group group)
        {
            InitializeComponent();

            // With a null group nothing is bound here, yet the M key press below is still sent.
            if (group != null)
            {
                _group = group;
                _viewModel.GroupNo = group.GroupNo;
                _viewModel.Name = group.Name;
                DataContext = _viewModel;
            }
            string operatorDirNo = ControlerMaper.Controler.OperatorDirNo;
            Task.Run(() => ControlerMaper.Controler.M_Key_Press(operatorDirNo, false));
        }
        private void btnCloseGroupCallPopup_Click(object sender, RoutedEventArgs e)
        {
            string operatorDirNo = ControlerMaper.Controler.OperatorDirNo;
            // Runs on the UI thread and waits for the call, unlike the background M key presses.
            ControlerMaper.Controler.C_Key_Press(operatorDirNo, true);
        }
        private void btn_M_MouseClick(object sender, RoutedEventArgs e)
        {
            _viewModel.Mute = !_viewModel.Mute;

            string operatorDirNo = ControlerMaper.Controler.OperatorDirNo;
            // Mute is read now, so each click sends the value it set.
            bool mute = _viewModel.Mute;
            Task.Run(() => ControlerMaper.Controler.M_Key_Press(operatorDirNo, mute));

            DataContext = _viewModel;
        }
        class ViewModel : Group , INotifyPropertyChanged
        {
            private bool _mute = false;

            public bool Mute
            {
                get => _mute;
                set
                {
                    if (_mute != value)
                    {
                        _mute = value;
                        OnPropertyChanged(nameof(Mute));
                        // The icon and text are derived from Mute, so both are announced whenever
                        // it changes.
                        OnPropertyChanged(nameof(MuteIconSource));
                        OnPropertyChanged(nameof(MuteButtonText));
                    }
                }
            }

            public string MuteIconSource => Mute ? "/BraraFen;component/Resources/Images/microphone-black.png" : "/BraraFen;component/Resources/Images/microphone-black-mute.png";
            /// <summary>
            /// Mute true shows "Mute" and the plain microphone; false, the start value, shows
            /// "Unmute" and the muted image.
            /// </summary>
            public string MuteButtonText => Mute ? "Mute" : "Unmute";

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
