/*
 * Displays the controller's groups sorted by group number and keeps them current from controller
 * events: list replacement, broadcast message names and, only on ALPHA COM, group call changes.
 * GroupCollection holds the Group objects. Each update assigns DataContext a freshly sorted List
 * of them rather than binding the collection itself. Group call events mark groups busy or idle,
 * and they open or close the group call popup when the operator is a party. Buttons start a group
 * call and open its popup, open a message window, and forward M key press and release to the
 * controller.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using BraraFen;
using BraraFen.Connect;
using BraraFen.Connect.IntegrationHelpers;
using BraraFen.Connect.Models;
using BraraFen.Interfaces;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for Groups.xaml
    /// </summary>
    public partial class Groups : UserControl
    {

        /// <summary>
        /// Working copy of the controller's groups; the view only reflects it after DataContext is
        /// reassigned.
        /// </summary>
        public ObservableCollection<Group> GroupCollection { get; set; }
        public Groups()
        {
           
            InitializeComponent();


            GroupCollection = new ObservableCollection<Group>();
            foreach (var item in ControlerMaper.Controler.Groups)
            {
                GroupCollection.Add(item);
            }
            // GroupNo is a string, so groups sort in string order, e.g. "10" before "9".
            this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
            ControlerMaper.Controler.OnGroupsListChange += HandleGroupsChange;
            ControlerMaper.Controler.OnGroupsMsgUpdate += HandleGroupsMsgUpdate;

            // Group call events exist only on the AlphaCom controller, so other platforms never
            // reach HandleGroupCallChange.
            if (ControlerMaper.Controler.PlatformName == "ALPHA COM")
            {
                ((AlphaCom.AlphaComControler)ControlerMaper.Controler).OnGroupCallChange += HandleGroupCallChange;
                
            }


        }

        private void HandleGroupsMsgUpdate(object sender, object msg)
        {

         
            // Payloads that are not GroupMessage, have a null GroupNo, or match no group change
            // nothing.
            if(msg is GroupMessage)
            {
                GroupMessage groupMessage = msg as GroupMessage;
                if(groupMessage.GroupNo != null)
                {
                    Group group = GroupCollection.Where(x=>x.GroupNo == groupMessage.GroupNo).FirstOrDefault();
                   
                    if (group != null)
                    {
                        group.BrodcastedMessageName = groupMessage.Name;
                        // Reassigning DataContext is what makes the new message name appear.
                        this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
                    }
                    
                }
            }
        }

        /// <summary>
        /// Handles the grup change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleGroupsChange(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(
            (Action)(() =>
            {
                // Clearing and refilling drops groups the controller no longer has; the items are
                // the controller's own Group objects.
                GroupCollection.Clear();
                foreach (var item in ControlerMaper.Controler.Groups)
                {
                    GroupCollection.Add(item);
                }
                this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
            }));
        }

        /// <summary>
        /// Handle group call event.
        /// Open Popup window if group call is incoming. 
        /// Raised on the client's thread, it is handled on the UI thread, where the groups and the
        /// list live.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="parameter"></param>
        private void HandleGroupCallChange(object sender, Stentofon.AlphaCom.AlphaNet.Messages.CustomParameter parameter)
        {
            // Re-queues itself on the dispatcher and returns, so everything below runs on the UI
            // thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke((Action)(() => HandleGroupCallChange(sender, parameter)));
                return;
            }

            string DirNo_A = parameter.DirectoryNumberA.GetDirNo();
            string DirNo_B = parameter.DirectoryNumberB.GetDirNo();
            string OperatorDirno = ControlerMaper.Controler.OperatorDirNo;

            Group _foundGroup = null;
            //Calculate busy group
            if (DirNo_A != "101" || DirNo_B != "101")
            {
                // Takes A unless A is "101", e.g. A "205", B "101" gives "205". Parameter1 1 marks
                // the group busy, 0 marks it idle, and any other value leaves it as is.
                string dirno = (DirNo_A != "101" ? DirNo_A : DirNo_B);
                _foundGroup = GroupCollection.Where(x => x.GroupNo == dirno).FirstOrDefault();

                if (_foundGroup != null)
                {
                    if (parameter.Parameter1 == 1)
                    {
                        _foundGroup.IsBussy = true;
                    }
                    else if (parameter.Parameter1 == 0)
                    {
                        _foundGroup.IsBussy = false;
                    }
                }
            }


            // When the operator is not a party, the group is looked up by A first and only then by
            // B, so at most one group is updated; e.g. A "300" matching no group and B "20"
            // updates group 20.
            if (DirNo_A != OperatorDirno && DirNo_B != OperatorDirno)
            {

                _foundGroup = GroupCollection.Where(x => x.GroupNo == DirNo_A).FirstOrDefault();

                if (_foundGroup != null)
                {
                    if (parameter.Parameter1 == 1)
                    {
                        _foundGroup.IsBussy = true;
                    }
                    else if (parameter.Parameter1 == 0)
                    {
                        _foundGroup.IsBussy = false;
                    }
                    this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
                }
                else
                {

                    _foundGroup = GroupCollection.Where(x => x.GroupNo == DirNo_B).FirstOrDefault();

                    if (_foundGroup != null)
                    {
                        if (parameter.Parameter1 == 1)
                        {
                            _foundGroup.IsBussy = true;
                        }
                        else if (parameter.Parameter1 == 0)
                        {
                            _foundGroup.IsBussy = false;
                        }
                        this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
                    }
                }
            }
            else
            {
                //Calculate which group call should be opened. 

                if (parameter.Parameter1 == 1)
                {
                    // The operator is a party here, so the group is whichever party is not the
                    // operator.
                    string dirno = (DirNo_A != OperatorDirno ? DirNo_A : DirNo_B);
                    _foundGroup = GroupCollection.Where(x => x.GroupNo == dirno).FirstOrDefault();

                    if (_foundGroup != null)
                        OpenGroupCallPopupWindow(_foundGroup);

                }
                else
                {
                    // Close group popup if self disconnect call. 
                    this.Dispatcher.BeginInvoke(
                       (Action)(() =>
                       {
                           // The closed group's match in GroupCollection is set idle. If no group
                           // is returned, the lambda falls back to any group found by the earlier
                           // "101" block, since it captures _foundGroup.
                           Group _closedGroup = ((AlphaCom.AlphaComControler)ControlerMaper.Controler).CloseGroupPopupWindow();
                           if (_closedGroup != null)
                           {
                               _foundGroup = GroupCollection.Where(x => x.GroupNo == _closedGroup.GroupNo).FirstOrDefault();
                           }

                           if (_foundGroup != null) _foundGroup.IsBussy = false;
                           this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();

                       }));
                }



            }

        }

        /// <summary>
        /// Button event for calling group
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_InitiateGroupCall_Click(object sender, RoutedEventArgs e)
        {
            AlphaCom.AlphaNetSLL sll = new AlphaCom.AlphaNetSLL();
            Group group = (sender as Button).DataContext as Group;
            if(group != null)
            {
                // The call is started on the thread pool without being awaited, so the popup opens
                // immediately whatever the call's outcome.
                Task.Run(async () =>
                {
                    await ControlerMaper.Controler.CallGroup(group);
                });
                OpenGroupCallPopupWindow(group);
            }   
        }

        /// <summary>
        /// Opens the message window for the group
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_MessageToGroup(object sender, RoutedEventArgs e)
        {

            // The message window is opened through the AlphaCom controller.
            Group group = (sender as Button).DataContext as Group;
            if (group != null)
            {
                ((AlphaCom.AlphaComControler)ControlerMaper.Controler).OpenGroupMessageWindow(group);
            }

        }

        // The M key presses and releases, chained so they reach the controller in click order.
        private Task _mKeyTask = Task.CompletedTask;

        private void btn_M_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The operator number is read at click time and captured, so the queued press uses the
            // value current when the mouse went down.
            string operatorDirno = ControlerMaper.Controler.OperatorDirNo;
            // With default ContinueWith options the continuation runs whether the previous step
            // completed, faulted or was cancelled, so one failed press does not stop later ones;
            // it runs on the default task scheduler, not the UI thread.
            _mKeyTask = _mKeyTask.ContinueWith(_ => ControlerMaper.Controler.M_Key_Press(operatorDirno, true));
        }

        private void btn_M_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string operatorDirno = ControlerMaper.Controler.OperatorDirNo;
            _mKeyTask = _mKeyTask.ContinueWith(_ => ControlerMaper.Controler.M_Key_Press(operatorDirno, false));
        }


        /// <summary>
        /// Shared by the call button and incoming group calls. It queues the popup, marks the group
        /// busy, and refreshes the sorted view.
        /// </summary>
        private void OpenGroupCallPopupWindow(Group group)
        {
            this.Dispatcher.BeginInvoke(
           (Action)(() =>
           {
               ((AlphaCom.AlphaComControler)ControlerMaper.Controler).OpenGroupPopupWindow(group);
               group.IsBussy = true;
               this.DataContext = GroupCollection.OrderBy(g => g.GroupNo).ToList();
           }));
        }
    }
}
