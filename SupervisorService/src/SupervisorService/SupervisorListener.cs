/*
 * Handles remote commands published to the supervisor topic and controls the local print service
 * in response. Each event with keyword arguments is dispatched on its action to start, stop,
 * restart, query, reconfigure or replace the service, or to read or clear its log. A reply
 * dictionary echoing requestId and action, plus results or an error message, is published back on
 * the same topic. Updating downloads a zip while reporting progress, then stops, deletes,
 * recreates and starts the service through sc.exe, publishing a message before each stage.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.ServiceProcess;
using SyraRex;
using Newtonsoft.Json;
using WampSharp.Core.Serialization;
using WampSharp.V2.Client;
using WampSharp.V2.Core.Contracts;
using WampSharp.V2.PubSub;

namespace SupervisorService
{
    public class SupervisorListener : IWampRawTopicClientSubscriber
    {
        private IWampTopicProxy topicProxy;

        public SupervisorListener (IWampTopicProxy topicProxy)
        {
            this.topicProxy = topicProxy;
        }

        /// <summary>
        /// Only this overload carries commands; exceptions inside the try become the error field,
        /// and the reply is published whether or not the action succeeded.
        /// </summary>
        public async void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details, TMessage[] arguments, IDictionary<string, TMessage> argumentsKeywords)
        {
            var data = new Dictionary<string, object>();
            try
            {
                // Disposed at the end of the try block, which stays open until an awaited update
                // completes, so the controller lives through the whole update.
                using var controller = new ServiceController(SupervisorConfig.Instance.PrintServiceName);
                // A missing action or requestId key throws KeyNotFoundException, which ends up as
                // the error field; an action matching no branch gets a reply with only requestId
                // and action.
                string action = formatter.Deserialize<string>(argumentsKeywords["action"]);
                string requestId = formatter.Deserialize<string>(argumentsKeywords["requestId"]);
                data["requestId"] = requestId;

                data["action"] = action;

                if (action == "stop-print-service")
                {
                    StopService(controller);
                }
                else if (action == "start-print-service")
                {
                    controller.Start();
                    Logger.LogEvent("Started print service.");
                }
                else if (action == "restart-print-service")
                {
                    RestartService(controller);
                }
                else if (action == "get-print-service-status")
                {
                    // For example, a running service replies with printServiceStatus "Running" and
                    // the executable's write time as its version.
                    data["printServiceStatus"] = controller.Status.ToString();
                    data["printServiceVersion"] = GetPrintServiceVersion();
                }
                else if (action == "get-print-service-config")
                {
                    data["printServiceConfig"] = DorterelPrinter.ReadConfig();
                }
                else if (action == "update-print-service-config")
                {
                    var printConfig = formatter.Deserialize<PrintConfig>(argumentsKeywords["printServiceConfig"]);
                    UpdatePrintServiceConfig(printConfig, controller, data);
                    Logger.LogEvent("Updated print service config.");
                }
                else if (action == "get-print-service-log")
                {
                    var logLineCount = formatter.Deserialize<int>(argumentsKeywords["logLineCount"]);
                    data["printServiceLog"] = Logger.ReadLog(logLineCount, "log.txt");
                    Logger.LogEvent("Downloaded print service log.");
                }
                else if (action == "clear-print-service-log")
                {
                    Logger.ClearLog("log.txt");
                    Logger.LogEvent("Cleared print service log.");
                }
                else if (action == "update-print-service")
                {
                    var url = formatter.Deserialize<string>(argumentsKeywords["downloadUrl"]);
                    // Awaited so that download or install failures land in the error field and the
                    // final reply comes after the progress messages.
                    await UpdateService(url, controller);
                }
            }
            catch (Exception ex)
            {
                data["error"] = ex.Message;
            }
            await PublishMessage(data);
        }

        private string GetPrintServiceVersion()
        {
            // The path is concatenated directly, so GetDorterelPath must end with a separator; the
            // version is the executable's last write time, formatted day.month.year hours:minutes.
            string executablePath = DorterelPrinter.GetDorterelPath() + "bin/PrintService.exe";
            if (!File.Exists(executablePath))
            {
                return "not installed";
            }
            return File.GetLastWriteTime(executablePath).ToString("dd.MM.yyyy HH:mm");
        }

        private void StopService(ServiceController controller)
        {
            if (controller.CanStop)
            {
                controller.Stop();
                // WaitForStatus throws a timeout exception if the service has not stopped within
                // 30 seconds; a service that cannot stop, such as one already stopped, is only
                // logged, so callers go on to start it.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Logger.LogEvent("Stopped print service.");

            }
            else
            {
                Logger.LogEvent("Can't stop print service.");
            }
        }

        private Task<string> DownloadNewVersion(string url)
        {
            // Turns the event-based WebClient download into a task: the completed event either
            // faults it with the download error or completes it with the file path.
            var tcs = new TaskCompletionSource<string>();
            string filePath = DorterelPrinter.GetDorterelPath() + "update.zip";
            using var client = new WebClient();

            // Progress events repeat the same percentage many times, so each multiple of 5 is
            // recorded once published and never sent again; at most 21 progress messages (0, 5,
            // ..., 100) go out.
            var progressPublishStatus = new ConcurrentDictionary<int, bool>();
            client.DownloadProgressChanged += (sender, e) =>
            {
                var data = new Dictionary<string, object>
                {
                    { "action", "update-print-service" },
                    { "progress", e.ProgressPercentage },
                    { "operation", "download" }
                };
                if (((e.ProgressPercentage % 5) == 0) && (!progressPublishStatus.ContainsKey(e.ProgressPercentage)))
                {
                    // Not awaited, so progress messages go out without holding up the download
                    // events.
                    PublishMessage(data);
                    Logger.LogEvent($"Download progress: {e.ProgressPercentage}%");

                    progressPublishStatus[e.ProgressPercentage] = true;

                }
            };

            client.DownloadFileCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    tcs.SetException(e.Error);
                }
                else
                {
                    tcs.SetResult(filePath);
                }
            };

            client.DownloadFileAsync(new Uri(url), filePath);

            return tcs.Task;
        }


        private void UninstallService()
        {
            // sc delete removes the service registration by name; the files in bin stay until
            // InstallNewService deletes them.
            ExecuteCommand($"delete {SupervisorConfig.Instance.PrintServiceName}");
        }

        private void ExecuteCommand(string arguments)
        {
            using var process = new System.Diagnostics.Process();
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                FileName = "sc.exe",
                Arguments = arguments,
            };
            process.StartInfo = startInfo;
            process.Start();
            // Blocks until sc.exe exits, so each service command finishes before the next one
            // runs.
            process.WaitForExit();
        }

        private string FindServiceExecutable(string path)
        {
            // Only the top level of the extracted folder is searched, with an exact,
            // case-sensitive match on PrintService.exe.
            string[] files = Directory.GetFiles(path);

            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                if (fileName == "PrintService.exe")
                {
                    return file;
                }
            }

            throw new InvalidOperationException("The service executable is missing in the downloaded archive.");
        }

        private void InstallNewService(string archivePath)
        {
            string binFolder = DorterelPrinter.GetDorterelPath() + "bin";
            if (Directory.Exists(binFolder))
            {
                // Cleared first because extraction fails when a target file already exists.
                Directory.Delete(binFolder, true);
            }
            string serviceName = SupervisorConfig.Instance.PrintServiceName;

            ZipFile.ExtractToDirectory(archivePath, binFolder);

            // Throws when the archive lacks the executable, after the old bin folder is already
            // gone; the exception reaches the event's error field.
            string servicePath = FindServiceExecutable(binFolder);

            string createCommand = $"create {serviceName} binPath= \"{servicePath}\" start=\"auto\"";
            ExecuteCommand(createCommand);

            string descriptionCommand = $"description {serviceName} \"Dorterel print service.\"";
            ExecuteCommand(descriptionCommand);

            // Resets the failure count after 600 seconds and restarts the service with no delay
            // after each of the first three failures.
            string failureCommand = $"failure {serviceName} reset=600 actions=restart/0/restart/0/restart/0";
            ExecuteCommand(failureCommand);

            File.Delete(archivePath);
        }

        private Task<long?> PublishMessage(Dictionary<string, object> data)
        {
            // Replies carry no positional arguments; every field travels as a keyword argument on
            // the supervisor topic.
            return topicProxy.Publish(new PublishOptions(), new object[] { }, data);
        }

        private Task<long?> PublishMessage(string messageName, string messageValue, string action)
        {
            var data = new Dictionary<string, object>
            {
                { messageName, messageValue },
                { "action", action }
            };
            return PublishMessage(data);
        }

        private async Task UpdateService(string url, ServiceController controller)
        {
            Logger.LogEvent("Downloading update...");
            // The download finishes before the running service is touched, so a failed download
            // leaves the installed service as it was.
            var archivePath = await DownloadNewVersion(url);
            Logger.LogEvent("Downloading complete.");

            var serviceOperation = "update-print-service";

            Logger.LogEvent("Updating print service.");
            // An InvalidOperationException here, for example when the service does not exist yet,
            // is logged and the update goes on as a fresh install.
            try
            {
                await PublishMessage("operation", "stop-service", serviceOperation);
                StopService(controller);

                await PublishMessage("operation", "uninstall-service", serviceOperation);
                UninstallService();
                Logger.LogEvent("Uninstalled print service.");
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogError(ex);
            }

            await PublishMessage("operation", "install-service", serviceOperation);
            InstallNewService(archivePath);
            Logger.LogEvent("Installed new print service.");

            await PublishMessage("operation", "start-service", serviceOperation);
            // The same controller, bound to the service name, starts the newly created service.
            controller.Start();
            Logger.LogEvent("Started new print service.");
        }
  
        private void RestartService(ServiceController controller)
        {
            StopService(controller);
            // Start is issued without waiting for the service to reach Running.
            controller.Start();
            Logger.LogEvent("Started print service.");
        }

        private void UpdatePrintServiceConfig(PrintConfig printConfig, ServiceController controller, Dictionary<string, object> responseData)
        {
            string printServiceConfigStr = JsonConvert.SerializeObject(printConfig);
            // Written before the restart so the service starts with the new file in place.
            File.WriteAllText(DorterelPrinter.GetConfigPath(), printServiceConfigStr);
            RestartService(controller);
        }

        /// <summary>
        /// Events without keyword arguments carry no action and are ignored.
        /// </summary>
        public void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details)
        {
        }

        public void Event<TMessage>(IWampFormatter<TMessage> formatter, long publicationId, EventDetails details, TMessage[] arguments)
        {
        }
    }
}
