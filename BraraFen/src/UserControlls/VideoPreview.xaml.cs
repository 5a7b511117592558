/*
 * Shows one live camera feed in _videoBox and switches it as the shared controller reports
 * changes. Automatic changes pick a device from the controller's active calls or call queue and
 * show that device's first camera, while manual changes carry a camera FQID as JSON. Every switch
 * runs Disconnect, sets CameraFQID, then runs Initialize and Connect on the viewer's dispatcher
 * thread, and each step is appended to VideoFeedChange.txt through a short-lived IO instance.
 * Dispose removes both event handlers before disconnecting the viewer. GetCameras and Getchilldren
 * collect the camera items found below an Item tree.
 */
using System;
using VideoOS.Platform;
using System.Linq;
using System.Windows.Controls;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Windows;
using BraraFen.Tools;
using BraraFen.Interfaces;
using BraraFen.Connect.Models;
using BraraFen.Connect.IntegrationHelpers;

namespace BraraFen.UserControlls
{
    /// <summary>
    /// Interaction logic for VideoPreview.xaml
    /// </summary>
    public partial class VideoPreview : UserControl, IDisposable
    {
        #region Members

        /// <summary>
        /// Follows the same shared controller as MainView. Both feed events are subscribed in the
        /// constructor and removed by Dispose.
        /// </summary>
        private IControler controler = ControlerMaper.Controler;
        /// <summary>
        /// Write-only: setting a device switches the viewer to that device's first camera, or sets
        /// a null CameraFQID when the device has no cameras.
        /// </summary>
        public Device AssosiatedDevice { set => SetActiveCameraFeed(value); }

        #endregion Members

        #region constructor

        public VideoPreview()
        {
            InitializeComponent();
            controler.OnActiveVideoFeedChange += HandleVideoFeedChange;
            controler.OnManualVideoFeedChange += HandleManualVideoFeedChange;
        }

