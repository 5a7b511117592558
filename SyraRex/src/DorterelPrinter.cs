/*
 * Keeps a WAMP connection to a configured router alive and mirrors the locally found printers as
 * subscriptions on it. Run starts a 5-second heartbeat timer and serial-port change handlers. Each
 * tick connects when there is no live channel, or rebuilds the printer list when it is empty, and
 * each port change rebuilds it at once. Connect reads the config file, opens the channel,
 * subscribes a ServiceListener to the service topic and then calls ReconnectPrinters.
 * ReconnectPrinters clears every listener and calls RefreshPorts, which subscribes one
 * PrinterListener per printer serial number. All state is static and shared by these paths, and
 * Stop undoes Run.
 */
using CyroZa;
using SyraRex.Jobs;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using WampSharp.NewtonsoftJson;
using WampSharp.V2;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.Fluent;
using WampSharp.V2.PubSub;
using WampSharp.V2.Realm;
using WampSharp.WebSocket4Net;
using SuperSocket.ClientEngine;
using System.Security.Authentication;
using System.Diagnostics;
using System.Collections.Generic;
using SystemEx;
using System.Threading;

namespace SyraRex
{
    public class DorterelPrinter
    {
        /// <summary>
        /// Printers found by the last refresh; this same list instance is passed to every
        /// PrinterListener.
        /// </summary>
        public static readonly List<PrinterInfo> currentPrinters = new List<PrinterInfo>();
        static bool isRunning = false;

        /// <summary>
        /// Keyed by lower-cased serial number, matching the entries in subscriptions and the topic
        /// URI.
        /// </summary>
        static Dictionary<string, PrinterListener> printerListeners = new Dictionary<string, PrinterListener>();
        static IWampChannel channel = null;
        static List<string> subscriptions = new List<string>();
        /// <summary>
        /// Set while RefreshPorts runs, so a second refresh returns at once instead of editing the
        /// lists mid-enumeration.
        /// </summary>
        static bool refreshingPrinters = false;
		static ServiceListener serviceListener;
		static IAsyncDisposable serviceSubscription;
		static WampChannelReconnector reconnector;
		static Timer timer;
		/// <summary>
		/// These flags log a repeated failure only once until the next success, so a router that
		/// stays down does not fill the log every 5 seconds.
		/// </summary>
		static bool connectionErrorLogged = false;
		static bool refreshPrintersErrorLogged = false;

		public static void Run()
        {
			// Since this runs continuously then don't catch exceptions.
			if (isRunning)
            {
				throw new InvalidOperationException("DorterelPrinter already running.");
            }

			Logger.Init("log.txt");
			Logger.LogEvent($"Started DorterelPrinter with pid: {Process.GetCurrentProcess().Id}");

			isRunning = true;

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			Resources = new ResourceManager();
			// A due time of 0 fires the first heartbeat at once, and later ones follow every 5000
			// ms on thread-pool threads, so a slow tick can overlap the next.
			timer = new Timer(onTimerTick, null, 0, 5000);
            DeviceConnectionListener.DeviceConnected += OnDeviceConnected;
            DeviceConnectionListener.DeviceDisconnected += OnDeviceDisconnected;
            DeviceConnectionListener.StartListening();
        }

        /// <summary>
        /// An async void method cannot pass an exception to a caller, so it is caught and logged
        /// here rather than escaping onto the thread pool.
        /// </summary>
        private static async void OnDeviceConnected(object sender, ComPortChangedEventArgs e)
        {
			Logger.LogEvent("Device connected on port " + e.Port);
			try
            {
				await ReconnectPrinters();
            } catch (Exception ex)
            {
				Logger.LogError(ex);
            }			
        }

        private static async void OnDeviceDisconnected(object sender, ComPortChangedEventArgs e)
        {
			Logger.LogEvent("Device disconnected from port " + e.Port);
			try
            {
				await ReconnectPrinters();
            } catch (Exception ex)
            {
				Logger.LogError(ex);
            }
        }

