/*
 * Watches Windows Management Instrumentation for serial ports being created or deleted and
 * re-raises each change as a static .NET event carrying the port's DeviceID. StartListening builds
 * two watchers, one per direction, and StopListening detaches, stops and disposes both, so the two
 * are meant to be called as a pair in that order. On platforms other than Windows both methods
 * return at once and no event ever fires.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace SyraRex
{
	public static class DeviceConnectionListener
    {
		public static event EventHandler<ComPortChangedEventArgs> DeviceConnected;
		public static event EventHandler<ComPortChangedEventArgs> DeviceDisconnected;

        static ManagementEventWatcher insertWatcher;
        static ManagementEventWatcher removeWatcher;

        public static void StartListening()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // WITHIN 2 makes WMI poll for new Win32_SerialPort instances every 2 seconds, so a
            // change can be reported up to about 2 seconds late.
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent " + "WITHIN 2 " + "WHERE TargetInstance ISA 'Win32_SerialPort'");
            insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += DeviceInsertedEvent;
            insertWatcher.Start();


            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent " + "WITHIN 2 " + "WHERE TargetInstance ISA 'Win32_SerialPort'");
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += DeviceRemovedEvent;
            removeWatcher.Start();
        }

        public static void StopListening()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            // Each watcher is unhooked, stopped, disposed and nulled, so a later StartListening
            // builds fresh watchers.
            insertWatcher.EventArrived -= DeviceInsertedEvent;
            insertWatcher.Stop();
            insertWatcher.Dispose();
            insertWatcher = null;

            removeWatcher.EventArrived -= DeviceRemovedEvent;
            removeWatcher.Stop();
            removeWatcher.Dispose();
            removeWatcher = null;
        }

        static void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
			// TargetInstance is the Win32_SerialPort object itself, and its DeviceID is the port
			// name passed on, such as COM3.
			ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
			string port = instance.GetPropertyValue("DeviceID").ToString();
			// The sender is null because the events are static, so handlers should rely only on
			// the event args.
			DeviceConnected?.Invoke(null, new ComPortChangedEventArgs(port));
        }

        static void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
			ManagementBaseObject instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
			string port = instance.GetPropertyValue("DeviceID").ToString();
			DeviceDisconnected?.Invoke(null, new ComPortChangedEventArgs(port));
        }
	}

}
