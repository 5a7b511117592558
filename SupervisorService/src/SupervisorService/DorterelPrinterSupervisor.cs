/*
 * Keeps a WAMP connection to the supervisor topic open while the network is up. Start sets up
 * logging, connects if a network is available, and then follows availability changes, connecting
 * when the network returns and disconnecting when it drops. Each Connect reads the platform's
 * config file and stores it as the shared config instance. It then builds a new channel and hands
 * it to a reconnector that opens the channel and subscribes a listener to the topic named by the
 * supervisor id. All state is static, so one supervisor serves the whole process.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SyraRex;
using Newtonsoft.Json;
using WampSharp.V2;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.Fluent;
using WampSharp.V2.Realm;

namespace SupervisorService
{
    public class DorterelPrinterSupervisor
    {
        private static WampChannelReconnector reconnector;
        private static IWampChannel channel;
        private static SupervisorListener supervisorListener;
        /// <summary>
        /// Set by the connection action: true until the channel opens and again whenever Open
        /// fails, so open failures go unlogged and only errors after a successful open reach the
        /// error log.
        /// </summary>
        private static bool connectionBroken = true;

        public static void Start()
        {
            Logger.Init("supervisor_log.txt");
            Logger.LogEvent("Dorterel print supervisor started.");

            if (NetworkInterface.GetIsNetworkAvailable())
            {
                Connect();
            }
            else
            {
                Logger.LogEvent("No internet. Waiting...");
            }
            // Hooked after the first attempt, so a network missing at start leads to a connect
            // only when availability turns true.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        }

        private static void OnNetworkChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                Connect();
            }
            else
            {
                Disconnect();
            }
        }

        private static void Connect()
        {
            // Any platform other than Linux, macOS or Windows leaves the path empty, and the read
            // below then throws.
            string configPath = "";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Linux
                configPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create) + "/Dorterel/Print/supervisor.cfg";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // macOS
                configPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "/Dorterel.app/supervisor.cfg";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Windows
                configPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Dorterel\Print\supervisor.cfg";
            }

            string serialized = File.ReadAllText(configPath);
            var cfg = JsonConvert.DeserializeObject<SupervisorConfig>(serialized);
            // Stored globally before connecting so the listener can read the print service name
            // when events arrive.
            SupervisorConfig.Instance = cfg;

            var auth = new WampCraClientAuthenticator(cfg.AuthId, cfg.AuthSecret, cfg.AuthSalt);
            channel = new WampChannelFactory()
                    .ConnectToRealm(cfg.Realm)
                    .WebSocketTransport(cfg.ServerUrl)
                    .SetSecurityOptions(o =>
                    {
                        o.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
                        o.AllowNameMismatchCertificate = false;
                        o.AllowUnstrustedCertificate = false;
                    })
                    .JsonSerialization()
                    .Authenticator(auth)
                    .Build();

            // Opens the channel, then subscribes a new listener to the topic whose URI is the
            // supervisor id; the listener publishes its replies to this same topic.
            Func<Task> connectionAction = async () =>
            {
                try
                {
                    try
                    {
                        await channel.Open();
                    }
                    catch (Exception ex)
                    {
                        connectionBroken = true;
                        throw ex;
                    }
                    connectionBroken = false;
                    var topicProxy = channel.RealmProxy.TopicContainer.GetTopicByUri(cfg.SupervisorId);
                    supervisorListener = new SupervisorListener(topicProxy);
                    await topicProxy.Subscribe(supervisorListener, new SubscribeOptions());
                    Logger.LogEvent($"Connected to realm: {cfg.SupervisorId}");
                }
                catch (Exception ex)
                {
                    if (!connectionBroken)
                    {
                        Logger.LogError(ex);
                    }
                }
            };
            // The reconnector invokes connectionAction to make the connection; Disconnect disposes
            // it together with the channel.
            reconnector = new WampChannelReconnector(channel, connectionAction);
            reconnector.Start();
        }

        /// <summary>
        /// Also runs on network loss; both references are cleared so a later Connect builds a fresh
        /// channel and reconnector.
        /// </summary>
        private static void Disconnect()
        {
            channel?.Close();
            channel = null;
            reconnector?.Dispose();
            reconnector = null;

            Logger.LogEvent("Disconnected from realm.");
        }

        public static void Stop()
        {
            // Unhooked before disconnecting so a network change cannot start a new connection
            // after stop.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            Disconnect();
        }
    }
}