		/// <summary>
		/// Heartbeat to keep the crossbar connection alive and recover from errors.
		/// </summary>
		private static async void onTimerTick(object state)
        {
			Debug.WriteLine("Heartbeat...");

			// A copy is taken so the loop below does not enumerate the live dictionary.
			List<WebsocketListener> listeners = new List<WebsocketListener>(printerListeners.Values);
			if (serviceListener != null)
            {
				listeners.Add(serviceListener);
            }

			// We don't want any heartbeats while there is an active transaction.
			foreach (WebsocketListener listener in listeners)
            {
				if (listener.IsBusy)
				{
					// Skipping the whole tick delays any reconnect by at least one more 5-second
					// period while a listener is busy.
					return;
				}
			}

			// This could occur if there was a screw up somewhere above.
			if (channel == null || !channel.RealmProxy.Monitor.IsConnected)
            {
                try
                {
                    await Connect();
                    connectionErrorLogged = false;
                }
                catch (Exception e)
                {
                    // Dropping the channel makes the next tick call Connect again from scratch.
                    channel = null;
                    if (!connectionErrorLogged)
                    {
                        Logger.LogError(e);
                        connectionErrorLogged = true;
                    }
                }
            }
			else
			{
				// This could occur if there was a screw up somewhere above.
				if (currentPrinters.Count == 0)
				{
					try
					{
						// Reached only when connected with no known printers, so with none
						// attached this rescans every 5 seconds.
						await ReconnectPrinters();
						refreshPrintersErrorLogged = false;
					}
					catch (Exception e)
					{
						if (!refreshPrintersErrorLogged)
						{
							Logger.LogError(e);
							refreshPrintersErrorLogged = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Each branch ends the path with a separator, so callers append a file name directly, as
		/// GetConfigPath does with print.cfg.
		/// </summary>
		public static string GetDorterelPath()
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) + "/Dorterel/Print/";
			}
			else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
			{
				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "/Dorterel.app/";
			}
			else
			{
				// Dorterel installer creates this directory for us.

				return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Dorterel\\Print\\";
			}
		}

		public static string GetConfigPath()
		{
			return GetDorterelPath() + "print.cfg";
		}

		public static IResourceManager Resources { get; private set; }

		public static PrintConfig ReadConfig()
		{
			// Throws when the file is missing or cannot be parsed; Reconfig catches that.
			string json = File.ReadAllText(GetConfigPath());
			return JsonConvert.DeserializeObject<PrintConfig>(json);
		}

		static void Reconfig()
		{
			try
			{
				// On failure the previous CurrentConfig stays in place, so a broken file leaves
				// the last loaded settings in use.
				PrintConfig.CurrentConfig = ReadConfig();
			}
			catch (Exception e)
			{
				Logger.LogError(e);
			}
		}

		public static async Task Connect()
        {
			Reconfig();
			// Without an AuthId nothing is opened; while channel is null or disconnected, the
			// heartbeat calls Connect again on each tick.
			if (String.IsNullOrEmpty(PrintConfig.CurrentConfig.AuthId))
            {
				return;
            }

			WampCraClientAuthenticator authenticator = new WampCraClientAuthenticator(PrintConfig.CurrentConfig.AuthId, PrintConfig.CurrentConfig.AuthSecret, PrintConfig.CurrentConfig.AuthSalt);
			IWampChannelFactory factory = new WampChannelFactory();

			channel =
				factory
					.ConnectToRealm(PrintConfig.CurrentConfig.Realm)
                    .WebSocketTransport(PrintConfig.CurrentConfig.ServerUrl).SetSecurityOptions(o =>
                    {
                        // Only TLS 1.0 to 1.2 are offered, and the server certificate must be
                        // trusted and match the host name.
                        o.EnabledSslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
                        o.AllowNameMismatchCertificate = false;
                        o.AllowUnstrustedCertificate = false;
                    })
					.JsonSerialization()
					.Authenticator(authenticator)
					.Build();

			await channel.Open();
			Logger.LogEvent($"Connected to realm {PrintConfig.CurrentConfig.Realm} on {PrintConfig.CurrentConfig.ServerUrl}");
			// The service subscription is made before printers are attached, because RefreshPorts
			// calls serviceListener.NotifyDeviceAttached for each new printer.
			IWampTopicProxy topicProxy = channel.RealmProxy.TopicContainer.GetTopicByUri("service");
			serviceListener = new ServiceListener(topicProxy);
			serviceSubscription = await topicProxy.Subscribe(serviceListener, new SubscribeOptions());
			Logger.LogEvent("Subscribed to service channel.");

			await ReconnectPrinters();
		}

		/// <summary>
		/// Disposes every PrinterListener and empties all three collections, so the next
		/// RefreshPorts treats each printer as newly connected.
		/// </summary>
		static void ClearSubscriptions()
		{
			subscriptions.Clear();
			foreach (PrinterListener listener in printerListeners.Values)
			{
				listener.Dispose();
			}

			printerListeners.Clear();
			currentPrinters.Clear();
		}

		public static Task ReconnectPrinters()
		{
			// Checked and set under one lock (RefreshPorts sets the flag before its first await),
			// so a refresh in progress keeps the lists it enumerates and no second one starts.
			lock (subscriptions)
			{
				if (refreshingPrinters)
				{
					return Task.CompletedTask;
				}

				// Make sure that printers are refreshed from the start.
				ClearSubscriptions();
				return RefreshPorts();
			}
		}

		/// <summary>
		/// Releases the service subscription, every printer listener and the channel, and also
		/// stops the serial-port watchers that Run started; Connect does not restart them.
		/// </summary>
		public static void Disconnect()
        {
			DeviceConnectionListener.StopListening();
			serviceSubscription.DisposeAsync();
			serviceSubscription = null;
			serviceListener = null;
			foreach (PrinterListener listener in printerListeners.Values)
			{
				listener.Dispose();
			}

			channel.Close();

			// currentPrinters is not emptied here; ReconnectPrinters clears it before the next
			// refresh.
			subscriptions.Clear();
			printerListeners.Clear();
			channel = null;
			reconnector?.Dispose();
			reconnector = null;
		}

		/// <summary>
		/// This method is called when the system shuts down as a service.
		/// </summary>
		public static void Stop()
		{
			// Undoes what Run started, so no tick reconnects after the stop and Run can start again.
			timer.Dispose();
			DeviceConnectionListener.DeviceConnected -= OnDeviceConnected;
			DeviceConnectionListener.DeviceDisconnected -= OnDeviceDisconnected;
			Disconnect();
			isRunning = false;
		}

		public static async Task RefreshPorts()
		{
			// This check covers callers that reach RefreshPorts directly, without the lock in
			// ReconnectPrinters.
			if (refreshingPrinters)
            {
				return;
            }

			try
			{
				refreshingPrinters = true;

				List<PrinterInfo> printers = DiagnosticsJob.FindPrinters();
				// Results are appended, so callers must empty currentPrinters first, as
				// ReconnectPrinters does.
				currentPrinters.AddRange(printers);

				foreach (PrinterInfo info in currentPrinters)
				{
					// Serial numbers are lower-cased, so that AB12 and ab12 map to one topic, one
					// listener and one subscription entry.
					string printerSerialNumber = info.SerialNumber.ToLower();
					if (subscriptions.Contains(printerSerialNumber))
					{
						// A printer already subscribed under this serial number only has its
						// listener updated with the new port; no second subscription is made.
						PrinterListener currentListener = printerListeners[printerSerialNumber];
						PrinterInfo currentInfo = currentListener.Info;
						currentListener.PrinterChanged(info);
						Logger.LogEvent($"Printer {currentInfo.SerialNumber} changed from port {currentInfo.PortName} to port {info.PortName}.");
					}
					else
					{
						Logger.LogEvent($"Printer {printerSerialNumber} connected to port {info.PortName}.");
						// Because the serial is added here, a duplicate of it later in the list
						// takes the changed-port branch above.
						subscriptions.Add(printerSerialNumber);
						IWampTopicProxy topicProxy = channel.RealmProxy.TopicContainer.GetTopicByUri(printerSerialNumber);
						PrinterListener listener = new PrinterListener(topicProxy, info, currentPrinters);
						IAsyncDisposable subscription = await topicProxy.Subscribe(listener, new SubscribeOptions());
						Logger.LogEvent($"Subscribed to websocket channel {printerSerialNumber}.");
						listener.Subscription = subscription;
						printerListeners[printerSerialNumber] = listener;
                        // Each newly subscribed printer is announced on the service topic.
                        serviceListener.NotifyDeviceAttached(info);
					}
				}
			}
			finally
			{
				// Cleared even when discovery or a subscribe throws, so a later tick or port
				// change can retry.
				refreshingPrinters = false;
			}
		}
	}
}
