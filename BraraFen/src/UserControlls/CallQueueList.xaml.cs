/*
 * Shows the controller's call queue and gives each queued call buttons to answer it, end it, or
 * step its video feed through the caller's cameras. The controller's queue-change event triggers a
 * full rebuild of the view model's collection on the UI thread, and the XAML binds to that
 * collection through DataContext. Each button reads its row's CallLegElement from its own
 * DataContext and hands it, or its dirno, back to the controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using BraraFen.Connect.Models;
using System.Linq;
using BraraFen.Interfaces;


namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for CallQueueList.xaml
    /// </summary>
    public partial class CallQueueList : UserControl
    {
        /// <summary>
        /// View model for the queued calls: every call waiting in the controller's queue.
        /// </summary>
        public class CallQueueVM : DependencyObject
        {
            public static readonly DependencyProperty FormatedCallQueueListProperty = DependencyProperty.Register("FormatedCallQueueList", typeof(ObservableCollection<CallLegElement>), typeof(CallQueueVM), new PropertyMetadata(new ObservableCollection<CallLegElement>()));

            public ObservableCollection<CallLegElement> FormatedCallQueueList
            {
                get { return (ObservableCollection<CallLegElement>)GetValue(FormatedCallQueueListProperty); }
                set { SetValue(FormatedCallQueueListProperty, value); }
            }

            public CallQueueVM()
            {
                // Gives each view model its own collection instead of the metadata default, which
                // WPF shares among all instances.
                FormatedCallQueueList = new ObservableCollection<CallLegElement>();
            }
        }

        public CallQueueList()
        {
            InitializeComponent();
            controler.OnCallQueueListValueChange += this.HandleCallQueueListChange;
            this.DataContext = callQueueVM;
        }
        /// <summary>
        /// One index serves the whole control, so the switch button of a different queued call
        /// continues from where the last press stopped.
        /// </summary>
        int cameraIndex = 0;
        IControler controler = ControlerMaper.Controler;
        CallQueueVM callQueueVM = new CallQueueVM();

        /// <summary>
        /// Handles the controller's queue event, possibly from a background thread; the list is
        /// rebuilt on the UI thread from a copy of the queue.
        /// </summary>
        public void HandleCallQueueListChange(object sender, System.EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    // The list is rebuilt from scratch each time, so calls that left the queue
                    // drop out and the order follows the controller's queue.
                    callQueueVM.FormatedCallQueueList.Clear();
                    foreach (var queuedCall in controler.CallQueue.ToList())
                    {
                        // Null entries are skipped; an exception during the rebuild is swallowed,
                        // which leaves the list filled only up to that point.
                        if (queuedCall != null)
                            callQueueVM.FormatedCallQueueList.Add(queuedCall);
                    }
                }
                catch (System.Exception)
                {
                }
            }));
        }

        private void btnAnswerSelectedQueuedCall_Click(object sender, RoutedEventArgs e)
        {
            var queuedCall = (sender as Button).DataContext as CallLegElement;

            controler.AnswerQueuedCall(queuedCall);
        }

        private void btnEndSelectedQueuedCall_Click(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var btn = sender as Button;
                var queuedCall = btn.DataContext as CallLegElement;

                // Ends the call by the waiting station's dirno, which CallLegElement copies from
                // the leg's from_dirno.
                controler.DeleteCall(queuedCall.dirno);
                // Refresh only redraws the bound rows; the collection itself changes only when the
                // queue event rebuilds it.
                lbCallQueue.Items.Refresh();
            }));
        }

        private void btnSwitchVideoFeedOfSelectedQueuedCall_Click(object sender, RoutedEventArgs e)
        {
            CallLegElement queuedCall = (sender as Button).DataContext as CallLegElement;
            // Cameras come from the registered device with the caller's dirno.
            Device queuedDevice = controler.RegisteredDevices.Find(x => x.dirno == queuedCall.dirno);

            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Without a matching registered device, or with no cameras linked to it, the press
                // does nothing.
                if (queuedDevice?.Cameras != null && queuedDevice.Cameras.Count > 0)
                {
                    // Advances to the next camera and wraps to 0 past the end.
                    cameraIndex++;
                    if (!(cameraIndex < queuedDevice.Cameras.Count)) cameraIndex = 0;

                    // With three cameras and the index at 0, presses give indices 1, 2, 0, 1, so
                    // the first press shows the second camera. The chosen camera's FQID is passed
                    // to the OnManualVideoFeedChange listeners.
                    controler.OnManualVideoFeedChange?.Invoke(this, queuedDevice.Cameras.ToList()[cameraIndex].FQID);
                }

            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