        /// <summary>
        /// Called from VideoPreview_Unloaded and from Dispose; each call disconnects the viewer and
        /// logs one line.
        /// </summary>
        public void Disconnect()
        {
            _videoBox.Disconnect();
            // Disposing the IO at the end of the using block waits for its writer task, so the
            // line is on disk before this returns unless the 5 second wait runs out.
            using (IO io = new IO())
                io.WriteToFile("VideoFeedChange.txt", "Disconnecting.");

        }
        private void VideoPreview_Unloaded(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        #endregion Constructer

        #region eventHandlers

        /// <summary>
        /// An active call takes precedence over the call queue. With neither, selectedDevice stays
        /// null.
        /// </summary>
        private void HandleVideoFeedChange(object sender, EventArgs e)
        {
            using (IO io = new IO())
                io.WriteToFile("VideoFeedChange.txt", $"{sender},{e.ToString()}");

            Device? selectedDevice = null;

            if (controler.ActiveCalls.Count > 0)
            {
                // Takes the first active call whose dirno is not the operator's, then the
                // registered device with that dirno. For example, active calls with dirnos 100
                // (the operator) and 205 select the device with dirno 205; if no such device is
                // registered, Find returns null.
                selectedDevice = controler.RegisteredDevices.Find(x => x.dirno == controler.ActiveCalls.FirstOrDefault(a => a.dirno != controler.OperatorDirNo)?.dirno);
                using (IO io = new IO())
                    io.WriteToFile("VideoFeedChange.txt", $"Switching to Active Call from device dirno {selectedDevice?.dirno},{e.ToString()}");
            }
            else if (controler.CallQueue.Count > 0)
            {
                selectedDevice = controler.RegisteredDevices.Find(x => x.dirno == controler.CallQueue[0].dirno);
                using (IO io = new IO())
                    io.WriteToFile("VideoFeedChange.txt", $"Switching to first in Call Queue from device dirno {selectedDevice?.dirno},{e.ToString()}");
            }

            // A null device, or one with no cameras, makes this comparison false, so the feed is
            // disconnected rather than switched.
            if (selectedDevice?.Cameras.Count > 0)
                SetActiveCameraFeed(selectedDevice);
            else
                DisconectCameraFeed();
                    
        }

        private void HandleManualVideoFeedChange(object sender, object cameraFQID)
        {
            if(cameraFQID != null)
            {
                // The FQID arrives as an object whose ToString gives its JSON form. The result
                // goes to the FQID overload, which ignores a null value.
                FQID fqid = JsonConvert.DeserializeObject<FQID>(cameraFQID.ToString()); // Deserialize my FQID object
                SetActiveCameraFeed(fqid);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null device makes device.Cameras throw, and the catch logs that like any other error.
        /// </summary>
        private void SetActiveCameraFeed(Device device)
        {
            try
            {
                Task.Delay(500);

                if (device.Cameras.Count > 0)
                {
                    // Only the device's first camera is shown, and its stored FQID is converted to
                    // an FQID by ObjectConverter.
                    FQID _cameraFQID = ObjectConverter.ConvertToFQID(device.Cameras.ToList()[0].FQID);

                    // On the viewer's thread the steps run directly. From any other thread,
                    // Dispatcher.Invoke runs them there and blocks until they finish.
                    if (_videoBox.Dispatcher.CheckAccess())
                    {
                        // The old feed is disconnected before the new CameraFQID is set, and
                        // Initialize runs before Connect.
                        _videoBox.Disconnect();
                        _videoBox.CameraFQID = _cameraFQID;
                        _videoBox.Initialize();
                        _videoBox.Connect();

                        using (IO io = new IO())
                            io.WriteToFile("VideoFeedChange.txt", $"Switching to dirno {device.dirno} CameraFQID: {_cameraFQID}");
                    }
                    else
                    {
                        _videoBox.Dispatcher.Invoke(() =>
                        {
                            _videoBox.Disconnect();
                            _videoBox.CameraFQID = _cameraFQID;
                            _videoBox.Initialize();
                            _videoBox.Connect();

                            using (IO io = new IO())
                                io.WriteToFile("VideoFeedChange.txt", $"Disconnecting dirno {device.dirno} CameraFQID: {_cameraFQID}");
                        });
                    }
                }
                else
                {
                    // With no cameras, the viewer is reinitialised with a null CameraFQID. Any
                    // exception here is logged by the catch below.
                    _videoBox.Dispatcher.Invoke(() =>
                    {
                        _videoBox.Disconnect();
                        _videoBox.CameraFQID = null;
                        _videoBox.Initialize();
                        _videoBox.Connect();

                        using (IO io = new IO())
                            io.WriteToFile("VideoFeedChange.txt", "Disconnecting. No assosiated cameras.");
                    });
                }
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (controler.DisplayErrorMessages)
                    MessageBox.Show(exe.Message);
            }
        }

        /// <summary>
        /// Does nothing when cameraFQID is null.
        /// </summary>
        private void SetActiveCameraFeed(FQID cameraFQID)
        {
            try
            {
                if (cameraFQID != null)
                {
                    if (_videoBox.Dispatcher.CheckAccess())
                    {
                        _videoBox.Disconnect();
                        _videoBox.CameraFQID = cameraFQID;
                        _videoBox.Initialize();
                        _videoBox.Connect();

                        using (IO io = new IO())
                            io.WriteToFile("VideoFeedChange.txt", $"Switching to CameraFQID: {cameraFQID}");
                    }
                    else
                    {
                        _videoBox.Dispatcher.Invoke(() =>
                        {
                            _videoBox.Disconnect();
                            _videoBox.CameraFQID = cameraFQID;
                            _videoBox.Initialize();
                            _videoBox.Connect();
                        });

                        // On this path the log line is written after Invoke returns, outside the
                        // dispatcher call.
                        using (IO io = new IO())
                            io.WriteToFile("VideoFeedChange.txt", $"Disconnecting CameraFQID: {cameraFQID}");
                    }
                }
            }
            catch (Exception exe)
            {
                Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                if (controler.DisplayErrorMessages)
                    MessageBox.Show(exe.Message);
            }
        }
 

        /// <summary>
        /// Dispatcher.Invoke runs the call directly when already on the viewer's thread, and
        /// otherwise waits while it runs there.
        /// </summary>
        private void DisconectCameraFeed()
        {
            this._videoBox.Dispatcher.Invoke(() =>
            {
                _videoBox.Disconnect();
            });
        }

        #endregion Methods

        /// <summary>
        /// Searches depth-first. Each item is added if it is a camera that is not a folder, and
        /// then its children are searched the same way, so cameras keep tree order. For example,
        /// children A and B (both cameras) and then a subgroup holding camera C, in that order,
        /// give [A, B, C].
        /// </summary>
        public List<Item> Getchilldren(List<Item> items)
        {
            List<Item> returnList = new List<Item>();
            foreach (Item childItem in items)
            {
                if (childItem.FQID.Kind == Kind.Camera && childItem.FQID.FolderType == FolderType.No)
                    returnList.Add(childItem);

                returnList.AddRange(Getchilldren(childItem.GetChildren()));
            }
            return returnList;
        }
        /// <summary>
        /// An item reporting no children yields an empty list even if it is a camera.
        /// </summary>
        public List<Item> GetCameras(Item oItem)
        {
            List<Item> returnList = new List<Item>();
            // The starting item is itself included when it is a camera that is not a folder.
            if (oItem.HasChildren != HasChildren.No)
            {
                if (oItem.FQID.Kind == Kind.Camera && oItem.FQID.FolderType == FolderType.No)
                    returnList.Add(oItem);
                returnList.AddRange(Getchilldren(oItem.GetChildren()));
            }
            return returnList;
        }

        public void Dispose()
        {
            try
            {
                // Removing the handlers first stops further feed events from reaching this
                // instance while the viewer is being disconnected.
                controler.OnActiveVideoFeedChange -= HandleVideoFeedChange;
                controler.OnManualVideoFeedChange -= HandleManualVideoFeedChange;
                Disconnect();
            }
            catch(Exception exe)
            {
                if (controler != null)
                {
                    Task.Run(async () => await ControlerMaper.Controler.ErrorLogger.LogMessage(ErrorLogger.LogLevel.Error, exe.Message, exe));
                    if (controler.DisplayErrorMessages)
                        MessageBox.Show(exe.Message);
                }
            }
        }
    }
}
