/*
 * Shows the caller currently connected to the operator, that caller's cameras, and buttons to end
 * the call, open the door or step through the caller's cameras. The control binds to an
 * ActiveCallVM and rebuilds its contents from the shared controller each time the controller
 * raises OnActiveCallListValueChange. All updates are queued onto the control's dispatcher.
 * Changes of video are passed back to the controller through its OnActiveVideoFeedChange and
 * OnManualVideoFeedChange delegates.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using BraraFen.Connect;
using System.Collections.ObjectModel;
using BraraFen.Connect.Models;
using System.Linq;
using BraraFen.Interfaces;


namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for ActiveCallList.xaml
    /// </summary>
    public partial class ActiveCallList : UserControl
    {
        /// <summary>
        /// Dependency properties let the XAML bindings follow reassignment of the collections, and
        /// observable collections let them follow changes to the items.
        /// </summary>
        public class ActiveCallVM : DependencyObject
        {
            public static readonly DependencyProperty FormatedActiveCallListProperty = DependencyProperty.Register("FormatedActiveCallList", typeof(ObservableCollection<Device>), typeof(ActiveCallVM), new PropertyMetadata(new ObservableCollection<Device>()));

            public ObservableCollection<Device> FormatedActiveCallList
            {
                get { return (ObservableCollection<Device>)GetValue(FormatedActiveCallListProperty); }
                set { SetValue(FormatedActiveCallListProperty, value); }
            }

            public static readonly DependencyProperty IsEdgeControllerProperty = DependencyProperty.Register("IsEdgeController", typeof(bool), typeof(ActiveCallVM), new PropertyMetadata(false));
            public bool IsEdgeController
            {
                get { return (bool)GetValue(IsEdgeControllerProperty); }
                set { SetValue(IsEdgeControllerProperty, value);}
            }

            public static readonly DependencyProperty CamerasProperty = DependencyProperty.Register("Cameras", typeof(ObservableCollection<ICamera>), typeof(ActiveCallVM), new PropertyMetadata(new ObservableCollection<ICamera>()));

            public ObservableCollection<ICamera> Cameras
            {
                get { return (ObservableCollection<ICamera>)GetValue(CamerasProperty); }
                set { SetValue(CamerasProperty, value); }
            }


            public ActiveCallVM(IControler controler)
            {
                // The registered defaults are one collection instance shared by every
                // ActiveCallVM, so each instance gets its own fresh collections here.
                FormatedActiveCallList = new ObservableCollection<Device>();
                Cameras = new ObservableCollection<ICamera>();
                // An exact, case-sensitive match on the controller's platform name.
                IsEdgeController = controler.PlatformName == "IC-EDGE";
            }
        }

        public ActiveCallList()
        {
            InitializeComponent();
            // Field initializers run before the constructor body, so controler already holds the
            // shared controller here.
            controler.OnActiveCallListValueChange += this.HandleActiveCallListChange;
            activeCallVM = new ActiveCallVM(controler);
            this.DataContext = activeCallVM;
        }
        /// <summary>
        /// Position in the current caller's camera list; stepped by the switch button and never
        /// reset when the caller changes.
        /// </summary>
        int cameraIndex = 0;
        IControler controler = ControlerMaper.Controler;
        ActiveCallVM activeCallVM = null;

        private readonly object lockObject = new object();

        public void HandleActiveCallListChange(object sender, System.EventArgs e)
        {
            try
            {
                lock (lockObject)
                {
                    // BeginInvoke queues the rebuild on the UI thread, so the event may be raised
                    // from any thread.
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        activeCallVM.FormatedActiveCallList.Clear();
                        if (controler.ActiveCalls.Count > 0)
                        {
                            // Shows only the first distinct active call whose dirno is not the
                            // operator's; e.g. with the operator's own entry listed first followed
                            // by a door station, the door station is shown. If every entry is the
                            // operator's, the list stays empty and Cameras keeps its previous
                            // contents.
                            var member = controler.ActiveCalls.Distinct().ToList()
                            .FirstOrDefault(x=>x.dirno != controler.OperatorDirNo);
                            if (member != null)
                            {
                                activeCallVM.FormatedActiveCallList.Add(member);
                                activeCallVM.Cameras.Clear();
                                foreach(var camera in member.Cameras)
                                {
                                    activeCallVM.Cameras.Add(camera);
                                }
                            }
                        }
                        // Raised after every rebuild, whether or not a caller was found.
                        controler.OnActiveVideoFeedChange?.Invoke(this, System.EventArgs.Empty);
                        lbActiveCalls.Items.Refresh();
                    }));
                }
            }
            catch (System.Exception)
            {
            }
        }

        private void btnEndSelectedCall_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Each row's button has that row's Device as its DataContext.
                var btn = sender as Button;
                var deviceInfo = btn.DataContext as Device;

                controler.DeleteCall(deviceInfo.dirno);
                lbActiveCalls.Items.Refresh();
                // The video feed change is raised only when calls are still waiting in the queue.
                if (controler.CallQueue.Count > 0)
                {
                    controler.OnActiveVideoFeedChange?.Invoke(this, System.EventArgs.Empty);
                }
            }));
        }

        private void btnOpenDoor_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var btn = sender as Button;
                var deviceInfo = btn.DataContext as Device;
                
                controler.OpenDoor(deviceInfo);

            }));
        }

        private void btnSwitchVideoFeedOfSelectedQueuedCall_Click(object sender, RoutedEventArgs e)
        {
            Device deviceInfo = (sender as System.Windows.Controls.Button).DataContext as Device;
            // Cameras come from the registered device with the same dirno, not from the row's
            // Device; the lookup happens before dispatching.
            Device DeviceInActiveCall = controler.RegisteredDevices.Find(x => x.dirno == deviceInfo.dirno);

            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {

                // With no matching device or no cameras, nothing changes and cameraIndex is left
                // as it was.
                if (DeviceInActiveCall?.Cameras != null && DeviceInActiveCall.Cameras.Count > 0)
                {
                    // Advances to the next camera and wraps to 0 past the end; e.g. with 3 cameras
                    // the index goes 1, 2, 0, 1. The index is shared across calls, so a new
                    // caller starts wherever the last one stopped.
                    cameraIndex++;
                    if (!(cameraIndex < DeviceInActiveCall.Cameras.Count)) cameraIndex = 0;

                    // Sends the FQID of the camera at the new index to the OnManualVideoFeedChange
                    // subscribers.
                    controler.OnManualVideoFeedChange?.Invoke(this, DeviceInActiveCall.Cameras.ToList()[cameraIndex].FQID);
                }

            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
