/*
 * Shows the controller's registered devices, minus the operator's own entry, as a sorted list and
 * lets the operator select a device or start or clear a call to it. The constructor subscribes to
 * the controller's device-list change event and, if a list already exists, fills the view once.
 * Both paths rebuild the DataContext on the UI dispatcher and log any failure. A message box is
 * shown only when the controller's DisplayErrorMessages is set. The call button's action depends
 * on both the platform name and the device's current state.
 */
using System;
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
using static Wamp.Client.WampClient;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for DeviceList.xaml
    /// </summary>
    public partial class DeviceList : UserControl
    {
        /// <summary>
        /// Taken from ControlerMaper when the control is constructed and used by most handlers,
        /// though some lines read ControlerMaper.Controler directly.
        /// </summary>
        IControler controler  = ControlerMaper.Controler;

        public DeviceList()
        {
            InitializeComponent();
            controler.OnDeviceListChange += HandleDeviceListChange;

            // With no registered devices yet, the list stays empty until the first
            // OnDeviceListChange.
            if (controler.RegisteredDevices != null)
                this.Dispatcher.BeginInvoke(
                (Action)(() =>
                {
                    try
                    {

                        SetDataContext();
                    }
                    catch (Exception exe)
                    {
                        // Logging runs on a thread-pool task, so the UI thread does not wait for
                        // it.
                        Task.Run(async () => { await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                        if (controler.DisplayErrorMessages)
                            MessageBox.Show(exe.ToString());  
                    }
                }));
        }

        private void SetDataContext()
        {
            // OrderBy on a bool puts false first, so "reachable" and "Busy" devices come before
            // "Not reachable" ones; ties go by NodeNumber, then dirno. ToList makes a new list, so
            // later changes to RegisteredDevices show only after the next rebuild.
            this.DataContext = controler.RegisteredDevices
                .Where(x => x.dirno != controler.OperatorDirNo)
                 .OrderBy(x => x.state == "Not reachable")
                    .ThenBy(x => x.NodeNumber)
                        .ThenBy(x => x.dirno)
                            .ToList();
        }
        /// <summary>
        /// Handler for OnDeviceListChange; the rebuild is queued with BeginInvoke because
        /// DataContext must be set on the UI thread.
        /// </summary>
        public void HandleDeviceListChange(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(
           (Action)(() =>
           {
               try
               {
                   SetDataContext();
               }
               catch (Exception exe)
               {
                   Task.Run(async () => { await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe); });
                   if (controler.DisplayErrorMessages)
                       MessageBox.Show(exe.ToString());
               }
           }));
        }

        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Dispatcher.BeginInvoke(
           (Action)(() =>
           {
               if (((ListViewItem)sender).Content != null)
               {
                   if (((ListViewItem)sender).Content is Device content)
                   {
                       // Only the exact state "reachable" selects the device; any other state
                       // leaves SelectedDirNo as it was.
                       if (content.state == "reachable")
                       {
                               controler.SelectedDirNo = content.dirno;
                       }
                   }
               }
           }));
        }

        private void btnCallSelectedDevice_Click(object sender, RoutedEventArgs e)
        {

            this.Dispatcher.BeginInvoke(
           (Action)(() =>
           {
               var button = sender as Button;
               var deviceInfo = button.DataContext as Device;

               if (deviceInfo != null)
               {
                   // The state checked below comes from the controller's own entry for this dirno,
                   // not from the row's bound object.
                   var device = controler.RegisteredDevices.Where(x => x.dirno == deviceInfo.dirno).FirstOrDefault();
                   if (device != null)
                   {
                       // On ALPHA COM, a "Ringing" or "Busy" device has its call deleted; any
                       // other state starts a "setup" call from the operator to the device.
                       if (ControlerMaper.Controler.PlatformName == "ALPHA COM")
                       {
                           if (device.state == "Ringing" || device.state == "Busy")
                               controler.DeleteCall(device.dirno);
                           else
                               Task.Run(async () => { await controler.PostCall(controler.OperatorDirNo, deviceInfo.dirno, "setup", true); });
                       }
                       else if (ControlerMaper.Controler.PlatformName == "CONNECT" || ControlerMaper.Controler.PlatformName == "IC-EDGE")
                       {
                           // On CONNECT and IC-EDGE, every state other than "reachable" counts as
                           // a call to delete; for any other platform name the button does
                           // nothing.
                           if (device.state != "reachable")
                               controler.DeleteCall(device.dirno);
                           else
                               Task.Run(async () => { await controler.PostCall(controler.OperatorDirNo, deviceInfo.dirno, "setup", true); });
                       }
                   }
               }
           }));

        }
    }
}
